/*
 * Static helpers that check window handles and process ids, read typed values from string option
 * dictionaries, and fetch window attributes, all reporting failure as a Result value rather than
 * throwing. The handle checks call IsWindow and then read the thread's last Win32 error to judge
 * whether the answer can be trusted. GetHandlesAttributes loops over every handle and every
 * requested attribute name and calls GetAttribute for each pair. GetAttribute dispatches on the
 * name to native User calls, Service lookups or AutomationFinder, and each failed lookup is stored
 * with its attribute rather than stopping the loop.
 */
using Oblera.Windows.Native;
using Oblera.Monad;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using FinderChannel;
using Oblera.Win32Channel.Win32Service;



namespace Oblera.Win32Channel.Win32ChannelHelper;

public static class Win32ChannelHelper
{

    /// <summary>
    /// A zero handle returns Ok(true) without asking Windows. Otherwise the last error is read
    /// right after IsWindow, before another call can replace it. Codes 0 and 1400 both count as a
    /// clean answer, so a closed window gives Ok(false) rather than Err. Any other code becomes Err
    /// carrying the code and the IsWindow result.
    /// </summary>
    public static Result<bool, Exception> ValidateHandle(int handle)
    {

        if (handle != 0)
        {
            var isWindow = User.IsWindow(new IntPtr(handle));
            var lastError = Marshal.GetLastWin32Error();
            switch (lastError)
            {
                case 0:
                case 1400: // Error invalid window handle
                    return Result<bool, Exception>.Ok(isWindow);
                default:
                    return Result<bool, Exception>.Err(new Exception("ValidateHandle: error code: " + lastError + " isWindow: " + isWindow));
            }

        }
        else
        {
            return Result<bool, Exception>.Ok(true);
        }

    }

    /// <summary>
    /// Forwards the pid and 5000 unchanged to Service. It keeps only the exists flag from the
    /// returned details, and passes that call's error through as is.
    /// </summary>
    public static Result<bool, Exception> ValidateProcessId(int pid)
    {
        var processDetails = Service.DoesProcessExists(pid, 5000);
        if (processDetails.isOk())
        {
            return Result<bool, Exception>.Ok(processDetails.unwrap().exists);
        }
        else
        {
            return Result<bool, Exception>.Err(processDetails.err());
        }
    }

    /// <summary>
    /// Ok(null) stands for "no pattern" and comes from three inputs: an empty or null string, the
    /// match-everything pattern ^.*$, or an Err input. An Err input's error is therefore dropped,
    /// not passed on. Only other strings reach the compile step, so the unwrap below always runs on
    /// an Ok value.
    /// </summary>
    public static Result<Regex, Exception> NormalizeRegex(Result<string, Exception> re)
    {

        if (re.isOk())
        {
            if (String.IsNullOrEmpty(re.unwrap()) || re.unwrap() == "^.*$")
            {
                return Result<Regex, Exception>.Ok(null);
            }
        }

        if (re.isErr())
        {
            return Result<Regex, Exception>.Ok(null);
        }

        try
        {
            // With RegexOptions.Compiled, the pattern is compiled to IL when the Regex is built.
            // An invalid pattern such as "(" throws ArgumentException here, and the catch turns it
            // into Err.
            return Result<Regex, Exception>.Ok(new Regex(re.unwrap(), RegexOptions.Compiled));
        }
        catch (Exception e)
        {
            return Result<Regex, Exception>.Err(new Exception("Error in NormalizeRegex: " + e));
        }

    }

    /// <summary>
    /// Never returns Err. A present key returns its stored value, even when that value is empty. A
    /// missing key returns the fallback, and a null fallback becomes "".
    /// </summary>
    public static Result<string, Exception> GetString(Dictionary<string, string> options, string key, string fallback)
    {
        if (options.ContainsKey(key))
        {
            return Result<string, Exception>.Ok(options[key]);
        }
        else
        {
            return Result<string, Exception>.Ok(fallback ?? "");
        }
    }

    /// <summary>
    /// A missing key returns the fallback without parsing. A present value that isn't an integer,
    /// such as "abc", or that overflows Int32, such as "3000000000", makes Int32.Parse throw. That
    /// exception becomes an Err naming the key.
    /// </summary>
    public static Result<int, Exception> GetInt(Dictionary<string, string> options, string key, int fallback)
    {
        try
        {
            if (options.ContainsKey(key))
            {
                return Result<int, Exception>.Ok(Int32.Parse(options[key]));
            }
            else
            {
                return Result<int, Exception>.Ok(fallback);
            }
        }
        catch (Exception e)
        {

            return Result<int, Exception>.Err(new Exception("Error in GetInt: for key: " + key + " with error: " + e));
        }


    }

    /// <summary>
    /// bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace. Values
    /// like "1" or "yes" throw and come back as Err; a missing key gives the fallback.
    /// </summary>
    public static Result<bool, Exception> GetBool(Dictionary<string, string> options, string key, bool fallback)
    {
        try
        {
            if (options.ContainsKey(key))
            {
                return Result<bool, Exception>.Ok(bool.Parse(options[key]));
            }
            else
            {
                return Result<bool, Exception>.Ok(fallback);
            }
        }
        catch (Exception e)
        {

            return Result<bool, Exception>.Err(new Exception("Error in GetBool: " + key + " with errorr: " + e));
        }


    }

    /// <summary>
    /// Checks every handle instead of stopping at the first bad one, adding one WindowError per bad
    /// handle to results.Errors. It returns a single Err at the end if any handle failed. This
    /// check is stricter than ValidateHandle: any nonzero last error, including 1400, marks the
    /// handle invalid, and zero handles are tested too. An empty list gives Ok(true).
    /// </summary>
    public static Result<bool, Exception> ValidateWindows(List<int> Windows, IWindowsResult<WindowHandleWithAttributes> results)
    {

        bool hasInvalidHandles = false;
        int lastError = 0;

        foreach (var w in Windows)
        {

            var isWindow = User.IsWindow(new IntPtr(w));
            // Reread for each handle so one handle's error code isn't carried over to the next.
            lastError = Marshal.GetLastWin32Error();

            if (!isWindow || lastError != 0)
            {
                results.Errors.Add(new WindowError("Handle isn't a window " + w + " got error : " + lastError, "", ""));
                hasInvalidHandles = true;
            }

        }

        if (hasInvalidHandles)
        {
            return Result<bool, Exception>.Err(new Exception("Invalid window handle"));
        }

        return Result<bool, Exception>.Ok(true);
    }


    /// <summary>
    /// Returns one entry per input handle, in input order, each holding a dictionary keyed by
    /// attribute name. Attribute names must be distinct, because Dictionary.Add throws on a
    /// repeated key. A repeated handle simply yields another entry.
    /// </summary>
    public static List<WindowHandleWithAttributes> GetHandlesAttributes(int pid, List<int> Windows, List<string> Attributes)
    {

        List<WindowHandleWithAttributes> results = new List<WindowHandleWithAttributes>();


        foreach (var win in Windows)
        {

            var windowHandle = new IntPtr(win);
            var attributes = new Dictionary<string, WindowHandleWithAttribute>();

            foreach (var attribute in Attributes)
            {

                // Starts with value "" and no error. The value stays "" when the lookup fails or
                // returns Ok(null).
                WindowHandleWithAttribute withAttribute = new WindowHandleWithAttribute(attribute, "", null);

                var attributeValue = GetAttribute(windowHandle, attribute, pid);
                if (attributeValue.isOk())
                {
                    object? value = attributeValue.unwrap();
                    if (value != null)
                        withAttribute.AttributeValue = value;
                }
                else
                {
                    // Copies the failed lookup's message and stack trace and tags the error with
                    // this method's name. A single bad attribute therefore doesn't stop the
                    // others.
                    withAttribute.Error = new WindowError(attributeValue.err().Message, attributeValue.err().StackTrace, "GetHandlesAttributes");
                }

                attributes.Add(attribute, withAttribute);

            }

            results.Add(new WindowHandleWithAttributes(windowHandle, attributes));

        }

        return results;

    }


    /// <summary>
    /// Names are compared exactly and case-sensitively, so "IsVisible" falls through to the
    /// unknown-attribute error. Most branches rewrap an Err from the underlying lookup as
    /// Result&lt;object, Exception&gt; and otherwise return the lookup's own result. pid is used
    /// only by the isActive branch.
    /// </summary>
    public static Result<object, Exception> GetAttribute(IntPtr windowHandle, string attribute, int pid)
    {

        int lastError = 0;

        if (attribute == "isVisible")
        {
            bool v = Oblera.Windows.Native.User.IsWindowVisible(windowHandle);
            // Read immediately after IsWindowVisible. Any nonzero code turns the call into Err,
            // discarding the visibility value v.
            lastError = Marshal.GetLastWin32Error();
            if (lastError != 0)
            {
                return Result<object, Exception>.Err(new Exception("GetAttribute failed for handle " + windowHandle.ToInt32() + " for attribute: " + attribute + " with error: " + lastError));
            }

            return Result<object, Exception>.Ok(v);


        }
        else if (attribute == "url")
        {
            // URL and text lookups go through UI Automation via AutomationFinder rather than a
            // direct User32 call.
            var url = FinderChannel.AutomationFinder.GetUrlByHandle(windowHandle);

            if (url.isErr())
            {
                return Result<object, Exception>.Err(url.err());
            }

            return url;
        }
        else if (attribute == "uiaText")
        {
            var text = FinderChannel.AutomationFinder.GetTextByHandle(windowHandle);

            if (text.isErr())
            {
                return Result<object, Exception>.Err(text.err());
            }
            return text;

        }

        else if (attribute == "windowTitle")
        {
            var title = Oblera.Windows.Native.User.GetWindowTitle(windowHandle);
            // Like isVisible, a nonzero last error right after reading the title overrides the
            // title and yields Err.
            lastError = Marshal.GetLastWin32Error();

            if (lastError != 0)
            {
                return Result<object, Exception>.Err(new Exception("GetAttribute failed for handle " + windowHandle.ToInt32() + " for attribute: " + attribute + " with error: " + lastError));
            }

            return Result<object, Exception>.Ok(title);

        }
        else if (attribute == "windowText")
        {
            // The 5000 is passed through unchanged to Service, the same argument ValidateProcessId
            // uses.
            var windowText = Service.GetWindowText(windowHandle, 5000);
            if (windowText.isErr())
            {
                return Result<object, Exception>.Err(windowText.err());
            }

            return windowText;

        }
        else if (attribute == "className")
        {
            var className = Oblera.Windows.Native.User.GetClassName(windowHandle);
            if (className.isErr())
            {
                return Result<object, Exception>.Err(className.err());
            }

            return className;

        }
        else if (attribute == "automationId")
        {
            var automationId = Service.GetAutomationId(windowHandle);
            if (automationId.isErr())
            {
                return Result<object, Exception>.Err(automationId.err());
            }

            return automationId;

        }
        else if (attribute == "controlId")
        {
            var controlId = Service.GetControlId(windowHandle);
            if (controlId.isErr())
            {
                return Result<object, Exception>.Err(controlId.err());
            }

            return controlId;

        }
        else if (attribute == "controlType")
        {
            var controlType = Service.GetControlType(windowHandle);
            if (controlType.isErr())
            {
                return Result<object, Exception>.Err(controlType.err());
            }

            return controlType;

        }
        else if (attribute == "exstyle")
        {
            var exstyle = Service.GetExstyle(windowHandle);
            if (exstyle.isErr())
            {
                return Result<object, Exception>.Err(exstyle.err());
            }

            return exstyle;

        }
        else if (attribute == "style")
        {
            var style = Service.GetStyle(windowHandle);
            if (style.isErr())
            {
                return Result<object, Exception>.Err(style.err());
            }

            return style;

        }
        else if (attribute == "userdata")
        {
            var userdata = Service.GetUserdata(windowHandle);
            if (userdata.isErr())
            {
                return Result<object, Exception>.Err(userdata.err());
            }

            return userdata;

        }
        else if (attribute == "contextHelpId")
        {

            var contextHelpId = Service.GetContextHelpId(windowHandle);
            if (contextHelpId.isErr())
            {
                return Result<object, Exception>.Err(contextHelpId.err());
            }

            return contextHelpId;

        }
        else if (attribute == "isChecked")
        {
            var isChecked = Service.IsChecked(windowHandle);
            if (isChecked.isErr())
            {
                return Result<object, Exception>.Err(isChecked.err());
            }

            return isChecked;

        }
        else if (attribute == "isActive")
        {
            // The only lookup that also takes the process id. Its Ok value is unwrapped and
            // rewrapped as object.
            var isActive = Service.IsActive(pid, windowHandle);
            if (isActive.isErr())
            {
                return Result<object, Exception>.Err(isActive.err());
            }


            return Result<object, Exception>.Ok(isActive.unwrap());



        }
        else if (attribute == "isUnicode")
        {

            var isUnicode = Service.IsUnicode(windowHandle);
            if (isUnicode.isErr())
            {
                return Result<object, Exception>.Err(isUnicode.err());
            }

            return isUnicode;

        }
        else if (attribute == "isEnabled")
        {

            var isEnabled = Result<object, Exception>.Ok(Service.IsEnabled(windowHandle));
            if (isEnabled.isErr())
            {
                return Result<object, Exception>.Err(isEnabled.err());
            }

            return isEnabled;


        }
        else if (attribute == "texts")
        {

            // The unwrapped texts value is placed in a new Ok so its type fits Result<object,
            // Exception>.
            var texts = Service.Texts(windowHandle);
            if (texts.isErr())
            {
                return Result<object, Exception>.Err(texts.err());
            }

            return Result<object, Exception>.Ok(texts.unwrap());


        }
        else
        {
            // Any name not matched above lands here. In GetHandlesAttributes this Err is stored as
            // that attribute's error, and the remaining attributes are still fetched.
            return Result<object, Exception>.Err(new Exception("Unknown attribute: " + attribute));
        }

    }

}
