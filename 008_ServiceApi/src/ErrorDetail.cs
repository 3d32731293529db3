namespace ServiceApi;

/// <summary>
/// Error detail of a service api result
/// </summary>
public enum ErrorDetail
{
    /// <summary>
    /// No error, operation was successful
    /// </summary>
    NoError,

    /// <summary>
    /// Server responded with a command reject
    /// </summary>
    CommandReject,

    /// <summary>
    /// Could not communicate with server at URL
    /// </summary>
    HermodNotAvailable,

    /// <summary>
    /// The user cancelled or rejected the request or one of its dialogs
    /// </summary>
    UserCanceled = 3,

    /// <summary>
    /// From here on values are explicit and leave gaps, so existing numbers must not be changed or
    /// reused.
    /// </summary>
    PinChangeUserFail = 6,

    PinChangeGeneralFail = 7,

    ImportErrorSeeLogForDetail = 11,

    /// <summary>
    /// Server responded with an error
    /// </summary>
    HermodErrorReply = 14,

    /// <summary>
    /// A request timed out
    /// </summary>
    ResponseTimeout = 15,

    ErrorInExecute = 16,

    TokenNotFound = 20,

    VscCreationFailed = 22,

    ProfileAlreadyExists = 24,

    ProcessingMsgException = 28,

    UnexpectedMessageParam = 31,

    PencodeScriptError = 35,

    AssociatedTokenOrCardNotFound = 42,

    PinResetFailure = 46,

    SigningFailure = 48,

    CertificateAlreadyUsedInAnotherProfile = 50,

    PinComplexityFailure = 52,

    YubiProvisionCancelled = 55,

    /// <summary>
    /// 60 is not an HTTP code although it shares the HttpStatusCode prefix.
    /// </summary>
    HttpStatusCode_BadRequest_NoProfile = 60, // no profiles or no matching profiles i.e. invalid dskpp request

    /// <summary>
    /// The HttpStatusCode members take the HTTP status number as their value, so 304 here means Not
    /// Modified.
    /// </summary>
    HttpStatusCode_NotModified = 304,

    HttpStatusCode_BadGateway = 502,

    HttpStatusCode_BadRequest = 400,

    HttpStatusCode_NotAcceptable = 406,

    /// <summary>
    /// The value 410 is the HTTP Gone status code.
    /// </summary>
    HttpStatusCode_Gone = 410 // Activation link has been used to many times, backend cannot redistribute the secret key
}
