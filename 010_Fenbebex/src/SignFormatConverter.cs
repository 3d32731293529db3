/*
 * Converts each SignFormat value to and from a fixed lowercase wire string. An unknown incoming
 * string throws ParseException, while an enum value outside the four named members throws
 * InvalidOperationException.
 */
using System;
using ServiceApi;

namespace Fenbebex;

static class SignFormatConverter
{
    /// <summary>
    /// These four strings are both the only accepted parse inputs and the formatting outputs, so
    /// changing one alters both directions.
    /// </summary>
    const string HermodStringJws = "jws";
    const string HermodStringPkcs7 = "pkcs7";
    const string HermodStringXmlDsig = "xmldsig";
    const string HermodStringRaw = "raw";

    /// <summary>
    /// Matching is exact and case sensitive, so "JWS" is rejected with UnexpectedMessageParam.
    /// </summary>
    internal static SignFormat ParseHermodString(string s)
    {
        return s switch
        {
            HermodStringJws => SignFormat.Jws,
            HermodStringPkcs7 => SignFormat.Pkcs7,
            HermodStringXmlDsig => SignFormat.XmlDsig,
            HermodStringRaw => SignFormat.Raw,
            _ => throw new ParseException(ErrorDetail.UnexpectedMessageParam, $"Unexpected signature format: '{s}'")
        };
    }

    internal static string ToHermodString(SignFormat value)
    {
        // The discard arm is reached only by an integer cast to SignFormat that matches no named
        // member.
        return value switch
        {
            SignFormat.Jws => HermodStringJws,
            SignFormat.Pkcs7 => HermodStringPkcs7,
            SignFormat.XmlDsig => HermodStringXmlDsig,
            SignFormat.Raw => HermodStringRaw,
            _ => throw new InvalidOperationException($"Unknown SignFormat: {value}")
        };
    }
}
