namespace ServiceApi;

/// <summary>
/// Thrown when activation link has a hard limit on number of uses
/// </summary>
public sealed class DskppActivationLinkAccessDeniedException 
    : Exception
{
    /// <summary>
    /// Constructor for this exception.
    /// </summary>
    public DskppActivationLinkAccessDeniedException()
    {
    }
}
