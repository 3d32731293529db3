namespace ServiceApi;

/// <summary>
/// Thrown when user pressed cancel during a dialog
/// </summary>
public sealed class UserCancelException
    : Exception
{
    /// <summary>
    /// Constructor for user cancel exception
    /// </summary>
    /// <param name="message">Message</param>
    public UserCancelException(string? message = null)
        : base(message)
    {
    }
}
