namespace ServiceApi;

/// <summary>
/// simple wrapper for key contianer strings
/// </summary>
public readonly struct KeyContainerName
{
    /// <summary>
    /// A default instance wraps null, which ToString returns unchanged.
    /// </summary>
    private readonly string _name;

    private KeyContainerName(string name)
    {
        // Stored verbatim, with no trimming or validation.
        _name = name;
    }

    /// <summary>
    /// Create KeyContainer from string
    /// </summary>
    /// <param name="s">String to wrap</param>
    /// <returns>New instance of KeyContainer</returns>
    public static KeyContainerName FromString( string s ) => new( s );

    /// <summary>
    /// Create string version of the key container
    /// </summary>
    /// <returns>Cointainer name</returns>
    public override string ToString() => _name;
}
