/*
 * Exception thrown when a native window handle cannot be turned into a UI Automation element.
 */
using System;
using System.Security.Permissions;
using UIAutomationClient;

namespace FinderChannel
{
    public class AutomationElementCreationException : Exception
    {
        public AutomationElementCreationException(IntPtr handle) : base($"Could not create an automation element from handle [{handle}].") { }
    }
}
