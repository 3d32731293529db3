namespace ServiceApi;

/// <summary>
/// Key purpose in usage
/// </summary>
public enum KeyPurpose
{
    /// <summary>
    /// Not used
    /// </summary>
    Unknown,

    /// <summary>
    /// Key is for decryption
    /// </summary>
    Decryption,

    /// <summary>
    /// Key is for signing
    /// </summary>
    Signing,

    /// <summary>
    /// Key is being deleted
    /// </summary>
    Deletion,

    /// <summary>
    /// Key is being installed
    /// </summary>
    Installation,

    /// <summary>
    /// Key is newly created for a certificate request
    /// </summary>
    Exchange
}
