namespace ServiceApi;

/// <summary>
/// Type of smartcard
/// </summary>
public enum SmartCardType
{
    /// <summary>
    /// CardOS smartcard
    /// </summary>
    CardOS,

    /// <summary>
    /// Gemalto smartcard
    /// </summary>
    Gemalto,

    /// <summary>
    /// JCOP3 smartcard
    /// </summary>
    JCOP3,

    /// <summary>
    /// Yubikey smartcard
    /// </summary>
    Yubi
}
