using System.Collections.Generic;
using System.Threading.Tasks;
using Core;
using Jose;
using ServiceApi;

namespace HermodConnection;

internal static class Jws
{
    /// <summary>
    /// A compact JWS of the data, signed with the card key; the site and the nonce of the request,
    /// when given, go into its protected header. PS256 is RSA-PSS; the other RSA mechanisms are
    /// PKCS#1 v1.5 with SHA-256, which JOSE names RS256.
    /// </summary>
    public static Task<string> JwsSign(IKeyAccessor key, byte[] data, string? fqdn, string? nonce, SignMechanism mechanism)
    {
        var headers = new Dictionary<string, object>();
        if (fqdn != null)
        {
            headers["fqdn"] = fqdn;
        }
        if (nonce != null)
        {
            headers["nonce"] = nonce;
        }

        var algorithm = mechanism == SignMechanism.PS256 ? JwsAlgorithm.PS256 : JwsAlgorithm.RS256;
        return SignAndDecrypt.JwtSign(key, data, algorithm, headers);
    }
}
