/*
 * Base for loggers: subclasses supply LogAsync, and callers choose between Log, which starts the
 * send and returns without waiting for it, and the awaitable UnsafeLog, which turns any failure
 * into a LogException.
 */
using System;
using System.Diagnostics.Tracing;
using System.Threading.Tasks;

namespace Oblera.Logging
{
    public abstract class Logger
    {
        public void Log(LogLevel level, string message, object data = null, string scope = null)
        {
            var task = LogAsync(level, message, data);

            task.ContinueWith(continuedTask =>
            {
                if (task.IsFaulted)
                {
                    var exception = task.Exception;
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Not safe from exceptions, throws a LogException when logging fails.
        /// </summary>
        public async Task UnsafeLog(LogLevel level, string message, object data = null)
        {
            try
            {
                await LogAsync(level, message, data);
            }
            catch (Exception exception)
            {
                // The caught exception is kept in OriginalException, so a caller catching
                // LogException can still inspect the underlying cause.
                throw new LogException(exception);
            }
        }

        protected abstract Task LogAsync(LogLevel level, string message, object data = null);
    }
}
