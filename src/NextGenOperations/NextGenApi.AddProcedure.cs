/*
 * Records one completed procedure for a patient encounter. It builds a request object and a
 * procedure object, copies the caller's IDs and service-item fields onto the procedure, and takes
 * connection settings from a short-lived database client. It then submits the request through
 * ProcessEPMEMRProcedure and throws if the return code is not the success value.
 */
using System;
using System.Data;
using Newtonsoft.Json;
 
namespace NextGenOperations
{
	static partial class NextGenApi
	{
		/// <summary>
		/// Every ID argument except userId must be non-null, because ToUpperInvariant is called on
		/// each. userId must be numeric text.
		/// </summary>
		public static void AddProcedure(string enterpriseId, 
			string practiceId,
			string userId,
			string personId,
			string encounterId, 
			string providerId,
			string locationId,
			DateTime serviceDate, 
			dynamic serviceItemData)
		{
			dynamic Request = Util.New(_NGEPMCBizModel);
			
			dynamic Procedure = Util.New(_NGEPMCPatProc);
			
			// Each call gets a new upper-case GUID, so calling this twice submits two distinct
			// procedures.
			Procedure.UniqID = Guid.NewGuid().ToString().ToUpperInvariant();
			
			Procedure.Action = Util.CheckedGetEnumValue(_NGEPMCBizModel_ActionModes, "ngActionInsert");
			
			Procedure.EnterpriseID = enterpriseId.ToUpperInvariant();
			
			Procedure.PracticeID = practiceId.ToUpperInvariant();
			
			Procedure.PersonID = personId.ToUpperInvariant();
			
			Procedure.EncID = encounterId.ToUpperInvariant();
			
			Procedure.ProviderID = providerId.ToUpperInvariant();
			
			Procedure.LocationID = locationId.ToUpperInvariant();

			Procedure.ServiceItemDesc = (string) serviceItemData.ServiceItemDescription;

			Procedure.ServiceItemID = (string) serviceItemData.ServiceItemId;
			Procedure.CPT4CodeID = (string) serviceItemData.CptCode;

			// All three dates are the same eight-digit year-month-day string, so the procedure
			// starts, ends and resolves on the service date.
			Procedure.ServiceDate = serviceDate.ToString("yyyyMMdd");
			Procedure.EndServiceDate = serviceDate.ToString("yyyyMMdd");
			Procedure.DateResolved = serviceDate.ToString("yyyyMMdd");

			Procedure.ProcedureStatus = "Completed"; 

			Procedure.SourceProductID = "EHR";
			
			Procedure.ServiceItemLibID = (string) serviceItemData.ServiceItemLibId;			
			
			Procedure.PlaceOfService = (string) serviceItemData.PlaceOfService;
			
			Procedure.Units = "1.00";
			
			// Units is fixed at 1.00, so Amount and UnitPrice both take the item's Price.
			Procedure.Amount = (string) serviceItemData.Price;
			
			Procedure.UnitPrice = (string) serviceItemData.Price;
			
			Procedure.PayerID = null;
			
			Procedure.SuppressBilling = serviceItemData.DefSuppressBillingInd;
			
			Procedure.Tooth = ""; 
			Procedure.Surface = ""; 
			Procedure.Quadrant = "";

			// The client is disposed as the block ends, so only the three copied strings outlive
			// it.
			using (IDisposable dc = CreateDatabaseClient())
			{
				Request.DSN = Util.GetValue<string>(dc, _IDatabaseClient_DataSourceName);
				Request.DBUser = Util.GetValue<string>(dc, _IDatabaseClient_NGUserName);
				Request.DBPassword = Util.GetValue<string>(dc, _IDatabaseClient_NGPassword);
			}
			
			Request.EnterpriseID = enterpriseId.ToUpperInvariant();
			
			Request.PracticeID = practiceId.ToUpperInvariant();
			
			Request.PersonID = personId.ToUpperInvariant();
			
			Request.EncID = encounterId.ToUpperInvariant();
			
			// A non-numeric userId throws FormatException here.
			Request.User = Convert.ToInt32(userId);
			
			Request.SourceApp = Util.CheckedGetEnumValue(_NGEPMCBizModel_SourceAppType, "ngSourceEMR");
			
			Request.Prompt = false;
			
			Request.SuppressAlerts = true;
			
			Request.DebugMode = false;

			Request.PatProc = Procedure;
						
			dynamic returnCode = Request.ProcessEPMEMRProcedure();

			// The check compares the return code's string form, so any other value, including an
			// unknown code, raises an error.
			if (returnCode.ToString() != "mmReturnCodeSuccess")
			{
				throw new Exception(string.Format("Error processing procedure: {0} {1}", returnCode, (string)Request.ErrorMessage));
			}

		}
	
	}
}
