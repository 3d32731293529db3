namespace ServiceApi;

/// <summary>
/// Producer of OTP pass codes
/// </summary>
public interface IOtpPasscode
{
    /// <summary>
    /// Current passcode
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Remaining time for current passcode
    /// </summary>
    public OtpTimeWindow RemaningTime { get; }
}
