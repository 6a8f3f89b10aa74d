using System.Runtime.InteropServices;
using Oblera.Monad;
using Oblera.Windows.Native;

namespace Oblera.Win32Channel.Win32Service
{
    public partial class Service
    {
        /// <summary>
        /// Reads line LineIndex of an edit control with EM_GETLINE, whose buffer starts with its
        /// size in characters.
        /// </summary>
        static Result<string, Exception> GetLine(IntPtr handle, int LineIndex)
        {
            Result<int, Exception> length = GetLineLength(handle, LineIndex);
            if (length.isErr())
            {
                return Result<string, Exception>.Err(length.err());
            }
            int capacity = Math.Max(length.unwrap(), 1) + 1;
            IntPtr buffer = Marshal.AllocHGlobal(capacity * 2);
            try
            {
                Marshal.WriteInt16(buffer, (short)capacity);
                int copied = User.SendMessage(handle, User.EM_GETLINE, new IntPtr(LineIndex), buffer).ToInt32();
                return Result<string, Exception>.Ok(Marshal.PtrToStringUni(buffer, Math.Min(copied, length.unwrap())));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
