/*
 * Wraps diagnosis operations: building a diagnosis record for a contraindication check, showing
 * the drug interaction form, exporting a document, searching diagnoses through the
 * ng_search_diagnosis procedure, and reading code libraries, encounters and patient diagnoses.
 * Each method turns its string ids into the types the called members take, such as an int user id
 * or Guid library and encounter ids, and then forwards to a helper object made for that call. The
 * methods share no state. GetDiagnosisCodeLibId returns the library id as a string, which
 * SearchDiagnosis and IsKnownIcd10Code take back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NextGenOperations
{
    internal static partial class NextGenApi
    {
        public static IEnumerable<object> PerformContraindicationsCheckForNewDiagnosis(
            /* DrugInteractionManager */ object drugInteractionManager, string enterpriseId, string practiceId, string personId,
            string userId, string diagnosisCode, string description)
        {
            dynamic diagnosisData
                = Util.New(_DiagnosisData);

            // This sets the dynamic properties of types defined in dll
            diagnosisData.Icd9cmCodeId = diagnosisCode;
            diagnosisData.PersonId = personId;
            diagnosisData.EnterpriseId = enterpriseId;
            diagnosisData.PracticeId = practiceId;
            // int.Parse throws if userId is not numeric, so a bad id fails here before the
            // interaction manager is called.
            diagnosisData.CreatedBy = int.Parse(userId);
            diagnosisData.Description = description;

            // IDG Call
            return drugInteractionManager.Call<IEnumerable<object>>(_DrugInteractionManager_PerformContraindicationsCheckForNewDiagnosis,
                    (object)diagnosisData, false
                );
        }

        // This is the popup including medication conflicts or contraindications
        public static void DisplayDrugInteractionForm(string enterpriseId, string practiceId, string personId, string userId, string providerId, IList problems)
        {
            var environment = CreateMedsEnvironment(enterpriseId, practiceId, personId, userId, providerId);

            // Copying the list into an ArrayList and converting it to a _DrugInteractionProblem
            // array gives a typed array, so every element must already be of that type.
            var problems_ = new ArrayList(problems).ToArray(_DrugInteractionProblem);

            // The form runs through Util.RunAsync and this method does not wait for it, so
            // failures of that run reach the caller only through the Util.Dbg handler given here.
            Util.Catch(
                Util.RunAsync(SynchronizationContext.Current, () => Util.New(_DrugInteractionHelper).Call(_DrugInteractionHelper_DisplayDURForm, environment, problems_, "Medication Name")),
                ex => Util.Dbg($"Error displaying drug interaction form: {ex}"));
        }

        public static void ExportDocumentToFile(string documentId, string format, string outputPath)
        {
            // The format text is mapped to an export format enum value before Export is called.
            var fmt = Util.CheckedGetEnumValue(_DocumentExport_enumExportFileFormat, format);

            Util.Call(_DocumentExport_Export, documentId, outputPath, fmt);
        }

        public static List<object> SearchDiagnosis(string enterpriseId, string practiceId, string personId, string userId, string diagnosisCodeLibId, DateTime encounterDateTime, string term)
        {
            using (var con = CreateDatabaseClient())
            using (var results = NewSmartDataReader(con,
                "ng_search_diagnosis",
                _SmartParam.New("pi_search", term),
                _SmartParam.New("pi_encounter_date", encounterDateTime),
                _SmartParam.New("pi_billing_search", "N"),
                _SmartParam.New("pi_patient_id", personId),
                _SmartParam.New("pi_user", userId),
                _SmartParam.New("pi_diag_lib_id", diagnosisCodeLibId),
                _SmartParam.New("pi_practice_id", practiceId),
                _SmartParam.New("pi_kbm_search", "N"),
                _SmartParam.New("pi_enterprise_id", enterpriseId)))
            {
                // ToList reads every row before the using blocks dispose the reader and
                // connection. Each row keeps only its ICD and TERM columns, as strings.
                return ((IEnumerable<dynamic>)results)
                    .Select(r => new { Code = ((string)r["ICD"].ToString()), Name = ((string)r["TERM"].ToString()) })
                    .Cast<object>().ToList();
            }
        }

        /// <summary>
        /// The Guid is returned as a string, and IsKnownIcd10Code turns it back into a Guid.
        /// </summary>
        public static string GetDiagnosisCodeLibId(string practiceId)
        {
            // IDG Call
            return _PracticeDao.New().Call<Guid>(_PracticeDao_GetDiagnosisCodeLibId, practiceId).ToString();
        }

        public static bool IsKnownIcd10Code(string diagnosisCodeLibId, string icd10Code)
        {
            // The code is known when the picklist count for the ICD-10 type is above zero. A
            // library id that is not a valid Guid throws here.
            return _ProblemDao.New()
                .Call<int>(_ProblemDao_GetNumOfPickListDiagnoses, icd10Code, new Guid(diagnosisCodeLibId), _IcdType_ICD10) > 0;
        }

        public static dynamic GetEncounterData(string encounterId)
        {
            return _EncounterDbHelper.New().Call(_EncounterDbHelper_GetEncounterBasicInfo, encounterId);
        }

        public static List<dynamic> GetEncounterDiagnosesBasicData(string practiceId, string encounterId)
        {
            // new Guid(encounterId) throws on a malformed id, and ToList reads all results at
            // once.
            return _DiagnosisDbHelper.New()
                    .Call<IEnumerable>(_DiagnosisDbHelper_GetEncounterPatientDiagnoses, practiceId, new Guid(encounterId), false)
                    .Cast<dynamic>().ToList();
        }

        public static dynamic GetDiagnosisData(string personId, string id)
        {
            return _DiagnosisDbHelper.New().Call(_DiagnosisDbHelper_GetPatientDiagnosisDetail, personId, id);
        }
    }
}
