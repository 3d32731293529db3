namespace ServiceApi;

/// <summary>
/// Profile information for a token
/// </summary>
public interface IProfileInfo
{
    /// <summary>
    /// Identity type of the profile
    /// </summary>
    ProfileType Type { get; }

    /// <summary>
    /// SmartCard ID assosiated with the profile.
    /// </summary>
    SmartCardId SmartCardId { get; }

    /// <summary>
    /// The profile's underlying ID.
    /// </summary>
    ProfileId ProfileId { get; }

    /// <summary>
    /// Identity display name of the profile.
    /// Could typically be the manufacturer name (as with Microsoft Authenticator OTP profiles).
    /// It could also be a platform specific network name, or the user's display name.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// The user ID of the certificates in this profile.
    /// Often this is the user's UPN and will match the user id of the box.
    /// The user id of the box is considered authorative in deployments.
    /// </summary>
    string UserId { get; }

    /// <summary>
    /// Issuer id.
    /// This is the central provisioning service (CPS)
    /// </summary>
    string Issuer { get; }

    /// <summary>
    /// For OTP types this looks like AA-BB-CC to look more like an OTP key
    /// Otherwise returns smart card id.
    /// </summary>
    string CardDisplayGuid { get; }

    /// <summary>
    /// Display token name, i.e. usb000:12345:0
    /// </summary>
    string ReaderDisplayName { get; }

    /// <summary>
    /// Certificates have been added to the profile, but the certificates
    /// have not been provisioned due to a DSKPP_ProvisionCerts with a pending certificate request
    /// </summary>
    bool HasPendingCertificates { get; }

    /// <summary>
    /// Date the profile was activated
    /// </summary>
    DateTime Activated { get; }

    /// <summary>
    /// If this is temparary this is the temp card type
    /// </summary>
    SmartCardType? TemporaryCardType { get; }

    /// <summary>
    /// Get the operatons available for this profile
    /// </summary>
    /// <returns>available operations</returns>
    AvailableOperations GetAvailableOperations();

    /// <summary>
    /// Get the certificates associated with this token
    /// </summary>
    /// <returns>certificates</returns>
    IEnumerable<CertificateInformationModel> GetAssociatedCertificates();

    /// <summary>
    /// URI for activating box
    /// </summary>
    Uri? BoxUri { get; }
}
