namespace ServiceApi;

/// <summary>
/// service for handling OTP
/// </summary>
public interface IOtpService
{
    /// <summary>
    /// Verify OTP uri
    /// </summary>
    /// <param name="uri">uri to verify</param>
    /// <returns>true if valid</returns>
    bool IsValidOtpUri(string uri);

    /// <summary>
    /// Verify DSKPP uri
    /// </summary>
    /// <param name="uri">uri to verify</param>
    /// <returns>true if valid</returns>
    bool IsValidDskppUri(string uri);

    /// <summary>
    /// Verify OTP pin
    /// </summary>
    /// <param name="pin">pin to verify</param>
    /// <returns>pin is valid</returns>
    bool IsValidOtpPin(string pin);

    /// <summary>
    /// Activate DSKPP profile from uri and store card id
    /// </summary>
    /// <param name="activationUri">activation uri</param>
    /// <param name="activationPin">activation pin</param>
    /// <param name="profilePin">profile pin</param>
    /// <param name="dskppActivationTimeout">timeout for activation</param>
    /// <returns>activated profile or null</returns>
    /// <exception cref="OperationCanceledException"></exception>
    /// <exception cref="DskppActivationLinkAccessDeniedException"></exception>
    Task<ProfileId?> ActivateAndAddOtpToken(
        string activationUri,
        string activationPin,
        string profilePin,
        TimeSpan dskppActivationTimeout);
        
    /// <summary>
    /// Add OTP profile
    /// </summary>
    /// <param name="otpUri"></param>
    /// <param name="pin"></param>
    /// <returns>profile id</returns>
    /// <exception cref="ArgumentException"></exception>
    ProfileId AddOtpProfile(string otpUri, string pin);

    /// <summary>
    /// Gets the stored OTP profile for a smartcard
    /// </summary>
    /// <param name="smartCardId">smart card information</param>
    /// <returns>profile</returns>
    /// <exception cref="Exception"></exception>
    IOtpPinVerifier GetOtpProfilePinVerifier(SmartCardId smartCardId);

    /// <summary>
    /// Get current passcode and move to next one
    /// </summary>
    /// <param name="smartCardId">smart card id</param>
    /// <param name="pin">pin to verify</param>
    /// <returns>7-8 digit token</returns>
    IOtpPasscode ConsumeOtpPasscode(SmartCardId smartCardId, string pin);

    /// <summary>
    /// Change OTP profile PIN
    /// </summary>
    /// <param name="smartCardId">smart card id</param>
    /// <param name="pin">pin to change</param>
    /// <param name="newPin">new pin</param>
    void ChangeOtpProfilePin( SmartCardId smartCardId, string pin, string newPin );
}
