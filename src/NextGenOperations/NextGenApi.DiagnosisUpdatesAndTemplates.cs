/*
 * Drives an MFC host application from inside its process. It deletes and updates diagnosis records
 * through the host's data-access objects, reads the selected tree item and encounter id, reads and
 * writes template fields by name, and finds the active template frame or an open pick-list dialog.
 * Native structs and strings are built in managed memory, either a stack buffer or a pinned
 * handle, and passed by address through Util.Call. Each one is then copied back and released in a
 * finally block. Window enumeration covers only the calling thread's windows, and the timer wait
 * pumps the calling thread's messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NextGenOperations
{
    internal static partial class NextGenApi
    {
        /// <summary>
        /// Only the Id is set on a fresh diagnosis object before the delete call. new Guid throws
        /// if id is not a GUID string, and zero affected rows means nothing matched, which is
        /// raised as an error.
        /// </summary>
        public static void DeleteDiagnosis(string id)
        {
            dynamic diagnosisData = Util.New(_DiagnosisData);
            diagnosisData.Id = new Guid(id);
            int rowsAffected = Util.Call<int>(
                Util.New(_DiagnosisDataAccess),
                _DiagnosisDataAccess_DeletePatientDiagnosis,
                new object[] { diagnosisData }
            );
            if (rowsAffected == 0) {
                throw new Exception("DeletePatientDiagnosis did not modify any rows");
            }
        }

        /// <summary>
        /// Loads the existing record, overwrites both code fields with the same code, sets
        /// description and modifier stamp, then saves it. The description is written a second time
        /// by a direct SQL update keyed by diagnosisId. userId must parse as an int, or int.Parse
        /// throws before anything is written.
        /// </summary>
        public static void UpdateDiagnosis(
            string personId,
            string diagnosisId,
            string userId,
            string diagnosisCode,
            string description
        )
        {
            // The timestamp and its time-zone reference come from the server-time object, not the
            // local clock.
            object serverDateTime = Util.New(_ServerDateTime);
            DateTime serverTime = Util.GetValue<DateTime>(serverDateTime, _ServerDateTime_ServerTime);
            int referenceId = Util.GetValue<int>(serverDateTime, _ServerDateTime_ReferenceId);

            dynamic diagnosisData = GetDiagnosisData(personId, diagnosisId);
            diagnosisData.Icd9cmCodeId = diagnosisCode;
            diagnosisData.DiagnosisCodeId = diagnosisCode;
            diagnosisData.Description = description;
            diagnosisData.ModifiedBy = int.Parse(userId);
            diagnosisData.ModifyTimestamp = serverTime;
            diagnosisData.ModifyTimestampTimeZone = referenceId;

            int rowsAffected = Util.Call<int>(
                Util.New(_DiagnosisDataAccess),
                _DiagnosisDataAccess_UpdatePatientDiagnosis,
                new object[] { diagnosisData }
            );
            if (rowsAffected == 0) {
                throw new Exception("UpdatePatientDiagnosis did not modify any rows");
            }

            // The parameter names end in an underscore to match the placeholders in the statement
            // text.
            rowsAffected = DbExecuteNonQuery(
                "UPDATE patient_diagnosis SET description = description_ WHERE uniq_id = uniq_id_",
                Util.New(_SmartParam, "description_", description),
                Util.New(_SmartParam, "uniq_id_", diagnosisId)
            );
            if (rowsAffected == 0) {
                throw new Exception("UpdatePatientDiagnosis (update description) did not modify any rows");
            }
        }

        /// <summary>
        /// Checks that the main window exists and is a CMainFrame object, so callers that assume
        /// that class get a matching pointer.
        /// </summary>
        public static IntPtr GetCMainFrame(IntPtr app)
        {
            IntPtr mainFrame = Mfc.CWinThread_GetMainWnd(app);
            if (mainFrame == IntPtr.Zero) {
                throw new Exception("App GetMainWnd() is null");
            }
            if (!Mfc.CObject_IsKindOf(mainFrame, _RUNTIME_CLASS_CMainFrame)) {
                throw new Exception("App GetMainWnd() is not a CMainFrame");
            }
            return mainFrame;
        }

        /// <summary>
        /// Builds a default tree-item struct in a stack buffer and lets the native call fill it. It
        /// then copies the buffer into a new managed object, or returns null when the call does not
        /// return 1. DestroyStructure runs on every exit and frees native memory owned by the
        /// buffer's fields. The returned object is a separate managed copy.
        /// </summary>
        public static unsafe object CMainFrame_GetCurrentTreeData(IntPtr mainFrame)
        {
            byte* p = stackalloc byte[_TREE_ITEM_DATA_size];
            // fDeleteOld is false because the stack buffer holds no earlier struct whose memory
            // could be freed.
            Marshal.StructureToPtr(Util.New(_TREE_ITEM_DATA), (IntPtr)p, false);
            try {
                if (1 != Util.Call<int>(_CMainFrame_GetCurrentTreeData, mainFrame, (uint)p, 0)) {
                    return null;
                }
                return Marshal.PtrToStructure((IntPtr)p, _TREE_ITEM_DATA);
            } finally {
                Marshal.DestroyStructure((IntPtr)p, _TREE_ITEM_DATA);
            }
        }

        /// <summary>
        /// Prefers the parent encounter id and falls back to the item's own id. Either is accepted
        /// only when it is 36 characters, the length of a hyphenated GUID string. Otherwise, or
        /// when nothing is selected, the result is null.
        /// </summary>
        public static string GetCurrentEncounterId()
        {
            object treeItemData = CMainFrame_GetCurrentTreeData(GetCMainFrame(Mfc.AfxGetApp()));
            if (treeItemData == null) {
                return null;
            }
            string value = Util.GetValue<string>(treeItemData, _TREE_ITEM_DATA_parent_enc_id);
            if (value.Length == 36) {
                return value;
            }

            value = Util.GetValue<string>(treeItemData, _TREE_ITEM_DATA_enc_id);
            if (value.Length == 36) {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Pins a managed instance of the native string type and runs its native constructor in
        /// place on a zero-terminated ASCII copy of s. Non-ASCII characters become '?'. The byte
        /// array stays fixed only for the constructor call, while the caller owns the returned
        /// handle and must Free it.
        /// </summary>
        unsafe static GCHandle CreateCStringHandle(string s = "")
        {
            GCHandle handle = GCHandle.Alloc(Util.New(_CStringT), GCHandleType.Pinned);
            fixed (byte* p = Encoding.ASCII.GetBytes(s + "\0")) {
                Util.Call(_CStringT_ctor, handle.AddrOfPinnedObject(), (IntPtr)p);
            }
            return handle;
        }

        /// <summary>
        /// Takes the pointer returned by the buffer getter and copies it out as a zero-terminated
        /// ANSI string.
        /// </summary>
        static string CSimpleStringT_ToString(IntPtr str)
        {
            return Marshal.PtrToStringAnsi(Util.UnboxIntPtr(Util.Call(_CSimpleStringT_GetBuffer, str)));
        }

        /// <summary>
        /// Same buffer pattern as CMainFrame_GetCurrentTreeData, except that a result other than 1
        /// throws instead of returning null.
        /// </summary>
        public static unsafe object CTemplateView_GetTreeItemData(IntPtr templateView)
        {
            byte* p = stackalloc byte[_TREE_ITEM_DATA_size];
            Marshal.StructureToPtr(Util.New(_TREE_ITEM_DATA), (IntPtr)p, false);
            try {
                if (1 != Util.Call<int>(_CTemplateView_GetTreeItemData, templateView, 0u, (int)p)) {
                    throw new Exception("CTemplateView::GetTreeItemData() failed");
                }
                return Marshal.PtrToStructure((IntPtr)p, _TREE_ITEM_DATA);
            } finally {
                Marshal.DestroyStructure((IntPtr)p, _TREE_ITEM_DATA);
            }
        }

        /// <summary>
        /// Same as CTemplateView_GetTreeItemData, except that it calls the popup view's function.
        /// </summary>
        public static unsafe object CTemplatePopupView_GetTreeItemData(IntPtr templatePopupView)
        {
            byte* p = stackalloc byte[_TREE_ITEM_DATA_size];
            Marshal.StructureToPtr(Util.New(_TREE_ITEM_DATA), (IntPtr)p, false);
            try {
                if (1 != Util.Call<int>(_CTemplatePopupView_GetTreeItemData, templatePopupView, 0u, (int)p)) {
                    throw new Exception("CTemplatePopupView::GetTreeItemData() failed");
                }
                return Marshal.PtrToStructure((IntPtr)p, _TREE_ITEM_DATA);
            } finally {
                Marshal.DestroyStructure((IntPtr)p, _TREE_ITEM_DATA);
            }
        }

        /// <summary>
        /// Passes the name as a native string and returns the native pointer unchanged. Callers
        /// treat IntPtr.Zero as a missing field. The name handle is freed whether or not the call
        /// throws.
        /// </summary>
        static IntPtr CTemplateDoc_FindField(IntPtr templateDoc, string name)
        {
            GCHandle cStringHandle = CreateCStringHandle(name);
            try {
                return Util.UnboxIntPtr(
                    Util.Call(
                        _CTemplateDoc_FindFieldByName,
                        templateDoc,
                        cStringHandle.AddrOfPinnedObject()
                    )
                );
            } finally {
                cStringHandle.Free();
            }
        }

        /// <summary>
        /// Throws instead of returning zero when the field is missing or is not of the given MFC
        /// runtime class.
        /// </summary>
        public static IntPtr CTemplateDoc_ExpectField(IntPtr templateDoc, string name, IntPtr runtimeClass)
        {
            IntPtr field = CTemplateDoc_FindField(templateDoc, name);
            if (field == IntPtr.Zero) {
                throw new Exception("Template field " + name + " was not found");
            }
            if (!Mfc.CObject_IsKindOf(field, runtimeClass)) {
                throw new Exception("Template field " + name + " is not of expected type");
            }
            return field;
        }

        /// <summary>
        /// The name and an empty output string are both pinned native strings. The native call
        /// fills the output, which is copied to a managed string before its handle is freed. Nested
        /// try/finally blocks free every allocated handle even when a later step throws.
        /// </summary>
        public static string CTemplateDoc_GetFieldValue(IntPtr templateDoc, string name)
        {
            GCHandle cStringNameHandle = CreateCStringHandle(name);
            try {
                GCHandle cStringValueHandle = CreateCStringHandle();
                try {
                    if (1 != Util.Call<int>(
                        _CTemplateDoc_GetFieldValue,
                        templateDoc,
                        cStringNameHandle.AddrOfPinnedObject(),
                        cStringValueHandle.AddrOfPinnedObject()
                    )) {
                        throw new Exception("Failed getting value of field " + name);
                    }
                    return CSimpleStringT_ToString(cStringValueHandle.AddrOfPinnedObject());
                } finally {
                    cStringValueHandle.Free();
                }
            } finally {
                cStringNameHandle.Free();
            }
        }

        public static void CTemplateDoc_AssignFieldValue(IntPtr templateDoc, string name, string value)
        {
            GCHandle cStringNameHandle = CreateCStringHandle(name);
            try {
                // A null value is sent as an empty native string.
                GCHandle cStringValueHandle = CreateCStringHandle(value ?? "");
                try {
                    // This third string receives the native call's result output, which is not
                    // read here; the remaining arguments are null or zero.
                    GCHandle cStringResultHandle = CreateCStringHandle();
                    try {
                        Util.Call(
                            _CTemplateDoc_AssignFieldValue,
                            templateDoc,
                            cStringNameHandle.AddrOfPinnedObject(),
                            cStringValueHandle.AddrOfPinnedObject(),
                            cStringResultHandle.AddrOfPinnedObject(),
                            null,
                            0,
                            0,
                            0,
                            0,
                            null,
                            null
                        );
                    } finally {
                        cStringResultHandle.Free();
                    }
                } finally {
                    cStringValueHandle.Free();
                }
            } finally {
                cStringNameHandle.Free();
            }
        }

        public static void CTemplateDoc_RefreshDataSheetField(IntPtr templateDoc, string name)
        {
            Util.Call(
                _CDataSheetField_DDX_Field,
                CTemplateDoc_FindField(templateDoc, name),
                IntPtr.Zero
            );
        }

        /// <summary>
        /// The field pointer is offset by four bytes before event code 6 is fired on it. A result
        /// other than 1 means no event was queued.
        /// </summary>
        public static void CTemplateDoc_FireFieldListPickEvent(IntPtr templateDoc, string name)
        {
            IntPtr field = CTemplateDoc_FindField(templateDoc, name);
            if (1 != Util.Call<int>(
                _CTemplateField_FireEvent,
                (IntPtr)((long)field + 4),
                (ushort)6
            )) {
                throw new Exception("CTemplateField::FireEvent did not queue any events");
            }
        }

        /// <summary>
        /// Pumps application messages until a WM_TIMER for the view's window arrives with timer id
        /// 120. Before that, a timer with id 61731 and interval 500 is set on the same window as a
        /// deadline. If the deadline timer fires first, a TimeoutException is thrown. The deadline
        /// timer is killed on every exit.
        /// </summary>
        public static void CTemplateView_WaitCActionManagerTimer(IntPtr templateView)
        {
            IntPtr hWnd = Mfc.CWnd_m_hWnd(templateView);
            Win32.CheckedSetNoopTimer(hWnd, (UIntPtr)61731u, 500u);
            try {
                IntPtr app = Mfc.AfxGetApp();
                for (; ;) {
                    Win32.MSG msg = Mfc.PumpMessage(app);
                    // Only timer messages for this view's window are examined. All other messages
                    // are skipped after they have been pumped.
                    if (msg.message != Win32.WM_TIMER) {
                        continue;
                    }
                    if (msg.hwnd != hWnd) {
                        continue;
                    }
                    if (msg.wParam == (IntPtr)61731) {
                        throw new TimeoutException("Timed out while waiting for CActionManager timer");
                    }
                    if (msg.wParam == (IntPtr)120) {
                        break;
                    }
                }
            } finally {
                Win32.KillTimer(hWnd, (UIntPtr)61731u);
            }
        }

        /// <summary>
        /// Returns the enabled state of the view window's parent, not of the view itself. A missing
        /// parent throws.
        /// </summary>
        public static bool CTemplateView_IsEnabled(IntPtr templateView)
        {
            IntPtr hWnd = Win32.GetParent(Mfc.CWnd_m_hWnd(templateView));
            if (hWnd == IntPtr.Zero) {
                throw new Exception("Unexpected window hierarchy");
            }
            return Win32.IsWindowEnabled(hWnd);
        }

        /// <summary>
        /// Compares the object's first pointer-sized word, its vtable pointer, with two known
        /// vtable addresses. This is an exact match, so subclasses with their own vtable do not
        /// count.
        /// </summary>
        static bool IsPickListDialog(IntPtr wnd)
        {
            IntPtr vTable = Marshal.ReadIntPtr(wnd);
            return vTable == _VTABLE_CPickListDlg || vTable == _VTABLE_CDBPickList;
        }

        /// <summary>
        /// Returns the first window of the calling thread that is owned by the template frame's
        /// window and whose permanent MFC object is a pick-list dialog. The callback returns false
        /// to stop enumeration on the first match. The result is IntPtr.Zero when nothing matches.
        /// </summary>
        public static IntPtr GetOpenPickListDialog(IntPtr templateFrame)
        {
            IntPtr templateFrameHwnd = Mfc.CWnd_m_hWnd(templateFrame);
            IntPtr pickListDialog = IntPtr.Zero;
            Win32.EnumThreadWindows(
                Win32.GetCurrentThreadId(),
                delegate (IntPtr hwnd, IntPtr _) {
                    IntPtr ownerHwnd = Win32.GetWindow(hwnd, Win32.GW_OWNER);
                    if (ownerHwnd != templateFrameHwnd) {
                        return true;
                    }
                    IntPtr pWnd = Mfc.CWnd_FromHandlePermanent(hwnd);
                    if (pWnd == IntPtr.Zero || !IsPickListDialog(pWnd)) {
                        return true;
                    }
                    pickListDialog = pWnd;
                    return false;
                },
                IntPtr.Zero
            );
            return pickListDialog;
        }

        /// <summary>
        /// Takes the root ancestor of the active window and returns it when it is a template frame
        /// or a modal template frame. For the main frame, it returns the active child frame only
        /// when that child is a template frame. If the root is a pick-list dialog, the loop moves
        /// once to the dialog's owner and repeats. Anything else gives IntPtr.Zero.
        /// </summary>
        public static IntPtr GetActiveTemplateFrame()
        {
            IntPtr hWnd = Win32.GetActiveWindow();
            if (hWnd == IntPtr.Zero) {
                return IntPtr.Zero;
            }

            bool checkedDlg = false;
            for (; ;) {
                IntPtr hFrameWnd = Win32.GetAncestor(hWnd, Win32.GA_ROOT);
                if (hFrameWnd == IntPtr.Zero) {
                    return IntPtr.Zero;
                }
                IntPtr pFrameWnd = Mfc.CWnd_FromHandlePermanent(hFrameWnd);
                if (pFrameWnd == IntPtr.Zero) {
                    return IntPtr.Zero;
                }
                if (Mfc.CObject_IsKindOf(pFrameWnd, _RUNTIME_CLASS_CTemplateFrame) ||
                    Mfc.CObject_IsKindOf(pFrameWnd, _RUNTIME_CLASS_CTemplModalFrame)
                ) {
                    return pFrameWnd;
                }
                if (Mfc.CObject_IsKindOf(pFrameWnd, _RUNTIME_CLASS_CMainFrame)) {
                    IntPtr pActiveFrameWnd = Mfc.CFrameWnd_GetActiveFrame(pFrameWnd);
                    if (pActiveFrameWnd != IntPtr.Zero &&
                        Mfc.CObject_IsKindOf(pActiveFrameWnd, _RUNTIME_CLASS_CTemplateFrame)
                    ) {
                        return pActiveFrameWnd;
                    }
                    return IntPtr.Zero;
                }
                // checkedDlg allows only one step from a dialog to its owner. A pick-list dialog
                // owned by another such dialog therefore yields IntPtr.Zero instead of looping.
                if (checkedDlg || !IsPickListDialog(pFrameWnd)) {
                    return IntPtr.Zero;
                }
                checkedDlg = true;
                hWnd = Win32.GetWindow(hFrameWnd, Win32.GW_OWNER);
                if (hWnd == IntPtr.Zero) {
                    return IntPtr.Zero;
                }
            }
        }
    }
}
