using System;
using System.Threading.Tasks;

namespace DORDEDOR.Cache;

/// <summary>
/// Where a download draws its bytes from: the permanent URL, or a token link minted for
/// the current variant. A token failure or timeout falls back to the permanent URL, sticky
/// afterwards (the variant is cleared, so later resolves go straight to the permanent URL).
/// </summary>
internal sealed class DownloadSource
{
    // Null = no permanent URL: every resolve mints a token link.
    private string? _permanentUrl;
    private readonly Func<string, Task<Uri>>? _fetchToken;
    private readonly TimeSpan _fallbackAfter;

    public DownloadSource(
        string permanentUrl, string? variant, Func<string, Task<Uri>>? fetchToken, TimeSpan? fallbackAfter = null)
    {
        _permanentUrl = permanentUrl;
        _fetchToken = fetchToken;
        // By default the token mint gets 15 s before the permanent URL is used instead.
        _fallbackAfter = fallbackAfter ?? TimeSpan.FromSeconds(15);
        Variant = variant;
    }

    /// <summary>The variant this download resolves for its token link;
    /// null = permanent link only (none given, or cleared after a token failure).</summary>
    public string? Variant { get; private set; }

    public async Task<Uri> ResolveAsync()
    {
        // With no permanent URL there is no fallback: token errors propagate, and Variant must be
        // non-null.
        if (_permanentUrl is null) return await _fetchToken!(Variant!);
        if (Variant is null) return new Uri(_permanentUrl);
        // WaitAsync stops waiting on timeout but does not cancel the mint itself.
        try
        {
            // The token mint is bounded by the fallback timeout.
            return await _fetchToken!(Variant).WaitAsync(_fallbackAfter);
        }
        catch (Exception ex)
        {
            // Any token hiccup (timeout, drop, error status) must never strand the download:
            // the permanent URL still serves the loop.
            DORDEDOR.Utilities.StartupDiagnostics.Trace(
                $"[cache] downloadToken failed for a free loop: {ex.GetType().Name} {(ex as DORDEDOR.Services.CloudFunctionsHttpException)?.StatusCode}");
            Variant = null;
            return new Uri(_permanentUrl);
        }
    }
}
