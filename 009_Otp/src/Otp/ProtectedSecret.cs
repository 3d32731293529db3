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

        private ProtectedSecret(byte[] ciphertext, byte[] authCode)
        {
            _ciphertext = ciphertext;
            _authCode = authCode;
        }

        public ProtectedSecret(string protectedSecret)
        {
            var parts = protectedSecret.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new Exception("Invalid protected OTP secret");
            _ciphertext = Convert.FromBase64String(parts[0]);
            _authCode = Convert.FromBase64String(parts[1]);
        }

        public override string ToString()
        {
            return Convert.ToBase64String(_ciphertext) + "|" + Convert.ToBase64String(_authCode);
        }

        public ProtectedSecret WithChangedPin(string pin, string newPin)
        {
            using var aes = CreateAes();
            aes.Key = KeyFromPin(pin);
            using var dec = aes.CreateDecryptor();
            using var clear = new Cleartext(dec.TransformFinalBlock(_ciphertext, 0, _ciphertext.Length));
            return Protect(clear, newPin);
        }

        internal bool VerifyPin(string pin)
        {
            var key = KeyFromPin(pin);
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(_ciphertext).SequenceEqual(_authCode);
        }

        internal static ProtectedSecret Protect(Cleartext cleartext, string pin)
        {
            using var aes = CreateAes();
            aes.Key = KeyFromPin(pin);
            using var enc = aes.CreateEncryptor();
            var ciphertext = enc.TransformFinalBlock((byte[])cleartext, 0, cleartext.Length);
            var key = KeyFromPin(pin);
            using var mac = new HMACSHA256(key);
            var hmac = mac.ComputeHash(ciphertext);
            return new ProtectedSecret(ciphertext, hmac);
        }

        OtpNet.IKeyProvider IOtpSecret.ProtectedKey(string pin)
        {
            using var aes = CreateAes();
            aes.Key = KeyFromPin(pin);
            using var dec = aes.CreateDecryptor();
            using var clear = new Cleartext(dec.TransformFinalBlock(_ciphertext, 0, _ciphertext.Length));
            return new ProtectedKey(clear);
        }

        private static byte[] KeyFromPin(string pin)
        {
            using var derive = new Rfc2898DeriveBytes(pin, Salt(16, 90210), 1000, HashAlgorithmName.SHA1);
            return derive.GetBytes(32);
        }

        private static byte[] Salt(int bytes, int seed)
        {
            var result = new byte[bytes];
            new Random(seed).NextBytes(result);
            return result;
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.IV = Salt(aes.BlockSize / 8, 12);
            return aes;
        }
    }
}
