/*
 * Defines the data passed around by window operations: an error record, per-handle attribute maps,
 * a request contract and a family of result containers. Every result class derives from
 * IWindowsResult<T>, which carries a status code, an elapsed time, an error list and a result
 * list. The constructors replace both lists and set the status code, either from the caller or
 * fixed at 200. Handle queries return WindowHandleWithAttributes entries, and each entry maps
 * attribute names to a WindowHandleWithAttribute with its own optional error. Action results hold
 * bools and text results hold strings, while AttributeNames supplies the accepted attribute keys.
 */
using Oblera.Monad;

namespace Oblera.Win32Channel
{
    /// <summary>
    /// Holds an error's message, stack trace and a free-form context string; it is used per
    /// attribute, per handle and in the Errors list of each result.
    /// </summary>
    public record WindowError(
        string Message,
        string StackTrace,
        string Context
    );

    /// <summary>
    /// AttributeValue is typed object, so any kind of value fits, and the nullable Error lets one
    /// attribute report its own failure without failing the whole handle.
    /// </summary>
    public class WindowHandleWithAttribute
    {
        public string AttributeName;
        public object AttributeValue;
        public WindowError? Error;
        public WindowHandleWithAttribute(string AttributeName, object AttributeValue, WindowError? Error)
        {
            this.AttributeName = AttributeName;
            this.AttributeValue = AttributeValue;
            this.Error = Error;
        }
    }
    public class WindowHandleWithAttributes
    {
        public nint Handle;
        public Dictionary<string, WindowHandleWithAttribute> Attributes;
        public WindowError? Error;

        /// <summary>
        /// The dictionary reference is stored as passed, not copied, so later changes made through
        /// either reference are shared.
        /// </summary>
        public WindowHandleWithAttributes(nint Handle, Dictionary<string, WindowHandleWithAttribute> Attributes)
        {
            this.Handle = Handle;
            this.Attributes = Attributes;
            // Error starts null, and a handle-level failure is recorded by assigning this public
            // field afterwards.
            this.Error = null;
        }
    }
 
    public interface IRequest
    {
        public int pid { get; set; }
        public bool valid { get; set; }
        /// <summary>
        /// Returns a Result from Oblera.Monad, typed over bool and Exception.
        /// </summary>
        public Result<bool, Exception> ValidateOptions();
    }
    /// <summary>
    /// The property initializers already give empty lists, and StatusCode and
    /// TotalTimeInMiliSeconds stay 0 until a constructor or caller sets them.
    /// </summary>
    public class IWindowsResult<T>
    {
        public int TotalTimeInMiliSeconds { get; set; }
        public int StatusCode { get; set; }
        public List<WindowError> Errors { get; set; } = new List<WindowError>();
        public List<T> Results { get; set; } = new List<T>();

    }

    public class WriteBackResult : IWindowsResult<WindowHandleWithAttributes>
    {
        public string? Payload { get; set; }
        public int Retries { get; set; }
        /// <summary>
        /// Starts with zero retries, no payload and empty lists, and only the status code comes
        /// from the caller.
        /// </summary>
        public WriteBackResult(int StatusCode)
        {
            this.Errors = new List<WindowError>();
            this.StatusCode = StatusCode;
            this.TotalTimeInMiliSeconds = 0;
            this.Payload = null;
            this.Results = new List<WindowHandleWithAttributes>();
            this.Retries = 0;
        }
    }

    public class GetWindowsByCriteriasInputPair
    {
        public Dictionary<string, string> options;
        public List<string> attributes;
        /// <summary>
        /// Both references are kept as given, with no null check.
        /// </summary>
        public GetWindowsByCriteriasInputPair(Dictionary<string, string> options, List<string> attributes)
        {
            this.options = options;
            this.attributes = attributes;
        }

    }

    public class GetWindowsByCriteriaResult : IWindowsResult<WindowHandleWithAttributes>
    {
        public string? SearchId;
        /// <summary>
        /// SearchId is an empty string when the argument is omitted, but an explicit null is stored
        /// as null because the parameter is nullable.
        /// </summary>
        public GetWindowsByCriteriaResult(int StatusCode, string? SearchId = "")
        {
            this.SearchId = SearchId;
            this.Results = new List<WindowHandleWithAttributes>();
            this.Errors = new List<WindowError>();
            this.StatusCode = StatusCode;
            this.TotalTimeInMiliSeconds = 0;
        }
    }

    public class GetHandlesAttributesResult : IWindowsResult<WindowHandleWithAttributes>
    {
        /// <summary>
        /// TotalTimeInMiliSeconds is not assigned here, so it keeps the int default of 0.
        /// </summary>
        public GetHandlesAttributesResult(int StatusCode)
        {
            this.Results = new List<WindowHandleWithAttributes>();
            this.Errors = new List<WindowError>();
            this.StatusCode = StatusCode;
        }
    }

    public class GetWindowTextResult : IWindowsResult<string>
    {
        /// <summary>
        /// Text results start at status 200, and each bool result class below repeats this pattern
        /// of empty lists and status 200.
        /// </summary>
        public GetWindowTextResult()
        {
            Results = new List<string>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }

    }
    public class ClickResult : IWindowsResult<bool>
    {
        public ClickResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    public class SendKeyStrokesResult : IWindowsResult<bool>
    {
        public SendKeyStrokesResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    public class ClickInputResult : IWindowsResult<bool>
    {
        public ClickInputResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    public class ScrollResult : IWindowsResult<bool>
    {
        public ScrollResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    public class CopyPasteResult : IWindowsResult<bool>
    {
        public CopyPasteResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    public class SelectResult : IWindowsResult<bool>
    {
        public SelectResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    public class TypeKeysResult : IWindowsResult<bool>
    {
        public TypeKeysResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    public class SetEditTextResult : IWindowsResult<bool>
    {
        public SetEditTextResult()
        {
            Results = new List<bool>();
            Errors = new List<WindowError>();
            StatusCode = 200;
        }
    }

    /// <summary>
    /// Each constant's string value is the same as its name.
    /// </summary>
    public static class AttributeNames
    {
        public const string isVisible = "isVisible";
        public const string isChecked = "isChecked";
        public const string windowTitle = "windowTitle";
        public const string windowText = "windowText";
        public const string className = "className";
        public const string automationId = "automationId";
        public const string controlId = "controlId";
        public const string controlType = "controlType";
        public const string exstyle = "exstyle";
        public const string style = "style";
        public const string userdata = "userdata";
        public const string contextHelpId = "contextHelpId";
        public const string isUnicode = "isUnicode";
        public const string isEnabled = "isEnabled";
        public const string isActive = "isActive";
        public const string texts = "texts";
        public const string url = "url";
        public const string uiaText = "uiaText";
        /// <summary>
        /// Contains all eighteen constants once each, in a different order from their declarations,
        /// and GetValidAttributes returns them in this order.
        /// </summary>
        private static List<string> validAttributes = new List<string>()
        {
            isVisible,
            windowTitle,
            windowText,
            className,
            automationId,
            controlId,
            exstyle,
            style,
            controlType,
            userdata,
            contextHelpId,
            isUnicode,
            isEnabled,
            isActive,
            isChecked,
            texts,
            url,
            uiaText
        };
        public static List<string> GetValidAttributes()
        {
            // Each call returns a new list, so a caller can add or remove entries without changing
            // validAttributes.
            return new List<string>(validAttributes);
        }
    }


}
