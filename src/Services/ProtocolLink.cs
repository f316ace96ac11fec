namespace DORDEDOR.Services;

/// <summary>
/// A parsed <c>dordedor://</c> link. The only link the app acts on is the checkout return,
/// <c>dordedor://checkout?status=&lt;status&gt;</c>, which the browser hands over after a checkout.
/// </summary>
public sealed record ProtocolLink
{
    /// <summary>True for a checkout return link.</summary>
    public bool IsCheckout { get; init; }

    /// <summary>The link's <c>status</c> query value, or null when it has none.</summary>
    public string? Status { get; init; }

    /// <summary>A checkout return whose status is "success".</summary>
    public bool IsCompletedCheckout { get; init; }

    /// <summary>
    /// The checkout link in <paramref name="url"/>, or null for anything else: another scheme or
    /// host, a command-line switch such as <c>--background</c>, or text that is not a URL.
    /// </summary>
    public static ProtocolLink? Parse(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("dordedor", StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals("checkout", StringComparison.OrdinalIgnoreCase))
            return null;
        var status = System.Web.HttpUtility.ParseQueryString(uri.Query)["status"];
        return new ProtocolLink { IsCheckout = true, Status = status, IsCompletedCheckout = status == "success" };
    }
}
