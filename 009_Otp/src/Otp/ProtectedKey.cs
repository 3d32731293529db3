/*
 * Supplies HMAC values for OTP generation while keeping the key encrypted in memory with Windows
 * data protection for the current user. The key is unprotected only inside each HMAC call and is
 * wrapped in Cleartext, which this code disposes once the hash is done.
 */
using System;
using System.Security.Cryptography;
using OtpNet;

namespace Otp
{
    internal sealed class ProtectedKey : IKeyProvider
    {
        /// <summary>
        /// Fresh random entropy is drawn for each instance. Unprotect must receive the same bytes
        /// that Protect was given.
        /// </summary>
        private readonly byte[] _entropy = new byte[16];
        private readonly byte[] _secret;
        private const DataProtectionScope _scope = DataProtectionScope.CurrentUser;

        public ProtectedKey(Cleartext secret)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(_entropy);
                _secret = ProtectedData.Protect((byte[])secret, _entropy, _scope);
            }
        }

        byte[] IKeyProvider.ComputeHmac(OtpHashMode mode, byte[] data)
        {
            // Each HMAC call unprotects the key again, so the plaintext exists only within this
            // using block.
            using (var secret = new Cleartext(ProtectedData.Unprotect(_secret, _entropy, _scope)))
            {
                using HMAC hmac = mode switch
                {
                    OtpHashMode.Sha1 => new HMACSHA1(),
                    OtpHashMode.Sha256 => new HMACSHA256(),
                    OtpHashMode.Sha512 => new HMACSHA512(),
                    _ => throw new NotImplementedException($"Unknown OTP algorithm: {mode}")
                };
                hmac.Key = (byte[])secret;
                return hmac.ComputeHash(data);
            }
        }
    }
}
