/*
 * Reads an otpauth URI into OTP parameters and the raw secret, checking each value along the way.
 * The label in the path gives the issuer and user, and the host gives the type. The query string
 * supplies the other settings, with defaults for the ones that may be left out. Each failed check
 * throws, and IsValidOtpUri turns any such failure into false.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using OtpNet;
using OtpHashMode = OtpNet.OtpHashMode;
using System.Web;

namespace Otp
{
    internal class OtpUriParser
    {
        private readonly Uri _uri;
        private readonly NameValueCollection _query;

        private string Component(UriComponents c) => _uri.GetComponents(c, UriFormat.Unescaped);

        public OtpUriParser(string uri)
        {
            _uri = new Uri(uri);
            _query = HttpUtility.ParseQueryString(_uri.Query);
            // new Uri has already thrown on malformed input before the scheme is tested.
            if (!_uri.Scheme.Equals("otpauth") && !_uri.Scheme.Equals("com.example.otpauth"))
                throw new Exception("Not an OTP URI");
        }

        private string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private string Parameter(string name, string def = null)
        {
            // An empty value counts as missing. The default is used next, and if no default is
            // given the method throws, so a required parameter must be present and non-empty.
            return NullIfEmpty(_query.Get(name)) ?? def ?? throw new Exception("OTP parameter " + name + " is missing");
        }

        public byte[] ParseSecret()
        {
            // The secret parameter must be Base32 text and has no default.
            return Base32Encoding.ToBytes(Parameter("secret"));
        }

        public OtpParameters ParseParameters()
        {
            int ToInt(string s)
            {
                if (!int.TryParse(s, out var result))
                    throw new Exception(s + " is not an int");
                return result;
            }

            int VerifiedDigits(int d)
            {
                // Only 6 or 8 digits are accepted, and the value defaults to 6 when the parameter
                // is left out.
                if (d != 6 && d != 8)
                    throw new Exception("OTP parameter digits out of range");
                return d;
            }

            int VerifiedCounter(int k)
            {
                if (k < 0)
                    throw new Exception("OTP parameter counter out of range");
                return k;
            }

            int VerifiedPeriod(int p)
            {
                if (p <= 0)
                    throw new Exception("OTP parameter period out of range");
                return p;
            }

            var type = ParseEnum<OtpType>(Component(UriComponents.Host));
            var label = Component(UriComponents.Path);
            // For example, "Acme:alice" gives issuer "Acme" and user "alice", while a bare "alice"
            // gives user "alice" and an empty issuer.
            var issuerAndUser = label.Split(':');

            string IssuerFromLabel()
            {
                return issuerAndUser.Length == 2 ? issuerAndUser[0] : string.Empty;
            }

            string UserFromLabel()
            {
                return issuerAndUser.Length == 2 ? issuerAndUser[1] : label;
            }

            // A label with more than one colon is rejected, and so is one with an empty side, such
            // as ":alice".
            if (issuerAndUser.Length != 1 && issuerAndUser.Length != 2
                                          || issuerAndUser.Any(string.IsNullOrEmpty))
            {
                throw new Exception("Invalid OTP label");
            }

            // An issuer query parameter overrides the label's issuer. Hotp requires a counter,
            // which has no default. Totp takes a period that defaults to 30, and the field a type
            // does not use is set to 0.
            var p = new OtpParameters
            {
                Type = type,
                User = UserFromLabel().Trim(),
                Issuer = Parameter("issuer", IssuerFromLabel()).Trim(),
                Algorithm = ParseEnum<OtpHashMode>(Parameter("algorithm", "SHA1")),
                Digits = VerifiedDigits(ToInt(Parameter("digits", "6"))),
                Counter = type == OtpType.Hotp ? VerifiedCounter(ToInt(Parameter("counter"))) : 0,
                Period = type == OtpType.Totp ? VerifiedPeriod(ToInt(Parameter("period", "30"))) : 0,
            };
            return p;
        }

        public static bool IsValidOtpUri(string uri)
        {
            try
            {
                // Each parse step throws on bad input, and the catch below turns any such failure
                // into false.
                var parser = new OtpUriParser(uri);
                parser.ParseParameters();
                parser.ParseSecret();
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static T ParseEnum<T>(string s) where T : struct
        {
            // Enum.TryParse also accepts a number given as text.
            if (!Enum.TryParse(s, true, out T result))
                throw new Exception("Unknown " + typeof(T).Name + ": " + s);
            return result;
        }
    }
}
