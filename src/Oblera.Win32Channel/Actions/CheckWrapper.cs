/*
 * Sets or clears the checked state of a button-style window by sending it BM_SETCHECK through
 * SendMessageTimeout, and reports the outcome as a Result of bool or WindowError. Check and
 * Uncheck both delegate to one private routine that differs only in the state it sends.
 * CheckResult is an empty result container that starts with status 200.
 */
using Oblera.Monad;
using Oblera.Win32Channel.Win32Service;
using Oblera.Windows;

using Oblera.Windows.Input;
using Oblera.Windows.Native;

using System.Runtime.InteropServices;
using System.Windows;

namespace Oblera.Win32Channel.Actions
{
    public class CheckResult : IWindowsResult<bool>
    {
        public CheckResult() { 
            this.Results = new List<bool>();
            this.Errors = new List<WindowError>();
            this.StatusCode = 200;
        }
    }


    public static class CheckWrapper
    {
        static Result<bool, WindowError> Perform(IntPtr handle, int timeout, bool check)
        {
            User.SendMessageTimeout(handle, User.BM_SETCHECK, (check)?User.BST_CHECKED:User.BST_UNCHECKED, 0, User.SMTO_NORMAL, timeout, out IntPtr result);
            // A zero reply alone is not treated as failure. The call returns an error only when
            // the last Win32 error is also nonzero; otherwise it reports Ok(true).
            if (result == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                if (error != 0)
                {
                    return Result<bool, WindowError>.Err(new WindowError("mouse_event: The last Win32 Error was: " + error, "", "ClickAbsolute"));
                }
            }
            return Result<bool, WindowError>.Ok(true);
        }

        public static Result<bool, WindowError> Check(IntPtr handle, int timeout)
        {
            return Perform(handle, timeout, true);
        }
        public static Result<bool, WindowError> Uncheck(IntPtr handle, int timeout)
        {
            return Perform(handle, timeout, false);
        }
    }
}
