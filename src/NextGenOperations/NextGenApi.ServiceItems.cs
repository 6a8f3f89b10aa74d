/*
 * Looks up billing data for one CPT code through calls into the financial layer and returns it as
 * an anonymous object. It fetches the service item library id for the encounter and location, then
 * asks a new transaction manager for the first matching service item. The result takes one of two
 * property sets, chosen by a not-found flag that the call hands back.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;

namespace NextGenOperations
{
    internal static partial class NextGenApi
    {
        public static object GetServiceItemDataByCptCode(string encounterId, string locationId, string practiceId, string providerId, string description, string code)
        {
            // This is fetched before the lookup so that both returned shapes carry the same
            // library id.
            var svcItemLib = Util.Call<string>(_CurrentEnv_GetServiceItemLibId, new object[] { encounterId, locationId });

            object newEFTM = Util.New(_EhrFinancialTransactionManager, Array.Empty<object>());
            // The order must match the invoked method's parameters. Slots 7 and 8 start as "" and
            // false and are read back after the call, as values it writes in place. The Guid
            // conversions throw on null or malformed ids.
            var parms = new object[]
            {
                code,
                new Guid(encounterId),
                new Guid(locationId),
                practiceId,
                DateTime.MinValue,
                Guid.Empty,
                new Guid(providerId),
                "",
                false
            };
            dynamic serviceItemDetails = Util.Call(newEFTM, _EhrFinancialTransactionManager_GetFirstServiceItemDataByCPT4CodeWith, parms);
            // The not-found flag is only read after this check, so the fallback shape also needs a
            // non-null result.
            if (serviceItemDetails == null)
            {
                throw new Exception("Could not find service item for CPT code " + code);
            }
            var svcitemIdForAlRules = (string)parms[7];
            var servItemNotFound = (bool)parms[8];

            // When the flag is set, the caller's code fills the code fields, the description goes
            // to ModifierId2, and CPT4CodeRequired is "N".
            if (servItemNotFound)
            {
                // Unlike the shape below, this one has no ModifierId1 property.
                return new
                {
                    ServiceItemLibId = svcItemLib,
                    ServiceItemId = "",
                    ServiceItemDescription = "",
                    PlaceOfService = "",
                    RevenueCode = "",
                    ModifierId2 = description,
                    ServiceItemCPT4Code = code,
                    CodingIdentifier = code,
                    CptCode = code,
                    Price = "",
                    DefSuppressBillingInd = false,
                    CPT4CodeRequired = "N"
                };
            }

            // Price comes from NonFacilityPrice when slot 7 came back as "99" and from Price
            // otherwise. CPT4CodeRequired is "Y" only when DefSuppressBillingInd is true.
            return new
            {
                ServiceItemLibId = svcItemLib,
                ServiceItemId = (string)serviceItemDetails.ServiceItemId.TrimEnd(),
                ServiceItemDescription = (string)serviceItemDetails.ServiceItemDescription,
                PlaceOfService = (string)serviceItemDetails.PlaceOfService,
                RevenueCode = (string)serviceItemDetails.RevenueCode,
                ModifierId1 = (string)serviceItemDetails.ModifierId1,
                ModifierId2 = (string)serviceItemDetails.ModifierId2,
                ServiceItemCPT4Code = (string)serviceItemDetails.CPT4Code.TrimEnd(),
                CodingIdentifier = (string)serviceItemDetails.CPT4Code.TrimEnd(),
                CptCode = (string)serviceItemDetails.CPT4Code.TrimEnd(),
                Price = (svcitemIdForAlRules == "99" ? ((string)serviceItemDetails.NonFacilityPrice.ToString()) : ((string)serviceItemDetails.Price.ToString())),
                DefSuppressBillingInd = (bool)serviceItemDetails.DefSuppressBillingInd,
                CPT4CodeRequired = (serviceItemDetails.DefSuppressBillingInd ? "Y" : "N")
            };
        }
    }
}
