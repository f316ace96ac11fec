namespace DORDEDOR.Services;

/// <summary>
/// Points every backend URL at the server named by the DORDEDOR_BACKEND environment variable
/// (for example http://127.0.0.1:5080): the URL keeps its path and query and takes that scheme,
/// host and port. Unset, the URLs stay as the code names them.
/// </summary>
public static class BackendUrl
{
    /// <summary>The URL as it is called, after the backend setting.</summary>
    public static string Resolve(string url)
    {
        var backend = Environment.GetEnvironmentVariable("DORDEDOR_BACKEND");
        if (string.IsNullOrWhiteSpace(backend) || !Uri.TryCreate(backend, UriKind.Absolute, out var target))
            return url;
        var original = new Uri(url);
        return new UriBuilder(original) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
    }
}
