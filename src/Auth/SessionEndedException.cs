namespace DORDEDOR.Auth;

/// <summary>The account's session is gone (never signed in, or the server refused to renew it):
/// signing in again is the remedy.</summary>
public sealed class SessionEndedException : Exception
{
    public SessionEndedException(string message) : base(message) { }
}
