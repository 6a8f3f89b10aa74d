using System.Threading;
using System.Windows.Forms;

namespace NextGenOperations
{
    /// <summary>
    /// Holds the synchronization context of the thread that first touches this class, the host's
    /// UI thread when the plug-in starts; a thread without one gets a Windows Forms context.
    /// </summary>
    internal static class AppSynchronizationContextRetriever
    {
        public static readonly SynchronizationContext Context;

        static AppSynchronizationContextRetriever()
        {
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }
            Context = SynchronizationContext.Current;
        }
    }
}
