using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DORDEDOR.Services;

namespace DORDEDOR.Auth;

/// <summary>
/// The signed-in account: email and password accounts on Firebase Auth REST. The session (uid and
/// refresh token) is kept in a DPAPI-protected file beside the entitlement cache and restored
/// when the manager is created; the ID token is renewed from it when needed.
/// </summary>
public sealed class AuthManager
{
    private const string ApiKey = "FIREBASE_API_KEY_PLACEHOLDER";
    private const string SignUpUrl = "https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=" + ApiKey;
    private const string SignInUrl = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=" + ApiKey;
    private const string RefreshUrl = "https://securetoken.googleapis.com/v1/token?key=" + ApiKey;
    // A token this close to its expiry is renewed before use, so a request never carries one
    // that lapses on the way.
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The one account manager, with the session saved on this PC restored.</summary>
    public static AuthManager Shared { get; } = new();

    private readonly string _sessionPath;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    // Handlers touch the UI (App's sign-in branch does not marshal), so StateChanged is raised on
    // the context the manager was created on.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    private readonly object _gate = new();
    private string? _uid;
    private string? _refreshToken;
    private string? _idToken;
    private DateTimeOffset _idTokenExpires;

    private sealed record SavedSession(string Uid, string RefreshToken);

    private AuthManager() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORDEDOR", "session.dat"),
        b => ProtectedData.Protect(b, null, DataProtectionScope.CurrentUser),
        b => ProtectedData.Unprotect(b, null, DataProtectionScope.CurrentUser)) { }

    /// <summary>A manager on the given session file and protection scheme (tests pass their own).</summary>
    internal AuthManager(string sessionPath, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _sessionPath = sessionPath;
        _protect = protect;
        _unprotect = unprotect;
        // Synchronous: the entitlement cache and the saved playlist are checked against Uid as
        // soon as the app starts, and would be dropped while it was still null.
        try
        {
            if (File.Exists(_sessionPath)
                && JsonSerializer.Deserialize<SavedSession>(_unprotect(File.ReadAllBytes(_sessionPath))) is { } saved)
                (_uid, _refreshToken) = (saved.Uid, saved.RefreshToken);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[AuthManager] saved session unreadable: {ex.Message}");
        }
        // On the pool: the fetch reads Shared, which is not assigned until this returns.
        if (_uid != null) _ = Task.Run(FetchSubscriptionStatusAsync);
    }

    /// <summary>Raised after sign-in and sign-out, on the UI thread.</summary>
    public event Action? StateChanged;

    /// <summary>The signed-in account's id, or null when signed out.</summary>
    public string? Uid => _uid;

    public bool IsSignedIn => _uid != null;

    /// <summary>The account's subscription flag from the server. Unsigned: it drives the upsell,
    /// never playback.</summary>
    public bool IsSubscribed { get; private set; }

    /// <summary>The account's web trial flag from the server. Unsigned, like <see cref="IsSubscribed"/>.</summary>
    public bool TrialActive { get; private set; }

    /// <summary>Signs in with email and password. Throws InvalidOperationException with a message
    /// for the user when the fields are empty or the server refuses.</summary>
    public Task SignInAsync(string email, string password) => StartSessionAsync(SignInUrl, email, password, signUp: false);

    /// <summary>Creates an account and signs in to it. Throws like <see cref="SignInAsync"/>.</summary>
    public Task SignUpAsync(string email, string password) => StartSessionAsync(SignUpUrl, email, password, signUp: true);

    /// <summary>Forgets the session on this PC and reports the change.</summary>
    public void SignOut()
    {
        lock (_gate)
        {
            _uid = _refreshToken = _idToken = null;
            IsSubscribed = TrialActive = false;
        }
        try { File.Delete(_sessionPath); }
        catch (Exception ex) { Console.Error.WriteLine($"[AuthManager] session delete failed: {ex.Message}"); }
        RaiseStateChanged();
    }

    /// <summary>A valid ID token, renewed when it is near expiry. A refused renewal signs out and
    /// throws <see cref="SessionEndedException"/>, as does a call while signed out.</summary>
    public async Task<string> GetIdTokenAsync()
    {
        await _tokenGate.WaitAsync();
        try
        {
            var refreshToken = _refreshToken ?? throw new SessionEndedException("You're signed out. Sign in to continue.");
            if (_idToken != null && DateTimeOffset.UtcNow < _idTokenExpires - RefreshMargin) return _idToken;

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
            });
            using var response = await Http.PostAsync(BackendUrl.Resolve(RefreshUrl), form);
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                SignOut();
                throw new SessionEndedException("Your session has ended. Sign in again to continue.");
            }
            response.EnsureSuccessStatusCode();
            var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
            lock (_gate)
            {
                // A sign-out while the renewal was on its way wins.
                if (_refreshToken != refreshToken) throw new SessionEndedException("You're signed out. Sign in to continue.");
                _idToken = answer.GetProperty("id_token").GetString();
                _idTokenExpires = DateTimeOffset.UtcNow.AddSeconds(Seconds(answer.GetProperty("expires_in")));
                _refreshToken = answer.GetProperty("refresh_token").GetString() ?? refreshToken;
            }
            SaveSession();
            return _idToken!;
        }
        finally { _tokenGate.Release(); }
    }

    /// <summary>Reads the account's subscription flags from the server. Never throws. The first
    /// time it sees a subscription after a checkout return, that checkout counts as a success.</summary>
    public async Task FetchSubscriptionStatusAsync()
    {
        try
        {
            if (_uid is not { } uid) return;
            var (subscribed, trial) = await CloudFunctions.GetSubscriptionStatusAsync();
            var wasSubscribed = IsSubscribed;
            (IsSubscribed, TrialActive) = (subscribed, trial);
            if (subscribed && !wasSubscribed
                && new CheckoutReturnLedger(Preferences.Get, Preferences.Set, Preferences.Remove).ConsumeOnActive(uid, DateTimeOffset.UtcNow))
                AnalyticsService.SubscribeSuccess();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[AuthManager] subscription status failed: {ex.Message}");
        }
    }

    /// <summary>Fetches the subscription status until it reports a subscription or the attempts
    /// run out (a web checkout lands a few seconds after its return).</summary>
    public async Task PollForActivationAsync(int attempts, double intervalSeconds)
    {
        for (var i = 0; i < attempts; i++)
        {
            if (i > 0) await Task.Delay(TimeSpan.FromSeconds(intervalSeconds));
            await FetchSubscriptionStatusAsync();
            if (IsSubscribed) return;
        }
    }

    /// <summary>Records that the user came back from a completed checkout.</summary>
    public void NoteCheckoutReturn()
    {
        if (_uid is { } uid)
            new CheckoutReturnLedger(Preferences.Get, Preferences.Set, Preferences.Remove).NoteReturn(uid, DateTimeOffset.UtcNow);
    }

    /// <summary>Whether the account has bought the loop, asked of the server.</summary>
    public Task<bool> CheckPurchaseAsync(string loopId) => CloudFunctions.CheckPurchaseAsync(loopId);

    /// <summary>Called once a purchase is confirmed and the entitlement refreshed. Keeps nothing:
    /// access comes from the signed entitlement alone, never from an unsigned local record.</summary>
    public void AddPurchasedLoop(string loopId) { }

    private async Task StartSessionAsync(string url, string email, string password, bool signUp)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new InvalidOperationException("Enter your email and password.");
        using var response = await Http.PostAsJsonAsync(BackendUrl.Resolve(url),
            new { email = email.Trim(), password, returnSecureToken = true });
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(RefusalMessage(answer));
        lock (_gate)
        {
            _uid = answer.GetProperty("localId").GetString();
            _refreshToken = answer.GetProperty("refreshToken").GetString();
            _idToken = answer.GetProperty("idToken").GetString();
            _idTokenExpires = DateTimeOffset.UtcNow.AddSeconds(Seconds(answer.GetProperty("expiresIn")));
            IsSubscribed = TrialActive = false;
        }
        SaveSession();
        if (signUp) AnalyticsService.Signup("email");
        else AnalyticsService.Signin("email");
        RaiseStateChanged();
        _ = FetchSubscriptionStatusAsync();
    }

    // Firebase names the refusal in error.message, sometimes followed by " : detail".
    private static string RefusalMessage(JsonElement answer)
    {
        var code = answer.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var m)
            ? m.GetString() ?? "" : "";
        return code.Split(' ')[0] switch
        {
            "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS" => "Wrong email or password.",
            "EMAIL_EXISTS" => "An account with this email already exists. Sign in instead.",
            "INVALID_EMAIL" => "Enter a valid email address.",
            "WEAK_PASSWORD" => "Choose a password of at least 6 characters.",
            "TOO_MANY_ATTEMPTS_TRY_LATER" => "Too many attempts. Try again later.",
            _ => $"Couldn't sign in ({code}). Try again.",
        };
    }

    // Firebase sends expiresIn as a string of seconds.
    private static double Seconds(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number ? value.GetDouble() : double.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture);

    private void SaveSession()
    {
        try
        {
            SavedSession session;
            lock (_gate)
            {
                if (_uid == null || _refreshToken == null) return;
                session = new SavedSession(_uid, _refreshToken);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
            var temp = _sessionPath + ".tmp";
            File.WriteAllBytes(temp, _protect(JsonSerializer.SerializeToUtf8Bytes(session)));
            File.Move(temp, _sessionPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[AuthManager] session save failed: {ex.Message}");
        }
    }

    private void RaiseStateChanged()
    {
        if (_context != null && SynchronizationContext.Current != _context)
            _context.Post(_ => StateChanged?.Invoke(), null);
        else
            StateChanged?.Invoke();
    }
}
