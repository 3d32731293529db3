namespace ServiceApi.Models.Requests;

/// <summary>
/// Request to either sign or authenticate specific data
/// </summary>
public class SignAuthRequest
{
    /// <summary>
    /// The accept and reject handlers are private so the UI can only trigger them through Accept
    /// and Reject.
    /// </summary>
    private readonly AcceptFun _accept;
    private readonly Func<Task<ServiceApiResult>> _reject;

    /// <summary>
    /// Constructor for signauth
    /// </summary>
    /// <param name="isAuth">is authentication</param>
    /// <param name="certificateFilter">filter for available certificates</param>
    /// <param name="requester">requester</param>
    /// <param name="description">request description</param>
    /// <param name="accept">accept function</param>
    /// <param name="reject">reject function</param>
    public SignAuthRequest(bool isAuth, CertFilterfun certificateFilter, SigningText requester,
        SigningText? description, AcceptFun accept, Func<Task<ServiceApiResult>> reject)
    {
        // None of the delegates is null-checked; a null one fails only when it is called.
        _accept = accept;
        _reject = reject;
        // Image and text to sign are optional and set by initializers; an authentication request
        // may carry neither.
        IsAuth = isAuth;
        Requester = requester;
        Description = description;
        // The UI applies this filter per certificate; true keeps the certificate, false hides it.
        CertificateFilter = certificateFilter;
    }

    /// <summary>
    /// Function to accept the request, i.e. certificate has been selected
    /// </summary>
    /// <param name="selectedCert">selected certificate indicator</param>
    /// <returns>result</returns>
    public delegate Task<ServiceApiResult> AcceptFun( CertificateInformationModel selectedCert );

    /// <summary>
    /// Is this an authentication request
    /// </summary>
    public bool IsAuth { get; }

    /// <summary>
    /// Requestor of this edssrequest
    /// </summary>
    public SigningText Requester { get; }

    /// <summary>
    /// Description of why the service that requested this is authenticating to something
    /// </summary>
    public SigningText? Description { get; }

    /// <summary>
    /// Image to sign
    /// </summary>
    public SigningImage? ImageToSign { get; init; }

    /// <summary>
    /// Text to sign
    /// </summary>
    public SigningText? TextToSign { get; init; }

    /// <summary>
    /// Filter available certificates
    /// </summary>
    public CertFilterfun CertificateFilter { get; }

    /// <summary>
    /// Accept the request
    /// </summary>
    /// <param name="selectedCert">Certificate to use</param>
    /// <returns>Task</returns>
    public Task<ServiceApiResult> Accept( CertificateInformationModel selectedCert )
        => _accept( selectedCert );

    /// <summary>
    /// Reject the signauth request.
    /// </summary>
    /// <returns>task</returns>
    public Task<ServiceApiResult> Reject()
        => _reject();
}
