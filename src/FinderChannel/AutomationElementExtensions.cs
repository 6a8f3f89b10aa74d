/*
 * Extension helpers over UI Automation COM elements: they turn element arrays into sequences, read
 * an element's value with a name fallback, fetch the legacy accessible pattern, and convert
 * rectangles.
 */
using System.Runtime.CompilerServices;
using System.Windows.Automation;
using UIAutomationClient;

namespace FinderChannel
{
    public static class AutomationElementExtensions
    {
        /// <summary>
        /// A null array yields an empty sequence. Elements are fetched lazily, one GetElement call
        /// per index as the caller iterates.
        /// </summary>
        public static IEnumerable<IUIAutomationElement> AsIterable(this IUIAutomationElementArray? array)
        {
            if (array != null)
                for (int i = 0; i < array.Length; i++) yield return array.GetElement(i);
        }

        public static string GetValue(this IUIAutomationElement element)
        {
            // The pattern id is cast from AutomationPatternIdentifier. A null pattern means the
            // element has no value, so its name is used instead.
            var valuePattern = (IUIAutomationValuePattern)element.GetCurrentPattern((int)AutomationPatternIdentifier.Value);

            if (valuePattern != null)
            {
                return valuePattern.CurrentValue;
            }
            else
            {
                return element.CurrentName;
            }
        }

        public static IUIAutomationLegacyIAccessiblePattern GetLegacyAccessiblePattern(this IUIAutomationElement element)
        {
            int patternId = (int)AutomationPatternIdentifier.LegacyAccessible;
            // May return null. SelectGridRow checks for that before use.
            return (IUIAutomationLegacyIAccessiblePattern)element.GetCurrentPattern(patternId);
        }

        public static (int, int, int, int) ToTuple(this tagRECT rect)
        {
            // Converts edges to (x, y, width, height). For example, left 10, top 20, right 110,
            // bottom 70 gives (10, 20, 100, 50).
            return (rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
        }
    }
}
