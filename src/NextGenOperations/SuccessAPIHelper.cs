/*
 * Gates events to ObleraSuccessAPISender on a configured injection identifier. Configure parses a
 * JSON object and stores the identifier in a shared static dictionary. ObleraSendEvent snapshots
 * that dictionary under the same type lock, adds a status entry to the snapshot and sends it as
 * JSON with the component name and message. It sends nothing until Configure has stored an
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using ObleraSucessAPIEventSenderDotNet;

namespace NextGenOperations
{
    internal class SuccessAPIHelper
    {
        private static string nextGenOperationsComponent = "NextGenOperations";
        /// <summary>
        /// Shared by Configure and ObleraSendEvent; the code here only ever writes the injection
        /// identifier into it, and once set it is overwritten but never removed.
        /// </summary>
        private static Dictionary<string, string> context = new Dictionary<string, string>();
        internal enum Status
        {
            STARTED,
            IN_PROGRESS,
            SUCCESS,
            FAILURE
        }

        internal static void Configure(string configuration)
        {
            // Locking on the type serializes concurrent Configure calls and ObleraSendEvent's copy.
            lock (typeof(SuccessAPIHelper))
            {
                try
                {
                    Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(configuration);
                    // Only a string value is stored: for a numeric value the pattern fails and any
                    // earlier identifier stays, while a parse error or a null result from the text
                    // "null" ends in the catch and is only traced.
                    if (dict.ContainsKey(ObleraSuccessAPISender.SUCCESS_API_INJECTION_IDENTIFIER) && dict[ObleraSuccessAPISender.SUCCESS_API_INJECTION_IDENTIFIER] is string value)
                    {
                        context[ObleraSuccessAPISender.SUCCESS_API_INJECTION_IDENTIFIER] = value;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"[NextGenOperations] [ERROR] Failed to configure success API: {e}");
                }
            }
        }

        internal static void ObleraSendEvent(string message, Status status)
        {
            // Create a copy of the context dictionary
            Dictionary<string, string> contextCopy;
            lock (typeof(SuccessAPIHelper))
            {
                // Copying under the lock lets the status entry be added and the JSON built without
                // holding the lock or changing the shared dictionary.
                contextCopy = new Dictionary<string, string>(context);
            }
            
            // Check if the injection identifier exists in the copy
            if (!contextCopy.ContainsKey(ObleraSuccessAPISender.SUCCESS_API_INJECTION_IDENTIFIER))
            {
                // Success API code is not to be run without proper identifier
                return;
            }

            // For example, FAILURE puts FAILURE_STATUS under the SUCCESS_API_STATUS key, so the
            // sent JSON carries both the identifier and that status.
            switch (status)
            {
                case Status.STARTED:
                    contextCopy[ObleraSuccessAPISender.SUCCESS_API_STATUS] = ObleraSuccessAPISender.STARTED_STATUS;
                    break;
                case Status.IN_PROGRESS:
                    contextCopy[ObleraSuccessAPISender.SUCCESS_API_STATUS] = ObleraSuccessAPISender.IN_PROGRESS_STATUS;
                    break;
                case Status.FAILURE:
                    contextCopy[ObleraSuccessAPISender.SUCCESS_API_STATUS] = ObleraSuccessAPISender.FAILURE_STATUS;
                    break;
                case Status.SUCCESS:
                    contextCopy[ObleraSuccessAPISender.SUCCESS_API_STATUS] = ObleraSuccessAPISender.SUCCESS_STATUS;
                    break;
            }

            ObleraSuccessAPISender.SendObleraEvent(nextGenOperationsComponent, message, JsonConvert.SerializeObject(contextCopy));
        }
    }
}
