namespace DORDEDOR.Services;

/// <summary>A Cloud Function answered with a non-2xx status - a real response, so NOT an outage.</summary>
public sealed class CloudFunctionsHttpException : Exception
{
    /// <summary>
    /// Names the function that answered, so the failure can be traced to it.
    /// </summary>
    public string Function { get; }
    public int    StatusCode { get; }
    public string ServerMessage { get; }

    /// <summary>401/403 from the function: it says this identity may not do that.</summary>
    public bool IsEntitlementRefusal => StatusCode is 401 or 403;

    /// <summary>
    /// The message reads like "HTTP 403: &lt;server text&gt;". Callers use StatusCode to tell
    /// refusals (401/403) apart from other error statuses.
    /// </summary>
    public CloudFunctionsHttpException(string function, int statusCode, string serverMessage)
        : base($"HTTP {statusCode}: {serverMessage}")
    {
        Function = function;
        StatusCode = statusCode;
        ServerMessage = serverMessage;
    }
}
