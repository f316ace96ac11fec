// Stand-in for the servers DORDEDOR calls that can't be had here (Firebase Auth, Firestore, the cloud
// functions, the notices, update and media hosts, the analytics collector); not a real backend. Every
// host's paths are served on one address, since DORDEDOR_BACKEND swaps only scheme, host and port.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

namespace DORDEDOR.StandIn;

/// <summary>
/// The stand-in backend: sign-up, sign-in and token refresh, the Firestore catalog query and user
/// documents, the cloud functions, the notices and update feeds, analytics and media. Accounts, tokens,
/// user documents and edits live in the memory of one instance. The licence server
/// always refuses and billing always answers unpaid.
/// </summary>
public static class StandInBackend
{
    private const string Docs = "/v1/projects/{project}/databases/{database}/documents";
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private sealed record Account(string Uid, string Password);

    /// <summary>Runs the stand-in from the command line; <c>--urls</c> picks its address.</summary>
    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>
    /// Starts a fresh stand-in (empty memory) on <paramref name="url"/>; with port 0 a free port is
    /// taken, and the bound address is read from the answer's <c>Urls</c>.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url)
    {
        var app = Build(["--urls", url]);
        await app.StartAsync();
        return app;
    }

    private static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        var loops = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "catalog.json")))!["loops"]!.AsArray();

        var accounts = new ConcurrentDictionary<string, Account>();        // by email
        var idTokens = new ConcurrentDictionary<string, (string Uid, DateTimeOffset Expires)>();
        var refreshTokens = new ConcurrentDictionary<string, Account>();
        var users = new ConcurrentDictionary<string, JsonObject>();        // uid → Firestore fields
        var edits = new ConcurrentDictionary<string, List<JsonObject>>();  // uid → saved edit recipes

        string? UserOf(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && idTokens.TryGetValue(header[7..], out var token)
                   && token.Expires > DateTimeOffset.UtcNow ? token.Uid : null;
        }

        string NewIdToken(string uid)
        {
            var token = NewId() + NewId();
            idTokens[token] = (uid, DateTimeOffset.UtcNow + TokenLifetime);
            return token;
        }

        IResult Session(Account account)
        {
            var refresh = NewId() + NewId();
            refreshTokens[refresh] = account;
            return Results.Json(new
            {
                localId = account.Uid, idToken = NewIdToken(account.Uid), refreshToken = refresh,
                expiresIn = ((int)TokenLifetime.TotalSeconds).ToString(),
            });
        }

        // ── Firebase Auth REST (identitytoolkit, securetoken) ──
        app.MapPost("/v1/accounts:signUp", async (HttpRequest request) =>
        {
            var (email, password) = await CredentialsAsync(request);
            var refusal = email.Length == 0 ? "MISSING_EMAIL" : password.Length == 0 ? "MISSING_PASSWORD"
                : !email.Contains('@') ? "INVALID_EMAIL" : password.Length < 6 ? "WEAK_PASSWORD" : null;
            if (refusal is not null) return AuthError(refusal);
            var account = new Account(NewId(), password);
            return accounts.TryAdd(email, account) ? Session(account) : AuthError("EMAIL_EXISTS");
        });
        app.MapPost("/v1/accounts:signInWithPassword", async (HttpRequest request) =>
        {
            var (email, password) = await CredentialsAsync(request);
            if (!accounts.TryGetValue(email, out var account)) return AuthError("EMAIL_NOT_FOUND");
            return account.Password == password ? Session(account) : AuthError("INVALID_PASSWORD");
        });
        app.MapPost("/v1/token", async (HttpRequest request) =>
        {
            // A body that is not a form carries no refresh token.
            string? refresh = null;
            try { refresh = (await request.ReadFormAsync())["refresh_token"]; }
            catch (Exception) { }
            if (refresh is null || !refreshTokens.TryGetValue(refresh, out var account))
                return AuthError("INVALID_REFRESH_TOKEN");
            return Results.Json(new
            {
                id_token = NewIdToken(account.Uid), refresh_token = refresh,
                expires_in = ((int)TokenLifetime.TotalSeconds).ToString(),
            });
        });

        // ── Firestore REST ──
        app.MapPost(Docs + ":runQuery", (string project, string database, HttpRequest request) =>
        {
            if (UserOf(request) is null) return FirestoreError(401, "UNAUTHENTICATED");
            var root = $"projects/{project}/databases/{database}/documents/loops/";
            var results = new JsonArray();
            // The app's query asks for active loops ordered by sortOrder; that is the query answered.
            foreach (var loop in loops.Where(l => l!["active"]?.GetValue<bool>() == true)
                                      .OrderBy(l => l!["sortOrder"]?.GetValue<int>() ?? 0))
            {
                var fields = new JsonObject();
                foreach (var (key, value) in loop!.AsObject())
                    if (key != "id") fields[key] = ToValue(value!, BaseOf(request));
                results.Add(new JsonObject
                {
                    ["document"] = new JsonObject { ["name"] = root + Str(loop, "id"), ["fields"] = fields },
                });
            }
            return Results.Json(results);
        });
        app.MapGet(Docs + "/users/{uid}", (string uid, HttpRequest request) =>
        {
            if (UserOf(request) != uid) return FirestoreError(403, "PERMISSION_DENIED");
            if (!users.TryGetValue(uid, out var doc)) return FirestoreError(404, "NOT_FOUND");
            JsonObject fields;
            lock (doc)
                fields = new JsonObject(request.Query["mask.fieldPaths"].Where(p => doc.ContainsKey(p!))
                                                                       .Select(p => KeyValuePair.Create(p!, doc[p!]?.DeepClone())));
            return Results.Json(new JsonObject { ["fields"] = fields });
        });
        app.MapPatch(Docs + "/users/{uid}", async (string uid, HttpRequest request) =>
        {
            if (UserOf(request) != uid) return FirestoreError(403, "PERMISSION_DENIED");
            var fields = (await ReadJsonAsync(request))?["fields"] as JsonObject ?? new JsonObject();
            var doc = users.GetOrAdd(uid, _ => new JsonObject());
            lock (doc) Update(doc, fields, request.Query["updateMask.fieldPaths"].Select(p => p!).ToList());
            return Results.Json(new { });
        });
        app.MapPost(Docs + ":commit", async (HttpRequest request) =>
        {
            var uid = UserOf(request);
            if (uid is null) return FirestoreError(401, "UNAUTHENTICATED");
            var writes = (await ReadJsonAsync(request))?["writes"] as JsonArray ?? new JsonArray();
            foreach (var write in writes)
            {
                var update = write?["update"];
                var transform = write?["transform"];
                // Only the signed-in user's own document may be written, as the project's rules allow.
                var name = Str(update, "name") ?? Str(transform, "document") ?? "";
                if (!name.EndsWith("/users/" + uid)) return FirestoreError(403, "PERMISSION_DENIED");
                var doc = users.GetOrAdd(uid, _ => new JsonObject());
                lock (doc)
                {
                    if (update?["fields"] is JsonObject fields)
                        Update(doc, fields, (write!["updateMask"]?["fieldPaths"] as JsonArray)?.Select(p => (string)p!).ToList() ?? []);
                    foreach (var t in transform?["fieldTransforms"] as JsonArray ?? [])
                        if (long.TryParse(Str(t?["increment"], "integerValue"), out var amount))
                            Increment(doc, Str(t, "fieldPath")!, amount);
                }
            }
            return Results.Json(new { });
        });

        // ── Cloud functions ──
        app.MapPost("/{name}", async (string name, HttpRequest request) =>
        {
            // The licence server can't be had: no entitlement is ever issued, signed in or not.
            if (name == "getEntitlement") return Refused("The licence server is not available (stand-in).");
            var uid = UserOf(request);
            if (uid is null) return Results.Json(new { error = "A valid ID token is required." }, statusCode: 401);
            var body = await ReadJsonAsync(request) ?? new JsonObject();
            var mine = edits.GetOrAdd(uid, _ => []);
            switch (name)
            {
                case "getSubscriptionStatus":
                    return Results.Json(new { isSubscribed = false, trialActive = false });
                case "checkPurchase":
                    return Results.Json(new { purchased = false });
                case "createSubscriptionCheckout" or "createPurchaseCheckout":
                    return Refused("Billing is not available (stand-in).");
                case "downloadToken":
                    var loop = loops.FirstOrDefault(l => Str(l, "id") == Str(body, "loopId") && l!["active"]?.GetValue<bool>() == true);
                    if (loop is null) return Results.Json(new { error = "No such loop." }, statusCode: 404);
                    // Paid loops need an entitlement, which the stand-in never grants.
                    if (loop["free"]?.GetValue<bool>() != true
                        || (Str(loop["videoUrls"], Str(body, "variant") ?? "") ?? Str(loop, "permanentVideoUrl")) is not { } file)
                        return Refused("This loop needs an entitlement.");
                    return Results.Json(new { url = file.Replace("{base}", BaseOf(request)) });
                case "listLoopEdits":
                    lock (mine) return Results.Json(new JsonArray(mine.Select(e => e.DeepClone()).ToArray()));
                case "saveLoopEdit":
                    body["id"] = NewId();
                    body["createdAtMillis"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    lock (mine) mine.Add(body);
                    return Results.Json(new { id = Str(body, "id") });
                case "deleteLoopEdit":
                    lock (mine) mine.RemoveAll(e => Str(e, "id") == Str(body, "id"));
                    return Results.Json(new { });
                case "sendFeedback" or "recordLoopPlay" or "submitCrash":
                    return Results.Json(new { });
                default:
                    return Results.Json(new { error = $"No function {name}." }, statusCode: 404);
            }
        });

        // ── Feeds, analytics, media ──
        app.MapGet("/dordedor/notices.json", () => Results.File(Path.Combine(data, "notices.json"), "application/json"));
        app.MapGet("/dordedor/latest.json", () => Results.File(Path.Combine(data, "latest.json"), "application/json"));
        app.MapPost("/mp/collect", () => Results.NoContent());
        // Static files answer Range and If-Range requests, which the cache's resumed downloads send.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "media")),
            RequestPath = "/media",
        });
        return app;
    }

    private static string NewId() => Guid.NewGuid().ToString("N")[..20];

    private static string BaseOf(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string? Str(JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private static async Task<JsonObject?> ReadJsonAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
        catch (Exception) { return null; }
    }

    private static async Task<(string Email, string Password)> CredentialsAsync(HttpRequest request)
    {
        var body = await ReadJsonAsync(request);
        return ((Str(body, "email") ?? "").Trim().ToLowerInvariant(), Str(body, "password") ?? "");
    }

    private static IResult AuthError(string message) =>
        Results.Json(new { error = new { message } }, statusCode: 400);

    private static IResult FirestoreError(int code, string status) =>
        Results.Json(new { error = new { status } }, statusCode: code);

    private static IResult Refused(string message) => Results.Json(new { error = message }, statusCode: 403);

    /// <summary>A plain JSON value as a Firestore REST value; <c>{base}</c> in strings becomes the stand-in's address.</summary>
    private static JsonNode ToValue(JsonNode node, string baseUrl) => node switch
    {
        JsonObject map => new JsonObject
        {
            ["mapValue"] = new JsonObject { ["fields"] = new JsonObject(map.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)ToValue(p.Value!, baseUrl)))) },
        },
        JsonArray list => new JsonObject
        {
            ["arrayValue"] = new JsonObject { ["values"] = new JsonArray(list.Select(v => ToValue(v!, baseUrl)).ToArray()) },
        },
        JsonValue value when value.TryGetValue(out bool flag) => new JsonObject { ["booleanValue"] = flag },
        JsonValue value when value.TryGetValue(out long number) => new JsonObject { ["integerValue"] = number.ToString() },
        _ => new JsonObject { ["stringValue"] = node.GetValue<string>().Replace("{base}", baseUrl) },
    };

    /// <summary>Writes the masked fields; a masked field absent from <paramref name="fields"/> is deleted.</summary>
    private static void Update(JsonObject doc, JsonObject fields, List<string> mask)
    {
        foreach (var path in mask)
        {
            if (fields[path] is { } value) doc[path] = value.DeepClone();
            else doc.Remove(path);
        }
    }

    /// <summary>Adds to an integer at a dotted field path (segments may be `backtick-quoted`),
    /// making the maps on the way.</summary>
    private static void Increment(JsonObject doc, string fieldPath, long amount)
    {
        var segments = Regex.Matches(fieldPath, @"`([^`]*)`|([^.`]+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        var fields = doc;
        foreach (var segment in segments[..^1])
        {
            if (fields[segment]?["mapValue"]?["fields"] is not JsonObject inner)
                fields[segment] = new JsonObject { ["mapValue"] = new JsonObject { ["fields"] = inner = new JsonObject() } };
            fields = inner;
        }
        var current = long.TryParse(Str(fields[segments[^1]], "integerValue"), out var n) ? n : 0;
        fields[segments[^1]] = new JsonObject { ["integerValue"] = (current + amount).ToString() };
    }
}
