/*
 * Implements the key derivations and MACs for the activation exchange, built on PBKDF2 with SHA-1
 * or an HMAC-SHA256 counter-mode PRF. SharedKeyFromPin yields the 16-byte shared key, which then
 * keys K_AC and EncryptClientNonce and, combined with both nonces, K_PROV. MessageMac is keyed
 * with the first 32 bytes of K_PROV's output. Typed nonce wrappers keep the three nonce roles from
 * being swapped at call sites.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dskpp
{
    internal static class DskppCipher
    {
        /// <summary>
        /// These values are sent in the client hello and also used to check the server's key type
        /// and the delivered key's algorithm.
        /// </summary>
        public static readonly string[] c_supportedKeyTypes = new string[] {
            "urn:ietf:params:xml:ns:keyprov:pskc:hotp",
            "urn:ietf:params:xml:ns:keyprov:pskc:totp"
        };
        public const string c_supportedEncryptionAlgorithm = "urn:ietf:params:xml:ns:keyprov:dskpp:prf-sha256";
        public const string c_supportedMacAlgorithm = "urn:ietf:params:xml:ns:keyprov:dskpp:prf-sha256";
        public const string c_hotpKeyType = "urn:ietf:params:xml:ns:keyprov:pskc:hotp";
        public const string c_totpKeyType = "urn:ietf:params:xml:ns:keyprov:pskc:totp";

        private static byte[] Utf8Bytes(string s) => Encoding.UTF8.GetBytes(s);
        private static byte[] AsciiBytes(string s) => Encoding.ASCII.GetBytes(s);

        // SharedKeyID is the client ID.
        public static byte[] SharedKeyFromPin(string pin, string clientId)
        {
            // PBKDF2 with 10000 SHA-1 iterations. The salt is the ASCII label followed by the
            // UTF-8 client ID.
            using var deriver = new Rfc2898DeriveBytes(pin, AsciiBytes("Key generation").Concat(Utf8Bytes(clientId)).ToArray(), 10000, HashAlgorithmName.SHA1);
            return deriver.GetBytes(16 /* 128 bits */);
        }

        /// <summary>
        /// The self-referencing constraint lets FromBytes return the concrete nonce type. The array
        /// passed in is stored as the same reference.
        /// </summary>
        internal class NonceT<T> where T : NonceT<T>, new()
        {
            public static T FromBytes(byte[] bytes)
            {
                var nonce = new T() { Bytes = bytes };
                return nonce;
            }

            public byte[] Bytes { get; private set; } = null!;
        }
        internal sealed class ClientNonce : NonceT<ClientNonce> { }
        internal sealed class AuthNonce : NonceT<AuthNonce> { }
        internal sealed class ServerNonce : NonceT<ServerNonce> { }

        public static byte[] K_AC(string activationCode, AuthNonce authNonce, byte[] sharedKey, int iterations)
        {
            using var deriver = new Rfc2898DeriveBytes(activationCode, authNonce.Bytes.Concat(sharedKey).ToArray(), iterations, HashAlgorithmName.SHA1);
            return deriver.GetBytes(16 /* 128 bits */);
        }

        public static byte[] MAC(byte[] kac, string clientId, string url, AuthNonce authNonce, ServerNonce serverNonce)
        {
            // The MAC input is the client ID, URL, auth nonce and server nonce, concatenated in
            // that order and truncated to 16 bytes.
            return DSKPP_PRF_SHA256(kac, Utf8Bytes(clientId).Concat(AsciiBytes(url)).Concat(authNonce.Bytes).Concat(serverNonce.Bytes).ToArray(), 16 /* 128 bits */);
        }

        /// <summary>
        /// Keys the PRF with the client nonce over the label, shared key and server nonce. With 64
        /// output bytes, bytes 0 to 31 are returned first, bytes 32 to 51 second, and bytes 52 to
        /// 63 are dropped.
        /// </summary>
        public static (byte[], byte[]) K_PROV(byte[] sharedKey, ClientNonce clientNonce, ServerNonce serverNonce)
        {
            var r = AsciiBytes("Key generation").Concat(sharedKey).Concat(serverNonce.Bytes);
            var result = DSKPP_PRF_SHA256(clientNonce.Bytes, r.ToArray(), 64);
            var sk = new ArraySegment<byte>(result, 0, 32).ToArray();
            var csn = new ArraySegment<byte>(result, 32, 20).ToArray();
            return (sk, csn);
        }

        /// <summary>
        /// The keystream is as long as the client nonce, so Zip XORs every byte; with 64-byte
        /// nonces the ciphertext is 64 bytes.
        /// </summary>
        public static byte[] EncryptClientNonce(byte[] sharedKey, ClientNonce clientNonce, ServerNonce serverNonce)
        {
            var ctr = AsciiBytes("Encryption").Concat(serverNonce.Bytes).ToArray();
            var otp = DSKPP_PRF_SHA256(sharedKey, ctr, clientNonce.Bytes.Length);
            return otp.Zip(clientNonce.Bytes, (a, b) => (byte)(a ^ b)).ToArray();
        }

        /// <summary>
        /// Hashes the messages with SHA-256, then runs the PRF over the label and that hash with a
        /// 32-byte output.
        /// </summary>
        public static byte[] MessageMac(IEnumerable<byte> messages, byte[] kMac)
        {
            using var hash = SHA256.Create();
            var h2 = hash.ComputeHash(messages.ToArray());
            var r = AsciiBytes("MAC 1 computation").Concat(h2);
            var mac = DSKPP_PRF_SHA256(kMac, r.ToArray(), h2.Length);
            return mac;
        }

        /// <summary>
        /// Concatenates HMAC blocks of a big-endian counter plus s, truncating the last block. For
        /// dsLen 64 with 32-byte blocks, N is 2 and l is 32. For dsLen 16, N is 1 and l is 16. For
        /// dsLen 0, N is 0 and the result is empty.
        /// </summary>
        public static byte[] DSKPP_PRF_SHA256(byte[] k, byte[] s, int dsLen)
        {
            using var prfProvider = new HMACSHA256(k);
            int hLen = prfProvider.HashSize / 8;
            int N = (dsLen + (hLen - 1)) / hLen;
            int l = dsLen - (N - 1) * hLen;

            using var derived = new MemoryStream();
            for (int i = 0; i < N; ++i)
            {
                // GetBytes is little-endian on the platforms .NET 8 targets, so the reversal makes
                // the counter big-endian. The counter starts at one.
                var digest = prfProvider.ComputeHash(BitConverter.GetBytes(i + 1).Reverse().Concat(s).ToArray());
                derived.Write(digest, 0, (i + 1 == N) ? l : digest.Length);
            }

            return derived.ToArray();
        }
    }
}
