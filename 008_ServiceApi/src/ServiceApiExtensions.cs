namespace ServiceApi;

/// <summary>
/// Extensions for the service api interface
/// </summary>
public static class ServiceApiExtensions
{
    /// <summary>
    /// Throws an exception if result contains an error
    /// </summary>
    /// <param name="res">Result to inspect and throw from</param>
    /// <exception cref="ServiceApiException"></exception>
    public static void ThrowOnError(this ServiceApiResult res)
    {
        // Only Error throws; Ok results, including ones that carry an ErrorDetail, pass through
        // silently.
        if (res.ResultCode == ServiceApiResultCode.Error)
        {
            throw new ServiceApiException(res);
        }
    }
}
