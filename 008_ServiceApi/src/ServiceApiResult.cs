namespace ServiceApi;

/// <summary>
/// Result information from service api
/// </summary>
public class ServiceApiResult
{
    /// <summary>
    /// Generic constructor
    /// </summary>
    /// <param name="resultCode">Type of result</param>
    /// <param name="errorDetail">Type of error</param>
    /// <param name="arg">Additional information</param>
    public ServiceApiResult(ServiceApiResultCode resultCode, ErrorDetail errorDetail, string? arg)
    {
        // No check ties the code to the detail, so Ok with an error detail or Error with NoError
        // can both be built.
        ResultCode = resultCode;
        ErrorDetail = errorDetail;
        Argument = arg;
    }

    /// <summary>
    /// Success constructor
    /// </summary>
    public ServiceApiResult()
        : this(ServiceApiResultCode.Ok, ErrorDetail.NoError, null)
    {
    }

    /// <summary>
    /// Result code constructor
    /// </summary>
    /// <param name="resultCode">Type of result</param>
    public ServiceApiResult(ServiceApiResultCode resultCode)
        : this(resultCode, ErrorDetail.NoError, null)
    {
    }

    /// <summary>
    /// Result constructor with error detail
    /// </summary>
    /// <param name="resultCode">type of result</param>
    /// <param name="errorDetail">error detail</param>
    public ServiceApiResult(ServiceApiResultCode resultCode, ErrorDetail errorDetail)
        : this(resultCode, errorDetail, null)
    {
    }

    /// <summary>
    /// Result code
    /// </summary>
    public ServiceApiResultCode ResultCode { get; }

    /// <summary>
    /// Error detail
    /// </summary>
    public ErrorDetail ErrorDetail { get; }

    /// <summary>
    /// Error message from the server
    /// </summary>
    public string? Argument { get; }

    /// <summary>
    /// Gets a result indicating successful operation
    /// </summary>
    /// <returns>Success result</returns>
    public static ServiceApiResult Success()
    {
        // Each call returns a new instance; results are compared by their fields, not by
        // reference.
        return new ServiceApiResult();
    }

    /// <summary>
    /// Gets a result indicating failure
    /// </summary>
    /// <param name="errorDetail">Type of error encountered</param>
    /// <param name="arg">Additional error information if available</param>
    /// <returns>Failure result</returns>
    public static ServiceApiResult NewError(ErrorDetail errorDetail, string? arg = null)
    {
        // The argument defaults to null, so the exception built from this result has a null
        // message unless one is given.
        return new ServiceApiResult(ServiceApiResultCode.Error, errorDetail, arg);
    }
}
