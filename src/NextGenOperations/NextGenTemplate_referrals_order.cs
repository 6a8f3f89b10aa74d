using System;
using System.Collections.Generic;
using System.Linq;

namespace NextGenOperations
{
	/// <summary>
	/// Static helpers for one template's fields: each method addresses fields by fixed name, so
	/// renaming a field means changing every string that carries it.
	/// </summary>
	internal static class NextGenTemplate_referrals_order
	{
		// Field registration

		/// <summary>
		/// Register all fields this template uses for reading and writing.
		/// </summary>
		public static void ExpectFields(IntPtr doc)
		{
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_specialty_code", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.opt_clear_specialty", NextGenApi._RUNTIME_CLASS_CRadioField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.opt_referral_type", NextGenApi._RUNTIME_CLASS_CRadioField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "local.txt_refer_to_specialty", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_code_value", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_code_system", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "local.txt_ng_speciality_code", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_last_name", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_first_name", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_degree", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_address_1", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_address_2", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_address_city", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_address_state", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_address_zip", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_phone", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_fax", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_physican", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_refer_to_provider_id", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_code_1", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_diagnosis_1", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_code_2", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_diagnosis_2", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_code_3", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_diagnosis_3", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_code_4", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_diagnosis_4", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_reason", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_appt_time_limit", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.apptTimeframe", NextGenApi._RUNTIME_CLASS_CEditField);
			NextGenApi.CTemplateDoc_ExpectField(doc, "referrals_order_.txt_act_comments", NextGenApi._RUNTIME_CLASS_CEditField);
		}
		// Generic read methods

		/// <summary>
		/// Read the order ID from the referral order document.
		/// Returns null if the field is empty.
		/// </summary>
		public static string ReadOrderId(IntPtr doc)
		{
			// This field is not in the ExpectFields list. Blank or whitespace-only values become
			// null.
			string value = NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.txt_order_id");
			return (string.IsNullOrWhiteSpace(value) ? null : value);
		}

		/// <summary>
		/// Read the selected provider from the referral order provider field.
		/// Returns an anonymous object with Provider_Id, First_Name, Last_Name properties,
		/// or null if no provider is selected.
		/// </summary>
		public static object ReadProvider(IntPtr doc)
		{
			string providerId = NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.txt_refer_to_provider_id");
			// A whitespace-only ID counts as no provider, and null is returned even when the name
			// fields are filled.
			if (!string.IsNullOrWhiteSpace(providerId))
			{
				return new
				{
					Provider_Id = providerId,
					First_Name = NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.txt_first_name"),
					Last_Name = NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.txt_last_name")
				};
			}
			return null;
		}

		/// <summary>
		/// Read the selected specialty from the referral order specialty field.
		/// Returns an anonymous object with Description property, or null if none selected.
		/// </summary>
		public static object ReadSpecialty(IntPtr doc)
		{
			string value = NextGenApi.CTemplateDoc_GetFieldValue(doc, "local.txt_refer_to_specialty");
			if (!string.IsNullOrWhiteSpace(value))
			{
				return new { Description = value };
			}
			return null;
		}

		/// <summary>
		/// Read diagnoses from the 4 diagnosis slots.
		/// Returns a list of 4 entries: an anonymous object with code and description
		/// properties for each non-empty slot, null for each empty slot.
		/// </summary>
		public static List<object> ReadDiagnoses(IntPtr doc)
		{
			// Always exactly four entries, in slot order, so index 0 is slot 1. A slot with a
			// description but a blank code reads as null.
			return Enumerable.Range(1, 4)
				.Select((i) =>
				{
					string code = NextGenApi.CTemplateDoc_GetFieldValue(doc, $"referrals_order_.txt_act_code_{i}");
					string description = NextGenApi.CTemplateDoc_GetFieldValue(doc, $"referrals_order_.txt_act_diagnosis_{i}");
					if (!string.IsNullOrWhiteSpace(code))
					{
						return new
						{
							code = code,
							description = description
						};
					}
					return null;
				})
				.Cast<object>()
				.ToList();
		}

		/// <summary>Read the clinical reason for referral.</summary>
		public static string ReadReason(IntPtr doc)
		{
			return NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.txt_act_reason");
		}

		/// <summary>Read the appointment time limit.</summary>
		public static string ReadTimeLimit(IntPtr doc)
		{
			return NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.txt_appt_time_limit");
		}

		/// <summary>Read additional comments.</summary>
		public static string ReadComments(IntPtr doc)
		{
			return NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.txt_act_comments");
		}

		// Generic write methods

		/// <summary>Set the referral type field to Specialty.</summary>
		public static void WriteReferralTypeSpecialty(IntPtr doc)
		{
			// Clearing first means the final "1" is always assigned as a change from empty, even
			// when the field already held "1".
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.opt_referral_type", "");
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.opt_referral_type", "1");
			// Waits for the template's action timer, so callers run their next writes only after
			// whatever the selection triggered has settled.
			NextGenApi.CTemplateView_WaitCActionManagerTimer(Mfc.GetDocumentFirstView(doc));
		}

		/// <summary>
		/// Set all specialty-related fields on the referral order.
		/// Accepts a specialty result from GetSpecialtyData.
		/// </summary>
		public static void WriteSpecialty(IntPtr doc, dynamic specialtyData)
		{
			// The specialty code is blanked before the clear option is toggled, so no stale code
			// survives into the new selection.
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_specialty_code", "");
			// Same empty-then-value pattern as the referral type: "F" is always written as a
			// change from empty.
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.opt_clear_specialty", "");
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.opt_clear_specialty", "F");
			// Must finish before the new values are written below, otherwise pending actions from
			// the clear could run after them and overwrite them.
			NextGenApi.CTemplateView_WaitCActionManagerTimer(Mfc.GetDocumentFirstView(doc));
			// specialtyData is dynamic, so a missing property fails only at run time; the shape
			// produced by GetSpecialtyData matches these names.
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "local.txt_refer_to_specialty", specialtyData.description);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_code_value", specialtyData.txt_qualifier_1);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_code_system", specialtyData.txt_qualifier_2);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "local.txt_ng_speciality_code", specialtyData.specialty_code);
			// Fired only after all four specialty fields hold their new values, so the pick event
			// sees a complete selection.
			NextGenApi.CTemplateDoc_FireFieldListPickEvent(doc, "local.txt_refer_to_specialty");
			NextGenApi.CTemplateView_WaitCActionManagerTimer(Mfc.GetDocumentFirstView(doc));
		}

		/// <summary>
		/// Set all provider-related fields on the referral order.
		/// Accepts a provider result from GetProviderData.
		/// </summary>
		public static void WriteProvider(IntPtr doc, dynamic providerData)
		{
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_last_name", providerData.last_name);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_first_name", providerData.first_name);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_degree", providerData.degree);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_address_1", providerData.address_line_1);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_address_2", providerData.address_line_2);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_address_city", providerData.city);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_address_state", providerData.state);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_address_zip", providerData.zip);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_phone", providerData.phone);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_fax", providerData.fax);
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_refer_to_provider_id", providerData.provider_id);
			// The pick event goes to the physician field, which is never assigned here; the
			// provider fields above must already be filled when it fires.
			NextGenApi.CTemplateDoc_FireFieldListPickEvent(doc, "referrals_order_.txt_refer_to_physican");
			NextGenApi.CTemplateView_WaitCActionManagerTimer(Mfc.GetDocumentFirstView(doc));
		}

		/// <summary>
		/// Write diagnosis codes and descriptions to the diagnosis slots, in order.
		/// Accepts a list of objects each with code and description properties;
		/// null entries clear their slot.
		/// </summary>
		public static void WriteDiagnoses(IntPtr doc, IEnumerable<object> diagnoses)
		{
			// Null entries become empty strings, so their slot is cleared rather than skipped.
			// Entry i goes to slot i + 1: a list of two touches only slots 1 and 2 and leaves 3
			// and 4 unchanged, and a fifth entry targets a "_5" field name.
			diagnoses
				.Select((d) => d ?? new { code = "", description = "" })
				.Select((d, i) => new
				{
					i = i,
					code = ((dynamic)d).code,
					description = ((dynamic)d).description
				})
				.ToList()
				.ForEach((d) =>
				{
					NextGenApi.CTemplateDoc_AssignFieldValue(doc, $"referrals_order_.txt_act_code_{d.i + 1}", d.code);
					NextGenApi.CTemplateDoc_AssignFieldValue(doc, $"referrals_order_.txt_act_diagnosis_{d.i + 1}", d.description);
				});
		}

		/// <summary>Write the clinical reason for referral.</summary>
		public static void WriteReason(IntPtr doc, string reason)
		{
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_act_reason", reason);
		}

		/// <summary>Write the appointment time limit.</summary>
		public static void WriteTimeLimit(IntPtr doc, string timeLimit)
		{
			// Assigning "" to a field that is already "" would not be a change, so a space is
			// written first; the clear below is then always a real change.
			if (NextGenApi.CTemplateDoc_GetFieldValue(doc, "referrals_order_.apptTimeframe") == "")
			{
				NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.apptTimeframe", " ");
			}
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.apptTimeframe", "");
			// The time limit is written only after apptTimeframe has been cleared.
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_appt_time_limit", timeLimit);
			NextGenApi.CTemplateView_WaitCActionManagerTimer(Mfc.GetDocumentFirstView(doc));
		}

		/// <summary>Write additional comments.</summary>
		public static void WriteComments(IntPtr doc, string comments)
		{
			NextGenApi.CTemplateDoc_AssignFieldValue(doc, "referrals_order_.txt_act_comments", comments);
		}

		// Template-specific data retrieval methods

		/// <summary>
		/// Query the specialty by description from the database.
		/// Returns an anonymous object with description, txt_qualifier_1, txt_qualifier_2,
		/// and specialty_code properties.
		/// </summary>
		public static dynamic GetSpecialtyData(string description)
		{
			using (IDisposable client = NextGenApi.CreateDatabaseClient())
			{
				// Every row of the procedure's result is read, and the description filter runs in
				// memory.
				using (IDisposable reader = NextGenApi.NewSmartDataReader(client, "ngkbm_dbp_specialty", new object[]
				{
					Util.New(NextGenApi._SmartParam, new object[] { "design", 0 })
				}))
				{
					return ((IEnumerable<dynamic>)reader)
						.Where((r) => (string)r["description"].ToString() == description)
						.Select((r) => new
						{
							description = (string)r["description"].ToString(),
							txt_qualifier_1 = (string)r["txt_qualifier_1"].ToString(),
							txt_qualifier_2 = (string)r["txt_qualifier_2"].ToString(),
							specialty_code = (string)r["specialty_code"].ToString()
						})
						.Single();
				}
			}
		}

		/// <summary>
		/// Query the provider by ID from the database.
		/// Returns an anonymous object with last_name, first_name, degree, address, phone,
		/// fax, and provider_id properties.
		/// </summary>
		public static dynamic GetProviderData(string providerId)
		{
			// Each call opens and disposes its own client; the result is copied into plain strings
			// before the reader closes.
			using (IDisposable client = NextGenApi.CreateDatabaseClient())
			{
				using (IDisposable reader = NextGenApi.NewSmartDataReader(client, @"
                SELECT last_name, first_name, degree, address_line_1, address_line_2, city, state, zip, phone, fax, provider_id
                    FROM [dbo].[provider_mstr]
                    WHERE provider_id = provider_id_
                ", new object[]
				{
					Util.New(NextGenApi._SmartParam, new object[] { "provider_id_", providerId })
				}))
				{
					return ((IEnumerable<dynamic>)reader)
						.Select((r) => new
						{
							last_name = (string)r["last_name"].ToString(),
							first_name = (string)r["first_name"].ToString(),
							degree = (string)r["degree"].ToString(),
							address_line_1 = (string)r["address_line_1"].ToString(),
							address_line_2 = (string)r["address_line_2"].ToString(),
							city = (string)r["city"].ToString(),
							state = (string)r["state"].ToString(),
							zip = (string)r["zip"].ToString(),
							phone = (string)r["phone"].ToString(),
							fax = (string)r["fax"].ToString(),
							provider_id = (string)r["provider_id"].ToString()
						})
						.Single();
				}
			}
		}
	}
}
