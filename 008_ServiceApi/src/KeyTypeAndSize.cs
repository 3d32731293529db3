namespace ServiceApi;

/// <summary>
/// Size of a key type
/// </summary>
public enum KeyTypeAndSize
{
    /// <summary>
    /// 2048 bit RSA key
    /// </summary>
    Rsa2k,

    /// <summary>
    /// 3072 bit RSA key
    /// </summary>
    Rsa3k,

    /// <summary>
    /// 4096 bit RSA key
    /// </summary>
    Rsa4k,
}
