using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Oblera.Windows.Input
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    /// <summary>
    /// Real input through SendInput: it goes to whichever window is under the cursor or has the
    /// focus, as a user's would.
    /// </summary>
    public static class Input
    {
        public const uint INPUT_MOUSE = 0;
        public const uint INPUT_KEYBOARD = 1;

        public const uint MOUSEEVENTF_MOVE = 0x0001;
        public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const uint MOUSEEVENTF_LEFTUP = 0x0004;
        public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
        public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        public const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
        public const uint MOUSEEVENTF_WHEEL = 0x0800;
        public const uint MOUSEEVENTF_ABSOLUTE = 0x8000;

        public const uint KEYEVENTF_KEYUP = 0x0002;
        public const uint KEYEVENTF_UNICODE = 0x0004;

        public const int SM_CXSCREEN = 0;
        public const int SM_CYSCREEN = 1;
        public const int WHEEL_DELTA = 120;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Sends all inputs in one call, so no other input can come between them.
        /// </summary>
        public static void Send(params INPUT[] inputs)
        {
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SendInput failed");
            }
        }

        public static INPUT Mouse(uint flags, int dx = 0, int dy = 0, int data = 0)
        {
            return new INPUT { type = INPUT_MOUSE, u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } };
        }

        /// <summary>
        /// A move to screen pixel (x, y), in the 0..65535 range that MOUSEEVENTF_ABSOLUTE takes.
        /// </summary>
        public static INPUT MouseMove(int x, int y)
        {
            int width = Math.Max(GetSystemMetrics(SM_CXSCREEN) - 1, 1);
            int height = Math.Max(GetSystemMetrics(SM_CYSCREEN) - 1, 1);
            return Mouse(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE, x * 65535 / width, y * 65535 / height);
        }

        public static INPUT Key(ushort virtualKey, bool up)
        {
            return new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = virtualKey, dwFlags = up ? KEYEVENTF_KEYUP : 0 } } };
        }

        public static INPUT Char(char character, bool up)
        {
            return new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wScan = character, dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0) } } };
        }

        /// <summary>
        /// Down and up flags of a mouse button named as pywinauto names them: left, right, middle.
        /// </summary>
        public static (uint down, uint up) ButtonFlags(string button)
        {
            switch (button.ToLowerInvariant())
            {
                case "left":
                    return (MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP);
                case "right":
                    return (MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP);
                case "middle":
                    return (MOUSEEVENTF_MIDDLEDOWN, MOUSEEVENTF_MIDDLEUP);
                default:
                    throw new ArgumentException("Unknown mouse button: " + button);
            }
        }

        /// <summary>
        /// Virtual key of a modifier name as given in a pressed list: shift, control (ctrl), alt
        /// (menu), win, or a VK_ name of those.
        /// </summary>
        public static ushort ModifierKey(string name)
        {
            switch (name.ToLowerInvariant().Replace("vk_", ""))
            {
                case "shift":
                    return 0x10;
                case "control":
                case "ctrl":
                    return 0x11;
                case "alt":
                case "menu":
                    return 0x12;
                case "win":
                case "lwin":
                    return 0x5B;
                default:
                    throw new ArgumentException("Unknown key: " + name);
            }
        }
    }
}
