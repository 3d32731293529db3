namespace ServiceApi;

/// <summary>
/// Key identifier to distinguish keys
/// </summary>
public readonly struct KeyIdentifier
{
    /// <summary>
    /// A default KeyIdentifier wraps null, so ToString may return null.
    /// </summary>
    private readonly string _id;

    private KeyIdentifier(string id)
    {
        _id = id;
    }

    /// <summary>
    /// Create key identifier from string
    /// </summary>
    /// <param name="s">String to wrap</param>
    /// <returns>New instance of key identifer</returns>
    public static KeyIdentifier FromString( string s ) => new( s );

    /// <summary>
    /// Create anonymous key identifier
    /// </summary>
    /// <returns>New instance of key identifer</returns>
    public static KeyIdentifier NewAnonymous() => new( Guid.NewGuid().ToString() );

    /// <summary>
    /// Create string version of the key identifier
    /// </summary>
    /// <returns>Identifier string</returns>
    public override string ToString() => _id;
}
