using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using UIAutomationClient;

namespace FinderChannel
{
    /// <summary>
    /// Shared UI Automation state created once per process on first use of this class.
    /// </summary>
    public static class AutomationGlobals
    {
        /// <summary>
        /// Compare two automation element, ignoring runtime id and cache.
        /// Useful for identifying if two element objects refer to the same underlying element.
        /// </summary>
        public static bool CompareElements(IUIAutomationElement e1, IUIAutomationElement e2)
        {
            // The COM call returns a nonzero integer when both objects refer to the same element.
            return Auto.CompareElements(e1, e2) != 0;
        }
        public static IUIAutomation Auto = new CUIAutomationClass();
        public static IUIAutomationElement Root = Auto.GetRootElement();
        public static IUIAutomationCondition TrueCondition = Auto.CreateTrueCondition();
        /// <summary>
        /// The raw view walker visits every element, not only control or content ones.
        /// </summary>
        public static IUIAutomationTreeWalker TreeWalker = Auto.RawViewWalker;
        public static IUIAutomationCondition TreeFilter = Auto.RawViewCondition;
    }
}
