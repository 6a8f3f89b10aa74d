/*
 * Wraps a failure raised while logging, keeping the underlying exception in OriginalException
 * under a fixed message.
 */
using System;

namespace Oblera.Logging;

public class LogException : Exception
{
    public Exception OriginalException { get; init; }

    public LogException(Exception exception) : base($"Exception occured during log")
    {
        OriginalException = exception;
    }

}
