/*
 * Turns a JSON filter tree into a predicate over a certificate and its profile information.
 * GetFilter recurses: a node whose "value" is an array combines its children with AND, OR or NOT,
 * and any other node becomes a leaf that TryGetSimpleFilters maps from its "param" name to a
 * closure. Each leaf reads one certificate or profile field, turns it into text or a key size, and
 * passes it with the node's operator to StringTest or KeysizeTest. A missing filter and an unknown
 * parameter name both yield a predicate that accepts everything.
 */
using Newtonsoft.Json.Linq;
using ServiceApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Fenbebex;

public static class CertificateFilter
{
    public static CertFilterfun GetFilter(JToken? filter)
    {
        // No filter means no restriction, so every certificate passes.
        if (filter == null) return (_, _) => true;

        var op = Enum.Parse<LogicalOperator>(filter["op"]!.ToString(), true);
        if (filter["value"] is JArray subfilters)
        {
            // Select is deferred, so the child predicates are rebuilt each time the combined
            // predicate runs; All and Any stop at the first child that decides the result.
            var filters = subfilters.Select(GetFilter);
            switch (op)
            {
                case LogicalOperator.AND:
                    return (x509Cert, profileInfo) => filters.All(x => x(x509Cert, profileInfo));

                case LogicalOperator.OR:
                    return (x509Cert, profileInfo) => filters.Any(x => x(x509Cert, profileInfo));

                // True only when no child matches, so several children act as NOT (a OR b) and a
                // single child is plain negation.
                case LogicalOperator.NOT:
                    return (x509Cert, profileInfo) => !filters.Any(x => x(x509Cert, profileInfo));
            }
        }

        var tag = filter["param"]!.ToString();
        var value = filter["value"]!.ToString();
        if (!TryGetSimpleFilters(tag, value, op, out var fun))
        {
            // An unknown parameter is logged and then treated as a pass, so a misspelt name widens
            // the match instead of narrowing it.
            Logger.Log.Error("Unrecognized filter type " + tag);
            return (_, _) => true;
        }

        return fun;

    }

    /// <summary>
    /// The filter value is the left operand: value "2048" with GT against a 4096-bit key evaluates
    /// 2048 &gt; 4096, which is false. A value that is not an integer fails every operator.
    /// </summary>
    static bool KeysizeTest(string value, X509Certificate2 certificate, LogicalOperator logicalOperator)
    {
        if (!int.TryParse(value, out var size)) return false;

        var certificateKeySize = 256;

        // When the key is not RSA the call fails and the size stays 256.
        try
        {
            certificateKeySize = certificate.GetRSAPublicKey().KeySize;
        }
        catch
        {
            Logger.Log.Error("Non rsa key. Keysize 256 expected.");
        }

        // Only the six comparisons apply here; CO, SW, EW and the logical operators return false.
        return logicalOperator switch
        {
            LogicalOperator.EQ => size == certificateKeySize,
            LogicalOperator.NQ => size != certificateKeySize,
            LogicalOperator.LT => size < certificateKeySize,
            LogicalOperator.GT => size > certificateKeySize,
            LogicalOperator.LE => size <= certificateKeySize,
            LogicalOperator.GE => size >= certificateKeySize,
            _ => false
        };
    }

    /// <summary>
    /// Tests the field text (parameter) against the filter text (value): CO means the field
    /// contains the value, SW starts with it, EW ends with it. Null on either side becomes empty,
    /// so a missing field passes NQ "x" but fails CO "x". With caseInsensitive both sides are
    /// lower-cased first.
    /// </summary>
    static bool StringTest(string value, LogicalOperator logicalOperator, string parameter, bool caseInsensitive = false)
    {
        value ??= string.Empty;
        parameter ??= string.Empty;

        if (caseInsensitive)
        {
            value = value.ToLower();
            parameter = parameter.ToLower();
        }

        var evalTest = logicalOperator switch
        {
            LogicalOperator.EQ => parameter.Equals(value),
            LogicalOperator.NQ => !parameter.Equals(value),
            LogicalOperator.CO => parameter.Contains(value),
            LogicalOperator.SW => parameter.StartsWith(value),
            LogicalOperator.EW => parameter.EndsWith(value),
            _ => false
        };
        Logger.Log.Trace($"Filter evaluated: {value} {logicalOperator} {parameter} is {evalTest}");
        return evalTest;
    }

    /// <summary>
    /// Maps an exact lower-case parameter name to a closure capturing value and lOperator; any
    /// other name returns false with filter null.
    /// </summary>
    static bool TryGetSimpleFilters(string param, string value, LogicalOperator lOperator, out CertFilterfun? filter)
    {
        filter = param switch
        {
            "key.id" => GetIdFilter(),
            "key.publickey" => GetPublicKeyFilter(),
            "key.size" => GetKeySizeFilter(),
            "key.serial" => GetCertKeyLocationSerial(),
            "profileid" => GetProfileIdFilter(),
            "token.profiletype" => GetProfileTypeFilter(),
            "token.userid" => GetUserIdFilter(),
            "cert.serial" => GetCertificateSerial(),
            "cert.keyusage" => GetKeyUsage(),
            "cert.issuer.cn" => GetIssuerCn(),
            "cert.issuer.st" => GetIssuerSt(),
            "cert.issuer.s" => GetIssuerS(),
            "cert.issuer.o" => GetIssuerO(),
            "cert.issuer.c" => GetIssuerC(),
            "cert.issuer.l" => GetIssuerL(),
            "cert.issuer.street" => GetIssuerStreet(),
            "cert.issuer.ou" => GetIssuerOu(),
            "cert.issuer.e" => GetIssuerE(),
            "cert.issuer.uid" => GetIssuerUid(),
            "cert.subject.cn" => GetSubjectCn(),
            "cert.subject.st" => GetSubjectSt(),
            "cert.subject.s" => GetSubjectS(),
            "cert.subject.o" => GetSubjectO(),
            "cert.subject.c" => GetSubjectC(),
            "cert.subject.l" => GetSubjectL(),
            "cert.subject.street" => GetSubjectStreet(),
            "cert.subject.ou" => GetSubjectOu(),
            "cert.subject.e" => GetSubjectE(),
            "cert.subject.uid" => GetSubjectUid(),
            _ => null
        };

        return filter != null;

        // A null profileInfo makes the chain yield null, which StringTest treats as an empty
        // string.
        CertFilterfun GetIdFilter()
            => (_, tuple) => StringTest(value, lOperator, tuple?.KeyInformation.Identifier.ToString());

        CertFilterfun GetPublicKeyFilter()
            => (c, _) => StringTest(value, lOperator, Convert.ToHexString(c.GetPublicKey()), true);

        CertFilterfun GetKeySizeFilter()
            => (c, _) => KeysizeTest(value, c, lOperator);

        // Uses the same decimal certificate serial as "cert.serial".
        CertFilterfun GetCertKeyLocationSerial()
            => (c, _) => StringTest(value, lOperator, CertificateSerial(c), true);

        // Profile id and type are upper-cased but compared case-sensitively, so the filter value
        // must be upper case to match.
        CertFilterfun GetProfileIdFilter()
            => (_, tuple) => StringTest(value, lOperator, tuple?.Profile?.ProfileId.ToString().ToUpper());

        CertFilterfun GetProfileTypeFilter()
            => (_, tuple) => StringTest(value, lOperator, tuple?.Profile?.Type.ToString().ToUpper());

        CertFilterfun GetUserIdFilter()
            => (_, tuple) => StringTest(value, lOperator, tuple?.Profile?.UserId, true);

        CertFilterfun GetCertificateSerial()
            => (c, _) => StringTest(value, lOperator, CertificateSerial(c), true);

        CertFilterfun GetKeyUsage()
            => (c, _) => StringTest(value, lOperator, KeyUsageConcatenation(c), true);

        // Issuer and subject attributes compare case-sensitively and are looked up by short name
        // first, then by dotted OID.
        CertFilterfun GetIssuerCn()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "CN", "2.5.4.3"), false);

        CertFilterfun GetIssuerSt()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "ST", "2.5.4.8"), false);

        CertFilterfun GetIssuerS() // Alias for ST.
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "S", "2.5.4.8"), false);

        CertFilterfun GetIssuerO()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "O", "2.5.4.10"), false);

        CertFilterfun GetIssuerC()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "C", "2.5.4.6"), false);

        CertFilterfun GetIssuerL()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "L", "2.5.4.7"), false);

        CertFilterfun GetIssuerStreet()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "STREET", "2.5.4.9"), false);

        CertFilterfun GetIssuerOu()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "OU", "2.5.4.11"), false);

        CertFilterfun GetIssuerE()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "E", "1.2.840.113549.1.9.1"), false);

        CertFilterfun GetIssuerUid()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Issuer, "UID", "0.9.2342.19200300.100.1.1"), false);

        CertFilterfun GetSubjectCn()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "CN", "2.5.4.3"), false);

        CertFilterfun GetSubjectSt()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "ST", "2.5.4.8"), false);

        CertFilterfun GetSubjectS() // Alias for ST.
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "S", "2.5.4.8"), false);

        CertFilterfun GetSubjectO()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "O", "2.5.4.10"), false);

        CertFilterfun GetSubjectC()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "C", "2.5.4.6"), false);

        CertFilterfun GetSubjectL()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "L", "2.5.4.7"), false);

        CertFilterfun GetSubjectStreet()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "STREET", "2.5.4.9"), false);

        CertFilterfun GetSubjectOu()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "OU", "2.5.4.11"), false);

        CertFilterfun GetSubjectE()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "E", "1.2.840.113549.1.9.1"), false);

        CertFilterfun GetSubjectUid()
            => (c, _) => StringTest(value, lOperator, RelativeDistinguishedNameValue(c.Subject, "UID", "0.9.2342.19200300.100.1.1"), false);
    }

    /// <summary>
    /// Finds "TYPE=", or failing that "OID=", anywhere in the name and returns the text up to the
    /// next ',' or ';' or the end. Example: in "CN=Test CA, O=Example" with type "O", "O=" is found
    /// at index 12, begin moves to 14 and no separator follows, so the result is "Example". Returns
    /// null when neither form appears.
    /// </summary>
    static string RelativeDistinguishedNameValue(string dn, string type, string type_oid = "")
    {
        type += "=";
        type_oid += "=";

        var begin = dn.IndexOf(type);
        if (begin == -1)
        {
            type = type_oid;
            begin = dn.IndexOf(type);
            if (begin == -1) return null;
        }
        begin += type.Length;
        var end = dn.IndexOfAny(new[] { ',', ';' }, begin);
        end = end == -1 ? dn.Length : end;
        return dn[begin..end];
    }

    /// <summary>
    /// Lists key-usage names from the first key-usage extension. Only version 3 certificates carry
    /// extensions, so older ones, and certificates without the extension, give an empty string.
    /// </summary>
    static string KeyUsageConcatenation(X509Certificate2 x509cert)
    {
        if (x509cert.Version < 3)
        {
            return string.Empty;
        }

        var enhancedKeyUsageExtensions = x509cert.Extensions.OfType<X509KeyUsageExtension>();
        if (!enhancedKeyUsageExtensions.Any())
        {
            return string.Empty;
        }

        var keyUsages = enhancedKeyUsageExtensions.First().KeyUsages;
        // Standard names come first in flag order, then the aliases ENCDEC, SIGN and AUTH.
        // Example: DigitalSignature | KeyEncipherment gives digitalSignature, keyEncipherment,
        // SIGN.
        var result = new List<string>()
            .AddIfMatch(keyUsages, X509KeyUsageFlags.DigitalSignature, "digitalSignature")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.NonRepudiation, "nonRepudiation")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.KeyEncipherment, "keyEncipherment")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.DataEncipherment, "dataEncipherment")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.KeyAgreement, "keyAgreement")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.KeyCertSign, "keyCertSign")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.CrlSign, "cRLSign")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.EncipherOnly, "encipherOnly")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.DecipherOnly, "decipherOnly")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.DataEncipherment, "ENCDEC")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.DigitalSignature, "SIGN")
            .AddIfMatch(keyUsages, X509KeyUsageFlags.KeyAgreement, "AUTH");
        // The separator appears in none of the names, so EQ has to match the whole list while CO
        // can find a single name.
        return string.Join("🥸", result);
    }

    /// <summary>
    /// Chainable helper: adds value when every bit of flag is set and returns the same collection.
    /// </summary>
    static ICollection<string> AddIfMatch(this ICollection<string> result, X509KeyUsageFlags keyUsages, X509KeyUsageFlags flag, string value)
    {
        if (keyUsages.HasFlag(flag)) { result.Add(value); }
        return result;
    }

    /// <summary>
    /// Converts the hex serial number to decimal text. The "00" prefix stops BigInteger from
    /// reading a high leading digit as a sign: "FF" becomes "00FF" and yields "255", not "-1".
    /// </summary>
    public static string CertificateSerial(X509Certificate2 certificate)
    {
        var cert = certificate.SerialNumber;
        return System.Numerics.BigInteger.Parse("00" + cert, System.Globalization.NumberStyles.HexNumber).ToString();
    }
}
