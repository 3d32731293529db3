namespace ServiceApi;

/// <summary>
/// OTP pin verifier
/// </summary>
public interface IOtpPinVerifier
{
    /// <summary>
    /// Verify an OTP pin
    /// </summary>
    /// <param name="pin">Pin to verify</param>
    /// <returns>result code</returns>
    bool VerifyPin(string pin);
}
