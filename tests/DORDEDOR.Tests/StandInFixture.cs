using DORDEDOR.Auth;
using DORDEDOR.StandIn;
using Microsoft.AspNetCore.Builder;

namespace DORDEDOR.Tests;

/// <summary>
/// Starts the stand-in backend in-process on a free loopback port and points the app's backend
/// setting (DORDEDOR_BACKEND) at it, for the tests in the "StandIn" collection.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>The stand-in's address, e.g. http://127.0.0.1:41234.</summary>
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = await StandInBackend.StartAsync("http://127.0.0.1:0");
        Url = _app.Urls.Single();
        Environment.SetEnvironmentVariable("DORDEDOR_BACKEND", Url);
    }

    /// <summary>Signs the app's shared account manager in to a new stand-in account, unless it is signed in
    /// (the cloud functions and the crash upload take their token from it).</summary>
    public static async Task SignInSharedAsync()
    {
        if (!AuthManager.Shared.IsSignedIn)
            await AuthManager.Shared.SignUpAsync($"{Guid.NewGuid():N}@example.test", "secret1");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("DORDEDOR_BACKEND", null);
        if (_app is not null) await _app.DisposeAsync();
    }
}

/// <summary>The tests that share one stand-in (the backend setting is process-wide).</summary>
[CollectionDefinition("StandIn")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
