/*
 * Lookup tables between UI Automation property and control type constant names and their integer
 * ids, built by reflecting over the public static fields of UIA_PropertyIds and
 * UIA_ControlTypeIds.
 */
using System.Text.Json;
using UIAutomationClient;

namespace FinderChannel
{
    public static class NameMappings
    {
        static IReadOnlyDictionary<T, U> AsDict<T, U>(this IEnumerable<(T, U)> listOfValueTuples)
        {
            return listOfValueTuples.ToDictionary(tuple => tuple.Item1, tuple => tuple.Item2);
        }

        public static IReadOnlyDictionary<U, T> Reverse<T, U>(this IReadOnlyDictionary<T, U> dict)
        {
            // The values must be distinct, because a repeated value makes ToDictionary throw.
            return dict.ToDictionary(pair => pair.Value, pair => pair.Key);
        }

        /// <summary>
        /// Keys are field names such as "UIA_NamePropertyId". AutomationFinder looks up
        /// caller-supplied property names here.
        /// </summary>
        public static IReadOnlyDictionary<string, int> PropertyNameToId = typeof(UIA_PropertyIds).StaticFields<int>().AsDict();
        /// <summary>
        /// Static initializers run in textual order, so the forward table already exists when it is
        /// reversed here.
        /// </summary>
        public static IReadOnlyDictionary<int, string> PropertyIdToName = PropertyNameToId.Reverse();

        /// <summary>
        /// Keys are the constant field names of UIA_ControlTypeIds, such as "UIA_ButtonControlTypeId".
        /// </summary>
        public static IReadOnlyDictionary<string, int> ControlTypeToId = typeof(UIA_ControlTypeIds).StaticFields<int>().AsDict();
        /// <summary>
        /// Maps a control type id back to its field name.
        /// </summary>
        public static IReadOnlyDictionary<int, string> IdToControlType = ControlTypeToId.Reverse();

    }
}
