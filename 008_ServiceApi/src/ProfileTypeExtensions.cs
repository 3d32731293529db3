namespace ServiceApi;

/// <summary>
/// Extensions for the profile type enum
/// </summary>
public static class ProfileTypeExtensions
{
    /// <summary>
    /// Determines if the profile type is a Microsoft VSC type
    /// </summary>
    /// <param name="t">t to check</param>
    /// <returns>true if microsoft vsc type</returns>
    public static bool IsMicrosoftVscType(this ProfileType t)
    {
        // Sc and NextVsc are excluded here; IsVscType adds NextVsc on top of this set.
        return t == ProfileType.Vsc || t == ProfileType.Hybrid;
    }

    /// <summary>
    /// Determines if the profile type is an otp type
    /// </summary>
    /// <param name="t">t to check</param>
    /// <returns>true if OTP type</returns>
    public static bool IsOtpType(this ProfileType t)
    {
        return t == ProfileType.Totp || t == ProfileType.Hotp;
    }

    /// <summary>
    /// Determines if the profile type is a softkey, smartcard or hybrid type
    /// </summary>
    /// <param name="t">t to check</param>
    /// <returns>true if type is a stored type</returns>
    public static bool IsStoredType( this ProfileType t ) 
    {
        // Sc, Totp, Hotp and Yubi are not stored types; a new type must be added here to count as
        // stored.
        switch( t )
        {
            case ProfileType.Vsc:
            case ProfileType.Sw:
            case ProfileType.Hybrid:
            case ProfileType.NextVsc:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Determines if the profile type is a VSC profile or a VSC smartcard profile
    /// </summary>
    /// <param name="t">t to check</param>
    /// <returns>true if vsc type</returns>
    public static bool IsVscType(this ProfileType t) => t.IsMicrosoftVscType() || t == ProfileType.NextVsc;

    /// <summary>
    /// Determines if the profile type is deprecated as a stored type
    /// if true please use the new stored types
    /// </summary>
    /// <param name="t">t to check</param>
    /// <returns>true if deprecated as a stored type</returns>
    public static bool IsDeprecatedAsStoredType(this ProfileType t)
    {
        // Yubi is in this list although it has no deprecated prefix, so a check by name alone
        // would miss it.
        switch (t)
        {
            case ProfileType.Deprecated_placeholder_FileP12Vsc: /* make file key vsc*/
            case ProfileType.Deprecated_placeholder_LocalID06: /* local vsc */
            case ProfileType.Deprecated_placeholder_PlatformTPM: /* local tpm hotk */
            case ProfileType.Yubi: /* yubi key */
            case ProfileType.Deprecated_placeholder_P11: /* TPM p11, deprecated after local tpm was discarded*/
            case ProfileType.Deprecated_placeholder_FileP12Sw: /* P12 local sw*/
            case ProfileType.Deprecated_placeholder_FileP12TPM: /* unused file key platform tpm */
            case ProfileType.Deprecated_placeholder_FileP12Yubi: /* unused file key yubi */
            case ProfileType.Deprecated_placeholder_FileP12Sc: /* unused file key smartcard */
                return true;
            default:
                return false;
        }
    }
}
