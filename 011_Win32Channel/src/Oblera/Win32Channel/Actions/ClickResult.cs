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
