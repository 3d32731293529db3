/*
 * Describes a stored OTP secret that hands out an HMAC key provider once given a PIN.
 */
using OtpNet;

namespace Otp
{
    public interface IOtpSecret
    {
        internal IKeyProvider ProtectedKey(string pin);
    }
}
