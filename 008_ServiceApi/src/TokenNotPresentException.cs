namespace ServiceApi;

/// <summary>
/// Thrown when token is required but not present
/// </summary>
public sealed class TokenNotPresentException
    : Exception
{
    /// <summary>
    /// Constructor for exception
    /// </summary>
    /// <param name="message">Message to send</param>
    public TokenNotPresentException(string? message = null)
        : base(message)
    {
    }
}
