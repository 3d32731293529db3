namespace ServiceApi;

/// <summary>
/// simple wrapper for key storage provider name strings
/// </summary>
public readonly struct KeyProviderName
{
    /// <summary>
    /// A default instance wraps null, and ToString then returns null.
    /// </summary>
    private readonly string _name;

    private KeyProviderName(string name)
    {
        // Stored verbatim; the provider must match its registered name exactly.
        _name = name;
    }

    /// <summary>
    /// Create key provider name from string
    /// </summary>
    /// <param name="s">String to wrap</param>
    /// <returns>New instance of key provider name</returns>
    public static KeyProviderName FromString( string s ) => new( s );

    /// <summary>
    /// Create string version of the key provider name
    /// </summary>
    /// <returns>Provider name</returns>
    public override string ToString() => _name;
}
