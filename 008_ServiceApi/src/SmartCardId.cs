namespace ServiceApi;

/// <summary>
/// Simple wrapper for smartcard information
/// </summary>
public readonly struct SmartCardId
{
    /// <summary>
    /// A default SmartCardId wraps null, so ToString returns null and comparisons must allow for
    /// that.
    /// </summary>
    private readonly string _id;

    private SmartCardId(string id)
    {
        // No format check; the same card must always be given the same string to match.
        _id = id;
    }

    /// <summary>
    /// Create string into smart card id
    /// </summary>
    /// <param name="s">string to convert to smart card id</param>
    /// <returns>smart card information</returns>
    public static SmartCardId FromString( string s ) => new( s );

    /// <summary>
    /// Create string version of smart card information
    /// </summary>
    /// <returns>Information string</returns>
    public override string ToString() => _id;
}
