/*
 * Reads and changes the state of other windows through Win32 messages, user32-style calls, MSAA
 * and MSHTML COM interfaces, and reports every outcome as a Result holding a value or an Exception
 * instead of throwing. Most methods make one native call, read Marshal.GetLastWin32Error right
 * after it, and turn a nonzero code or a failure return into Err. Texts chooses a helper by the
 * window's class name and collects the title first, then the combo box, list box or edit lines.
 * GetAutomationId and GetControlType share the LENGTH buffer size and a RemoteMemoryBlock, which
 * they build, use for one message and clean up within the same call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblera.Monad;

using Oblera.Windows.Native;
using MSHTML;
using Accessibility;
using System.Runtime.InteropServices;
using Oblera.Win32Channel.Common;



namespace Oblera.Win32Channel.Win32Service
{
    public partial class Service
    {
        /// <summary>
        /// Passes Item1 as x and Item2 as y; a null tuple throws NullReferenceException here
        /// because nothing in this method catches it. Either a false return or a nonzero last error
        /// yields Err carrying the error code.
        /// </summary>
        public static Result<bool,Exception> SetCursorPos(Tuple<int,int> coords)
        {            
           bool Success = User.SetCursorPos(coords.Item1,coords.Item2);

           // Get the last Win32 error immediately after the call
           int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

           // Check if there was an error
           if (LastError != 0 || !Success)
           {
                return Result<bool,Exception>.Err(new Exception("SetCursorPos error "+ LastError.ToString()));
           }
           return Result<bool,Exception>.Ok(true);
        }

        /// <summary>
        /// Replaces the whole text of an edit control in two steps whose order matters: the
        /// selection covers everything first, so the replacement overwrites all text instead of
        /// inserting at the caret. An empty message leaves the control empty.
        /// </summary>
        public static Result<bool,Exception> SetEditText(IntPtr handle, string message)
        {
            int LastError = 0;
            try
            {
                // Select all text in the EDIT control, works on many controls
                User.SendMessage(handle, User.EM_SETSEL, 0, -1);
                // The text is wrapped in a StringBuilder so it goes out through the SendMessage
                // overload that takes a StringBuilder as lParam.
                StringBuilder WrappedString = new StringBuilder(message);

                // Replace the selection with the new text
                User.SendMessage(handle, User.EM_REPLACESEL, 1, WrappedString);
                // Only the replace step is checked for errors; the error code read here is the one
                // left by the EM_REPLACESEL send.
                LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (LastError != 0)
                {
                    return Result<bool,Exception>.Err(new Exception("SetEditText EM_REPLACESEL error " + LastError.ToString()));
                }    
                return Result<bool,Exception>.Ok(true);
            }
            catch (Exception ex)
            {
                return Result<bool,Exception>.Err(new Exception("Error::SetEditText::" + ex.ToString()));
            }
        }

        /// <summary>
        /// Buffer size shared by GetAutomationId and GetControlType: they pass 1024 as the
        /// message's wParam and reserve twice that, 2048, for the remote block.
        /// </summary>
        static int LENGTH = 1024;


        /// <summary>
        /// Needs two messages because EM_LINELENGTH works from a character index, not a line
        /// number: EM_LINEINDEX first turns the line number into the character index where that
        /// line starts, and that index is then passed on.
        /// </summary>
        static Result<int, Exception> GetLineLength(IntPtr handle, int LineIndex)
        {
            try
            {
                int LastError = 0;
                IntPtr lineStartIndex = User.SendMessage(handle, User.EM_LINEINDEX, new IntPtr(LineIndex), IntPtr.Zero);
                LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (LastError != 0)
                {
                    return Result<int, Exception>.Err(new Exception("GetLineLength EM_LINEINDEX error " + LastError.ToString()));
                }

                IntPtr lineLength = User.SendMessage(handle, User.EM_LINELENGTH, lineStartIndex, IntPtr.Zero);
                LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (LastError != 0)
                {
                    return Result<int, Exception>.Err(new Exception("GetLineLength EM_LINELENGTH error " + LastError.ToString()));
                }

                // ToInt32 narrows the pointer-sized reply to an int.
                return Result<int, Exception>.Ok(lineLength.ToInt32());
            }
            catch (Exception ex)
            {
                return Result<int, Exception>.Err(new Exception("Error::GetLineLength::" + ex.ToString()));
            }
        }



        /// <summary>
        /// Asks the edit control for its line count; any exception, including an overflow in
        /// ToInt32, is wrapped into Err with the "Error::LineCount::" prefix.
        /// </summary>
        static Result<int, Exception> LineCount(IntPtr Handle)
        {
            try
            {
                // Get the number of lines in the edit control.
                IntPtr LineCountPtr = User.SendMessage(Handle, User.EM_GETLINECOUNT, IntPtr.Zero, IntPtr.Zero);
                int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (LastError != 0)
                {
                    return Result<int, Exception>.Err(new Exception("LineCount error " + LastError.ToString()));
                }
                return Result<int, Exception>.Ok(LineCountPtr.ToInt32());
            }
            catch (Exception ex)
            {
                return Result<int, Exception>.Err(new Exception("Error::LineCount::" + ex.ToString()));
            }
        }

        /// <summary>
        /// Unlike the Result-returning methods, this helper throws on failure; Texts catches the
        /// exception and wraps it. Lines are read in order from 0 to LineCount - 1 with GetLine and
        /// appended after whatever the list already holds.
        /// </summary>
        static void TextsAddEdit(IntPtr Handle, ref List<string> Texts)
        {
            Result<int, Exception> LineCountResult = Service.LineCount(Handle);
            if(LineCountResult.isErr())
            {
                throw LineCountResult.err();
            }
            int LineCount = LineCountResult.unwrap();
            // Retrieve each line from the buffer.
            for (int i = 0; i < LineCount; i++)
            {
                Result<string, Exception> line = GetLine(Handle,i);
                if (line.isErr())
                {
                    throw line.err();    
                }
                Texts.Add(line.unwrap());
            }
        }


        /// <summary>
        /// Reads every combo box item in index order and appends it, so the list keeps the
        /// control's item order. Empty items are added as "" without a second message.
        /// </summary>
        static void TextsAddCombo(IntPtr Handle, ref List<string> Texts)
        {
            var itemCount = (int)User.SendMessage(Handle, User.CB_GETCOUNT, 0, 0);

            for (int i = 0; i < itemCount; i++)
            {
                var textLength = (int)User.SendMessage(Handle, User.CB_GETLBTEXTLEN, (IntPtr)i, IntPtr.Zero);
                if (textLength == 0)
                {
                    Texts.Add("");
                    continue;
                }
                // CB_GETLBTEXTLEN counts characters without the terminator, hence the + 1: an item
                // of 5 characters gets a builder with capacity 6.
                var textBuilder = new StringBuilder(textLength + 1);
                // A CB_ERR reply throws, which stops the loop, so no further items are added after
                // a failing index.
                if ((int)User.SendMessage(Handle, User.CB_GETLBTEXT, i, textBuilder) == User.CB_ERR)
                {
                    throw new Exception("Failed to retrieve item from combo box");
                }
                Texts.Add(textBuilder.ToString());
            }
        }

        /// <summary>
        /// Mirrors TextsAddCombo with the list box messages LB_GETCOUNT, LB_GETTEXTLEN and
        /// LB_GETTEXT, and throws on LB_ERR in the same way.
        /// </summary>
        static void TextsAddList(IntPtr Handle, ref List<string> Texts)
        {
            // Step 1: Get the number of items in the list box
            var itemCount = (int)User.SendMessage(Handle, User.LB_GETCOUNT, 0, 0);

            for (int i = 0; i < itemCount; i++)
            {
                // Step 2: Get the text length of each item
                var textLength = (int)User.SendMessage(Handle, User.LB_GETTEXTLEN, (IntPtr)i, IntPtr.Zero);
                // Ensure the buffer can hold the string and a null terminator
                if (textLength == 0)
                {
                    Texts.Add("");
                    continue;
                }

                // Step 3: Allocate a buffer and retrieve the text of each item
                var textBuilder = new StringBuilder(textLength + 1);
                if ((int)User.SendMessage(Handle, User.LB_GETTEXT, i, textBuilder) == User.LB_ERR)
                {
                    throw new Exception("Failed to retrieve item from list box");
                }
                Texts.Add(textBuilder.ToString());
            }
        }


        /// <summary>
        /// The result always starts with the window title, even when it is empty, so item texts
        /// begin at index 1. Exceptions thrown by the helpers are caught below and returned as Err.
        /// </summary>
        public static Result<List<string>, Exception> Texts(IntPtr Handle)
        {
            try
            {
                // Find the class name of the window.
                Result<string, Exception> className = User.GetClassName(Handle);
                if(className.isErr())
                {
                    return Result<List<string>, Exception>.Err(className.err());
                }

                // Add the window title. Most controls don't have titles, so it will be blank normally.
                List<string> Texts = new List<string>();
                Result<string, Exception> WindowTitle = GetWindowText(Handle);
                if(WindowTitle.isErr())
                {
                    return Result<List<string>, Exception>.Err(WindowTitle.err());
                }
                Texts.Add(WindowTitle.unwrap());

                // If the window is a known control type, get the text according to that type.
                string ClassNameValue = className.unwrap();
                // ComboBox is tested before ListBox, so a class name that contains both strings
                // goes to the combo box helper. These two tests are case-sensitive.
                if (ClassNameValue.Contains("ComboBox"))
                {
                    TextsAddCombo(Handle,ref Texts);
                }
                else if (ClassNameValue.Contains("ListBox"))
                {
                    TextsAddList(Handle,ref Texts);
                }
                else if (ClassNameValue.Contains("EditBox") || ClassNameValue.Contains(".Edit.", StringComparison.OrdinalIgnoreCase) || ClassNameValue.Equals("Edit", StringComparison.OrdinalIgnoreCase))
                {
                    TextsAddEdit(Handle,ref Texts);
                }
                return Result<List<string>, Exception>.Ok(Texts);
            }

            catch (Exception ex)
            {
                return Result<List<string>, Exception>.Err(new Exception("Error::Texts::" + ex.ToString()));
            }
        }

        /// <summary>
        /// Reads the check state through MSAA: the client object of the window is asked for
        /// accState with child id 0, meaning the object itself. Only an exact match with
        /// User.UNCHECKED or User.CHECKED gives Ok; any other state value, including combined
        /// flags, returns Err.
        /// </summary>
        public static Result<bool, Exception> isCheckBoxChecked(IntPtr checkBoxHandle)
        {
            try
            {
                // If accState is not a boxed int, the cast below throws InvalidCastException,
                // which the catch turns into Err.
                Object checkedObj = ((IAccessible)User.AccessibleObjectFromWindow(checkBoxHandle, User.OBJID_CLIENT, ref User.isCheckBoxCheckedUid)).accState[0];
                if ((int)checkedObj == User.UNCHECKED)
                {
                    return Result<bool,Exception>.Ok(false); // Checkbox is unchecked/neutral
                }
                else if ((int)checkedObj == User.CHECKED)
                {
                    return Result<bool,Exception>.Ok(true); // Checkbox is checked
                }
                else
                {
                    return Result<bool,Exception>.Err(new Exception("Error got null")); // Could not determine the state

                }

            }
            catch (Exception ex)
            {
                return Result<bool,Exception>.Err(new Exception("Error " + ex.ToString() + " isCheckBoxChecked"));
            }
        }



        /// <summary>
        /// Returns the raw BM_GETCHECK reply instead of a bool, so callers can tell apart values
        /// other than checked and unchecked, unlike IsChecked.
        /// </summary>
        public static Result<int, Exception> GetCheckState(IntPtr handle, int timeout = 5000)
        {
            try
            {
                IntPtr Status = User.SendMessage(handle, User.BM_GETCHECK, IntPtr.Zero, IntPtr.Zero);
                int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (LastError != 0)
                {
                    return Result<int, Exception>.Err(new Exception("GetCheckState error " + LastError.ToString()));
                }
                return Result<int, Exception>.Ok(Status.ToInt32());
            }
            catch (Exception ex)
            {
                return Result<int, Exception>.Err(new Exception("Error " + ex.ToString() + " GetCheckState"));
            }
        }



        /// <summary>
        /// Takes the last backslash-separated segment and drops its final dot-separated part, e.g.
        /// "C:\\Apps\\tool.exe" gives "tool", and "a\\b.tar.gz" gives "b.tar". A segment without a
        /// dot is returned whole, and an input ending in a backslash gives "". A null input throws
        /// NullReferenceException.
        /// </summary>
        public static string GetImageName(string input)
        {
            string[] ImageNames = input.Split('\\');
            string ImageName = ImageNames[ImageNames.Length - 1];
            string[] ImageTokens = ImageName.Split('.');
            List<string> stringList = new List<string>();
            stringList.AddRange(ImageTokens);
            if (stringList.Count > 1)
            {
                stringList.RemoveAt(stringList.Count - 1);

                return string.Join(".", stringList);
            }

            return stringList[0];
        }



        /// <summary>
        /// Answers whether a process id belongs to a running process, returning Ok(false) for ids
        /// that do not resolve or processes that have exited and Err for other failures. The handle
        /// is opened with limited query rights and closed in finally on every path that opened it.
        /// </summary>
        public static Result<ProcessDetails, Exception> DoesProcessExists(int pid, int timeout = 5000)
        {
            IntPtr handle = IntPtr.Zero;
            int LastError = 0;
            uint ExitCode = 0;


            try
            {
                LastError = 0;

                // Open the process with the necessary access rights
                handle = User.OpenProcess(User.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // No process with the provided id, valid but not running
                if (LastError == User.ERROR_INVALID_PARAMETER || LastError == User.ERROR_DEV_NOT_EXIST)
                {
                    return Result<ProcessDetails, Exception>.Ok(new ProcessDetails(false, "", ""));
                }
                // has an error other than invalid parameter
                if (LastError != 0)
                {
                    // Other codes, such as a denied access, are real failures and become Err.
                    return Result<ProcessDetails, Exception>.Err(new Exception("DoesProcessExists error " + LastError.ToString()));

                }


                // Empty handle without an error
                if (handle == IntPtr.Zero)
                {
                    return Result<ProcessDetails, Exception>.Ok(new ProcessDetails(false, "", ""));
                }

                // The exit code shows whether the process is still running: STILL_ACTIVE means it
                // has not exited.
                bool Success = User.GetExitCodeProcess(handle, ref ExitCode);
                LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (!Success || LastError != 0)
                {
                    return Result<ProcessDetails, Exception>.Err(new Exception("DoesProcessExists error " + LastError.ToString()));
                }

                // Check if the process has not exited
                if (ExitCode == User.STILL_ACTIVE)
                {
                    // A running process whose file name cannot be read is still reported as
                    // running, with empty path and image name.
                    Result<string, Exception> ProcessFileNameReturn = User.GetMainModuleFileName(handle);
                    if (ProcessFileNameReturn.isOk())
                    {
                        return Result<ProcessDetails, Exception>.Ok(new ProcessDetails(true, ProcessFileNameReturn.unwrap(), GetImageName(ProcessFileNameReturn.unwrap())));
                    }
                    else
                    {
                        return Result<ProcessDetails, Exception>.Ok(new ProcessDetails(true, "", ""));
                    }
                }
                else
                {
                    return Result<ProcessDetails, Exception>.Ok(new ProcessDetails(false, "", ""));
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and the pid is added to
                // the message.
                return Result<ProcessDetails, Exception>.Err(new Exception("Error " + ex.ToString() + " DoesProcessExists " + pid.ToString(), ex));
            }
            finally
            {
                // Close the handle if it was opened
                if (handle != IntPtr.Zero)
                {
                    User.CloseHandle(handle);
                }
            }
        }




        /// <summary>
        /// The native call returns nonzero when the window is maximized; IsMinimized and IsEnabled
        /// below read their calls the same way.
        /// </summary>
        public static bool IsMaximized(IntPtr hWnd)
        {
            if (User.IsZoomed(hWnd) == 0)
            {
                return false;
            }
            return true;
        }

        public static bool IsMinimized(IntPtr hWnd)
        {
            if (User.IsIconic(hWnd) == 0)
            {
                return false;
            }
            return true;
        }

        public static bool IsEnabled(IntPtr hWnd)
        {
            if (User.IsWindowEnabled(hWnd) == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the MSHTML document behind a window: a registered message is sent with a timeout,
        /// and the reply is handed to ObjectFromLresult to obtain a COM object. The message name is
        /// registered at run time, so the id is not a fixed constant.
        /// </summary>
        public static Result<IHTMLDocument2, Exception> GetHtmlDocument(IntPtr handle, int timeout = 5000)
        {
            try
            {
                uint AccessibilityObjectId = User.RegisterWindowMessageW("WM_HTML_GETOBJECT");
                int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                // Check if registration failed
                if (LastError != 0)
                {
                    return Result<IHTMLDocument2, Exception>.Err(new Exception("Couldn't register WM_HTML_GETOBJECT error code " + LastError.ToString()));
                }

                // A zero id means registration failed even though no error code was set.
                if (AccessibilityObjectId == 0)
                {
                    return Result<IHTMLDocument2, Exception>.Err(new Exception("Couldn't register WM_HTML_GETOBJECT"));
                }

                IntPtr LResult;

                // SMTO_NORMAL with timeout in milliseconds keeps an unresponsive window from
                // blocking the caller for longer than that.
                int status = User.SendMessageTimeout(handle, AccessibilityObjectId, IntPtr.Zero, IntPtr.Zero, User.SMTO_NORMAL, timeout, out LResult);
                LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (status == 0 || LastError != 0)
                {
                    return Result<IHTMLDocument2, Exception>.Err(new Exception("SendMessageTimeout failed with error "));

                }

                // A zero reply means the window did not answer with an object, which is reported
                // as Err.
                if (LResult != IntPtr.Zero)
                {
                    HTMLDocument ppvObject = null; // Temporarily use HTMLDocument to hold the object

                    // The GUID of IHTMLDocument is passed as the requested interface; a nonzero
                    // return value is the failure code and is put into the Err message.
                    int objectFromPointerResult = User.ObjectFromLresult(LResult, typeof(IHTMLDocument).GUID, IntPtr.Zero, ref ppvObject);
                    if (objectFromPointerResult != 0)
                    {
                        return Result<IHTMLDocument2, Exception>.Err(new Exception("ObjectFromLresult error, handle " + handle.ToInt32() + " error code " + objectFromPointerResult));

                    }
                    // Casting the COM object to IHTMLDocument2 queries for that interface; if that
                    // fails, the cast throws and the catch below returns Err.
                    IHTMLDocument2 document = (IHTMLDocument2)ppvObject;

                    if (document == null)
                    {
                        return Result<IHTMLDocument2, Exception>.Err(new Exception("No IHTMLDocument2 found, handle " + handle.ToInt32()));
                    }
                    return Result<IHTMLDocument2, Exception>.Ok(document);
                }
                else
                {
                    return Result<IHTMLDocument2, Exception>.Err(new Exception("No answer on WM_HTML_GETOBJECT, handle " + handle.ToInt32()));
                }
            }
            catch (Exception ex)
            {
                return Result<IHTMLDocument2, Exception>.Err(new Exception("Error " + ex.ToString() + " trying to extract document from handle " + handle.ToInt32(), ex));
            }
        }

        /// <summary>
        /// Has no try block, so COM exceptions from createElement propagate to the caller; only a
        /// null return becomes Err.
        /// </summary>
        public static Result<IHTMLElement, Exception> CreateElement(IHTMLDocument2 document, string tagName)
        {
            IHTMLElement newElement = document.createElement(tagName);
            if (newElement == null)
            {
                return Result<IHTMLElement, Exception>.Err(new Exception("Failed to create element of type: " + tagName));
            }
            return Result<IHTMLElement, Exception>.Ok(newElement);
        }

        /// <summary>
        /// Takes IHTMLDocument3, not the IHTMLDocument2 returned by GetHtmlDocument, so callers
        /// cast the document first. A missing id returns Err, and COM exceptions are not caught.
        /// </summary>
        public static Result<IHTMLElement, Exception> GetElementById(IHTMLDocument3 document, string id)
        {
            IHTMLElement element = document.getElementById(id);
            if (element == null)
            {
                return Result<IHTMLElement, Exception>.Err(new Exception("Failed to get element by id: " + id));
            }
            return Result<IHTMLElement, Exception>.Ok(element);
        }


        /// <summary>
        /// Reads the title in two messages, WM_GETTEXTLENGTH and then WM_GETTEXT, after screening
        /// the class name: the IME class names get fixed strings and an empty class name gives "",
        /// all without sending a message to the window.
        /// </summary>
        public static Result<string, Exception> GetWindowText(IntPtr handle, int timeout = 5000)
        {
            try
            {

                int LastError = 0;
                // WM_GETTEXT requires that we know the length of the text
                Result<string, Exception> className = User.GetClassName(handle);
                if (className.isErr())
                {
                    return Result<string, Exception>.Err(className.err());
                }

                // avoids IME winows
                if (className.unwrap() == "IME")
                {
                    return Result<string, Exception>.Ok("Default IME");
                }

                if (className.unwrap() == "MSCTFIME UI")
                {
                    return Result<string, Exception>.Ok("M");
                }

                if (String.IsNullOrEmpty(className.unwrap()))
                {
                    return Result<string, Exception>.Ok("");
                }

                IntPtr LResult;
                // SMTO_ABORTIFHUNG with timeout keeps a hung window from blocking the length
                // query.
                int Status = User.SendMessageTimeout(handle, User.WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, User.SMTO_ABORTIFHUNG, timeout, out LResult);

                LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (Status == 0 || LastError != 0)
                {
                    return User.HandleWin32Error(LastError, "SendMessageTimeout");
                }
                // One is added for the terminator: a length of 5 gives StartLength 6, which is
                // both the builder capacity and the size passed with WM_GETTEXT.
                int StartLength = LResult.ToInt32() + 1;

                // If no text, no need to do the rest.
                StringBuilder WrappedText = new StringBuilder(StartLength);
                // A length of 0 gives StartLength 1, so WM_GETTEXT is skipped and the empty
                // builder yields "".
                if (StartLength > 1)
                {
                    // Unlike the length query, this send has no timeout.
                    User.SendMessage(handle, User.WM_GETTEXT, StartLength, WrappedText);
                }
                return Result<string, Exception>.Ok(WrappedText.ToString());
            }
            catch (Exception ex)
            {
                return Result<string, Exception>.Err(new Exception("Error " + ex.ToString() + " trying to extract text from handle " + handle.ToInt32(), ex));
            }
        }

        /// <summary>
        /// Sends WM_GETCONTROLNAME so that the reply is written into a RemoteMemoryBlock, then
        /// reads the block as a string. The block is cleaned up on both the error and success
        /// paths.
        /// </summary>
        public static Result<string, Exception> GetAutomationId(IntPtr wnd)
        {
            Result<RemoteMemoryBlock, Exception> MemoryBlock = RemoteMemoryBlock.BuildRemoteMemoryBlock(wnd, 2 * LENGTH);
            if (MemoryBlock.isErr())
            {
                // When the block cannot be built because the window no longer exists, an empty id
                // is returned instead of an error; any other failure is logged to the console and
                // returned as Err.
                if (!User.IsWindow(wnd))
                {
                    return Result<string, Exception>.Ok("");
                }
                else
                {
                    System.Console.WriteLine("GetAutomationId failed during GetAutomationId with error: " + MemoryBlock.err()?.ToString());
                    return Result<string, Exception>.Err(MemoryBlock.err());
                }
            }
            RemoteMemoryBlock remoteMemory = MemoryBlock.unwrap();
            // LENGTH (1024) goes as wParam together with the block's address.
            User.SendMessage(wnd, User.WM_GETCONTROLNAME, new IntPtr(LENGTH), remoteMemory.memAddress);
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                remoteMemory.Cleanup();
                return User.HandleWin32Error(LastError, "SendMessage");
            }
            // The read is taken before Cleanup and returned afterwards, so the block is still
            // valid while its contents are read.
            Result<string, Exception> ReadMessage = remoteMemory.Read();
            remoteMemory.Cleanup();
            return ReadMessage;
        }

        /// <summary>
        /// Uses the same remote-block protocol as GetAutomationId with WM_GETCONTROLTYPE, but
        /// returns only the part of the reply before the first ", ".
        /// </summary>
        public static Result<string, Exception> GetControlType(IntPtr wnd)
        {
            Result<RemoteMemoryBlock, Exception> MemoryBlock = RemoteMemoryBlock.BuildRemoteMemoryBlock(wnd, 2 * LENGTH);
            if (MemoryBlock.isErr())
            {
                if (!User.IsWindow(wnd))
                {
                    return Result<string, Exception>.Ok("");
                }
                else
                {
                    System.Console.WriteLine("GetControlType failed with error: " + MemoryBlock.err()?.ToString());
                    return Result<string, Exception>.Err(MemoryBlock.err());
                }
            }
            RemoteMemoryBlock remoteMemory = MemoryBlock.unwrap();
            User.SendMessage(wnd, User.WM_GETCONTROLTYPE, new IntPtr(LENGTH), remoteMemory.memAddress);
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                remoteMemory.Cleanup();
                return User.HandleWin32Error(LastError, "GetControlType");
            }
            Result<string, Exception> ReadMessage = remoteMemory.Read();
            remoteMemory.Cleanup();
            if (ReadMessage.isErr())
            {
                return ReadMessage;
            }
            string CType = ReadMessage.unwrap();

            // For a reply "A.B.Button, Asm" this gives "A.B.Button"; a reply without ", " is
            // returned whole.
            return Result<string, Exception>.Ok(CType.Split(", ")[0]);
        }

        public static Result<string, Exception> GetControlId(IntPtr handle)
        {
            // ToInt32 narrows the pointer-sized value before it is turned into a decimal string;
            // GetExstyle below does the same.
            int LongValue = User.GetWindowLongPtr(handle, User.GWL_ID).ToInt32();
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                return User.HandleWin32Error(LastError, "GetControlId");
            }
            return Result<string, Exception>.Ok(LongValue.ToString());
        }

        public static Result<string, Exception> GetExstyle(IntPtr handle)
        {
            int LongValue = User.GetWindowLongPtr(handle, User.GWL_EXSTYLE).ToInt32();
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                return User.HandleWin32Error(LastError, "GetExstyle");
            }
            return Result<string, Exception>.Ok(LongValue.ToString());
        }

        public static Result<string, Exception> GetStyle(IntPtr handle)
        {
            // Unlike GetExstyle, the pointer value is formatted directly, so the decimal string
            // keeps the full pointer width.
            string Style = User.GetWindowLongPtr(handle, User.GWL_STYLE).ToString();
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                return Result<string, Exception>.Err(new Exception("GetStyle failed with error " + LastError.ToString()));
            }
            return Result<string, Exception>.Ok(Style);
        }
        public static Result<string, Exception> GetUserdata(IntPtr handle)
        {
            // ToInt64 keeps the whole pointer-sized user data value, which can hold an address,
            // before formatting it in decimal.
            long LongValue = User.GetWindowLongPtr(handle, User.GWL_USERDATA).ToInt64();
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                return User.HandleWin32Error(LastError, "GetUserdata");
            }
            return Result<string, Exception>.Ok(LongValue.ToString());
        }

        public static Result<string, Exception> GetContextHelpId(IntPtr handle)
        {
            long LongValue = User.GetWindowContextHelpId(handle);
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                return User.HandleWin32Error(LastError, "GetContextHelpId");
            }
            return Result<string, Exception>.Ok(LongValue.ToString());
        }
        public static Result<bool, Exception> IsUnicode(IntPtr handle)
        {
            // A nonzero result means the window is Unicode; the bool comes from comparing against
            // zero.
            long Unicode = User.IsWindowUnicode(handle);
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                return Result<bool, Exception>.Err(new Exception("IsUnicode failed with error " + LastError.ToString()));
            }
            return Result<bool, Exception>.Ok(Unicode != 0);
        }

        /// <summary>
        /// Compares the foreground window with handle; pid plays no part in the result.
        /// </summary>
        public static Result<bool, Exception> IsActive(int pid, IntPtr handle)
        {


            IntPtr activeWnd = User.GetForegroundWindow();
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                // ERROR_INVALID_WINDOW_HANDLE
                if (LastError == 1400)
                {
                    // Handle is invalid, return false instead of an error
                    return Result<bool, Exception>.Ok(false);
                }
                else
                {
                    // Handle other possible errors
                    return Result<bool, Exception>.Err(new Exception("IsActive failed with error " + LastError.ToString()));
                }
            }
            // Equality with the foreground handle is the only test, so a child control of the
            // active window is reported as not active.
            return Result<bool, Exception>.Ok(activeWnd == handle);
        }

        /// <summary>
        /// Maps BM_GETCHECK to a bool: only BST_CHECKED gives true, and every other reply,
        /// including an indeterminate state, gives false.
        /// </summary>
        public static Result<bool, Exception> IsChecked(IntPtr wnd)
        {
            IntPtr retVal = User.SendMessage(wnd, User.BM_GETCHECK, IntPtr.Zero, IntPtr.Zero);
            int LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (LastError != 0)
            {
                return Result<bool, Exception>.Err(new Exception("IsChecked error " + LastError.ToString()));
            }
            if (retVal.ToInt32() == User.BST_CHECKED)
                return Result<bool, Exception>.Ok(true);
            else
                return Result<bool, Exception>.Ok(false);
        }
    }
}
