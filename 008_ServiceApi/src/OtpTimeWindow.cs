namespace ServiceApi;

/// <summary>
/// Time window of an OTP passcode
/// </summary>
public class OtpTimeWindow
{
    /// <summary>
    /// Seconds remaining for the passcode
    /// </summary>
    public int RemainingSeconds { get; set; }

    /// <summary>
    /// Total seconds of the window
    /// </summary>
    public int TotalSeconds { get; set; }
}
