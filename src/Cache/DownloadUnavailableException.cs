/*
 * Sealed exception type, constructed only with a message and its inner cause.
 */
using System;

namespace DORDEDOR.Cache;

public sealed class DownloadUnavailableException : Exception
{
    public DownloadUnavailableException(string message, Exception inner) : base(message, inner) { }
}
