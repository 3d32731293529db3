using System;
using ServiceApi;

namespace Fenbebex;

/// <summary>
/// Maps the relay's signature format names to SignFormat and back; both directions must list the
/// same four pairs.
/// </summary>
static class SignFormatConverter
{
    const string HermodStringJws = "jws";
    const string HermodStringPkcs7 = "pkcs7";
    const string HermodStringXmlDsig = "xmldsig";
    const string HermodStringRaw = "raw";

    /// <summary>
    /// Matching is exact and case sensitive, so "JWS" is rejected with INVALID_SIGNATURE_FORMAT.
    /// </summary>
    internal static SignFormat ParseHermodString(string s)
    {
        return s switch
        {
            HermodStringJws => SignFormat.JSON_Web_Signing,
            HermodStringPkcs7 => SignFormat.PKCS7,
            HermodStringXmlDsig => SignFormat.XML_DSig,
            HermodStringRaw => SignFormat.Raw,
            _ => throw new ParseException(ErrorDetail.INVALID_SIGNATURE_FORMAT, $"Unexpected signature format: '{s}'")
        };
    }

    /// <summary>
    /// Throws for an enum value that has no relay name.
    /// </summary>
    internal static string ToHermodString(SignFormat value)
    {
        return value switch
        {
            SignFormat.JSON_Web_Signing => HermodStringJws,
            SignFormat.PKCS7 => HermodStringPkcs7,
            SignFormat.XML_DSig => HermodStringXmlDsig,
            SignFormat.Raw => HermodStringRaw,
            _ => throw new InvalidOperationException($"Unknown SignFormat: {value}")
        };
    }
}
