namespace ServiceApi;

/// <summary>
/// Wrapper for profile information
/// </summary>
public readonly struct ProfileId
{
    /// <summary>
    /// A default ProfileId holds a null id, so ToString returns null for it.
    /// </summary>
    private readonly string _id;

    private ProfileId(string id)
    {
        // The string is stored as is, with no trimming or validation.
        _id = id;
    }

    /// <summary>
    /// Create new profile information from string
    /// </summary>
    /// <param name="s">String to wrap</param>
    /// <returns>new instance</returns>
    public static ProfileId FromString( string s ) => new( s );

    /// <summary>
    /// Create string version of profile id
    /// </summary>
    /// <returns>Information string</returns>
    public override string ToString() => _id;
}
