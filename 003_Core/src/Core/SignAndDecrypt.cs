/*
 * Performs RSA signing, JWS signing and JWE decryption with keys that have to be unlocked first.
 * Each method unlocks the key, wraps its CNG key in RSACng, runs the operation, and disposes both
 * when it finishes. The two JWT methods hand the Jose library a KeyWrap, an RSA subclass fixed at
 * 2048 bits. KeyWrap forwards signing to PinAdmin.SignData and decryption to the RSACng, and
 * throws NotSupportedException for every other RSA operation.
 */
using CngUtilities;
using Jose;
using ServiceApi;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Core;

public static class SignAndDecrypt
{
    public static async Task<byte[]> Sign(IKeyInformation key, byte[] data, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        // Signing unlocks the key's signing location, while JwtDecrypt unlocks its decryption
        // location.
        using var unlocked = await PinAdmin.Unlock(key.LocationForSigning());
        using var rsa = new RSACng(unlocked.Key);
        return await PinAdmin.SignData(rsa, data, hashAlgorithm, padding);
    }

    public static async Task<string> JwtSign(IKeyAccessor key, byte[] payload, JwsAlgorithm alg,
        IDictionary<string, object> headers)
    {
        using var unlocked = await key.Unlock();
        using var rsa = new RSACng(unlocked.Key);
        // The encode is synchronous and blocks on PinAdmin.SignData inside KeyWrap, so Task.Run
        // moves it off the caller's thread.
        return await Task.Run(() => JWT.EncodeBytes(payload, new KeyWrap(rsa), alg, headers));
    }

    public static async Task<string> JwtDecrypt(KeyInformation key, string token,
        JweAlgorithm alg, JweEncryption enc)
    {
        using var unlocked = await PinAdmin.Unlock(key.LocationForDecryption());
        using var rsa = new RSACng(unlocked.Key);
        // JWT.Decode unwraps the content key through KeyWrap.Decrypt; both the RSACng and the
        // unlocked key stay alive until this await completes.
        return await Task.Run(() => JWT.Decode(token, new KeyWrap(rsa), alg, enc));
    }

    private sealed class KeyWrap : RSA
    {
        private readonly RSACng _rsa;

        public KeyWrap(RSACng rsa)
        {
            // The legal sizes must be set before KeySize, because the base setter checks the value
            // against them and rejects any size other than 2048.
            LegalKeySizesValue = new KeySizes[]
            {
                new KeySizes(2048, 2048, 0),
            };
            KeySize = 2048;
            _rsa = rsa;
        }

        public override byte[] SignData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            // Copies out just the requested range and blocks on the async signer; for example,
            // offset 4 and count 10 sign data[4..14].
            return PinAdmin.SignData(_rsa, data[offset..(offset + count)], hashAlgorithm, padding).GetAwaiter().GetResult();
        }

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return _rsa.Decrypt(data, padding);
        }

        #region Not supported
        /// <summary>
        /// Everything in this region throws, including verification, so the wrapper can only sign
        /// whole data and decrypt.
        /// </summary>
        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            throw new NotSupportedException();
        }

        protected override byte[] HashData(System.IO.Stream data, HashAlgorithmName hashAlgorithm)
        {
            throw new NotSupportedException();
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            throw new NotSupportedException();
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            throw new NotSupportedException();
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            throw new NotSupportedException();
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            throw new NotSupportedException();
        }

        public override byte[] SignData(System.IO.Stream data, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            throw new NotSupportedException();
        }

        public override bool VerifyData(byte[] data, int offset, int count, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            throw new NotSupportedException();
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
