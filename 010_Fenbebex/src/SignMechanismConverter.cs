using System;
using ServiceApi;

namespace Fenbebex;

/// <summary>
/// Maps the relay's mechanism names to SignMechanism and back. Keep both switches in step so every
/// parsed value can be written out again.
/// </summary>
static class SignMechanismConverter
{
    const string HermodStringES256 = "ES256";
    const string HermodStringPS256 = "PS256";
    const string HermodStringRS256 = "RS256";
    /// <summary>
    /// Both this name and RS256 parse to PKCS#1 v1.5 with SHA-256, but as different enum values, so
    /// each one writes back to its own name.
    /// </summary>
    const string HermodStringCKM_SHA256_RSA_PKCS = "CKM_SHA256_RSA_PKCS";
    const string HermodStringRSA_SHA256 = "RSA-SHA256";

    /// <summary>
    /// Matching is exact and case sensitive. An unknown name reports INVALID_SIGNATURE_FORMAT, the
    /// same detail used for a bad format.
    /// </summary>
    public static SignMechanism ParseHermodString(string s)
    {
        return s switch
        {
            HermodStringES256 => SignMechanism.ECDSA_SHA256,
            HermodStringPS256 => SignMechanism.RSASSA_PSS,
            HermodStringRS256 => SignMechanism.RSASSA_PKCS1_v1_5_SHA256,
            HermodStringCKM_SHA256_RSA_PKCS => SignMechanism.ALT_RSASSA_PKCS1_v1_5_SHA256,
            HermodStringRSA_SHA256 => SignMechanism.RSA_SHA256,
            _ => throw new ParseException(ErrorDetail.INVALID_SIGNATURE_FORMAT, $"Unexpected mechanism format: '{s}'")
        };
    }

    public static string ToHermodString(SignMechanism value)
    {
        return value switch
        {
            SignMechanism.ECDSA_SHA256 => HermodStringES256,
            SignMechanism.RSASSA_PSS => HermodStringPS256,
            SignMechanism.RSASSA_PKCS1_v1_5_SHA256 => HermodStringRS256,
            SignMechanism.ALT_RSASSA_PKCS1_v1_5_SHA256 => HermodStringCKM_SHA256_RSA_PKCS,
            SignMechanism.RSA_SHA256 => HermodStringRSA_SHA256,
            _ => throw new InvalidOperationException($"Unknown SignMechanism: {value}")
        };
    }
}
