/*
 * Creates a diagnosis record through late-bound calls and saves it. It reads the server time and
 * its time-zone reference id, then fills a new diagnosis object with the caller's ids, the code,
 * fixed status values and two HCC ids looked up for the code at the encounter date. It stores the
 * object and returns it.
 */
using System;

namespace NextGenOperations
{
    internal static partial class NextGenApi
    {
        public static object AddDiagnosis(
            string enterpriseId,
            string practiceId,
            string personId,
            string encounterId,
            string userId,
            string diagnosisCodeLibId,
            string locationId,
            string providerId,
            DateTime encounterDateTime,
            string diagnosisCode,
            string description)
        {
            // One server time object supplies both the create and modify stamps, so a new record
            // gets matching values for both.
            object serverDateTime = Util.New(_ServerDateTime);
            var serverDateTime_ServerTime = Util.GetValue<DateTime>(serverDateTime, _ServerDateTime_ServerTime);
            var serverDateTime_ReferenceId = Util.GetValue<int>(serverDateTime, _ServerDateTime_ReferenceId);
            dynamic diag = Util.New(_DiagnosisData);
            diag.Id = Guid.NewGuid();
            diag.EnterpriseId = enterpriseId;
            diag.PracticeId = practiceId;
            diag.EncId = encounterId;
            diag.PersonId = personId;
            // int.Parse throws on a non-numeric userId before anything is stored. The Guid
            // constructors below do the same for malformed library, location or provider ids.
            diag.CreatedBy = int.Parse(userId);
            diag.ModifiedBy = int.Parse(userId);
            diag.CreateTimestamp = serverDateTime_ServerTime;
            diag.CreateTimestampTimeZone = serverDateTime_ReferenceId;
            diag.ModifyTimestamp = serverDateTime_ServerTime;
            diag.ModifyTimestampTimeZone = serverDateTime_ReferenceId;
            
            // The same code string fills both code fields.
            diag.Icd9cmCodeId = diagnosisCode;
            diag.DiagnosisCodeId = diagnosisCode;
            diag.DiagnosisCodeLibId = new Guid(diagnosisCodeLibId);
            diag.Description = description;
            diag.LocationId = new Guid(locationId);
            diag.ProviderId = new Guid(providerId);

            diag.VerificationStatus = "Confirmed";
            diag.ChronicIndicator = "N";
            diag.RecordedElsewhereIndicator = "N";
            diag.ProblemType = "282291009";  // Diagnosis (interpretation) (observable entity)
            diag.ProblemTypeDescription = "Diagnosis interpretation (observable entity)";

            diag.SnomedConceptId = null;
            diag.SnomedFullySpecifiedName = null;

            object diagnosisDataAccess = Util.New(_DiagnosisDataAccess);
            var diag_NgHccId = Util.Call<string>(diagnosisDataAccess, _DiagnosisDataAccess_GetNgHccId, diagnosisCode, encounterDateTime);
            var diag_NgRxHccId = Util.Call<string>(diagnosisDataAccess, _DiagnosisDataAccess_GetNgRxHccId, diagnosisCode, encounterDateTime);
            // A blank or whitespace lookup result is stored as null, not as an empty string.
            diag.NgHccId = string.IsNullOrWhiteSpace(diag_NgHccId) ? null : diag_NgHccId;
            diag.NgRxHccId = string.IsNullOrWhiteSpace(diag_NgRxHccId) ? null : diag_NgRxHccId;

            // The record is passed as the only element of the argument array. The returned int is
            // treated as the number of rows written.
            int diag_AddedCount = Util.Call<int>(diagnosisDataAccess, _DiagnosisDataAccess_AddDiagnosis, new object[] { diag });
            // A zero count throws instead of returning a record that was not saved.
            if (diag_AddedCount == 0)
            {
                throw new Exception("AddDiagnosis did not modify any rows");
            }
            return diag;
        }
    }
}
