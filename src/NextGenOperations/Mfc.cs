/*
 * Drives a running MFC application from managed code through three kinds of access: ordinal
 * imports from mfc140.dll, reads of native object fields at fixed byte offsets, and virtual calls
 * made by vtable slot number through Util.GetVTableFunction. AfxGetApp reads the application
 * object out of the module state. IterateDocumentsFirstViews starts there and walks from document
 * templates to their documents to each document's first view, using MFC position cursors that
 * every GetNext call advances. PumpMessage runs one step of a thread's message loop and returns
 * the message it handled. The offsets and slot numbers hold only for the memory layout of the MFC
 * build actually loaded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NextGenOperations {
	public static class Mfc {
		/// <summary>
		/// Imports bind by export ordinal, not by name, so each number must match the loaded
		/// mfc140.dll.
		/// </summary>
		[DllImport("mfc140.dll", EntryPoint = "#2241", ExactSpelling = true)]
		public static extern IntPtr AfxGetModuleState();
		[DllImport("mfc140.dll", EntryPoint = "#2252", ExactSpelling = true)]
		public static extern IntPtr AfxGetThreadState();

		/// <summary>
		/// ThisCall passes the first argument as the C++ this pointer.
		/// </summary>
		[DllImport("mfc140.dll", EntryPoint = "#8188", ExactSpelling = true, CallingConvention = CallingConvention.ThisCall)]
		public static extern bool CObject_IsKindOf(IntPtr object_, IntPtr class_);

		[DllImport("mfc140.dll", EntryPoint = "#4874", ExactSpelling = true)]
		public static extern IntPtr CWnd_FromHandlePermanent(IntPtr hwnd);

		[DllImport("mfc140.dll", EntryPoint = "#5581", ExactSpelling = true, CallingConvention = CallingConvention.ThisCall)]
		public static extern IntPtr CWinApp_GetFirstDocTemplatePosition(IntPtr app);

		[DllImport("mfc140.dll", EntryPoint = "#6164", ExactSpelling = true, CallingConvention = CallingConvention.ThisCall)]
		public static extern IntPtr CWinApp_GetNextDocTemplate(IntPtr app, ref IntPtr pos);

		/// <summary>
		/// Reads the pointer stored 4 bytes into the current module state;
		/// IterateDocumentsFirstViews uses it as the application object.
		/// </summary>
		public static IntPtr AfxGetApp() => Marshal.ReadIntPtr(AfxGetModuleState() + 4);

		/// <summary>
		/// Returns a copy of the MSG stored 48 bytes into the calling thread's state, so later
		/// pumping does not change the returned value.
		/// </summary>
		public static Win32.MSG AfxGetThreadState_m_msgCur() => Marshal.PtrToStructure<Win32.MSG>(AfxGetThreadState() + 48);

		public static IntPtr CWnd_m_hWnd(IntPtr wnd) => Marshal.ReadIntPtr(wnd + 32);

		public static IntPtr CFrameWnd_GetActiveView(IntPtr frameWnd) => Marshal.ReadIntPtr(frameWnd + 220);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate IntPtr CFrameWnd_GetActiveFrame_delegate(IntPtr frameWnd);
		/// <summary>
		/// Calls vtable slot 94 of frameWnd; the delegate signature must match the native method or
		/// the stack is corrupted.
		/// </summary>
		public static IntPtr CFrameWnd_GetActiveFrame(IntPtr frameWnd) => Util.GetVTableFunction<CFrameWnd_GetActiveFrame_delegate>(frameWnd, 94)(frameWnd);

		public static IntPtr CView_m_pDocument(IntPtr view) => Marshal.ReadIntPtr(view + 128);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate sbyte CWinThread_PumpMessage_delegate(IntPtr winThread);
		public static sbyte CWinThread_PumpMessage(IntPtr winThread) => Util.GetVTableFunction<CWinThread_PumpMessage_delegate>(winThread, 25)(winThread);

		/// <summary>
		/// Reads the message after pumping, so it is the one just dispatched. Any result other than
		/// 1 reposts WM_QUIT with the same exit code, so an outer loop still stops, and then throws
		/// to end the caller's pumping.
		/// </summary>
		public static Win32.MSG PumpMessage(IntPtr winThread) {
			sbyte result = CWinThread_PumpMessage(winThread);
			Win32.MSG msg = AfxGetThreadState_m_msgCur();
			if (result != 1) {
				Win32.PostQuitMessage(msg.wParam.ToInt32());
				throw new Exception("CWinThread::PumpMessage returned WM_QUIT");
			}
			return msg;
		}

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate IntPtr CWinThread_GetMainWnd_delegate(IntPtr winThread);
		public static IntPtr CWinThread_GetMainWnd(IntPtr winThread) => Util.GetVTableFunction<CWinThread_GetMainWnd_delegate>(winThread, 31)(winThread);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate IntPtr CDocTemplate_GetFirstDocPosition_delegate(IntPtr docTemplate);
		public static IntPtr CDocTemplate_GetFirstDocPosition(IntPtr docTemplate) => Util.GetVTableFunction<CDocTemplate_GetFirstDocPosition_delegate>(docTemplate, 23)(docTemplate);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate IntPtr CDocTemplate_GetNextDoc_delegate(IntPtr docTemplate, ref IntPtr pos);
		public static IntPtr CDocTemplate_GetNextDoc(IntPtr docTemplate, ref IntPtr pos) => Util.GetVTableFunction<CDocTemplate_GetNextDoc_delegate>(docTemplate, 24)(docTemplate, ref pos);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate IntPtr CDocument_GetFirstViewPosition_delegate(IntPtr document);
		public static IntPtr CDocument_GetFirstViewPosition(IntPtr document) => Util.GetVTableFunction<CDocument_GetFirstViewPosition_delegate>(document, 28)(document);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate IntPtr CDocument_GetNextView_delegate(IntPtr document, ref IntPtr pos);
		public static IntPtr CDocument_GetNextView(IntPtr document, ref IntPtr pos) => Util.GetVTableFunction<CDocument_GetNextView_delegate>(document, 29)(document, ref pos);

		/// <summary>
		/// Throws when the document has no views instead of returning Zero, and returns only the
		/// first view.
		/// </summary>
		public static IntPtr GetDocumentFirstView(IntPtr document) {
			IntPtr pos = CDocument_GetFirstViewPosition(document);
			if (pos == IntPtr.Zero) throw new Exception("CDocument has no CView");
			return CDocument_GetNextView(document, ref pos);
		}

		/// <summary>
		/// Lazy: the native walk runs as the caller enumerates. Each GetNext call moves its cursor
		/// by ref, and a loop ends when the cursor becomes Zero. Documents with no views are
		/// skipped, so one template holding two documents, one of them viewless, yields a single
		/// pointer.
		/// </summary>
		public static IEnumerable<IntPtr> IterateDocumentsFirstViews() {
			IntPtr app = AfxGetApp();
			IntPtr docTemplatePos = CWinApp_GetFirstDocTemplatePosition(app);
			while (docTemplatePos != IntPtr.Zero) {
				IntPtr docTemplate = CWinApp_GetNextDocTemplate(app, ref docTemplatePos);
				IntPtr docPos = CDocTemplate_GetFirstDocPosition(docTemplate);
				while (docPos != IntPtr.Zero) {
					IntPtr document = CDocTemplate_GetNextDoc(docTemplate, ref docPos);
					IntPtr viewPos = CDocument_GetFirstViewPosition(document);
					if (viewPos != IntPtr.Zero) {
						yield return CDocument_GetNextView(document, ref viewPos);
					}
				}
			}
		}
	}
}
