namespace ServiceApi;

/// <summary>
/// Format of a signature
/// </summary>
public enum SignFormat
{
    /// <summary>
    /// JWS format
    /// </summary>
    Jws,

    /// <summary>
    /// Signed data message in pkcs7
    /// </summary>
    Pkcs7,

    /// <summary>
    /// XML DSIG format
    /// </summary>
    XmlDsig,

    /// <summary>
    /// Raw sign data
    /// </summary>
    Raw,
}
