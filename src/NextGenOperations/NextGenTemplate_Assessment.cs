/*
 * Reads and writes one diagnosis entry of an encounter through two stored procedures:
 * ngkbm_get_aipd_data reads it and ngkbm_update_aipd writes it. GetAipdData returns three of the
 * stored values. AddAipdData writes a new entry from three caller values and fills the remaining
 * columns with fixed blanks. DeleteAipdData and UpdateAipdData each run a single batch that first
 * reads the full current entry into local SQL variables and then passes it back to the write
 * procedure, so columns the caller does not supply keep their stored values. The methods share no
 * fields, and each sends its own SQL text with named placeholders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NextGenOperations
{
    /// <summary>
    /// Each placeholder token in the SQL text, such as encounter_id_, has an argument of the same
    /// name built with Util.New and NextGenApi._SmartParam. When one of the two is renamed, the
    /// other must be renamed with it.
    /// </summary>
    internal static class NextGenTemplate_Assessment
    {
        public static void GetAipdData(string encounterId, string diagnosisId, out string assessment, out string diagnosisCode, out string impression)
        {
            // Nested using blocks dispose the reader first and then the client when reading ends.
            // INSERT INTO @R EXEC requires the procedure's result set to match the four columns of
            // @R, or SQL Server raises an error. TOP (1) has no ORDER BY, so which row is taken
            // from several is not defined. If @R is empty, @impression keeps its declared NULL.
            using (var client = NextGenApi.CreateDatabaseClient())
            using (var table = NextGenApi.NewSmartDataReader(client, @"
                DECLARE
                    @assessment VARCHAR(255),
                    @diagnosis_code VARCHAR(10),
                    @status VARCHAR(60),
                    @severity VARCHAR(60),
                    @side VARCHAR(9),
                    @site VARCHAR(60),
                    @axis VARCHAR(10),
                    @episode VARCHAR(100),
                    @chronic_ind VARCHAR(1),
                    @hcc_id VARCHAR(20),
                    @rxhcc_id VARCHAR(20),
                    @differential_diagnosis VARCHAR(1000),
                    @chief_complaint VARCHAR(190),
                    @impression VARCHAR(MAX),
                    @patient_plan VARCHAR(MAX),
                    @provider_plan VARCHAR(MAX),
                    @plan_orders VARCHAR(MAX);

                DECLARE @R TABLE (
                    impression VARCHAR(MAX),
                    patient_plan VARCHAR(MAX),
                    provider_plan VARCHAR(MAX),
                    plan_orders VARCHAR(MAX)
                );

                INSERT INTO @R
                EXEC [dbo].[ngkbm_get_aipd_data]
                    @design = 0,
                    @enc_id = encounter_id_,
                    @diagnosis_uniq_id = diagnosis_id_,
                    @assessment = @assessment OUTPUT,
                    @diagnosis_code = @diagnosis_code OUTPUT,
                    @status = @status OUTPUT,
                    @severity = @severity OUTPUT,
                    @side = @side OUTPUT,
                    @site = @site OUTPUT,
                    @axis = @axis OUTPUT,
                    @episode = @episode OUTPUT,
                    @chronic_ind = @chronic_ind OUTPUT,
                    @hcc_id = @hcc_id OUTPUT,
                    @rxhcc_id = @rxhcc_id OUTPUT,
                    @differential_diagnosis = @differential_diagnosis OUTPUT,
                    @chief_complaint = @chief_complaint OUTPUT;

                SELECT TOP (1)
                    @impression = impression,
                    @patient_plan = patient_plan,
                    @provider_plan = provider_plan,
                    @plan_orders = plan_orders
                FROM @R;

                SELECT @assessment, @diagnosis_code, @impression;
                ",
                Util.New(NextGenApi._SmartParam, "encounter_id_", encounterId),
                Util.New(NextGenApi._SmartParam, "diagnosis_id_", diagnosisId)))
            {
                // The closing SELECT of variables has no FROM clause, so it yields exactly one row
                // even when @R is empty, and First finds a row unless the batch itself fails.
                dynamic row = ((IEnumerable<dynamic>)table).First();
                // Columns are read by position in the order of that SELECT: 0 is the assessment, 1
                // the diagnosis code and 2 the impression. Reordering the SELECT list changes
                // which out parameter receives which value.
                assessment = (string)row[0].ToString();
                diagnosisCode = (string)row[1].ToString();
                // When @R had no row, @impression is still NULL at this point, and the resulting
                // text depends on how the reader represents a database null.
                impression = (string)row[2].ToString();
            }
        }

        /// <summary>
        /// Writes a new entry without reading anything first. The caller's assessment, diagnosis
        /// code and impression are sent. Side, site, axis, episode, differential diagnosis and
        /// chief complaint go as empty strings, the three plan columns and status go as NULL, and
        /// chk_chronic goes as 'N'.
        /// </summary>
        public static void AddAipdData(string enterpriseId, string practiceId, string personId, string encounterId, string userId, string diagnosisId, string assessment, string diagnosisCode, string impression)
        {
            // The same diagnosis_code_ value feeds both @diagnosis_key and @diagnosis_code. A null
            // impression is sent as an empty string through the ?? below, whereas a null
            // assessment or diagnosis code is passed on as given.
            NextGenApi.DbExecuteNonQuery(@"
                EXEC [dbo].[ngkbm_update_aipd]
                    @pi_enterprise_id = enterprise_id_,
                    @pi_practice_id = practice_id_,
                    @person_id = person_id_,
                    @enc_id = encounter_id_,
                    @user_id = user_id_,
                    @diagnosis_uniq_id = diagnosis_id_,
                    @assessment = assessment_,
                    @diagnosis_key = diagnosis_code_,
                    @diagnosis_code = diagnosis_code_,
                    @side = '',
                    @site = '',
                    @axis = '',
                    @episode = '',
                    @impression = impression_,
                    @differential_diagnosis = '',
                    @chief_complaint = '',
                    @patient_plan = NULL,
                    @provider_plan = NULL,
                    @plan_orders = NULL,
                    @add_edit_remove = 'A',
                    @status = NULL,
                    @chk_chronic = 'N';
                ",
                Util.New(NextGenApi._SmartParam, "enterprise_id_", enterpriseId),
                Util.New(NextGenApi._SmartParam, "practice_id_", practiceId),
                Util.New(NextGenApi._SmartParam, "person_id_", personId),
                Util.New(NextGenApi._SmartParam, "encounter_id_", encounterId),
                Util.New(NextGenApi._SmartParam, "user_id_", userId),
                Util.New(NextGenApi._SmartParam, "diagnosis_id_", diagnosisId),
                Util.New(NextGenApi._SmartParam, "assessment_", assessment),
                Util.New(NextGenApi._SmartParam, "diagnosis_code_", diagnosisCode),
                Util.New(NextGenApi._SmartParam, "impression_", impression ?? ""));
        }

        public static void DeleteAipdData(string enterpriseId, string practiceId, string personId, string encounterId, string userId, string diagnosisId)
        {
            // Reading and writing happen in one batch, so ngkbm_update_aipd receives exactly what
            // ngkbm_get_aipd_data returned earlier in the same call. If the read leaves @R empty,
            // @impression and the plan variables stay NULL and are passed on as NULL.
            NextGenApi.DbExecuteNonQuery(@"
                DECLARE
                    @assessment VARCHAR(255),
                    @diagnosis_code VARCHAR(10),
                    @status VARCHAR(60),
                    @severity VARCHAR(60),
                    @side VARCHAR(9),
                    @site VARCHAR(60),
                    @axis VARCHAR(10),
                    @episode VARCHAR(100),
                    @chronic_ind VARCHAR(1),
                    @hcc_id VARCHAR(20),
                    @rxhcc_id VARCHAR(20),
                    @differential_diagnosis VARCHAR(1000),
                    @chief_complaint VARCHAR(190),
                    @impression VARCHAR(MAX),
                    @patient_plan VARCHAR(MAX),
                    @provider_plan VARCHAR(MAX),
                    @plan_orders VARCHAR(MAX);

                DECLARE @R TABLE (
                    impression VARCHAR(MAX),
                    patient_plan VARCHAR(MAX),
                    provider_plan VARCHAR(MAX),
                    plan_orders VARCHAR(MAX)
                );

                INSERT INTO @R
                EXEC [dbo].[ngkbm_get_aipd_data]
                    @design = 0,
                    @enc_id = encounter_id_,
                    @diagnosis_uniq_id = diagnosis_id_,
                    @assessment = @assessment OUTPUT,
                    @diagnosis_code = @diagnosis_code OUTPUT,
                    @status = @status OUTPUT,
                    @severity = @severity OUTPUT,
                    @side = @side OUTPUT,
                    @site = @site OUTPUT,
                    @axis = @axis OUTPUT,
                    @episode = @episode OUTPUT,
                    @chronic_ind = @chronic_ind OUTPUT,
                    @hcc_id = @hcc_id OUTPUT,
                    @rxhcc_id = @rxhcc_id OUTPUT,
                    @differential_diagnosis = @differential_diagnosis OUTPUT,
                    @chief_complaint = @chief_complaint OUTPUT;

                SELECT TOP (1)
                    @impression = impression,
                    @patient_plan = patient_plan,
                    @provider_plan = provider_plan,
                    @plan_orders = plan_orders
                FROM @R;

                EXEC [dbo].[ngkbm_update_aipd]
                    @pi_enterprise_id = enterprise_id_,
                    @pi_practice_id = practice_id_,
                    @person_id = person_id_,
                    @enc_id = encounter_id_,
                    @user_id = user_id_,
                    @diagnosis_uniq_id = diagnosis_id_,
                    @assessment = @assessment,
                    @diagnosis_key = @diagnosis_code,
                    @diagnosis_code = @diagnosis_code,
                    @side = @side,
                    @site = @site,
                    @axis = @axis,
                    @episode = @episode,
                    @impression = @impression,
                    @differential_diagnosis = @differential_diagnosis,
                    @chief_complaint = @chief_complaint,
                    @patient_plan = @patient_plan,
                    @provider_plan = @provider_plan,
                    @plan_orders = @plan_orders,
                    @add_edit_remove = 'D',
                    @status = @status,
                    @chk_chronic = @chronic_ind;
                ",
                Util.New(NextGenApi._SmartParam, "enterprise_id_", enterpriseId),
                Util.New(NextGenApi._SmartParam, "practice_id_", practiceId),
                Util.New(NextGenApi._SmartParam, "person_id_", personId),
                Util.New(NextGenApi._SmartParam, "encounter_id_", encounterId),
                Util.New(NextGenApi._SmartParam, "user_id_", userId),
                Util.New(NextGenApi._SmartParam, "diagnosis_id_", diagnosisId));
        }

        public static void UpdateAipdData(string enterpriseId, string practiceId, string personId, string encounterId, string userId, string diagnosisId, string assessment, string diagnosisCode, string impression)
        {
            // The SET lines run after the read, so the caller's three values win over the stored
            // ones; if they were placed before the read, the OUTPUT parameters would overwrite
            // them. Apart from those SET lines and 'U' in place of 'D', the batch is the same as
            // DeleteAipdData's. assessment_ is assigned into a VARCHAR(255) variable and
            // diagnosis_code_ into a VARCHAR(10) variable, so SQL Server cuts longer input to
            // those lengths on assignment.
            NextGenApi.DbExecuteNonQuery(@"
                DECLARE
                    @assessment VARCHAR(255),
                    @diagnosis_code VARCHAR(10),
                    @status VARCHAR(60),
                    @severity VARCHAR(60),
                    @side VARCHAR(9),
                    @site VARCHAR(60),
                    @axis VARCHAR(10),
                    @episode VARCHAR(100),
                    @chronic_ind VARCHAR(1),
                    @hcc_id VARCHAR(20),
                    @rxhcc_id VARCHAR(20),
                    @differential_diagnosis VARCHAR(1000),
                    @chief_complaint VARCHAR(190),
                    @impression VARCHAR(MAX),
                    @patient_plan VARCHAR(MAX),
                    @provider_plan VARCHAR(MAX),
                    @plan_orders VARCHAR(MAX);

                DECLARE @R TABLE (
                    impression VARCHAR(MAX),
                    patient_plan VARCHAR(MAX),
                    provider_plan VARCHAR(MAX),
                    plan_orders VARCHAR(MAX)
                );

                INSERT INTO @R
                EXEC [dbo].[ngkbm_get_aipd_data]
                    @design = 0,
                    @enc_id = encounter_id_,
                    @diagnosis_uniq_id = diagnosis_id_,
                    @assessment = @assessment OUTPUT,
                    @diagnosis_code = @diagnosis_code OUTPUT,
                    @status = @status OUTPUT,
                    @severity = @severity OUTPUT,
                    @side = @side OUTPUT,
                    @site = @site OUTPUT,
                    @axis = @axis OUTPUT,
                    @episode = @episode OUTPUT,
                    @chronic_ind = @chronic_ind OUTPUT,
                    @hcc_id = @hcc_id OUTPUT,
                    @rxhcc_id = @rxhcc_id OUTPUT,
                    @differential_diagnosis = @differential_diagnosis OUTPUT,
                    @chief_complaint = @chief_complaint OUTPUT;

                SELECT TOP (1)
                    @impression = impression,
                    @patient_plan = patient_plan,
                    @provider_plan = provider_plan,
                    @plan_orders = plan_orders
                FROM @R;

                SET @assessment = assessment_;
                SET @diagnosis_code = diagnosis_code_;
                SET @impression = impression_;

                EXEC [dbo].[ngkbm_update_aipd]
                    @pi_enterprise_id = enterprise_id_,
                    @pi_practice_id = practice_id_,
                    @person_id = person_id_,
                    @enc_id = encounter_id_,
                    @user_id = user_id_,
                    @diagnosis_uniq_id = diagnosis_id_,
                    @assessment = @assessment,
                    @diagnosis_key = @diagnosis_code,
                    @diagnosis_code = @diagnosis_code,
                    @side = @side,
                    @site = @site,
                    @axis = @axis,
                    @episode = @episode,
                    @impression = @impression,
                    @differential_diagnosis = @differential_diagnosis,
                    @chief_complaint = @chief_complaint,
                    @patient_plan = @patient_plan,
                    @provider_plan = @provider_plan,
                    @plan_orders = @plan_orders,
                    @add_edit_remove = 'U',
                    @status = @status,
                    @chk_chronic = @chronic_ind;
                ",
                Util.New(NextGenApi._SmartParam, "enterprise_id_", enterpriseId),
                Util.New(NextGenApi._SmartParam, "practice_id_", practiceId),
                Util.New(NextGenApi._SmartParam, "person_id_", personId),
                Util.New(NextGenApi._SmartParam, "encounter_id_", encounterId),
                Util.New(NextGenApi._SmartParam, "user_id_", userId),
                Util.New(NextGenApi._SmartParam, "diagnosis_id_", diagnosisId),
                Util.New(NextGenApi._SmartParam, "assessment_", assessment),
                Util.New(NextGenApi._SmartParam, "diagnosis_code_", diagnosisCode),
                Util.New(NextGenApi._SmartParam, "impression_", impression ?? ""));
        }

    }
}
