namespace ServiceApi;

/// <summary>
/// An error was caused due to trying to use a profile type that is deprecated.
/// </summary>
public sealed class ProfileTypeDeprecatedException : Exception
{
    /// <summary>
    /// Records which type was rejected so a catcher can report or migrate it.
    /// </summary>
    ProfileType _deprecatedProfileType;

    /// <summary>
    /// Constructor for profile type deprecated exception
    /// </summary>
    /// <param name="t">Exception type deprecated</param>
    public ProfileTypeDeprecatedException(ProfileType t)
    {
        // The base message is never set, so callers must read Deprecated rather than Message.
        _deprecatedProfileType = t;
    }

    /// <summary>
    /// Get the deprecated profile type.
    /// </summary>
    public ProfileType Deprecated => _deprecatedProfileType;
}
