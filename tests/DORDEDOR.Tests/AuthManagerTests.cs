/*
 * Exercises AuthManager against the shared StandIn backend: sign-up, sign-in from a second
 * instance, restoring a session from its saved file, the messages for refused attempts, and a
 * renewal the backend rejects. Each test uses a new email and a new session file, so no test sees
 * another's account or saved session. One test repoints the DORDEDOR_BACKEND environment variable
 * and puts it back in finally.
 */
using DORDEDOR.Auth;
using DORDEDOR.StandIn;

namespace DORDEDOR.Tests;

[Collection("StandIn")]
public class AuthManagerTests(StandInFixture standIn)
{
    private const string Password = "secret1";

    private static string NewEmail() => $"{Guid.NewGuid():N}@example.test";

    /// <summary>
    /// Each call gives a new file under the test root, so an instance built on it starts with no
    /// saved session.
    /// </summary>
    private static string NewSessionPath() => Path.Combine(TestEnvironment.Root, "sessions", Guid.NewGuid().ToString("N") + ".dat");

    // The protection is the identity: DPAPI is Windows-only, and the file format is not under test.
    private static AuthManager New(string sessionPath) => new(sessionPath, b => b, b => b);

    [Fact]
    public async Task Sign_up_then_sign_in_elsewhere_and_the_session_restored_by_a_new_instance()
    {
        var email = NewEmail();
        var path = NewSessionPath();
        var first = New(path);
        await first.SignUpAsync(email, Password);
        Assert.True(first.IsSignedIn);
        Assert.NotEmpty(await first.GetIdTokenAsync());

        // This instance shares the path but never signs in, so its Uid can only come from the file
        // the first instance wrote.
        var restored = New(path);
        Assert.Equal(first.Uid, restored.Uid);
        Assert.NotEmpty(await restored.GetIdTokenAsync());  // renewed from the saved refresh token

        var other = New(NewSessionPath());
        await other.SignInAsync(email, Password);
        Assert.Equal(first.Uid, other.Uid);
    }

    [Theory]
    [InlineData(false, "wrong-password", "Wrong email or password.")]
    [InlineData(false, "", "Enter your email and password.")]
    [InlineData(true, Password, "An account with this email already exists. Sign in instead.")]
    [InlineData(true, "abc", "Choose a password of at least 6 characters.")]
    public async Task A_refused_sign_in_or_sign_up_says_why_and_stays_signed_out(bool signUp, string password, string message)
    {
        var email = NewEmail();
        // The account is created through a separate instance with its own session file, so auth
        // starts signed out and the duplicate-email row meets an existing account.
        await New(NewSessionPath()).SignUpAsync(email, Password);
        var auth = New(NewSessionPath());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            signUp ? auth.SignUpAsync(email, password) : auth.SignInAsync(email, password));
        Assert.Equal(message, error.Message);
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task A_refused_renewal_ends_the_session_and_signs_out()
    {
        var path = NewSessionPath();
        await New(path).SignUpAsync(NewEmail(), Password);
        // A stand-in with fresh memory doesn't know the saved refresh token.
        await using var fresh = await StandInBackend.StartAsync("http://127.0.0.1:0");
        // The next AuthManager talks to the fresh backend; the finally restores the fixture's URL
        // so later tests in the collection reach the shared backend again.
        Environment.SetEnvironmentVariable("DORDEDOR_BACKEND", fresh.Urls.Single());
        try
        {
            var restored = New(path);
            // The instance counts as signed in from the file alone; the refusal only surfaces when
            // a token is requested, and then the session file is removed too.
            Assert.True(restored.IsSignedIn);
            await Assert.ThrowsAsync<SessionEndedException>(restored.GetIdTokenAsync);
            Assert.False(restored.IsSignedIn);
            Assert.False(File.Exists(path));
        }
        finally { Environment.SetEnvironmentVariable("DORDEDOR_BACKEND", standIn.Url); }
    }
}
