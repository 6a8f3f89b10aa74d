/*
 * Registers and refreshes one data-sheet field of a template document, and both steps use the same
 * field name.
 */
using System;

namespace NextGenOperations
{
    internal static class NextGenTemplate_fts_soap
    {
        public static void ExpectFields(IntPtr doc)
        {
            NextGenApi.CTemplateDoc_ExpectField(doc, "ngkbm_udg_assessmentandplan", NextGenApi._RUNTIME_CLASS_CDataSheetField);
        }

        /// <summary>
        /// Uses the same field name that ExpectFields registers.
        /// </summary>
        public static void RefreshAssessmentAndPlanGrid(IntPtr doc)
        {
            NextGenApi.CTemplateDoc_RefreshDataSheetField(doc, "ngkbm_udg_assessmentandplan");
        }
    }
}
