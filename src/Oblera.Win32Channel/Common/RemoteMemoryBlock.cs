using System.Text;
using Oblera.Monad;
using Oblera.Windows.Native;

namespace Oblera.Win32Channel.Common
{
    /// <summary>
    /// A buffer allocated inside the process that owns a window, for messages whose answer the
    /// window writes into its own address space.
    /// </summary>
    public class RemoteMemoryBlock
    {
        public IntPtr memAddress;
        private IntPtr process;
        private int size;

        private RemoteMemoryBlock(IntPtr process, IntPtr memAddress, int size)
        {
            this.process = process;
            this.memAddress = memAddress;
            this.size = size;
        }

        public static Result<RemoteMemoryBlock, Exception> BuildRemoteMemoryBlock(IntPtr wnd, int size)
        {
            User.GetWindowThreadProcessId(wnd, out uint pid);
            IntPtr process = User.OpenProcess(User.PROCESS_VM_OPERATION | User.PROCESS_VM_READ | User.PROCESS_VM_WRITE | User.PROCESS_QUERY_LIMITED_INFORMATION, false, (int)pid);
            if (process == IntPtr.Zero)
            {
                return Result<RemoteMemoryBlock, Exception>.Err(new Exception("OpenProcess failed for process " + pid + " with error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
            }
            IntPtr address = User.VirtualAllocEx(process, IntPtr.Zero, (UIntPtr)size, User.MEM_COMMIT | User.MEM_RESERVE, User.PAGE_READWRITE);
            if (address == IntPtr.Zero)
            {
                var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                User.CloseHandle(process);
                return Result<RemoteMemoryBlock, Exception>.Err(new Exception("VirtualAllocEx failed for process " + pid + " with error " + error));
            }
            return Result<RemoteMemoryBlock, Exception>.Ok(new RemoteMemoryBlock(process, address, size));
        }

        /// <summary>
        /// The UTF-16 string at the start of the buffer, up to its terminating null.
        /// </summary>
        public Result<string, Exception> Read()
        {
            var buffer = new byte[size];
            if (!User.ReadProcessMemory(process, memAddress, buffer, (UIntPtr)size, out _))
            {
                return Result<string, Exception>.Err(new Exception("ReadProcessMemory failed with error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
            }
            var text = Encoding.Unicode.GetString(buffer);
            var end = text.IndexOf('\0');
            return Result<string, Exception>.Ok(end < 0 ? text : text.Substring(0, end));
        }

        public void Cleanup()
        {
            User.VirtualFreeEx(process, memAddress, UIntPtr.Zero, User.MEM_RELEASE);
            User.CloseHandle(process);
        }
    }
}
