/*
 * Converts each SignMechanism value to and from its exact wire name, for strings read from message
 * parameters and strings written back out. Over the five names below the two methods are inverses:
 * for each accepted s, ToHermodString(ParseHermodString(s)) returns s.
 */
using System;
using ServiceApi;

namespace Fenbebex;

static class SignMechanismConverter
{
    /// <summary>
    /// Unlike the format strings, these are uppercase. "RSA-SHA256" uses a hyphen where its enum
    /// member uses an underscore, and only the hyphenated form parses.
    /// </summary>
    const string HermodStringES256 = "ES256";
    const string HermodStringPS256 = "PS256";
    const string HermodStringRS256 = "RS256";
    const string HermodStringCKM_SHA256_RSA_PKCS = "CKM_SHA256_RSA_PKCS";
    const string HermodStringRSA_SHA256 = "RSA-SHA256";

    /// <summary>
    /// Matching is exact and case sensitive. An unknown name reports UnexpectedMessageParam, the
    /// same detail used for a bad format.
    /// </summary>
    public static SignMechanism ParseHermodString(string s)
    {
        return s switch
        {
            HermodStringES256 => SignMechanism.ES256,
            HermodStringPS256 => SignMechanism.PS256,
            HermodStringRS256 => SignMechanism.RS256,
            HermodStringCKM_SHA256_RSA_PKCS => SignMechanism.CKM_SHA256_RSA_PKCS,
            HermodStringRSA_SHA256 => SignMechanism.RSA_SHA256,
            _ => throw new ParseException(ErrorDetail.UnexpectedMessageParam, $"Unexpected mechanism format: '{s}'")
        };
    }

    public static string ToHermodString(SignMechanism value)
    {
        // A value outside the five named members throws InvalidOperationException rather than
        // ParseException.
        return value switch
        {
            SignMechanism.ES256 => HermodStringES256,
            SignMechanism.PS256 => HermodStringPS256,
            SignMechanism.RS256 => HermodStringRS256,
            SignMechanism.CKM_SHA256_RSA_PKCS => HermodStringCKM_SHA256_RSA_PKCS,
            SignMechanism.RSA_SHA256 => HermodStringRSA_SHA256,
            _ => throw new InvalidOperationException($"Unknown SignMechanism: {value}")
        };
    }
}
