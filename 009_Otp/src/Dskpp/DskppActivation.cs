/*
 * Runs a four-pass key provisioning exchange that turns an activation link and two PINs into a
 * stored OTP token. The constructor parses the link into an HTTPS endpoint, a client ID and an
 * activation code. Activate posts a serialized client hello and validates the server hello into a
 * session ID and server nonce. It then posts a client nonce message authenticated with keys
 * derived from the activation PIN and code, and checks the final response. The random nonces in
 * _nonces are fixed for the life of an instance and feed both the outgoing message and the later
 * key derivation. The delivered key settings become OtpParameters, and the derived secret is
 * protected under the token PIN.
 */
using Dskpp.Xml;
using System.Collections.Specialized;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;

namespace Dskpp
{
    public class DskppActivation
    {
        /// <summary>
        /// Supplies the client and authentication nonces. Every read must return the same values,
        /// because ClientNonceRequest and the key derivation in Activate read them separately and
        /// the results must agree.
        /// </summary>
        internal interface INonces
        {
            DskppCipher.ClientNonce ClientNonce { get; }
            DskppCipher.AuthNonce AuthNonce { get; }
        }

        private readonly Uri _uri;

        private readonly string _clientId;

        private readonly string _activationCode;

        private readonly INonces _nonces;

        /// <summary>
        /// Public entry point. Each instance gets its own pair of random 64-byte nonces from
        /// Nonces.
        /// </summary>
        public DskppActivation(string uriAsString)
          : this(uriAsString, new Nonces())
        {
        }

        /// <summary>
        /// Throws for any scheme other than the three accepted ones, or when the u or ac query
        /// parameter is absent or empty. The nonces argument is only stored here, which is why
        /// IsValidDskppUri can pass null.
        /// </summary>
        internal DskppActivation(string uriAsString, INonces nonces)
        {
            var uri = new Uri(uriAsString);
            if (uri.Scheme.Equals("dskpp") == false
              && uri.Scheme.Equals("https") == false
              && uri.Scheme.Equals("com.zalrazo.dskpp") == false)
            {
                throw new Exception("Not a DSKPP URI");
            }

            var baseUri = uri.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.StrongPort, UriFormat.Unescaped);
            var query = HttpUtility.ParseQueryString(uri.Query);

            // The endpoint is always HTTPS, whatever scheme the link used.
            _uri = new Uri("https://" + baseUri);
            // The client ID from u salts the PIN-derived shared key and is part of the
            // authentication MAC input.
            _clientId = ParamOrThrow("u", query);
            _activationCode = ParamOrThrow("ac", query);

            _nonces = nonces;

            // Treats absent and empty parameters alike. A repeated parameter comes back from
            // NameValueCollection.Get as its values joined with commas.
            static string ParamOrThrow(string name, NameValueCollection query)
            {
                if (string.IsNullOrEmpty(query.Get(name)) == false)
                    return query.Get(name)!;

                throw new Exception("DSKPP parameter " + name + " is missing");
            }
        }

        /// <summary>
        /// Checks only the parsing done by the constructor. Any exception maps to false, including
        /// UriFormatException from a malformed string.
        /// </summary>
        public static bool IsValidDskppUri(string uri)
        {
            try
            {
                new DskppActivation(uri, nonces: null!);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each of the two HTTP round trips uses a Server bound to the given timeout.
        /// </summary>
        public async Task<Otp.OtpToken> Activate(string activationPin, string tokenPin, TimeSpan dskppActivationTimeout)
        {
            return await Activate(activationPin, tokenPin, new Server(dskppActivationTimeout)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null instead of throwing when the server answers AuthenticationDataInvalid.
        /// AccessDenied raises the dedicated access-denied exception, and every other failure
        /// throws a general Exception.
        /// </summary>
        internal async Task<Otp.OtpToken> Activate(string activationPin, string tokenPin, IServer server)
        {
            // This 16-byte key is used for the client-nonce encryption, the K_AC authentication
            // key and K_PROV.
            var sharedKey = DskppCipher.SharedKeyFromPin(activationPin, _clientId);

            // The exact serialized bytes of the client hello, server hello and client nonce
            // message are kept, because the final message MAC is computed over their
            // concatenation.
            byte[] clientHello = Serialize(ClientHelloRequest());
            byte[] serverHello = await server.RequestResponse(_uri, clientHello).ConfigureAwait(false);

            // The server hello must pass every check before its session ID and nonce are used to
            // build the next message.
            ServerInfo serverInfo = ServerInfoFromVerifiedServerHello(Deserialize<KeyProvServerHelloPDU>(serverHello));

            byte[] clientNonce = Serialize(ClientNonceRequest(sharedKey, serverInfo));
            byte[] serverFinished = await server.RequestResponse(_uri, clientNonce).ConfigureAwait(false);

            KeyProvServerFinishedPDU response = Deserialize<KeyProvServerFinishedPDU>(serverFinished);
            if (response.Status == StatusCode.AuthenticationDataInvalid)
                return null!;
            if (response.Status == StatusCode.AccessDenied)
                throw new ServiceApi.DskppActivationLinkAccessDeniedException();
            if (response.Status != StatusCode.Success)
                throw new Exception("Unexpected status: " + response.Status);

            // The finished message must carry the session ID that the server hello announced.
            if (serverInfo.SessionId.Equals(response.SessionID) == false)
                throw new Exception("Unexpected session ID: " + response.SessionID);

            // Only the first key package is used, and any further packages are ignored.
            KeyPackageType[] keyPackage = (response.KeyPackage?.Item as KeyContainerType ?? throw new Exception("Key container is missing")).KeyPackage;
            if (keyPackage == null || keyPackage.Length == 0)
                throw new Exception("Key package is missing");

            KeyPackageType key = keyPackage[0];
            KeyType keyData = key.Key ?? throw new Exception("Key package key is missing");
            DeviceInfoType deviceData = key.DeviceInfo ?? throw new Exception("Key package device info is missing");

            MacType payloadMac = response.Mac ?? throw new Exception("Message MAC is missing");

            // This compares against the encryption-algorithm constant, which holds the same value
            // as the MAC-algorithm constant.
            if (!DskppCipher.c_supportedEncryptionAlgorithm.Equals(payloadMac.MacAlgorithm))
                throw new Exception("Unsupported MAC algorithm: " + payloadMac.MacAlgorithm);
            if (string.IsNullOrEmpty(deviceData.UserId))
                throw new Exception("Device user ID is missing");

            // Derives 64 bytes and keeps 52 of them. The first 32 become the MAC key, and the next
            // 20 become the OTP secret, which is wrapped in Cleartext and disposed when the method
            // returns.
            var (sharedPrivKey, decrypted) = DskppCipher.K_PROV(sharedKey, _nonces.ClientNonce, serverInfo.ServerNonce);
            using var cleartext = new Otp.Cleartext(decrypted);

            var parms = OtpParametersFromKey(keyData, deviceData.UserId);

            // The MAC covers clientHello, serverHello and clientNonce in that order. Any change to
            // their order or serialized bytes changes the expected value.
            if (DskppCipher.MessageMac(clientHello.Concat(serverHello).Concat(clientNonce), sharedPrivKey).SequenceEqual(payloadMac.Value) == false)
                throw new Exception("Unexpected message MAC");

            // The secret is protected with the token PIN before Cleartext is disposed at method
            // exit.
            return new Otp.OtpToken(parms, Otp.ProtectedSecret.Protect(cleartext, tokenPin));
        }

        /// <summary>
        /// Maps a delivered key to OTP settings and throws on anything unusable. The key must allow
        /// OTP use, have one of the two supported algorithms, name an issuer and carry at least two
        /// algorithm parameters, including a response format and a hash suite string. HOTP keys
        /// take their counter from the key data and TOTP keys take their time interval; the unused
        /// field is set to zero.
        /// </summary>
        internal static Otp.OtpParameters OtpParametersFromKey(KeyType k, string user)
        {
            var keyUsage = k.Policy?.KeyUsage;
            if (keyUsage == null || keyUsage.Contains(KeyUsageType.OTP) == false)
                throw new Exception("Not an OTP key");

            if (DskppCipher.c_supportedKeyTypes.Contains(k.Algorithm) == false)
                throw new Exception("Unsupported algorithm: " + k.Algorithm);
            if (string.IsNullOrEmpty(k.Issuer))
                throw new Exception("Key issuer is missing");

            var algoParams = k.AlgorithmParameters?.Items;
            if (algoParams == null || algoParams.Length < 2)
                throw new Exception("Bad key algorithm parameters");

            AlgorithmParametersTypeResponseFormat responseFormat = algoParams.OfType<AlgorithmParametersTypeResponseFormat>().FirstOrDefault() ?? throw new Exception("Key algorithm response format parameter is missing");
            var suite = algoParams.OfType<string>().FirstOrDefault() ?? throw new Exception("Key algorithm suite parameter is missing");
            // Only the exact strings SHA1, SHA256 and SHA512 are accepted, compared
            // case-sensitively.
            var algo = suite switch
            {
                "SHA1" => OtpNet.OtpHashMode.Sha1,
                "SHA256" => OtpNet.OtpHashMode.Sha256,
                "SHA512" => OtpNet.OtpHashMode.Sha512,
                _ => throw new Exception("Unknown hash mode: " + suite)
            };

            KeyDataType keyData = k.Data ?? throw new Exception("Key data is missing");

            // Validation
            int VerifiedDigits(int digits) => digits > 0 ? digits : throw new Exception("OTP parameter digits out of range");
            int VerifiedCounter(int ctr) => ctr >= 0 ? ctr : throw new Exception("OTP parameter counter out of range");
            int VerifiedPeriod(int period) => period > 0 ? period : throw new Exception("OTP parameter period out of range");
            long CounterFromHotpKeyData(KeyDataType data) => data.Counter?.Item is long counter ? counter : throw new Exception("Key data counter is missing");
            int PeriodFromTotpKeyData(KeyDataType data) => data.TimeInterval?.Item is int interval ? interval : throw new Exception("Key data time interval is missing");

            // Any algorithm other than HOTP is treated as TOTP here, which covers all remaining
            // cases because the supported-types check above admits only those two.
            return new Otp.OtpParameters
            {
                Type = (k.Algorithm == DskppCipher.c_hotpKeyType) ? OtpNet.OtpType.Hotp : OtpNet.OtpType.Totp,
                User = user,
                Issuer = k.Issuer,
                Algorithm = algo,
                Digits = VerifiedDigits((int)responseFormat.Length),
                Counter = (k.Algorithm == DskppCipher.c_hotpKeyType) ? VerifiedCounter((int)CounterFromHotpKeyData(keyData)) : 0,
                Period = (k.Algorithm == DskppCipher.c_totpKeyType) ? VerifiedPeriod(PeriodFromTotpKeyData(keyData)) : 0
            };
        }

        /// <summary>
        /// The hello advertises the client ID as device user ID, both supported key types,
        /// PRF-SHA256 for encryption and MAC, the PSKC key container format, and the four-pass
        /// variant with transport protection. ServerInfoFromVerifiedServerHello rejects any server
        /// choice outside these.
        /// </summary>
        private KeyProvClientHelloPDU ClientHelloRequest()
        {
            var req = new KeyProvClientHelloPDU();
            req.Version = "1.0";
            req.DeviceIdentifierData = new DeviceIdentifierDataType { Item = new DeviceInfoType { UserId = _clientId } };
            req.SupportedKeyTypes = new AlgorithmsType { Algorithm = DskppCipher.c_supportedKeyTypes };
            req.SupportedEncryptionAlgorithms = new AlgorithmsType { Algorithm = new[] { DskppCipher.c_supportedEncryptionAlgorithm } };
            req.SupportedMacAlgorithms = new AlgorithmsType { Algorithm = new[] { DskppCipher.c_supportedMacAlgorithm } };
            req.SupportedKeyPackages = new KeyPackagesFormatType { KeyPackageFormat = new[] { "urn:ietf:params:xml:ns:keyprov:dskpp:pskc-key-container" } };
            ProtocolVariantsType protocolVariant = new ProtocolVariantsType();
            protocolVariant.FourPass = new KeyProtectionDataType { SupportedKeyProtectionMethod = new[] { "urn:ietf:params:xml:schema:keyprov:dskpp:transport" } };
            req.SupportedProtocolVariants = protocolVariant;
            return req;
        }

        /// <summary>
        /// Throws unless the status is Success, a session ID is present, the encryption algorithm,
        /// MAC algorithm and key type are supported, and the payload holds a non-empty byte array.
        /// </summary>
        private static ServerInfo ServerInfoFromVerifiedServerHello(KeyProvServerHelloPDU serverHello)
        {
            if (serverHello.Status != StatusCode.Success)
                throw new Exception("Unexpected status: " + serverHello.Status);
            if (string.IsNullOrEmpty(serverHello.SessionID))
                throw new Exception("Session ID is missing");
            if (!DskppCipher.c_supportedEncryptionAlgorithm.Equals(serverHello.EncryptionAlgorithm))
                throw new Exception("Unsupported encryption algorithm: " + serverHello.EncryptionAlgorithm);
            if (!DskppCipher.c_supportedMacAlgorithm.Equals(serverHello.MacAlgorithm))
                throw new Exception("Unsupported MAC algorithm: " + serverHello.MacAlgorithm);
            if (DskppCipher.c_supportedKeyTypes.Contains(serverHello.KeyType) == false)
                throw new Exception("Unsupported key type: " + serverHello.KeyType);

            if (serverHello.Payload?.Item is not byte[] nonce || nonce.Length == 0)
                throw new Exception("Server nonce is missing");

            return new ServerInfo { SessionId = serverHello.SessionID, ServerNonce = DskppCipher.NonceT<DskppCipher.ServerNonce>.FromBytes(nonce) };
        }

        /// <summary>
        /// Builds the third message. The client nonce is XOR-encrypted under the shared key. The
        /// authentication MAC is keyed by K_AC, a 100000-iteration PBKDF2 of the activation code
        /// salted with the auth nonce and shared key. The iteration count sent to the server must
        /// equal the one passed to K_AC, so the two 100000 literals must change together.
        /// </summary>
        private KeyProvClientNoncePDU ClientNonceRequest(byte[] sharedKey, ServerInfo serverInfo)
        {
            var kac = DskppCipher.K_AC(_activationCode, _nonces.AuthNonce, sharedKey, 100000);
            // The URL input is the rebuilt HTTPS endpoint string, not the original link.
            var mac = DskppCipher.MAC(kac, _clientId, _uri.OriginalString, _nonces.AuthNonce, serverInfo.ServerNonce);
            var req = new KeyProvClientNoncePDU
            {
                Version = "1.0",
                SessionID = serverInfo.SessionId,
                EncryptedNonce = DskppCipher.EncryptClientNonce(sharedKey, _nonces.ClientNonce, serverInfo.ServerNonce),
                AuthenticationData = new AuthenticationDataType
                {
                    ClientID = _clientId,
                    Item = new AuthenticationMacType
                    {
                        Nonce = _nonces.AuthNonce.Bytes,
                        IterationCount = 100000,
                        IterationCountSpecified = true,
                        Mac = new MacType { MacAlgorithm = DskppCipher.c_supportedEncryptionAlgorithm, Value = mac }
                    }
                }
            };
            return req;
        }

        /// <summary>
        /// Draws two independent 64-byte random values once, when the instance is constructed, and
        /// returns them on every read.
        /// </summary>
        internal class Nonces : INonces
        {            
            DskppCipher.ClientNonce INonces.ClientNonce { get; } = DskppCipher.NonceT<DskppCipher.ClientNonce>.FromBytes(CreateNonce());
            DskppCipher.AuthNonce INonces.AuthNonce { get; } = DskppCipher.NonceT<DskppCipher.AuthNonce>.FromBytes(CreateNonce());

            private static byte[] CreateNonce()
            {
                using var rng = RandomNumberGenerator.Create();
                var nonce = new byte[64];
                rng.GetBytes(nonce);
                return nonce;
            }
        }

        private sealed class ServerInfo
        {
            public string SessionId { get; init; }

            public DskppCipher.ServerNonce ServerNonce { get; init; }
        }

        internal interface IServer
        {
            Task<byte[]> RequestResponse(Uri uri, byte[] req);
        }

        /// <summary>
        /// Creates a new HttpClient for each request. The token cancels the POST, including
        /// buffering of the response body, once the configured timeout elapses. The body is
        /// returned whatever the HTTP status.
        /// </summary>
        internal class Server : IServer
        {
            private readonly TimeSpan _dskppActivationTimeout;

            public Server(TimeSpan dskppActivationTimeout)
            {
                _dskppActivationTimeout = dskppActivationTimeout;
            }

            async Task<byte[]> IServer.RequestResponse(Uri uri, byte[] req)
            {
                using var http = new HttpClient();
                using var cts = new CancellationTokenSource(_dskppActivationTimeout);
                var resp = await (await http.PostAsync(uri, new ByteArrayContent(req), cts.Token).ConfigureAwait(false)).Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                return resp;
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark. The writer is closed in its own block so its
        /// buffer is flushed into the MemoryStream before ToArray, which still works after the
        /// stream is closed.
        /// </summary>
        internal static byte[] Serialize(Xml.AbstractRequestType req)
        {
            using var ms = new MemoryStream();
            var utf8 = new System.Text.UTF8Encoding(false);
            using (var sw = new StreamWriter(ms, utf8))
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(req.GetType());
                serializer.Serialize(sw, req);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// DTD processing is prohibited and no resolver is set, so a document containing a DTD
        /// throws an XmlException and no external entities are fetched.
        /// </summary>
        internal static T Deserialize<T>(byte[] buf) where T : AbstractResponseType
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            var ms = new MemoryStream(buf);
            var sr = new StreamReader(ms, System.Text.Encoding.UTF8);
            var xr = System.Xml.XmlReader.Create(sr, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null });
            var obj = serializer.Deserialize(xr) as T;
            return obj;
        }
    }
}
