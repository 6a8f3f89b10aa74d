/*
 * Finds and reads desktop UI elements through the UI Automation COM objects shared in
 * AutomationGlobals. Callers pass native window handles, and each handle is first turned into an
 * element. Searches then run over the desktop root's direct children or over one window's
 * descendants. Cache requests built from property ids, or from names looked up in NameMappings,
 * fetch each result's properties in one round trip. Grid helpers walk the raw view tree row by
 * row, and the text and URL readers use the managed System.Windows.Automation API, returning a
 * Result or an empty string on failure.
 */
using System.Windows.Automation;
using Oblera.Monad;
using UIAutomationClient;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FinderChannel
{
    public class AutomationFinder
    {
        /// <summary>
        /// Flag value passed to the legacy accessible Select call when a grid row is chosen.
        /// </summary>
        private const int SelectFlagTakeSelection = 2;

        public string[][] GetGridViewItems(IntPtr handle)
        {
            var auto = AutomationGlobals.Auto;
            // AutoElementFromHandle swallows creation errors, so a bad handle shows up here as
            // null.
            var gridView = AutoElementFromHandle(handle);
            if (gridView == null)
            {
                throw new Exception($"Cannot find grid({handle})");
            }

            List<string[]> rows = new List<string[]>();
            List<string> row = new List<string>();
            // Each direct child of the grid is taken as a row, and each child of a row as a cell,
            // in raw view order. Rows can have different lengths.
            WalkChildren(gridView, rowElement =>
            {
                WalkChildren(rowElement, itemElement =>
                {
                    row.Add(itemElement.GetValue());
                });
                // ToArray copies the cells, so clearing the shared buffer afterwards does not
                // affect rows already stored.
                rows.Add(row.ToArray());
                row.Clear();
            });

            return rows.ToArray();
        }

        public void SelectGridRow(IntPtr handle, int i)
        {
            var gridView = AutoElementFromHandle(handle);
            if (gridView == null)
            {
                throw new Exception($"Cannot find grid({handle})");
            }

            // The index is zero-based over raw view children. A negative or too-large index gives
            // null, which triggers the exception below.
            var row = GetChildByIndex(gridView, i);
            if (row == null)
            {
                throw new Exception($"missing row in grid({handle}): {i}");
            }

            IUIAutomationLegacyIAccessiblePattern accessiblePattern = row.GetLegacyAccessiblePattern();
            if (accessiblePattern == null)
            {
                throw new Exception("row element doesn't have legacy accessible pattern");
            }
            accessiblePattern.Select(SelectFlagTakeSelection);
        }

        void WalkChildren(IUIAutomationElement element, Action<IUIAutomationElement> action)
        {
            // The raw view walker visits every child, including elements that control and content
            // views would hide.
            var child = AutomationGlobals.TreeWalker.GetFirstChildElement(element);
            while (child != null)
            {
                action(child);
                child = AutomationGlobals.TreeWalker.GetNextSiblingElement(child);
            }
        }

        private IUIAutomationElement? GetChildByIndex(IUIAutomationElement parent, int index)
        {
            var i = 0;
            var child = AutomationGlobals.TreeWalker.GetFirstChildElement(parent);
            while (child != null)
            {
                if (i == index)
                {
                    return child;
                }
                child = AutomationGlobals.TreeWalker.GetNextSiblingElement(child);
                i++;
            }
            return null;
        }

        public Dictionary<string, object?> GetWindowAttributes(IntPtr windowHandle, List<string> attributesToFetch)
        {
            // Each name must be a key of NameMappings.PropertyNameToId, such as
            // "UIA_NamePropertyId". An unknown name throws a KeyNotFoundException before any
            // automation call.
            var cacheRequest = CreateCacheRequest(attributesToFetch);
            IUIAutomationElement? element = null;
            try
            {
                element = AutomationGlobals.Auto.ElementFromHandleBuildCache(windowHandle, cacheRequest);
            }
            catch (Exception)
            {
                // nothing to do
            }
            if (element == null)
            {
                // Any failure inside the try is reported only as this exception, and the original
                // error is discarded.
                throw new AutomationElementCreationException(windowHandle);
            }

            // Values come from the cache built above, so only the requested properties are
            // available. A name listed twice makes ToDictionary throw.
            return attributesToFetch.ToDictionary(key => key, key => element.GetCachedPropertyValue(NameMappings.PropertyNameToId[key]));
        }


        /// <summary>
        /// Handle, name and automation id of one match, all read from cached values.
        /// </summary>
        public record FindResult(IntPtr Handle, string Text, string AutomationId);

        public List<FindResult> FindTopMostWindows(int pid, string? classNameRegex, string? titleRegex, string? automationId)
        {
            var propertyIds = new List<int>() {
                UIA_PropertyIds.UIA_ClassNamePropertyId,
                UIA_PropertyIds.UIA_NativeWindowHandlePropertyId,
                UIA_PropertyIds.UIA_NamePropertyId, // the title for a window or text for labels
                UIA_PropertyIds.UIA_AutomationIdPropertyId,
             };
            var cacheRequest = CreateCacheRequest(propertyIds);
            var condition = CreateCondition(pid, automationId);
            // Only the root's direct children are searched, which gives the top-level windows. The
            // regex filters run afterwards on the cached class name and name.
            return AutomationGlobals.Root.FindAllBuildCache(TreeScope.TreeScope_Children, condition, cacheRequest)
                .AsIterable()
                .ToList()
                .Where(window => MatchesRegex(window.CachedClassName, classNameRegex))
                .Where(window => MatchesRegex(window.CachedName, titleRegex))
                .Select(window => new FindResult(window.CachedNativeWindowHandle, window.CachedName, window.CachedAutomationId)).ToList();
        }

        static IUIAutomationCondition CreateCondition(int pid, string? automationId)
        {
            var processCondition = AutomationGlobals.Auto.CreatePropertyCondition(
                UIA_PropertyIds.UIA_ProcessIdPropertyId,
                pid
            );
            // With an automation id, the result is an AND of the process and id conditions.
            // Without one, it matches by process only.
            if (automationId != null)
            {
                return AutomationGlobals.Auto.CreateAndCondition(
                        processCondition,
                    AutomationGlobals.Auto.CreatePropertyCondition(
                        UIA_PropertyIds.UIA_AutomationIdPropertyId,
                        automationId
                    )
                 );
            } else
            {
                return processCondition;
            };

        }


        public List<FindResult> FindInWindow(IntPtr windowHandle, string? classNameRegex, string? automationId)
        {
            var propertyIds = new List<int>() {
                UIA_PropertyIds.UIA_ClassNamePropertyId,
                UIA_PropertyIds.UIA_NativeWindowHandlePropertyId,
                UIA_PropertyIds.UIA_NamePropertyId, // the title for a window or text for labels
                UIA_PropertyIds.UIA_AutomationIdPropertyId,
             };
            var cacheRequest = CreateCacheRequest(propertyIds);
            var element = AutoElementFromHandle(windowHandle);
            if (element == null)
            {
                throw new AutomationElementCreationException(windowHandle);
            }

            // With no automation id, every descendant matches, and only the class name regex
            // narrows the results.
            var condition = automationId == null
                ? AutomationGlobals.Auto.CreateTrueCondition()
                : AutomationGlobals.Auto.CreatePropertyCondition(
                    UIA_PropertyIds.UIA_AutomationIdPropertyId, automationId);

            // Descendants include elements without a native window, and for those the cached
            // handle is zero.
            return element.FindAllBuildCache(TreeScope.TreeScope_Descendants, condition, cacheRequest)
                .AsIterable()
                .ToList()
                .Where(window => MatchesRegex(window.CachedClassName, classNameRegex))
                .Select(window => new FindResult(window.CachedNativeWindowHandle, window.CachedName, window.CachedAutomationId)).ToList();

        }

        private IUIAutomationCacheRequest CreateCacheRequest(List<string> propertyNames)
        {
            // Translates property names to ids and delegates to the id overload.
            return CreateCacheRequest(propertyNames.Select(name => NameMappings.PropertyNameToId[name]).ToList());
        }

        private IUIAutomationCacheRequest CreateCacheRequest(List<int> propertyIds)
        {
            var cacheRequest = AutomationGlobals.Auto.CreateCacheRequest();
            propertyIds.ToList().ForEach(id => cacheRequest.AddProperty(id));
            // Caching only the element itself and using AutomationElementMode_None means returned
            // elements hold no live reference. Callers must therefore read Cached properties only,
            // never Current ones.
            cacheRequest.TreeScope = TreeScope.TreeScope_Element;
            cacheRequest.AutomationElementMode = AutomationElementMode.AutomationElementMode_None;
            return cacheRequest;
        }

        public static Result<string, Exception> GetUrlByHandle(IntPtr handle)
        {
            try
            {
                System.Windows.Automation.AutomationElement element = AutomationElement.FromHandle(handle);
                AutomationPattern[] patterns = element.GetSupportedPatterns();
                // Only the first supported pattern is checked. If it is not Value, the call
                // returns the "URL not found" error, even when a Value pattern appears later in
                // the list.
                if (patterns.Length > 0)
                {
                    if (Automation.PatternName(patterns[0]) == "Value")
                    {
                        ValuePattern vp = (ValuePattern)element.GetCurrentPattern(patterns[0]);
                        ValuePattern.ValuePatternInformation current = vp.Current;
                        return Result<string, Exception>.Ok(current.Value.ToString());
                    }
                }
                return Result<string, Exception>.Err(new Exception("URL not found"));
            }
            catch (Exception error)
            {
                // Errors such as an invalid handle are returned as Err rather than thrown.
                return Result<string, Exception>.Err(error);
            }
        }

        public string GetUrl(IntPtr handle)
        {
            var result = GetUrlByHandle(handle);
            if (result.isOk())
            {
                return result.unwrap();
            }
            else
            {
                // Failure and an empty value both come back as "", so callers cannot tell them
                // apart.
                return "";
            }
        }

        public static Result<string, Exception> GetTextByHandle(IntPtr handle)
        {
            try
            {
                System.Windows.Automation.AutomationElement element = AutomationElement.FromHandle(handle);
                // The length -1 used below reads the whole document range without a character
                // limit.
                TextPattern? textPattern = element.GetCurrentPattern(TextPattern.Pattern) as TextPattern;
                
                if (textPattern is null) {
                    // Without a text pattern, the element's Value is used instead, through the URL
                    // reader.
                    return GetUrlByHandle(handle);
                }
                return Result<string, Exception>.Ok(textPattern.DocumentRange.GetText(-1));
            }
            catch (System.InvalidOperationException)
            {
                // Any InvalidOperationException in the try, including one from the managed pattern
                // lookup, falls back to the Value reader. Other exceptions become Err.
                return GetUrlByHandle(handle);
            }
            catch (Exception error)
            {
                return Result<string, Exception>.Err(error);
            }
        }

        public string GetText(IntPtr handle)
        {
            var result = GetTextByHandle(handle);
            if (result.isOk())
            {
                return result.unwrap();
            }
            else
            {
                // As with GetUrl, failure is returned as an empty string.
                return "";
            }
        }

        protected IUIAutomationElement? AutoElementFromHandle(IntPtr handle)
        {
            IUIAutomationElement? element = null;
            try
            {
                // Exceptions are swallowed, so callers receive null for any handle that cannot be
                // resolved.
                element = AutomationGlobals.Auto.ElementFromHandle(handle);
            }
            catch (Exception)
            {
                // nothing to do
            }
            return element;
        }

        public bool HasChildren(IntPtr handle, Dictionary<string, string> conditions)
        {
            var element = AutoElementFromHandle(handle);
            if (element == null)
            {
                return false;
            }
            var condition = CreateUIACondition(conditions);
            // The search covers all descendants, not only direct children, and stops at the first
            // match.
            return element.FindFirst(TreeScope.TreeScope_Descendants, condition) != null;
        }

        private static int GetControlTypeId(string controlType)
        {
            // For example, "Button" becomes "UIA_ButtonControlTypeId", which is looked up by
            // exact, case-sensitive field name on UIA_ControlTypeIds.
            var controlTypeName = "UIA_" + controlType + "ControlTypeId";
            var field = typeof(UIA_ControlTypeIds).GetField(controlTypeName);
            if (field == null)
            {
                throw new Exception("Unknown control type " + controlType);
            }
            return (int)field.GetValue(null);
        }

        private static IUIAutomationCondition CreateUIACondition(Dictionary<string, string> conditions)
        {
            var uiaConditions = new List<IUIAutomationCondition>();
            foreach (var condition in conditions)
            {
                var key = condition.Key;
                var value = condition.Value;
                // "ControlType" is the only accepted key. Any other key throws.
                if (key == "ControlType")
                {
                    uiaConditions.Add(AutomationGlobals.Auto.CreatePropertyCondition(
                        UIA_PropertyIds.UIA_ControlTypePropertyId, GetControlTypeId(value)));
                } else
                {
                    throw new Exception("Unknown condition " + key);
                }
            }
            if (uiaConditions.Count > 1)
            {
                return AutomationGlobals.Auto.CreateAndConditionFromArray(uiaConditions.ToArray());
            }
            // An empty dictionary leaves the list empty, so this indexing throws
            // ArgumentOutOfRangeException.
            return uiaConditions[0];
        }

        internal static bool MatchesRegex(string value, string? regex)
        {
            // A null pattern matches everything. Matching is unanchored, so "Note" matches the
            // name "Notepad".
            return regex == null || Regex.IsMatch(value, regex);
        }
    }
}
