namespace ServiceApi;

/// <summary>
/// Progress of an operation
/// </summary>
public enum ProgressState
{
    /// <summary>
    /// Waiting for user input
    /// </summary>
    WaitingForUserInput,

    /// <summary>
    /// Creating virtual smartcard
    /// </summary>
    CreatingVirtualSmartCard,

    /// <summary>
    /// creting key
    /// </summary>
    CreatingKey,

    /// <summary>
    /// CSR is being created
    /// </summary>
    CreatingCertificateSigningRequest,

    /// <summary>
    /// CSR is being signed
    /// </summary>
    SigningCertificateSigningRequest,

    /// <summary>
    /// Waiting for server to generate certificate
    /// </summary>
    WaitingForServerRequestResponse,

    /// <summary>
    /// Certificate is being installed to the profile
    /// </summary>
    InstallingCertificate,

    /// <summary>
    /// Provisioning has failed and is being rolled-back
    /// </summary>
    ProvisionRollback,

    /// <summary>
    /// Removing encryption key
    /// </summary>
    RemovingEncryptionKey,
}
