namespace DORDEDOR.Services;

/// <summary>
/// DORDEDOR's own Cloud Functions couldn't be reached: nothing answered.
/// </summary>
public sealed class CloudFunctionsUnavailableException : Exception
{
    /// <summary>
    /// Lets callers tell a timeout apart from other failures to connect.
    /// </summary>
    public CloudFunctionsFailureKind Kind { get; }

    /// <summary>
    /// Only Timeout gets the timeout wording; every other kind reads as unreachable. The inner
    /// exception is kept for diagnosis.
    /// </summary>
    public CloudFunctionsUnavailableException(CloudFunctionsFailureKind kind, Exception inner)
        : base(kind == CloudFunctionsFailureKind.Timeout
            ? "The request timed out. Check your connection and try again."
            : "Can't reach DORDEDOR right now. Check your internet connection and try again.", inner)
        => Kind = kind;
}

/// <summary>How a Cloud Functions call failed to get an answer.</summary>
public enum CloudFunctionsFailureKind { Timeout, Network }
