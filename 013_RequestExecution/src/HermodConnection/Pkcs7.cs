using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServiceApi;

namespace HermodConnection;

internal static class Pkcs7
{
    /// <summary>
    /// A CMS SignedData (PKCS#7) that holds the data, signed with the certificate's card key, as
    /// base64 DER. A document name, and the site and nonce of the request, go in as signed
    /// attributes when given. PS256 signs with RSA-PSS, the other mechanisms with PKCS#1 v1.5.
    /// </summary>
    public static async Task<string> Pkcs7Sign(IKeyInformation key, X509Certificate2 certificate, string hashAlgorithmName, byte[] data,
        string documentName, string? fqdn, string? nonce, SignMechanism mechanism)
    {
        using var unlocked = await PinAdmin.Unlock(key.LocationForSigning());
        using var rsa = new RSACng(unlocked.Key);
        var padding = mechanism == SignMechanism.PS256 ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate, rsa, padding)
        {
            DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID(hashAlgorithmName)),
        };
        if (documentName.Length > 0)
        {
            signer.SignedAttributes.Add(new Pkcs9DocumentName(documentName));
        }
        if (fqdn != null || nonce != null)
        {
            signer.SignedAttributes.Add(new Pkcs9DocumentDescription(new JObject { ["fqdn"] = fqdn, ["nonce"] = nonce }.ToString(Formatting.None)));
        }

        var cms = new SignedCms(new ContentInfo(data));
        // The card signs on a worker thread, as the other card signatures do.
        await Task.Run(() => cms.ComputeSignature(signer));
        return Convert.ToBase64String(cms.Encode());
    }
}
