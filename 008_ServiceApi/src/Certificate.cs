using System.Security.Cryptography.X509Certificates;

namespace ServiceApi;

/// <summary>
/// Input information when filtering certificates
/// </summary>
public class CertFilterInput
{
    /// <summary>
    /// Both values are stored as given with no null check, so a filter may receive nulls if the
    /// caller passed them.
    /// </summary>
    private IProfileInfo profile;
    private IKeyInformation keyInfo;

    /// <summary>
    /// The profile and key are fixed at construction; only getters are exposed.
    /// </summary>
    public CertFilterInput(IProfileInfo profile, IKeyInformation keyInfo)
    {
        this.profile = profile;
        this.keyInfo = keyInfo;
    }

    /// <summary>
    /// Profile to filter
    /// </summary>
    public IProfileInfo Profile => profile;

    /// <summary>
    /// Token/yubi key information to filter
    /// </summary>
    public IKeyInformation KeyInformation => keyInfo;
}

/// <summary>
/// Information about a certificate
/// </summary>
public class CertificateInformationModel
{
    private IKeyInformation keyInfo;
    private X509Certificate2 certificate;

    /// <summary>
    /// Pairs a certificate with the key that holds it, so an accepted selection carries both to the
    /// signing path.
    /// </summary>
    public CertificateInformationModel(IKeyInformation keyInfo, X509Certificate2 certificate)
    {
        this.keyInfo = keyInfo;
        this.certificate = certificate;
    }

    /// <summary>
    /// Key information for the certificate
    /// </summary>
    public IKeyInformation KeyInformation => keyInfo;

    /// <summary>
    /// Certificate information
    /// </summary>
    public X509Certificate2 Certificate => certificate;
}

/// <summary>
/// Filter function used to filter certificates available in a token
/// </summary>
/// <param name="cert">certificate that is being filtered</param>
/// <param name="profileInfo">information about the token the certificate is in</param>
/// <returns>true if certificate should not be removed, false if it should be removed.</returns>
public delegate bool CertFilterfun(X509Certificate2 cert, CertFilterInput profileInfo);
