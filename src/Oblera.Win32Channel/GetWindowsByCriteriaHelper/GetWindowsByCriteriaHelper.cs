/*
 * Parses the options of a window search request into typed criteria and tests single window
 * handles against them. ValidateRequest builds the helper through its private constructor and runs
 * ValidateOptions to fill the fields from the string dictionary. It then checks the attribute
 * names and validates either the parent handle or, when none is given, the process id, recording
 * status, errors and elapsed time in the shared results on each failure. IsCriteriaMatch is static
 * and takes every criterion as an argument, so it can be called with any set of values, such as a
 * validated helper's fields. Every criterion except the process id is skipped when it is null,
 * empty, zero or false.
 */
using System.Text.RegularExpressions;

using Oblera.Monad;
using Oblera.Win32Channel.Win32ChannelHelper;
using Oblera.Win32Channel.Win32Service;
using Oblera.Windows.Native;

namespace Oblera.Win32Channel.GetWindowsByCriteriaHelper
{
    public class GetWindowsByCriteriaHelper : IRequest
    {
        /// <summary>
        /// IsCriteriaMatch rejects titles longer than this many characters before the title regex
        /// runs. The limit applies to the title only, not to the other text checks.
        /// </summary>
        protected const uint MAX_LENGTH_FOR_REGEX = 300;
        /// <summary>
        /// Set to true only when ValidateOptions reaches its end without a parse error.
        /// </summary>
        public bool valid { get; set; }
        public int pid { get; set; } = -1;
        public int limit = -1; // maximum number of results to search
        public int iterationLimit = 2000;
        public int timeoutInSec = 30; //The default value
        public bool visibleOnly;
        /// <summary>
        /// Zero means none was given. A nonzero parentHandle makes ValidateRequest check that
        /// handle instead of the process id.
        /// </summary>
        public int parentHandle;
        public int handle;
        public int ctrlIndex = -1;
        public string controlType;
        /// <summary>
        /// The string criteria default to empty, which IsCriteriaMatch treats as no filter.
        /// </summary>
        public string exstyle = ""; // WS_EX_* values
        public string userdata = "";
        public string contextHelpId = "";
        public string isUnicode = "";
        public string style = ""; // WS_* values
        /// <summary>
        /// A null regex disables the matching check in IsCriteriaMatch.
        /// </summary>
        public Regex classNameRex;
        public Regex titleRex;
        public Regex windowTextRex; // regex is slower, but wildcard
        public Regex autoIdRex; // regex is slower, but wildcard
        public Regex urlRex; // uses UIA; recommend pid>=0
        public Regex uiaTextRex; // use UIA to get text; recommend pid>=0
        /// <summary>
        /// Zero leaves the control id unchecked.
        /// </summary>
        public int controlId; // same as the ControlId @ Spy++
        public bool isChecked;
        /// <summary>
        /// Only a true value filters; false does not require an inactive window.
        /// </summary>
        public bool isActive;
        public Dictionary<string, string> options;
        public List<string> attributes;
        private GetWindowsByCriteriaHelper(int pid, Dictionary<string, string> options, List<string> attributes)
        {
            this.pid = pid;
            this.options = options;
            this.attributes = attributes;
        }
        /// <summary>
        /// Fills the fields one option at a time and returns at the first parse error, leaving
        /// earlier fields already updated and valid false. Integer and bool options fall back to
        /// the field's current value or to 0, and string options fall back to an empty string.
        /// Regex options are read with a null default and passed through NormalizeRegex.
        /// </summary>
        public Result<bool, Exception> ValidateOptions()
        {
            var iterationLimitRes = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "iterationLimit", this.iterationLimit);
            if (iterationLimitRes.isErr())
            {
                return Result<bool, Exception>.Err(iterationLimitRes.err());
            }
            this.iterationLimit = iterationLimitRes.unwrap();

            var ctrlIndex = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "ctrlIndex", this.ctrlIndex);
            if (ctrlIndex.isErr())
            {
                return Result<bool, Exception>.Err(ctrlIndex.err());
            }
            this.ctrlIndex = ctrlIndex.unwrap();

            var timeoutInSec = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "timeoutInSec", this.timeoutInSec);
            if (timeoutInSec.isErr())
            {
                return Result<bool, Exception>.Err(timeoutInSec.err());
            }
            this.timeoutInSec = timeoutInSec.unwrap();

            var limit = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "limit", this.limit);
            if (limit.isErr())
            {
                return Result<bool, Exception>.Err(limit.err());
            }
            this.limit = limit.unwrap();

            // controlId and the two handle options default to 0 rather than to a field value, and
            // 0 later means the criterion is off.
            var controlId = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "controlId", 0);
            if (controlId.isErr())
            {
                return Result<bool, Exception>.Err(controlId.err());
            }
            this.controlId = controlId.unwrap();

            var exstyleRes = Win32ChannelHelper.Win32ChannelHelper.GetString(this.options, "exstyle", "");
            if (exstyleRes.isErr())
            {
                return Result<bool, Exception>.Err(exstyleRes.err());
            }
            this.exstyle = exstyleRes.unwrap();

            var style = Win32ChannelHelper.Win32ChannelHelper.GetString(this.options, "style", "");
            if (style.isErr())
            {
                return Result<bool, Exception>.Err(style.err());
            }
            this.style = style.unwrap();

            var userdata = Win32ChannelHelper.Win32ChannelHelper.GetString(this.options, "userdata", "");
            if (userdata.isErr())
            {
                return Result<bool, Exception>.Err(userdata.err());
            }
            this.userdata = userdata.unwrap();

            var contextHelpId = Win32ChannelHelper.Win32ChannelHelper.GetString(this.options, "contextHelpId", "");
            if (contextHelpId.isErr())
            {
                return Result<bool, Exception>.Err(contextHelpId.err());
            }
            this.contextHelpId = contextHelpId.unwrap();

            var isUnicode = Win32ChannelHelper.Win32ChannelHelper.GetString(this.options, "isUnicode", "");
            if (isUnicode.isErr())
            {
                return Result<bool, Exception>.Err(isUnicode.err());
            }
            this.isUnicode = isUnicode.unwrap();


            // Both flags default to their current field values, which are false for a new
            // instance.
            var isActive = Win32ChannelHelper.Win32ChannelHelper.GetBool(this.options, "isActive", this.isActive);
            if (isActive.isErr())
            {
                return Result<bool, Exception>.Err(isActive.err());
            }

            this.isActive = isActive.unwrap();
            var visibleOnly = Win32ChannelHelper.Win32ChannelHelper.GetBool(this.options, "visibleOnly", this.visibleOnly);
            if (visibleOnly.isErr())
            {
                return Result<bool, Exception>.Err(visibleOnly.err());
            }

            this.visibleOnly = visibleOnly.unwrap();
            var handle = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "handle", 0);
            if (handle.isErr())
            {
                return Result<bool, Exception>.Err(handle.err());
            }

            this.handle = handle.unwrap();
            var parentHandle = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "parentHandle", 0);
            if (parentHandle.isErr())
            {
                return Result<bool, Exception>.Err(parentHandle.err());
            }

            this.parentHandle = parentHandle.unwrap();

            // NormalizeRegex receives the whole result of GetString, not an unwrapped string, and
            // its own Result decides whether this option fails.
            var classNameRex = Win32ChannelHelper.Win32ChannelHelper.NormalizeRegex(Win32ChannelHelper.Win32ChannelHelper.GetString(options, "classNameRe", null)); // convert it into a regular expression
            if (classNameRex.isErr())
            {
                return Result<bool, Exception>.Err(classNameRex.err());
            }
            this.classNameRex = classNameRex.unwrap();

            var urlRex = Win32ChannelHelper.Win32ChannelHelper.NormalizeRegex(Win32ChannelHelper.Win32ChannelHelper.GetString(options, "urlRe", null));
            if (urlRex.isErr())
            {
                return Result<bool, Exception>.Err(urlRex.err());
            }
            this.urlRex = urlRex.unwrap();

            var uiaTextRex = Win32ChannelHelper.Win32ChannelHelper.NormalizeRegex(Win32ChannelHelper.Win32ChannelHelper.GetString(options, "uiaTextRe", null));
            if (uiaTextRex.isErr())
            {
                return Result<bool, Exception>.Err(uiaTextRex.err());
            }
            this.uiaTextRex = uiaTextRex.unwrap();

            var titleRex = Win32ChannelHelper.Win32ChannelHelper.NormalizeRegex(Win32ChannelHelper.Win32ChannelHelper.GetString(options, "titleRe", null));
            if (titleRex.isErr())
            {
                return Result<bool, Exception>.Err(titleRex.err());
            }
            this.titleRex = titleRex.unwrap();

            var windowTextRex = Win32ChannelHelper.Win32ChannelHelper.NormalizeRegex(Win32ChannelHelper.Win32ChannelHelper.GetString(options, "windowTextRe", null));
            if (windowTextRex.isErr())
            {
                return Result<bool, Exception>.Err(windowTextRex.err());
            }
            this.windowTextRex = windowTextRex.unwrap();

            var controlType = Win32ChannelHelper.Win32ChannelHelper.GetString(options, "controlType", "");
            if (controlType.isErr())
            {
                return Result<bool, Exception>.Err(controlType.err());
            }
            this.controlType = controlType.unwrap();
            var autoIdRex = Win32ChannelHelper.Win32ChannelHelper.NormalizeRegex(Win32ChannelHelper.Win32ChannelHelper.GetString(options, "autoIdRe", null));
            if (autoIdRex.isErr())
            {
                return Result<bool, Exception>.Err(autoIdRex.err());
            }
            this.autoIdRex = autoIdRex.unwrap();

            this.valid = true;

            return Result<bool, Exception>.Ok(this.valid);
        }
        /// <summary>
        /// An empty list passes. Otherwise the first unknown name is reported, and later names are
        /// not checked.
        /// </summary>
        public static Result<bool, Exception> ValidateAttributes(List<string> attributes)
        {
            var validAttributes = AttributeNames.GetValidAttributes();
            foreach (var attribute in attributes)
            {
                if (!validAttributes.Contains(attribute))
                {
                    return Result<bool, Exception>.Err(new Exception("Not a valid attribute: " + attribute));
                }
            }
            return Result<bool, Exception>.Ok(true);
        }
        /// <summary>
        /// Applies the criteria in a fixed order and returns Ok(false) at the first one the window
        /// fails, so the later lookups, including the UI Automation ones, run only for windows that
        /// passed the earlier checks. A lookup that fails returns Err instead of false.
        /// iterationCount is passed by reference, so the count persists across calls.
        /// </summary>
        public static Result<bool, Exception> IsCriteriaMatch(IntPtr wnd, int pid, Regex? classNameRex, Regex? autoIdRex, Regex? titleRex, Regex? windowTextRex, Regex? urlRex, Regex? uiaTextRex, bool visibleOnly, int? controlId, string? controlType, string exstyle, string userdata, string contextHelpId, string isUnicode, string style, bool isActive, ref int iterationCount)
        {
            // A handle that is no longer a window is rejected before it is counted.
            if (!User.IsWindow(wnd))
            {
                return Result<bool, Exception>.Ok(false);
            }
            //if it is a different pId
            uint wndProcessId;
            User.GetWindowThreadProcessId(wnd, out wndProcessId);
            // pid is an int and wndProcessId is a uint, so both widen to long for the comparison.
            // A pid of -1 therefore never equals any process id, and every window is rejected.
            if (pid != wndProcessId)
            {
                return Result<bool, Exception>.Ok(false);
            }
            // Counted here, after the process check, so windows of other processes do not use up
            // iterations.
            iterationCount++;

            if (classNameRex != null)
            {
                var windowClassNameRes = User.GetClassName(wnd);
                if (windowClassNameRes.isErr())
                {
                    return Result<bool, Exception>.Err(windowClassNameRes.err());
                }
                // Matches searches anywhere in the string, so an unanchored pattern such as Edit
                // also accepts RichEdit20W. Anchors are needed for an exact match, and the same
                // holds for every regex check below.
                var windowClassName = windowClassNameRes.unwrap();
                // A window whose class name comes back empty is rejected without running the
                // regex.
                if (windowClassName.Equals(""))
                {
                    return Result<bool, Exception>.Ok(false);
                }
                //does it match a regex
                if (classNameRex.Matches(windowClassName).Count == 0)
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            // Visibility is checked after the class name, and only when visibleOnly is true.
            if (visibleOnly && !User.IsWindowVisible(wnd))
            {
                return Result<bool, Exception>.Ok(false);
            }
            if (titleRex != null)
            {
                var windowTitle = User.GetWindowTitle(wnd);
                // A title longer than 300 characters fails even if the pattern would accept it;
                // for example, a 301-character title is always rejected.
                if (windowTitle.Length > MAX_LENGTH_FOR_REGEX)
                {
                    return Result<bool, Exception>.Ok(false);
                }
                //does it match a regex
                if (titleRex.Matches(windowTitle).Count == 0)
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            if (windowTextRex != null)
            {
                // Window text is read through Service with a timeout argument of 5000. A failed
                // read ends the whole match with Err, not false.
                Result<string, Exception> windowTextres = Service.GetWindowText(wnd, 5000);
                if (windowTextres.isErr())
                {
                    return Result<bool, Exception>.Err(windowTextres.err());
                }
                var windowText = windowTextres.unwrap();
                if (windowTextRex.Matches(windowText).Count == 0)
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            if (urlRex != null)
            {
                // The URL, and the UIA text below, are read through UI Automation by handle; an
                // error from either lookup is returned as Err.
                Result<string, Exception> urlRes = FinderChannel.AutomationFinder.GetUrlByHandle(wnd);
                if (urlRes.isErr())
                {
                    return Result<bool, Exception>.Err(urlRes.err());
                }
                var url = urlRes.unwrap();
                if (urlRex.Matches(url).Count == 0)
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            if (uiaTextRex != null)
            {
                Result<string, Exception> uiaTextRes = FinderChannel.AutomationFinder.GetTextByHandle(wnd);
                if (uiaTextRes.isErr())
                {
                    return Result<bool, Exception>.Err(uiaTextRes.err());
                }
                var uiaText = uiaTextRes.unwrap();
                if (uiaTextRex.Matches(uiaText).Count == 0)
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            if (autoIdRex != null)
            {
                Result<string, Exception> automationIdres = Win32Service.Service.GetAutomationId(wnd);
                if (automationIdres.isErr())
                {
                    return Result<bool, Exception>.Err(automationIdres.err());
                }
                var automationId = automationIdres.unwrap();

                // An empty automation id is rejected before the regex, so even a pattern that
                // accepts empty text cannot match a window with no id.
                if (automationId.Equals(""))
                {
                    return Result<bool, Exception>.Ok(false);
                }
                //does it match a regex
                if (autoIdRex.Matches(automationId).Count == 0)
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            if (controlType != null && !controlType.Equals(""))
            {
                Result<string, Exception> controlTypeRes = Service.GetControlType(wnd);
                if (controlTypeRes.isErr())
                {
                    return Result<bool, Exception>.Err(controlTypeRes.err());
                }
                var wndControlType = controlTypeRes.unwrap();
                if (wndControlType.Equals(""))
                {
                    return Result<bool, Exception>.Ok(false);
                }
                // Only the text before the first comma is compared, exactly and case-sensitively.
                // For example, a controlType of Button matches a window type of Button,x but not
                // one of button,x.
                var wndControlTypeSplit = wndControlType.Split(",");
                if (!controlType.Equals(wndControlTypeSplit[0]))
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            if (controlId is not null && controlId != 0)
            {
                Result<string, Exception> r = Service.GetControlId(wnd);
                if (r.isErr())
                {
                    return Result<bool, Exception>.Err(r.err());
                }
                var wndControlId = r.unwrap();
                if (wndControlId.Equals(""))
                {
                    return Result<bool, Exception>.Ok(false);
                }
                // The window's id arrives as a string and is converted with Convert.ToInt32, which
                // throws on non-numeric text rather than returning Err. An empty id is rejected
                // just above.
                if (controlId != Convert.ToInt32(wndControlId))
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            // exstyle, and below it style, userdata and contextHelpId, are each compared with
            // ordinal, case-sensitive string Equals. The request must therefore use the same text
            // format that Service returns.
            if (!exstyle.Equals(""))
            {
                Result<string, Exception> r = Service.GetExstyle(wnd);
                if (r.isErr())
                {
                    return Result<bool, Exception>.Err(r.err());
                }
                var wndExtStyle = r.unwrap();
                if (!exstyle.Equals(wndExtStyle))
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            if (!style.Equals(""))
            {
                Result<string, Exception> r = Service.GetStyle(wnd);
                if (r.isErr())
                {
                    return Result<bool, Exception>.Err(r.err());
                }
                var wndStyle = r.unwrap();
                if (!style.Equals(wndStyle))
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }

            if (!userdata.Equals(""))
            {
                Result<string, Exception> r = Service.GetUserdata(wnd);
                if (r.isErr())
                {
                    return Result<bool, Exception>.Err(r.err());
                }
                var wndUserdata = r.unwrap();
                if (!userdata.Equals(wndUserdata))
                {
                    return Result<bool, Exception>.Ok(false);
                }

            }
            if (!contextHelpId.Equals(""))
            {
                Result<string, Exception> r = Service.GetContextHelpId(wnd);
                if (r.isErr())
                {
                    return Result<bool, Exception>.Err(r.err());
                }
                var wndContextHelpId = r.unwrap();
                if (!contextHelpId.Equals(wndContextHelpId))
                {
                    return Result<bool, Exception>.Ok(false);
                }

            }
            if (!isUnicode.Equals(""))
            {
                Result<bool, Exception> r = Service.IsUnicode(wnd);
                if (r.isErr())
                {
                    return Result<bool, Exception>.Err(r.err());
                }
                // The window's flag becomes True or False through bool.ToString and is compared
                // ignoring case. So true or FALSE match, but text such as 1 never does.
                var wndIsUnicode = r.unwrap().ToString();
                if (!isUnicode.Equals(wndIsUnicode, StringComparison.OrdinalIgnoreCase))
                {
                    return Result<bool, Exception>.Ok(false);
                }

            }

            if (isActive)
            {
                // Activity is judged from both the process id and the handle.
                Result<bool, Exception> isActiveRes = Service.IsActive(pid, wnd);
                if (isActiveRes.isErr())
                {
                    return Result<bool, Exception>.Err(isActiveRes.err());
                }
                if (!isActiveRes.unwrap())
                {
                    return Result<bool, Exception>.Ok(false);
                }
            }
            // Reached only when every enabled criterion has accepted the window.
            return Result<bool, Exception>.Ok(true);

        }
        /// <summary>
        /// Checks options, then attribute names, then exactly one of two scopes: the parent handle
        /// when it is nonzero, otherwise that pid names a running process. Option and attribute
        /// failures set 400, handle and process failures set 404, and each failure stores the
        /// milliseconds elapsed since startTime in results.
        /// </summary>
        public static Result<GetWindowsByCriteriaHelper, Exception> ValidateRequest(int pid, Dictionary<string, string> options, List<string> attributes, IWindowsResult<WindowHandleWithAttributes> results, DateTime startTime)
        {
            GetWindowsByCriteriaHelper helper = new GetWindowsByCriteriaHelper(pid, options, attributes);
            Result<bool, Exception> optionsR = helper.ValidateOptions();
            if (optionsR.isErr())
            {
                results.Errors.Add(new WindowError(optionsR.err().Message, optionsR.err().StackTrace, "ValidateOptions"));
                results.StatusCode = 400;
                var time = DateTime.Now.Subtract(startTime);
                results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                return Result<GetWindowsByCriteriaHelper, Exception>.Err(new Exception("Options validation failed"));
            }
            Result<bool, Exception> attrR = GetWindowsByCriteriaHelper.ValidateAttributes(helper.attributes);
            if (attrR.isErr())
            {
                results.Errors.Add(new WindowError(attrR.err().Message, attrR.err().StackTrace, "ValidateAttributes"));
                results.StatusCode = 400;
                var time = DateTime.Now.Subtract(startTime);
                results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                return Result<GetWindowsByCriteriaHelper, Exception>.Err(new Exception("Attributes validation failed"));
            }
            if (helper.parentHandle != 0)
            {
                //Check if the handle is valid.
                var validator = Win32ChannelHelper.Win32ChannelHelper.ValidateHandle(helper.parentHandle);
                if (validator.isErr())
                {
                    results.Errors.Add(new WindowError(validator.err().Message, validator.err().StackTrace, "ValidateParentHandle"));
                    results.StatusCode = 404;
                    var time = DateTime.Now.Subtract(startTime);
                    results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                    return Result<GetWindowsByCriteriaHelper, Exception>.Err(new Exception("ParentHandle validation failed"));
                }
                // A handle that is merely invalid sets 404 but adds no WindowError.
                if (!validator.unwrap())
                {
                    results.StatusCode = 404;
                    var time = DateTime.Now.Subtract(startTime);
                    results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                    return Result<GetWindowsByCriteriaHelper, Exception>.Err(new Exception("ParentHandle is invalid"));
                }
            }

            else
            {
                // Without a parent handle the search is scoped by process, so pid must belong to a
                // running process.
                var validator = Win32ChannelHelper.Win32ChannelHelper.ValidateProcessId(helper.pid);
                if (validator.isErr())
                {
                    results.Errors.Add(new WindowError(validator.err().Message, validator.err().StackTrace, "ValidateProcessId"));
                    results.StatusCode = 404;
                    var time = DateTime.Now.Subtract(startTime);
                    results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                    return Result<GetWindowsByCriteriaHelper, Exception>.Err(new Exception("ProcessId validation failed"));
                }
                // Unlike the invalid-handle case, a process that is not running also adds a
                // WindowError that names the pid.
                if (!validator.unwrap())
                {
                    results.Errors.Add(new WindowError("Process isn't running: " + helper.pid, "", "ValidateProcessId"));
                    results.StatusCode = 404;
                    var time = DateTime.Now.Subtract(startTime);
                    results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                    return Result<GetWindowsByCriteriaHelper, Exception>.Err(new Exception("ProcessId is invalid"));
                }

            }
            return Result<GetWindowsByCriteriaHelper, Exception>.Ok(helper);
        }
    }
}
