namespace ServiceApi;

/// <summary>
/// Type of profile
/// </summary>
public enum ProfileType
{
    /// <summary>
    /// Timebased OTP key
    /// </summary>
    Totp,

    /// <summary>
    /// Incremental counter based OTP key
    /// </summary>
    Hotp = 1,

    /// <summary>
    /// DSKPP provisioned profile, software or smartcard backed
    /// </summary>
    Vsc = 2,

    /// <summary>
    /// P12 key provisioned profile, vsc
    /// </summary>
    Deprecated_placeholder_FileP12Vsc = 3,

    /// <summary>
    /// Local id06 vsc
    /// </summary>
    Deprecated_placeholder_LocalID06 = 4,

    /// <summary>
    /// Platform key profile (not a vsc)
    /// </summary>
    Sw = 5,

    /// <summary>
    /// Local platform tpm hotk
    /// </summary>
    Deprecated_placeholder_PlatformTPM = 6,

    /// <summary>
    /// Yubikey provisioned profile (not a vsc)
    /// </summary>
    Yubi = 7,

    /// <summary>
    /// DSKPP provisioned profile, TPM key
    /// </summary>
    Deprecated_placeholder_P11 = 8,

    /// <summary>
    /// P12 key provisioned profile, software key
    /// </summary>
    Deprecated_placeholder_FileP12Sw = 9,

    /// <summary>
    /// P12 key provisioned profile, platform TPM key
    /// </summary>
    Deprecated_placeholder_FileP12TPM = 10,

    /// <summary>
    /// P12 key provisioned profile, yubikey key
    /// </summary>
    Deprecated_placeholder_FileP12Yubi = 11,

    /// <summary>
    /// DSKPP provisioned profile that can work in v1 mode
    /// </summary>
    Hybrid = 12,

    /// <summary>
    /// Unused profile type
    /// </summary>
    Deprecated_placeholder_FileP12Sc = 13,

    /// <summary>
    /// SC profile. DSKPP provisioned profile, smartkey key
    /// </summary>
    Sc = 14,

    /// <summary>
    /// v2 native vsc, software or smartcard keys
    /// </summary>
    NextVsc = 15,
}
