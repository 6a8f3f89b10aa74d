/*
 * Looks up the procedure rows recorded for one encounter, skips rows whose delete flag is 'Y', and
 * returns each as a description-and-code pair.
 */
namespace NextGenOperations
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    internal static partial class NextGenApi
    {
        public static List<object> GetEncounterProcedures(string encounterId)
        {
            // ToList reads every row before the reader and client are disposed; an unmaterialized
            // Select would be enumerated after disposal.
            using (var db = CreateDatabaseClient())
                using (var r = NewSmartDataReader(db, "SELECT service_item_desc, cpt4_code_id FROM [dbo].[patient_procedure] WHERE enc_id = encounter_id_ AND delete_ind <> 'Y'", new object[]
                {
                    Util.New( _SmartParam, new object[] { "encounter_id_", encounterId } )
                })) return ((IEnumerable<dynamic>)r).Select(new Func<dynamic, dynamic>(f => new { cpt_code_description = (string)f[0].ToString(), cpt_code = (string)f[1].ToString() })).ToList<dynamic>();
        }
    }
}
