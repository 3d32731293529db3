namespace ServiceApi;

/// <summary>
/// Signing mechanism
/// </summary>
public enum SignMechanism
{
    /// <summary>
    /// ECDSA with SHA256
    /// </summary>
    ES256,

    /// <summary>
    /// RSASSA-PSS using SHA256
    /// </summary>
    PS256,

    /// <summary>
    /// RSA with SHA256
    /// </summary>
    RS256,

    /// <summary>
    /// RSA with SHA256 as Name
    /// </summary>
    CKM_SHA256_RSA_PKCS,

    /// <summary>
    /// RSA with SHA256
    /// </summary>
    RSA_SHA256,
}
