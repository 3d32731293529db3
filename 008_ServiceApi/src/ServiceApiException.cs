namespace ServiceApi;

/// <summary>
/// Standard exception thrown when an error occurs
/// </summary>
public sealed class ServiceApiException
    : Exception
{
    /// <summary>
    /// Gets the result which triggered this exception
    /// </summary>
    public ServiceApiResult Result { get; }

    /// <summary>
    /// Constructor for Service api exception
    /// </summary>
    /// <param name="res">Service api result that triggered this exception</param>
    public ServiceApiException(ServiceApiResult res)
        : base(res.Argument)
    {
        // The message comes from the result's Argument, which may be null, so Message then falls
        // back to the runtime's default text.
        Result = res;
    }

    /// <summary>
    /// Constructor for service api exception
    /// </summary>
    /// <param name="errorDetail">Type of error</param>
    /// <param name="arg">Additional message for the exception, i.e. server response message</param>
    public ServiceApiException(ErrorDetail errorDetail, string arg)
        : base(arg)
    {
        // Always an Error result, so ThrowOnError on this exception's Result would throw again.
        Result = new (ServiceApiResultCode.Error, errorDetail, arg);
    }

    /// <summary>
    /// Constructor for service api exception
    /// </summary>
    /// <param name="errorDetail">Type of error that occured</param>
    public ServiceApiException(ErrorDetail errorDetail)
        : base(errorDetail.ToString())
    {
        // With no argument the enum name becomes the message, while Result.Argument stays null.
        Result = new (ServiceApiResultCode.Error, errorDetail);
    }
}
