/*
 * Sends mouse clicks to a window in one of two ways, and ClickResult is the matching result set,
 * starting empty with status 200. Click posts button messages straight into the window's message
 * queue at client coordinates. ClickInput builds one batch of synthetic input records: keys
 * pressed, cursor move, button or wheel events, keys released. It then sends the batch at once.
 * Both report failures as Err values with a WindowError, and ClickInput also turns exceptions into
 * Err.
 */
using Oblera.Monad;
using Oblera.Win32Channel.Win32Service;
using Oblera.Windows;

using Oblera.Windows.Input;
using Oblera.Windows.Native;

using System.Windows;

namespace Oblera.Win32Channel.Actions
{
    /// <summary>
    /// Result set for click actions, starting empty with status 200.
    /// </summary>
    public class ClickResult : IWindowsResult<bool>
    {
        public ClickResult() { 
            this.Results = new List<bool>();
            this.Errors = new List<WindowError>();
            this.StatusCode = 200;
        }
    }
}

namespace Oblera.Win32Channel.Actions
{
    public static class ClickWrapper
    {
        /// <summary>
        /// Posts the button messages to the window at client coordinates; the mouse is not moved,
        /// so the window needs neither focus nor to be on top.
        /// </summary>
        public static Result<bool, WindowError> Click(IntPtr handle, string button, Point coords, bool Double)
        {
            uint down, up, doubleClick;
            int keyState;
            switch (button.ToLowerInvariant())
            {
                case "left":
                    (down, up, doubleClick, keyState) = (User.WM_LBUTTONDOWN, User.WM_LBUTTONUP, User.WM_LBUTTONDBLCLK, User.MK_LBUTTON);
                    break;
                case "right":
                    (down, up, doubleClick, keyState) = (User.WM_RBUTTONDOWN, User.WM_RBUTTONUP, User.WM_RBUTTONDBLCLK, User.MK_RBUTTON);
                    break;
                case "middle":
                    (down, up, doubleClick, keyState) = (User.WM_MBUTTONDOWN, User.WM_MBUTTONUP, User.WM_MBUTTONDBLCLK, User.MK_MBUTTON);
                    break;
                default:
                    return Result<bool, WindowError>.Err(new WindowError("Unknown mouse button: " + button, "", "Click"));
            }
            // The lParam packs Y into the high word and X into the low word; coords (10, 20) give
            // (20 << 16) | 10 = 0x0014000A.
            var position = new IntPtr(((int)coords.Y << 16) | ((int)coords.X & 0xFFFF));
            // A double click sends the double-click message in place of a second down message,
            // between two up messages.
            var messages = Double
                ? new[] { down, up, doubleClick, up }
                : new[] { down, up };
            foreach (var message in messages)
            {
                // Down and double-click messages carry the held-button flag; up messages carry 0
                // because no button is held after release.
                var wParam = new IntPtr(message == up ? 0 : keyState);
                // The loop stops at the first failed post, and messages already posted stay
                // queued, so a failure can leave a down without its up.
                if (!User.PostMessage(handle, message, wParam, position))
                {
                    return Result<bool, WindowError>.Err(new WindowError("PostMessage: The last Win32 Error was: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "", "Click"));
                }
            }
            return Result<bool, WindowError>.Ok(true);
        }

        /// <summary>
        /// Clicks with real mouse input, as a user would: the cursor goes to Coords (client
        /// coordinates of the window unless Absolute), Pressed names the keys held meanwhile.
        /// </summary>
        public static Result<bool, WindowError> ClickInput(IntPtr handle, ClickInputArgs args)
        {
            try
            {
                // A null Coords falls back to (0, 0), which is the client origin, or the screen
                // origin when Absolute is set.
                var coords = args.Coords ?? new Point(0, 0);
                var screen = new System.Drawing.Point((int)coords.X, (int)coords.Y);
                if (!args.Absolute && !User.ClientToScreen(handle, ref screen))
                {
                    return Result<bool, WindowError>.Err(new WindowError("ClientToScreen: The last Win32 Error was: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "", "ClickInput"));
                }
                // Pressed is split on spaces with empty entries dropped, so "ctrl shift" gives two
                // keys and an empty string gives none.
                var keys = args.Pressed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Input.ModifierKey).ToList();
                var inputs = new List<INPUT>();
                if (args.KeyDown)
                {
                    inputs.AddRange(keys.Select(key => Input.Key(key, false)));
                }
                if (args.FastMove)
                {
                    // FastMove puts the move into the same batch, while the other path moves the
                    // cursor at once, before any batched input is sent.
                    inputs.Add(Input.MouseMove(screen.X, screen.Y));
                }
                else
                {
                    var moved = Service.SetCursorPos(Tuple.Create(screen.X, screen.Y));
                    if (moved.isErr())
                    {
                        return Result<bool, WindowError>.Err(new WindowError(moved.err().Message, "", "ClickInput"));
                    }
                }
                if (args.Button.ToLowerInvariant() == "wheel")
                {
                    // WheelDist is counted in wheel notches, so a value of 2 scrolls 2 *
                    // WHEEL_DELTA.
                    inputs.Add(Input.Mouse(Input.MOUSEEVENTF_WHEEL, data: args.WheelDist * Input.WHEEL_DELTA));
                }
                else
                {
                    var (down, up) = Input.ButtonFlags(args.Button);
                    // ButtonDown and ButtonUp let a caller send only the press or only the
                    // release, and Double repeats whichever of them is chosen.
                    for (int i = 0; i < (args.Double ? 2 : 1); i++)
                    {
                        if (args.ButtonDown)
                        {
                            inputs.Add(Input.Mouse(down));
                        }
                        if (args.ButtonUp)
                        {
                            inputs.Add(Input.Mouse(up));
                        }
                    }
                }
                if (args.KeyUp)
                {
                    inputs.AddRange(keys.Select(key => Input.Key(key, true)));
                }
                // The records go out in one call, in the order they were added, so the keys are
                // down before the click and released after it.
                Input.Send(inputs.ToArray());
                return Result<bool, WindowError>.Ok(true);
            }
            catch (Exception e)
            {
                return Result<bool, WindowError>.Err(new WindowError(e.Message, e.StackTrace ?? "", "ClickInput"));
            }
        }
    }
}
