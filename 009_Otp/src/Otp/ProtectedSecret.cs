/*
 * Keeps an OTP secret encrypted with AES under a key derived from a PIN, with an HMAC of the
 * ciphertext as its authentication code. It is stored as Base64 parts joined by "|": ciphertext,
 * code and, for newer secrets, a per-secret salt. Protect seals a secret under a fresh salt, and
 * WithChangedPin decrypts with the old PIN and seals again under the new one. ProtectedKey
 * decrypts with the PIN and passes the key on, still sealed, inside a ProtectedKey.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Otp
{
    public sealed class ProtectedSecret : IOtpSecret
    {
        private readonly byte[] _ciphertext;
        private readonly byte[] _authCode;
        // Null for a secret sealed before each secret got a salt of its own.
        private readonly byte[]? _salt;

        private ProtectedSecret(byte[] ciphertext, byte[] authCode, byte[] salt)
        {
            _ciphertext = ciphertext;
            _authCode = authCode;
            _salt = salt;
        }

        public ProtectedSecret(string protectedSecret)
        {
            // Empty entries are dropped. Two parts mean a secret with no salt of its own, three
            // parts carry a salt, and any other count throws.
            var parts = protectedSecret.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 && parts.Length != 3)
                throw new Exception("Invalid protected OTP secret");
            _ciphertext = Convert.FromBase64String(parts[0]);
            _authCode = Convert.FromBase64String(parts[1]);
            _salt = parts.Length == 3 ? Convert.FromBase64String(parts[2]) : null;
        }

        public override string ToString()
        {
            return Convert.ToBase64String(_ciphertext) + "|" + Convert.ToBase64String(_authCode) + (_salt == null ? "" : "|" + Convert.ToBase64String(_salt));
        }

        public ProtectedSecret WithChangedPin(string pin, string newPin)
        {
            using var aes = CreateAes();
            aes.Key = KeyFromPin(pin, _salt);
            using var dec = aes.CreateDecryptor();
            using var clear = new Cleartext(dec.TransformFinalBlock(_ciphertext, 0, _ciphertext.Length));
            // Protect always draws a new salt, so a secret stored in two parts comes back in the
            // three-part form.
            return Protect(clear, newPin);
        }

        internal bool VerifyPin(string pin)
        {
            // The key is derived from the PIN, and the stored code is checked against an HMAC of
            // the ciphertext under that key.
            var key = KeyFromPin(pin, _salt);
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(_ciphertext).SequenceEqual(_authCode);
        }

        internal static ProtectedSecret Protect(Cleartext cleartext, string pin)
        {
            // A new 16-byte salt is drawn for every seal, so sealing the same secret twice gives
            // different ciphertext.
            var salt = RandomNumberGenerator.GetBytes(16);
            using var aes = CreateAes();
            aes.Key = KeyFromPin(pin, salt);
            using var enc = aes.CreateEncryptor();
            var ciphertext = enc.TransformFinalBlock((byte[])cleartext, 0, cleartext.Length);
            // The AES key derived from the PIN is also the HMAC key, so VerifyPin can recheck the
            // code from the PIN alone.
            var key = aes.Key;
            using var mac = new HMACSHA256(key);
            var hmac = mac.ComputeHash(ciphertext);
            return new ProtectedSecret(ciphertext, hmac, salt);
        }

        OtpNet.IKeyProvider IOtpSecret.ProtectedKey(string pin)
        {
            using var aes = CreateAes();
            aes.Key = KeyFromPin(pin, _salt);
            using var dec = aes.CreateDecryptor();
            // The plaintext is disposed when this method returns, and only the copy sealed inside
            // ProtectedKey lives on.
            using var clear = new Cleartext(dec.TransformFinalBlock(_ciphertext, 0, _ciphertext.Length));
            return new ProtectedKey(clear);
        }

        /// <summary>
        /// A secret sealed before it had a salt of its own opens with the fixed salt and the count
        /// it was sealed with.
        /// </summary>
        private static byte[] KeyFromPin(string pin, byte[]? salt)
        {
            return salt == null
                ? Rfc2898DeriveBytes.Pbkdf2(pin, Salt(16, 90210), 1000, HashAlgorithmName.SHA1, 32)
                : Rfc2898DeriveBytes.Pbkdf2(pin, salt, 600000, HashAlgorithmName.SHA256, 32);
        }

        private static byte[] Salt(int bytes, int seed)
        {
            var result = new byte[bytes];
            // Random with a fixed seed gives the same bytes for a given seed, so these values can
            // be derived again when needed.
            new Random(seed).NextBytes(result);
            return result;
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            // The IV is derived in the same way on every call, so encryption and decryption agree
            // without an IV being stored.
            aes.IV = Salt(aes.BlockSize / 8, 12);
            return aes;
        }
    }
}
