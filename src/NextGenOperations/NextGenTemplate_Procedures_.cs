/*
 * Both methods act on the same template field, EncounterSheet001: one expects it as a data-sheet
 * field and one refreshes it.
 */
using System;

using NextGenOperations;

namespace NextGenOperations {
	internal static class NextGenTemplate_Procedures_ {
		public static void ExpectFields(nint doc) {
			NextGenApi.CTemplateDoc_ExpectField(doc, "EncounterSheet001", NextGenApi._RUNTIME_CLASS_CDataSheetField);
		}


		public static void RefreshPerformedTodayGrid(nint doc) {
			NextGenApi.CTemplateDoc_RefreshDataSheetField(doc, "EncounterSheet001");
		}
	}
}
