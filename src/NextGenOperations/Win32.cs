/*
 * Holds user32 and kernel32 declarations, constants and structs used to read and drive the
 * thread's windows and message loop. CheckedSetTimer turns SetTimer's zero failure result into a
 * Win32Exception, which picks up the last error because SetLastError is set. CheckedSetNoopTimer
 * makes a timer whose callback does nothing, so the queue still receives a WM_TIMER every uElapse
 * milliseconds.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NextGenOperations {
	public static class Win32 {
		[DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
		public static extern uint GetCurrentThreadId();

		public const uint WM_QUIT = 0x0012;

		[StructLayout(LayoutKind.Sequential)]
		public struct POINT {
			public int x;
			public int y;
		}

		/// <summary>
		/// Sequential layout matches the native MSG, which lets Mfc.AfxGetThreadState_m_msgCur copy
		/// one straight from unmanaged memory.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MSG {
			public IntPtr hwnd;
			public UInt32 message;
			public IntPtr wParam;
			public IntPtr lParam;
			public UInt32 time;
			public POINT pt;
		}

		[DllImport("user32.dll", EntryPoint = "SetTimer", SetLastError = true)]
		public static extern UIntPtr SetTimer(IntPtr hWnd, UIntPtr nIDEvent, uint uElapse, TIMERPROC lpTimerFunc);

		[DllImport("user32.dll", EntryPoint = "KillTimer", SetLastError = true)]
		public static extern bool KillTimer(IntPtr hWnd, UIntPtr uIDEvent);

		[DllImport("user32.dll", EntryPoint = "PostQuitMessage")]
		public static extern void PostQuitMessage(int nExitCode);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void TIMERPROC(IntPtr hWnd, uint uMsg, UIntPtr idEvent, uint dwTime);

		/// <summary>
		/// Kept in a static field so the garbage collector cannot reclaim the delegate while a
		/// native timer still holds its function pointer.
		/// </summary>
		private static readonly TIMERPROC NoopTimerProc_ = new TIMERPROC(NoopTimerProc);

		private static void NoopTimerProc(IntPtr hWnd, uint uMsg, UIntPtr idEvent, uint dwTime) { }

		public static void CheckedSetTimer(IntPtr hWnd, UIntPtr nIDEvent, uint uElapse, TIMERPROC lpTimerFunc) {
			if (UIntPtr.Zero == SetTimer(hWnd, nIDEvent, uElapse, lpTimerFunc)) {
				throw new Win32Exception("Failed to set timer");
			}
		}

		public static void CheckedSetNoopTimer(IntPtr hWnd, UIntPtr nIDEvent, uint uElapse) {
			CheckedSetTimer(hWnd, nIDEvent, uElapse, NoopTimerProc_);
		}

		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam);

		public const uint WM_COMMAND = 0x111;
		public const uint WM_TIMER = 0x0113;

		public const int IDCANCEL = 2;

		/// <summary>
		/// Acts like pressing the Cancel button; SendMessage returns only after the window
		/// procedure has handled the command.
		/// </summary>
		public static void SendDialogCancelCommand(IntPtr hwnd) {
			SendMessage(hwnd, WM_COMMAND, (UIntPtr)IDCANCEL, IntPtr.Zero);
		}

		[DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
		public static extern IntPtr GetActiveWindow();

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		public delegate bool WNDENUMPROC(IntPtr hwnd, IntPtr lParam);
		[DllImport("user32.dll")]
		public static extern bool EnumThreadWindows(UInt32 dwThreadId, WNDENUMPROC lpfn, IntPtr lParam);

		/// <summary>
		/// Passed to GetAncestor to get the top-level window that contains hwnd.
		/// </summary>
		public const uint GA_ROOT = 2;
		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr GetAncestor(IntPtr hwnd, UInt32 gaFlags);

		public const uint GW_OWNER = 4;
		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr GetWindow(IntPtr hwnd, UInt32 uCmd);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr GetParent(IntPtr hwnd);

		[DllImport("user32.dll")]
		public static extern bool IsWindowEnabled(IntPtr hwnd);
	}
}
