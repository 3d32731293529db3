namespace ServiceApi;

/// <summary>
/// Result code from the service api
/// </summary>
public enum ServiceApiResultCode
{
    /// <summary>
    /// Operation was successful
    /// </summary>
    Ok,

    /// <summary>
    /// An error occured during the operation
    /// </summary>
    Error
}
