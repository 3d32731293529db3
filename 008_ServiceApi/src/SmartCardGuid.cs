namespace ServiceApi;

/// <summary>
/// Simple wrapper for smartcard uuid
/// </summary>
public readonly struct SmartCardGuid
{
    /// <summary>
    /// Despite the name, this holds a string; FromString accepts any text, not only GUIDs.
    /// </summary>
    private readonly string _id;

    private SmartCardGuid(string id)
    {
        _id = id;
    }

    /// <summary>
    /// Create string into smart card uuid
    /// </summary>
    /// <param name="guid">GUID to convert to smart card uuid</param>
    /// <returns>smart card uuid information</returns>
    public static SmartCardGuid FromGuid(Guid guid) => FromString(guid.ToString());

    /// <summary>
    /// Create string into smart card uuid
    /// </summary>
    /// <param name="s">string to convert to smart card uuid</param>
    /// <returns>smart card uuid information</returns>
    public static SmartCardGuid FromString(string s) => new(s);

    /// <summary>
    /// Create string version of smart card uuid information
    /// </summary>
    /// <returns>Information string</returns>
    public override string ToString() => _id;
}
