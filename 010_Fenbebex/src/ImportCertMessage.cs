/*
 * Turns the parameters of an import-certificate request into typed values: optional profile and
 * smart-card ids, plain certificates, certificates for a PIN-protected container, and that
 * container's encrypted PIN. Each nested struct parses one JSON object in its constructor with
 * Message.Get and GetString. A required field that is missing or has the wrong type therefore
 * throws ServiceApiException, but an absent certificate list only gives an empty array. The
 * encrypted PIN is not decrypted here; only its protected header is read, to get the key id,
 * algorithm and content encryption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Jose;
using System.Text;
using Newtonsoft.Json;
using ServiceApi;

namespace Fenbebex
{
	public class ImportCertMessage : Message
	{
		public ProfileId?                      ProfileId    { get; }
		public SmartCardId?                    SmartCardId  { get; }
		public IEnumerable<P12Cert>            P12Certs     { get; }
		public EncryptedPin                    P12EncPin    { get; }
		public IEnumerable<Cert>               Certs        { get; }


		internal ImportCertMessage(JObject parameters, CommonParams commonParams)
		    : base(commonParams)
		{
		    var pid = parameters["profileid"];
		    ProfileId = pid == null ? (ProfileId?)null : ServiceApi.ProfileId.FromString(pid.ToString());
		    var sid = parameters["smartcardid"];
		    SmartCardId = sid == null ? (SmartCardId?)null : ServiceApi.SmartCardId.FromString(sid.ToString());

			var certs = Get<JArray>(parameters, "certificates", new JArray());
			// OfType skips array entries that are not objects. ToArray parses all entries at once,
			// so a bad certificate throws here rather than later during enumeration.
			Certs = certs.OfType<JObject>().Select(c => new Cert(c)).ToArray();

			// If p12data is absent, an empty object is used, which leaves P12Certs empty and
			// P12EncPin at its default.
			var jsonp12 = Get<JObject>(parameters, "p12data", new JObject());
			var p12 = Get<JArray>(jsonp12, "certificates", new JArray());
			P12Certs = p12.OfType<JObject>().Select(c => new P12Cert(c)).ToArray();

            var encryptedPin = jsonp12?["encryptedpin"];
            // Without an encryptedpin field the default struct has a null Token, a null
            // KeyIdentifier and zero-valued enums.
            P12EncPin = encryptedPin == null ? default(EncryptedPin) : new EncryptedPin(encryptedPin);
		}

	    /// <summary>
	    /// Describes a certificate that needs to be imported into a certificate-container protected by PIN
	    /// </summary>
	    public readonly struct P12Cert
	    {
	        public P12Cert(JObject x)
	        {
	            KeyId           = KeyIdentifier.FromString(GetString(x, "keyid"));
	            Data            = Convert.FromBase64String(GetString(x, "data"));
	        }
	        public KeyIdentifier KeyId         { get; }
	        public byte[]        Data          { get; }
	    }

        public  readonly struct Cert
        {
            public Cert(JObject x)
            {
                KeyId = KeyIdentifier.FromString(GetString(x, "keyid"));
                Data = Convert.FromBase64String(GetString(x, "data"));
                // keystate is required and GetString throws if it is missing. The match ignores
                // case, so "preactivation" gives true and any other value gives false.
                IsPreactivationKey = GetString(x, "keystate").Equals("PREACTIVATION", StringComparison.OrdinalIgnoreCase);
            }
            public KeyIdentifier KeyId { get; }
            public byte[] Data { get; }

            /// <summary>
            /// Certificate is being imported, but should not (yet) become active; must first be
            /// accepted with new-profile provisioning command.
            /// </summary>
            public bool IsPreactivationKey  { get; }

        }

        public readonly struct EncryptedPin
        {
            public EncryptedPin(JToken encryptedPin)
            {
                var header = EncryptedHeader(encryptedPin.ToString());
                Token = encryptedPin.ToString();
                KeyIdentifier = KeyIdentifier.FromString(GetString(header, "kid"));
                string alg = header["alg"].ToString();
                // A header value such as "RSA-OAEP" becomes "RSA_OAEP" so that it matches the enum
                // member name.
                if (!Enum.TryParse(alg.Replace('-', '_'), out JweAlgorithm algo))
                    throw new ParseException(ErrorDetail.UnexpectedMessageParam, $"Unrecognized {nameof(JweAlgorithm)} '{alg}'.");
                Algorithm = algo;
                string enc = header["enc"].ToString();
                if (!Enum.TryParse(enc.Replace("-", "_"), out JweEncryption encryption))
                    throw new ParseException(ErrorDetail.UnexpectedMessageParam, $"Unrecognized {nameof(JweEncryption)} '{enc}'.");
                Encryption = encryption;
            }

            static JObject EncryptedHeader(string encryptedPin)
            {
                // A compact JWE has five dot-separated parts; only the first, the base64url
                // protected header, is decoded into JSON.
                var tokens = encryptedPin.Split('.');
                if (tokens.Length != 5)
                    throw new ParseException(ErrorDetail.UnexpectedMessageParam, "'encryptedpin' field has illegal number of tokens.");
                return JsonConvert.DeserializeObject<JObject>(Encoding.ASCII.GetString(Base64Url.Decode(tokens[0])));
            }
            public string Token { get; }
            public KeyIdentifier KeyIdentifier { get; }
            public JweAlgorithm Algorithm { get; }
            public JweEncryption Encryption { get; }


        }

	}

}
