namespace DORDEDOR.Services;

/// <summary>The checkout URL returned by the back end is not usable.</summary>
public sealed class InvalidCheckoutUrlException : Exception
{
    /// <summary>
    /// Fixed message; it carries neither the URL nor an inner exception.
    /// </summary>
    public InvalidCheckoutUrlException()
        : base("Invalid checkout URL")
    {
    }
}
