using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Oblera.Monad;
using Oblera.Windows.Native.Types;

namespace Oblera.Windows.Native
{
    /// <summary>
    /// Win32 calls and constants of user32, kernel32 and oleacc, declared in the forms the channels
    /// call them.
    /// </summary>
    public static class User
    {
        /// <summary>
        /// Passed as a parent, it makes a message-only window, which is never shown and which
        /// EnumWindows does not list.
        /// </summary>
        public static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        /// <summary>
        /// Offsets for GetWindowLongPtr, not flags; these negative values pick the window's own
        /// fields rather than its extra window bytes.
        /// </summary>
        public const int GWL_ID = -12;
        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;
        public const int GWL_USERDATA = -21;

        public const uint WM_GETTEXT = 0x000D;
        public const uint WM_GETTEXTLENGTH = 0x000E;
        public const uint WM_CHAR = 0x0102;
        public const uint WM_COMMAND = 0x0111;
        public const uint WM_HSCROLL = 0x0114;
        public const uint WM_VSCROLL = 0x0115;
        /// <summary>
        /// For the mouse messages lParam packs client coordinates, x in the low word and y in the
        /// high word, and wParam carries the MK_ flags of the buttons held.
        /// </summary>
        public const uint WM_LBUTTONDOWN = 0x0201;
        public const uint WM_LBUTTONUP = 0x0202;
        public const uint WM_LBUTTONDBLCLK = 0x0203;
        public const uint WM_RBUTTONDOWN = 0x0204;
        public const uint WM_RBUTTONUP = 0x0205;
        public const uint WM_RBUTTONDBLCLK = 0x0206;
        public const uint WM_MBUTTONDOWN = 0x0207;
        public const uint WM_MBUTTONUP = 0x0208;
        public const uint WM_MBUTTONDBLCLK = 0x0209;
        public const uint WM_PASTE = 0x0302;

        public const int MK_LBUTTON = 0x0001;
        public const int MK_RBUTTON = 0x0002;
        public const int MK_MBUTTON = 0x0010;

        /// <summary>
        /// Scroll codes go in the low word of wParam of WM_HSCROLL and WM_VSCROLL.
        /// </summary>
        public const int SB_LINEUP = 0;
        public const int SB_LINEDOWN = 1;
        public const int SB_PAGEUP = 2;
        public const int SB_PAGEDOWN = 3;

        /// <summary>
        /// Before EM_GETLINE the first word of the buffer must hold its size in characters, and the
        /// line comes back without a terminating null.
        /// </summary>
        public const uint EM_SETSEL = 0x00B1;
        public const uint EM_GETLINECOUNT = 0x00BA;
        public const uint EM_LINEINDEX = 0x00BB;
        public const uint EM_LINELENGTH = 0x00C1;
        public const uint EM_REPLACESEL = 0x00C2;
        public const uint EM_GETLINE = 0x00C4;

        public const uint BM_GETCHECK = 0x00F0;
        public const uint BM_SETCHECK = 0x00F1;
        public const int BST_UNCHECKED = 0;
        public const int BST_CHECKED = 1;

        /// <summary>
        /// CB_FINDSTRINGEXACT gives this when nothing matches, and the text messages give it for an
        /// index out of range.
        /// </summary>
        public const int CB_ERR = -1;
        public const uint CB_GETCOUNT = 0x0146;
        public const uint CB_GETLBTEXT = 0x0148;
        public const uint CB_GETLBTEXTLEN = 0x0149;
        public const uint CB_SETCURSEL = 0x014E;
        public const uint CB_FINDSTRINGEXACT = 0x0158;
        /// <summary>
        /// Notification codes travel in the high word of WM_COMMAND's wParam, with the control id
        /// in the low word. CB_SETCURSEL and LB_SETCURSEL send none, so a parent that must react
        /// needs a WM_COMMAND of its own.
        /// </summary>
        public const int CBN_SELCHANGE = 1;

        public const int LB_ERR = -1;
        public const uint LB_SETCURSEL = 0x0186;
        public const uint LB_GETTEXT = 0x0189;
        public const uint LB_GETTEXTLEN = 0x018A;
        public const uint LB_GETCOUNT = 0x018B;
        public const uint LB_FINDSTRINGEXACT = 0x01A2;
        public const int LBN_SELCHANGE = 1;

        /// <summary>
        /// With SMTO_ABORTIFHUNG the call returns at once when the receiving thread is hung,
        /// instead of waiting out the timeout.
        /// </summary>
        public const uint SMTO_NORMAL = 0x0000;
        public const uint SMTO_ABORTIFHUNG = 0x0002;

        /// <summary>
        /// This is enough access for GetExitCodeProcess and QueryFullProcessImageName.
        /// VirtualAllocEx, VirtualFreeEx and ReadProcessMemory need the VM_ rights.
        /// </summary>
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        public const uint PROCESS_VM_OPERATION = 0x0008;
        public const uint PROCESS_VM_READ = 0x0010;
        public const uint PROCESS_VM_WRITE = 0x0020;
        /// <summary>
        /// VirtualAllocEx takes MEM_COMMIT | MEM_RESERVE together for fresh memory; MEM_RELEASE
        /// needs a size of 0.
        /// </summary>
        public const uint MEM_COMMIT = 0x1000;
        public const uint MEM_RESERVE = 0x2000;
        public const uint MEM_RELEASE = 0x8000;
        public const uint PAGE_READWRITE = 0x04;
        /// <summary>
        /// GetExitCodeProcess gives this while the process runs, so a process that exits with code
        /// 259 also looks alive.
        /// </summary>
        public const uint STILL_ACTIVE = 259;
        public const int ERROR_INVALID_PARAMETER = 87;
        public const int ERROR_DEV_NOT_EXIST = 55;

        /// <summary>
        /// This is -4 as an unsigned value and names the window's client area object.
        /// </summary>
        public const uint OBJID_CLIENT = 0xFFFFFFFC;
        /// <summary>
        /// These are bits of an accessible object's state. accState carries other bits too, so test
        /// with a mask.
        /// </summary>
        public const int UNCHECKED = 0;
        public const int CHECKED = 0x10;
        /// <summary>
        /// IID of IAccessible, passed by reference to AccessibleObjectFromWindow.
        /// </summary>
        public static Guid isCheckBoxCheckedUid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");

        /// <summary>
        /// Registered messages that WinForms controls answer with their Name and type name.
        /// </summary>
        public static readonly uint WM_GETCONTROLNAME = RegisterWindowMessageW("WM_GETCONTROLNAME");
        /// <summary>
        /// For the same string, RegisterWindowMessageW gives every process the same id, from 0xC000
        /// to 0xFFFF, or 0 on failure.
        /// </summary>
        public static readonly uint WM_GETCONTROLTYPE = RegisterWindowMessageW("WM_GETCONTROLTYPE");

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessageW(string lpString);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The builder's capacity is the buffer the window writes into. CB_GETLBTEXT and LB_GETTEXT
        /// take no size, so it must hold the matching TEXTLEN answer plus one for the terminator.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, StringBuilder lParam);

        /// <summary>
        /// The string only goes in, as for EM_REPLACESEL or CB_FINDSTRINGEXACT; nothing is copied
        /// back.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, string lParam);

        /// <summary>
        /// Returns 0 on failure or timeout; the message's own result comes out in lpdwResult.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int SendMessageTimeout(IntPtr hWnd, uint Msg, int wParam, int lParam, uint fuFlags, int uTimeout, out IntPtr lpdwResult);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, int uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// Returns before the message is handled, so lParam must not point at memory freed right
        /// after the call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int IsWindowUnicode(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The system may refuse to bring the window forward, and the call then returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowContextHelpId(IntPtr hWnd);

        /// <summary>
        /// The GetWindowLongPtrW export exists only in 64-bit user32, so this import binds only in
        /// a 64-bit process.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtrW")]
        public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point lpPoint);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetCursorPos(int X, int Y);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
        private static extern int GetClassNameW(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// For a control of another process GetWindowTextW does not get its text; WM_GETTEXT is the
        /// message that reads it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
        private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowTextLengthW(IntPtr hWnd);

        public const uint GA_ROOT = 2;
        /// <summary>
        /// Clipboard text must be null-terminated UTF-16 in GMEM_MOVEABLE memory. Once
        /// SetClipboardData succeeds, the system owns the handle and it must not be freed.
        /// </summary>
        public const uint CF_UNICODETEXT = 13;
        public const uint GMEM_MOVEABLE = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetDlgCtrlID(IntPtr hWnd);

        /// <summary>
        /// A second call with fAttach false undoes the attachment.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        /// <summary>
        /// If the clipboard is opened with a zero owner, EmptyClipboard leaves it without one, and
        /// SetClipboardData then fails.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool CloseClipboard();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Returns zero on failure; a handle it gives must go back through CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr hProcess, ref uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// lpdwSize goes in as the buffer size in characters, terminator included, and comes out as
        /// the length written without it. dwFlags 0 asks for a Win32 path.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        /// <summary>
        /// The memory lives in the target process and is freed with VirtualFreeEx, MEM_RELEASE and
        /// size 0.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, UIntPtr nSize, out UIntPtr lpNumberOfBytesRead);

        /// <summary>
        /// These return an HRESULT rather than setting a last Win32 error.
        /// </summary>
        [DllImport("oleacc.dll", EntryPoint = "AccessibleObjectFromWindow")]
        private static extern int AccessibleObjectFromWindowNative(IntPtr hwnd, uint dwId, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

        [DllImport("oleacc.dll", EntryPoint = "ObjectFromLresult")]
        private static extern int ObjectFromLresultNative(IntPtr lResult, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr wParam, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

        /// <summary>
        /// Throws the HRESULT as an exception when no accessible object is given back.
        /// </summary>
        public static object AccessibleObjectFromWindow(IntPtr hwnd, uint dwId, ref Guid riid)
        {
            // Only failure HRESULTs, the negative ones, throw; success codes pass through.
            Marshal.ThrowExceptionForHR(AccessibleObjectFromWindowNative(hwnd, dwId, ref riid, out object accessible));
            return accessible;
        }

        /// <summary>
        /// Returns the HRESULT; on success ppvObject holds the object cast to T.
        /// </summary>
        public static int ObjectFromLresult<T>(IntPtr lResult, Guid riid, IntPtr wParam, ref T ppvObject)
        {
            int hr = ObjectFromLresultNative(lResult, riid, wParam, out object obj);
            // Only S_OK fills ppvObject; any other code leaves it as the caller passed it.
            if (hr == 0)
            {
                ppvObject = (T)obj;
            }
            return hr;
        }

        public static Result<string, Exception> GetClassName(IntPtr hWnd)
        {
            // 256 characters is the longest class name. GetClassNameW writes at most Capacity - 1
            // characters and a terminator.
            var className = new StringBuilder(256);
            if (GetClassNameW(hWnd, className, className.Capacity) == 0)
            {
                // Read right after the call, because SetLastError = true keeps the error only
                // until the next call that sets one.
                return HandleWin32Error(Marshal.GetLastWin32Error(), "GetClassName");
            }
            return Result<string, Exception>.Ok(className.ToString());
        }

        /// <summary>
        /// The caption as GetWindowText gives it; "" for a window without one.
        /// </summary>
        public static string GetWindowTitle(IntPtr hWnd)
        {
            // Plus one for the terminator: a caption "Save" gives length 4 and capacity 5. Text
            // that grows between the two calls comes back cut short.
            var title = new StringBuilder(GetWindowTextLengthW(hWnd) + 1);
            // The count is not checked, so a failure gives "".
            GetWindowTextW(hWnd, title, title.Capacity);
            return title.ToString();
        }

        public static Result<string, Exception> GetMainModuleFileName(IntPtr hProcess)
        {
            // Paths longer than 1023 characters make the call fail rather than truncate.
            uint size = 1024;
            var fileName = new StringBuilder((int)size);
            if (!QueryFullProcessImageNameW(hProcess, 0, fileName, ref size))
            {
                return HandleWin32Error(Marshal.GetLastWin32Error(), "QueryFullProcessImageName");
            }
            return Result<string, Exception>.Ok(fileName.ToString());
        }

        public static Result<string, Exception> HandleWin32Error(int error, string context)
        {
            // This is always an error result; error 5 from GetClassName reads "GetClassName failed
            // with error 5".
            return Result<string, Exception>.Err(new Win32Exception(error, context + " failed with error " + error));
        }
    }
}
