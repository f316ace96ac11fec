using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Media;

namespace DORDEDOR.Services;

/// <summary>
/// DORDEDOR's own server calls: each one POSTs a JSON body to https://functions.example/&lt;name&gt;
/// with the signed-in account's ID token and reads a JSON answer. A non-2xx answer throws
/// <see cref="CloudFunctionsHttpException"/>; no answer throws
/// <see cref="CloudFunctionsUnavailableException"/>.
/// </summary>
public static class CloudFunctions
{
    private const string BaseUrl = "https://functions.example/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The signed entitlement: base64 payload and Ed25519 signature, and the server's
    /// time in unix seconds.</summary>
    public sealed record EntitlementResponse
    {
        public string Payload { get; init; } = "";
        public string Signature { get; init; } = "";
        public long ServerTime { get; init; }
    }

    /// <summary>A saved edit as the server keeps it: the source loop, speed, name and look.</summary>
    public sealed record LoopEditRecipe
    {
        public string Id { get; init; } = "";
        public string SourceLoopId { get; init; } = "";
        public double Speed { get; init; } = 1.0;
        public string Name { get; init; } = "";
        public long CreatedAtMillis { get; init; }
        public string LookId { get; init; } = "";
        public double? Strength { get; init; }
        /// <summary>Legacy colour setting of edits saved before looks existed.</summary>
        public double Hue { get; init; }
        /// <summary>Legacy colour setting of edits saved before looks existed.</summary>
        public double Temperature { get; init; }

        /// <summary>The look and strength this recipe plays with, legacy settings included.</summary>
        public (Look look, double strength) ResolveLook() => LookMatcher.Resolve(LookId, Strength, Hue, Temperature);
    }

    private sealed record UrlAnswer(string Url);
    private sealed record IdAnswer(string Id);
    private sealed record StatusAnswer(bool IsSubscribed, bool TrialActive);
    private sealed record PurchaseAnswer(bool Purchased);

    /// <summary>The signed entitlement of the signed-in account.</summary>
    public static Task<EntitlementResponse> GetEntitlementAsync() =>
        CallAsync<EntitlementResponse>("getEntitlement", new { });

    /// <summary>A short-lived download URL for one variant of a loop.</summary>
    public static async Task<Uri> DownloadTokenAsync(string loopId, string variant) =>
        new((await CallAsync<UrlAnswer>("downloadToken", new { loopId, variant })).Url);

    /// <summary>The hosted checkout page for buying one loop.</summary>
    public static async Task<Uri> CreatePurchaseCheckoutAsync(string loopId) =>
        new((await CallAsync<UrlAnswer>("createPurchaseCheckout", new { loopId })).Url);

    /// <summary>The hosted checkout page for the subscription.</summary>
    public static async Task<Uri> CreateSubscriptionCheckoutAsync() =>
        new((await CallAsync<UrlAnswer>("createSubscriptionCheckout", new { })).Url);

    /// <summary>The account's subscription flags. Unsigned: they drive the upsell, never playback.</summary>
    public static async Task<(bool isSubscribed, bool trialActive)> GetSubscriptionStatusAsync()
    {
        var answer = await CallAsync<StatusAnswer>("getSubscriptionStatus", new { });
        return (answer.IsSubscribed, answer.TrialActive);
    }

    /// <summary>Whether the account has bought the loop.</summary>
    public static async Task<bool> CheckPurchaseAsync(string loopId) =>
        (await CallAsync<PurchaseAnswer>("checkPurchase", new { loopId })).Purchased;

    /// <summary>Sends the user's feedback message.</summary>
    public static Task SendFeedbackAsync(string message) => PostAsync("sendFeedback", new { message });

    /// <summary>The account's saved edits.</summary>
    public static async Task<IReadOnlyList<LoopEditRecipe>> ListLoopEditsAsync() =>
        await CallAsync<List<LoopEditRecipe>>("listLoopEdits", new { });

    /// <summary>Saves a new edit and returns its id.</summary>
    public static async Task<string> SaveLoopEditAsync(string sourceLoopId, double speed, string lookId, double strength, string name) =>
        (await CallAsync<IdAnswer>("saveLoopEdit", new { sourceLoopId, speed, lookId, strength, name })).Id;

    /// <summary>Deletes a saved edit.</summary>
    public static Task DeleteLoopEditAsync(string editId) => PostAsync("deleteLoopEdit", new { id = editId });

    /// <summary>Counts one play of a loop. Fire-and-forget: never throws.</summary>
    public static async Task RecordLoopPlayAsync(string loopId)
    {
        try { await PostAsync("recordLoopPlay", new { loopId }); }
        catch (Exception ex) { Console.Error.WriteLine($"[CloudFunctions] recordLoopPlay failed: {ex.Message}"); }
    }

    /// <summary>This build's version ("major.minor.patch") and build number.</summary>
    public static (string version, string build) AppVersionInfo()
    {
        var v = typeof(CloudFunctions).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        return ($"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}", Math.Max(v.Revision, 0).ToString());
    }

    /// <summary>The Windows version, as reports carry it.</summary>
    public static string WindowsOsVersion() => Environment.OSVersion.VersionString;

    private static async Task<T> CallAsync<T>(string function, object body) =>
        JsonSerializer.Deserialize<T>(await PostAsync(function, body), Json)
            ?? throw new JsonException($"{function} answered null");

    // The answer's body. Signed out, the call goes without a token and the server answers 401.
    private static async Task<string> PostAsync(string function, object body)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BackendUrl.Resolve(BaseUrl + function))
            {
                Content = JsonContent.Create(body, options: Json),
            };
            if (AuthManager.Shared.IsSignedIn)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AuthManager.Shared.GetIdTokenAsync());
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new CloudFunctionsHttpException(function, (int)response.StatusCode, ServerMessage(text));
            return text;
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            throw new CloudFunctionsUnavailableException(CloudFunctionsFailureKind.Timeout, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new CloudFunctionsUnavailableException(CloudFunctionsFailureKind.Network, ex);
        }
    }

    // The error text of {"error":{"message":…}} or {"error":"…"}, else the body as sent.
    private static string ServerMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var error = doc.RootElement.GetProperty("error");
            return (error.ValueKind == JsonValueKind.String ? error : error.GetProperty("message")).GetString() ?? body;
        }
        catch { return body; }
    }
}
