namespace ServiceApi;

/// <summary>
/// Simple wrapper for smartcard reader information
/// </summary>
public readonly struct SmartCardReaderName
{
    /// <summary>
    /// A default instance holds a null name, which ToString returns unchanged.
    /// </summary>
    private readonly string _name;

    private SmartCardReaderName(string name)
    {
        // Stored verbatim, so readers compare equal only when their strings match exactly.
        _name = name;
    }

    /// <summary>
    /// Create string into smart card id
    /// </summary>
    /// <param name="s">string to convert to smart card reader</param>
    /// <returns>smart card reader information</returns>
    public static SmartCardReaderName FromString( string s ) => new( s );

    /// <summary>
    /// Create string version of smart card reader information
    /// </summary>
    /// <returns>Information string</returns>
    public override string ToString() => _name;
}
