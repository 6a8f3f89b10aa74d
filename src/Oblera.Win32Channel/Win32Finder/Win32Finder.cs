using System.Runtime.InteropServices;
using Oblera.Monad;
using Oblera.Win32Channel.Actions;
using Oblera.Win32Channel.Win32Service;
using Oblera.Windows.Input;
using Oblera.Windows.Native;
using Helper = Oblera.Win32Channel.Win32ChannelHelper.Win32ChannelHelper;
using WindowsByCriteria = Oblera.Win32Channel.GetWindowsByCriteriaHelper.GetWindowsByCriteriaHelper;
using HandlesAttributes = Oblera.Win32Channel.GetHandlesAttributesHelper.GetHandlesAttributesHelper;

namespace Oblera.Win32Channel.Win32Finder
{
    /// <summary>
    /// The agent's win32Finder channel: finds windows by criteria, reads their attributes and acts
    /// on them. Every operation answers with its result class: 200, or 400 for bad input and 404
    /// for a window or process that is not there, with the errors met on the way.
    /// </summary>
    public class Win32Finder
    {
        public GetWindowsByCriteriaResult GetWindowsByCriteria(int pid, Dictionary<string, string> options, List<string> attributes)
        {
            var startTime = DateTime.Now;
            var result = new GetWindowsByCriteriaResult(200);
            var request = WindowsByCriteria.ValidateRequest(pid, options, attributes, result, startTime);
            if (request.isErr())
            {
                return result;
            }
            var helper = request.unwrap();

            List<IntPtr> candidates;
            if (helper.handle != 0)
            {
                candidates = new List<IntPtr> { new IntPtr(helper.handle) };
            }
            else if (helper.parentHandle != 0)
            {
                candidates = ChildWindows(new IntPtr(helper.parentHandle));
            }
            else
            {
                candidates = TopLevelWindows();
            }

            var matches = new List<int>();
            int iterationCount = 0;
            foreach (var wnd in candidates)
            {
                if (iterationCount >= helper.iterationLimit)
                {
                    result.Errors.Add(new WindowError("Iteration limit reached: " + helper.iterationLimit, "", "GetWindowsByCriteria"));
                    break;
                }
                if (DateTime.Now.Subtract(startTime).TotalSeconds > helper.timeoutInSec)
                {
                    result.Errors.Add(new WindowError("Timed out after " + helper.timeoutInSec + " s", "", "GetWindowsByCriteria"));
                    break;
                }
                var match = WindowsByCriteria.IsCriteriaMatch(wnd, helper.pid, helper.classNameRex, helper.autoIdRex, helper.titleRex, helper.windowTextRex, helper.urlRex, helper.uiaTextRex, helper.visibleOnly, helper.controlId, helper.controlType, helper.exstyle, helper.userdata, helper.contextHelpId, helper.isUnicode, helper.style, helper.isActive, ref iterationCount);
                if (match.isErr())
                {
                    result.Errors.Add(new WindowError(match.err().Message, match.err().StackTrace ?? "", "IsCriteriaMatch"));
                    continue;
                }
                if (match.unwrap())
                {
                    matches.Add(wnd.ToInt32());
                    if (helper.ctrlIndex < 0 && helper.limit > 0 && matches.Count >= helper.limit)
                    {
                        break;
                    }
                }
            }
            // ctrlIndex picks one match by its position among all matches.
            if (helper.ctrlIndex >= 0)
            {
                matches = matches.Count > helper.ctrlIndex ? new List<int> { matches[helper.ctrlIndex] } : new List<int>();
            }

            result.Results = Helper.GetHandlesAttributes(helper.pid, matches, helper.attributes);
            result.TotalTimeInMiliSeconds = (int)DateTime.Now.Subtract(startTime).TotalMilliseconds;
            return result;
        }

        public List<GetWindowsByCriteriaResult> GetWindowsByCriterias(int pid, List<GetWindowsByCriteriasInputPair> pairs)
        {
            return pairs.Select(pair => GetWindowsByCriteria(pid, pair.options, pair.attributes)).ToList();
        }

        public GetHandlesAttributesResult GetHandlesAttributes(int pid, List<int> windows, List<string> attributes, Dictionary<string, string> options)
        {
            var startTime = DateTime.Now;
            var result = new GetHandlesAttributesResult(200);
            var request = HandlesAttributes.ValidateRequest(pid, options, attributes, result, startTime);
            if (request.isErr())
            {
                return result;
            }
            if (Helper.ValidateWindows(windows, result).isErr())
            {
                result.StatusCode = 404;
            }
            else
            {
                var limit = request.unwrap().limit;
                result.Results = Helper.GetHandlesAttributes(pid, limit > 0 ? windows.Take(limit).ToList() : windows, attributes);
            }
            result.TotalTimeInMiliSeconds = (int)DateTime.Now.Subtract(startTime).TotalMilliseconds;
            return result;
        }

        public GetWindowTextResult GetWindowText(int handle)
        {
            var result = new GetWindowTextResult();
            if (!IsWindow(handle, result))
            {
                return result;
            }
            var texts = Service.Texts(new IntPtr(handle));
            if (texts.isOk())
            {
                result.Results = texts.unwrap();
            }
            else
            {
                Fail(result, texts.err(), "GetWindowText");
            }
            return result;
        }

        public SetEditTextResult SetEditText(int handle, string text)
        {
            var result = new SetEditTextResult();
            if (IsWindow(handle, result))
            {
                Add(result, Service.SetEditText(new IntPtr(handle), text), "SetEditText");
            }
            return result;
        }

        public CheckResult Check(int handle, int timeout)
        {
            var result = new CheckResult();
            if (IsWindow(handle, result))
            {
                Add(result, CheckWrapper.Check(new IntPtr(handle), timeout));
            }
            return result;
        }

        public CheckResult Uncheck(int handle, int timeout)
        {
            var result = new CheckResult();
            if (IsWindow(handle, result))
            {
                Add(result, CheckWrapper.Uncheck(new IntPtr(handle), timeout));
            }
            return result;
        }

        public Actions.ClickResult Click(int handle, string button, int x, int y, bool Double)
        {
            var result = new Actions.ClickResult();
            if (IsWindow(handle, result))
            {
                Add(result, ClickWrapper.Click(new IntPtr(handle), button, new System.Windows.Point(x, y), Double));
            }
            return result;
        }

        public ClickInputResult ClickInput(int handle, ClickInputArgs args)
        {
            var result = new ClickInputResult();
            if (IsWindow(handle, result))
            {
                Add(result, ClickWrapper.ClickInput(new IntPtr(handle), args));
            }
            return result;
        }

        /// <summary>
        /// Brings the window's top-level window forward, focuses the window and types the keys as
        /// keyboard input; a new line is typed as Enter.
        /// </summary>
        public TypeKeysResult TypeKeys(int handle, string keys)
        {
            var result = new TypeKeysResult();
            if (!IsWindow(handle, result))
            {
                return result;
            }
            try
            {
                var wnd = new IntPtr(handle);
                User.SetForegroundWindow(User.GetAncestor(wnd, User.GA_ROOT));
                uint thread = User.GetWindowThreadProcessId(wnd, out _);
                User.AttachThreadInput(User.GetCurrentThreadId(), thread, true);
                User.SetFocus(wnd);
                User.AttachThreadInput(User.GetCurrentThreadId(), thread, false);
                var inputs = keys.Replace("\r\n", "\n").SelectMany(key => key == '\n'
                    ? new[] { Input.Key(0x0D, false), Input.Key(0x0D, true) }
                    : new[] { Input.Char(key, false), Input.Char(key, true) });
                Input.Send(inputs.ToArray());
                result.Results.Add(true);
            }
            catch (Exception e)
            {
                Fail(result, e, "TypeKeys");
            }
            return result;
        }

        /// <summary>
        /// Posts the keys to the window as characters, without focusing it.
        /// </summary>
        public SendKeyStrokesResult SendKeyStrokes(int handle, string keys)
        {
            var result = new SendKeyStrokesResult();
            if (!IsWindow(handle, result))
            {
                return result;
            }
            foreach (var key in keys)
            {
                if (!User.PostMessage(new IntPtr(handle), User.WM_CHAR, new IntPtr(key), new IntPtr(1)))
                {
                    Fail(result, new Exception("PostMessage failed with error " + Marshal.GetLastWin32Error()), "SendKeyStrokes");
                    return result;
                }
            }
            result.Results.Add(true);
            return result;
        }

        /// <summary>
        /// Scrolls count times by a line or a page (amount) up, down, left or right (direction).
        /// </summary>
        public ScrollResult Scroll(int handle, string direction, string amount, int count)
        {
            var result = new ScrollResult();
            if (!IsWindow(handle, result))
            {
                return result;
            }
            bool page = amount.ToLowerInvariant() == "page";
            uint message;
            int code;
            switch (direction.ToLowerInvariant())
            {
                case "up":
                    (message, code) = (User.WM_VSCROLL, page ? User.SB_PAGEUP : User.SB_LINEUP);
                    break;
                case "down":
                    (message, code) = (User.WM_VSCROLL, page ? User.SB_PAGEDOWN : User.SB_LINEDOWN);
                    break;
                case "left":
                    (message, code) = (User.WM_HSCROLL, page ? User.SB_PAGEUP : User.SB_LINEUP);
                    break;
                case "right":
                    (message, code) = (User.WM_HSCROLL, page ? User.SB_PAGEDOWN : User.SB_LINEDOWN);
                    break;
                default:
                    result.StatusCode = 400;
                    result.Errors.Add(new WindowError("Unknown scroll direction: " + direction, "", "Scroll"));
                    return result;
            }
            for (int i = 0; i < count; i++)
            {
                User.SendMessage(new IntPtr(handle), message, code, 0);
            }
            result.Results.Add(true);
            return result;
        }

        /// <summary>
        /// Selects an item of a combo or list box, by index when item is a number, else by its
        /// text, and tells the parent of the change as a user's pick does.
        /// </summary>
        public SelectResult Select(int handle, string item)
        {
            var result = new SelectResult();
            if (!IsWindow(handle, result))
            {
                return result;
            }
            var wnd = new IntPtr(handle);
            var className = User.GetClassName(wnd);
            if (className.isErr())
            {
                Fail(result, className.err(), "Select");
                return result;
            }
            bool combo = className.unwrap().Contains("COMBOBOX", StringComparison.OrdinalIgnoreCase);
            if (!combo && !className.unwrap().Contains("LISTBOX", StringComparison.OrdinalIgnoreCase))
            {
                result.StatusCode = 400;
                result.Errors.Add(new WindowError("Not a combo or list box: " + className.unwrap(), "", "Select"));
                return result;
            }
            int index = int.TryParse(item, out var number)
                ? number
                : (int)User.SendMessage(wnd, combo ? User.CB_FINDSTRINGEXACT : User.LB_FINDSTRINGEXACT, -1, item);
            if (index < 0 || (int)User.SendMessage(wnd, combo ? User.CB_SETCURSEL : User.LB_SETCURSEL, index, 0) == User.CB_ERR)
            {
                result.StatusCode = 404;
                result.Errors.Add(new WindowError("No such item: " + item, "", "Select"));
                return result;
            }
            int notification = combo ? User.CBN_SELCHANGE : User.LBN_SELCHANGE;
            User.SendMessage(User.GetParent(wnd), User.WM_COMMAND, new IntPtr((notification << 16) | (User.GetDlgCtrlID(wnd) & 0xFFFF)), wnd);
            result.Results.Add(true);
            return result;
        }

        /// <summary>
        /// Puts the text on the clipboard and pastes it into the window.
        /// </summary>
        public CopyPasteResult CopyPaste(int handle, string text)
        {
            var result = new CopyPasteResult();
            if (!IsWindow(handle, result))
            {
                return result;
            }
            if (!User.OpenClipboard(IntPtr.Zero))
            {
                Fail(result, new Exception("OpenClipboard failed with error " + Marshal.GetLastWin32Error()), "CopyPaste");
                return result;
            }
            try
            {
                User.EmptyClipboard();
                var bytes = System.Text.Encoding.Unicode.GetBytes(text + "\0");
                var memory = User.GlobalAlloc(User.GMEM_MOVEABLE, (UIntPtr)bytes.Length);
                Marshal.Copy(bytes, 0, User.GlobalLock(memory), bytes.Length);
                User.GlobalUnlock(memory);
                if (User.SetClipboardData(User.CF_UNICODETEXT, memory) == IntPtr.Zero)
                {
                    Fail(result, new Exception("SetClipboardData failed with error " + Marshal.GetLastWin32Error()), "CopyPaste");
                    return result;
                }
            }
            finally
            {
                User.CloseClipboard();
            }
            User.SendMessage(new IntPtr(handle), User.WM_PASTE, 0, 0);
            result.Results.Add(true);
            return result;
        }

        /// <summary>
        /// Sets the text and reads it back, up to retries times, until what is read is the payload.
        /// </summary>
        public WriteBackResult WriteBack(int handle, string payload, int retries)
        {
            var result = new WriteBackResult(200);
            if (!IsWindow(handle, result))
            {
                return result;
            }
            var wnd = new IntPtr(handle);
            while (result.Retries < retries && result.Payload != payload)
            {
                result.Retries++;
                var written = Service.SetEditText(wnd, payload);
                var read = Service.GetWindowText(wnd);
                if (written.isErr() || read.isErr())
                {
                    result.Errors.Add(new WindowError((written.isErr() ? written.err() : read.err()).Message, "", "WriteBack"));
                    continue;
                }
                result.Payload = read.unwrap();
            }
            if (result.Payload != payload)
            {
                result.StatusCode = 500;
                result.Errors.Add(new WindowError("Text read back differs after " + result.Retries + " tries", "", "WriteBack"));
            }
            return result;
        }

        private static List<IntPtr> TopLevelWindows()
        {
            var windows = new List<IntPtr>();
            User.EnumWindows((wnd, _) => { windows.Add(wnd); return true; }, IntPtr.Zero);
            return windows;
        }

        private static List<IntPtr> ChildWindows(IntPtr parent)
        {
            var windows = new List<IntPtr>();
            User.EnumChildWindows(parent, (wnd, _) => { windows.Add(wnd); return true; }, IntPtr.Zero);
            return windows;
        }

        private static bool IsWindow<T>(int handle, IWindowsResult<T> result)
        {
            if (User.IsWindow(new IntPtr(handle)))
            {
                return true;
            }
            result.StatusCode = 404;
            result.Errors.Add(new WindowError("Handle isn't a window " + handle, "", "ValidateHandle"));
            return false;
        }

        private static void Fail<T>(IWindowsResult<T> result, Exception error, string context)
        {
            result.StatusCode = 500;
            result.Errors.Add(new WindowError(error.Message, error.StackTrace ?? "", context));
        }

        private static void Add(IWindowsResult<bool> result, Result<bool, Exception> outcome, string context)
        {
            if (outcome.isOk())
            {
                result.Results.Add(outcome.unwrap());
            }
            else
            {
                Fail(result, outcome.err(), context);
            }
        }

        private static void Add(IWindowsResult<bool> result, Result<bool, WindowError> outcome)
        {
            if (outcome.isOk())
            {
                result.Results.Add(outcome.unwrap());
            }
            else
            {
                result.StatusCode = 500;
                result.Errors.Add(outcome.err());
            }
        }
    }
}
