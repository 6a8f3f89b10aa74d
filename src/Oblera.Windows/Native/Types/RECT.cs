using System.Runtime.InteropServices;

namespace Oblera.Windows.Native.Types
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
