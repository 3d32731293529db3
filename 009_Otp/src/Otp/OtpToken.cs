/*
 * Holds the parsed settings of one OTP account together with its PIN-sealed secret. Create parses
 * an otpauth URI and seals its secret under a PIN, while Open pairs a URI with a secret that was
 * stored earlier. Passcode unseals the key with the PIN and builds a time-based or counter-based
 * code. Next gives the token to use after a counter-based code has been spent.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using OtpNet;
using ServiceApi;

namespace Otp
{
    public class OtpToken
    {
        private readonly OtpParameters _parameters;
        public IOtpSecret Secret { get; }
        public string User => _parameters.User;
        public string Issuer => _parameters.Issuer;
        public bool IsHotp => _parameters.Type == OtpType.Hotp;

        public string ToUriString()
        {
            // The secret is passed as an empty string, so the URI this returns never carries the
            // key itself.
            var otpUri = new OtpUri(_parameters.Type, string.Empty, _parameters.User,
                _parameters.Issuer, _parameters.Algorithm, _parameters.Digits, _parameters.Period, _parameters.Counter);
            return otpUri.ToString();
        }

        internal OtpToken(OtpParameters parameters, IOtpSecret secret)
        {
            _parameters = parameters;
            Secret = secret;
        }

        public static bool IsValidOtpUri(string uri)
        {
            return OtpUriParser.IsValidOtpUri(uri);
        }

        /// <summary>
        /// The issuer is returned unchanged if it is free, and otherwise a number is appended and
        /// raised until the name is free. For example, "Acme" among {"Acme", "Acme 1"} gives "Acme
        /// 2".
        /// </summary>
        public static string UniqueIssuer(string issuer, IEnumerable<string> issuers, int counter = 0)
        {
            var uniqueIssuer = (counter == 0 ? issuer : $"{issuer} {counter}").Trim();
            return issuers.Contains(uniqueIssuer) ? UniqueIssuer(issuer, issuers, counter + 1) : uniqueIssuer;
        }

        public static OtpToken Create(string uri, string pin)
        {
            var parser = new OtpUriParser(uri);
            var parameters = parser.ParseParameters();
            // The parsed key is held only long enough to be sealed under the PIN, and it is
            // disposed when this block ends.
            using (var secret = new Cleartext(parser.ParseSecret()))
            {
                return new OtpToken(parameters, ProtectedSecret.Protect(secret, pin));
            }
        }

        public static OtpToken Open(string uri, IOtpSecret secret)
        {
            return new OtpToken(new OtpUriParser(uri).ParseParameters(), secret);
        }

        public IOtpPasscode Passcode(string pin)
        {
            var key = Secret.ProtectedKey(pin);
            // Totp receives the period so that it can compute the current time step. For Hotp the
            // code is computed here, at the stored counter.
            return _parameters.Type switch
            {
                OtpType.Totp => new TotpPasscode(new Totp(key, _parameters.Period, _parameters.Algorithm, _parameters.Digits), _parameters.Period),
                OtpType.Hotp => new HotpPasscode(new Hotp(key, _parameters.Algorithm, _parameters.Digits)
                    .ComputeHOTP(_parameters.Counter)),
                _ => throw new Exception($"Invalid OTP type: {_parameters.Type}")
            };
        }

        public OtpToken Next()
        {
            // Time-based tokens have no counter, so the same instance is returned.
            if (!IsHotp) return this;
            var newParameters = _parameters;
            newParameters.Counter = _parameters.Counter + 1;
            return new OtpToken(newParameters, Secret);
        }
    }
}
