// Stand-in for the DSKPP (RFC 6063) provisioning server that an OTP activation link points at.
// It answers 009's four-pass client over HTTPS on loopback with a self-signed certificate for
// "localhost", and computes every reply from what the client sends: a session and a server nonce
// for the hello, then it checks the client's authentication MAC with the activation code and PIN it
// was set up with, recovers the client nonce, derives the token secret both sides share and
// returns a PSKC (RFC 6030) key container with the final MAC. Where 009's client departs from
// RFC 6063 (the final MAC over a hash of the three messages) this server follows the client.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace DskppServer;

/// <summary>The OTP key the server provisions: a PSKC hotp or totp key and its parameters.</summary>
public sealed record OtpKey(string Algorithm, string Issuer, string UserId, string Suite, int Digits, long Counter = 0, int TimeInterval = 30);

public sealed class ProvisioningServer : IDisposable
{
    private static readonly XNamespace Dskpp = "urn:ietf:params:xml:ns:keyprov:dskpp";
    private static readonly XNamespace Pskc = "urn:ietf:params:xml:ns:keyprov:pskc";
    private const string Prf = "urn:ietf:params:xml:ns:keyprov:dskpp:prf-sha256";

    private sealed record Session(byte[] ClientHello, byte[] ServerHello, byte[] ServerNonce);

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly string _clientId, _activationCode, _activationPin;
    private readonly OtpKey _key;

    public X509Certificate2 Certificate { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>The secret of the last key provisioned, as the device derived it too.</summary>
    public byte[]? ProvisionedSecret { get; private set; }

    public ProvisioningServer(string clientId, string activationCode, string activationPin, OtpKey key)
    {
        (_clientId, _activationCode, _activationPin, _key) = (clientId, activationCode, activationPin, key);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A subject of its own, so a certificate left trusted by an interrupted run is never taken
        // for this one's issuer.
        var request = new CertificateRequest($"CN=localhost, OU={Guid.NewGuid():N}", ecdsa, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        Certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        _listener.Start();
        _ = AcceptLoop();
    }

    public void Dispose()
    {
        _listener.Stop();
        Certificate.Dispose();
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>One HTTP/1.1 POST per connection: the DSKPP request in, the reply out.</summary>
    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        using var tls = new SslStream(client.GetStream());
        await tls.AuthenticateAsServerAsync(Certificate);
        var head = new List<byte>();
        while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
        {
            int b = tls.ReadByte();
            if (b < 0) return;
            head.Add((byte)b);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        string Header(string name) => lines.Skip(1).Select(l => l.Split(':', 2))
            .FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))?[1].Trim() ?? "";
        // The body is read only by its Content-Length. A chunked request, which an HTTP/1.1 server
        // must accept, has no such header, so int.Parse fails on it here.
        var body = new byte[int.Parse(Header("Content-Length"))];
        await tls.ReadExactlyAsync(body);
        var url = "https://" + Header("Host") + lines[0].Split(' ')[1];
        var reply = Answer(body, url);
        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/xml\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n"));
        await tls.WriteAsync(reply);
    }

    private byte[] Answer(byte[] request, string url)
    {
        var root = XDocument.Parse(Encoding.UTF8.GetString(request)).Root!;
        if (root.Name == Dskpp + "KeyProvClientHello") return ServerHello(request, root);
        if (root.Name == Dskpp + "KeyProvClientNonce") return ServerFinished(request, root, url);
        return Reply("KeyProvServerFinished", null, "UnknownRequest");
    }

    private byte[] ServerHello(byte[] clientHello, XElement hello)
    {
        bool Offers(string list, string algorithm) =>
            hello.Elements(Dskpp + list).Elements(Dskpp + "Algorithm").Any(a => a.Value == algorithm);
        if (!Offers("SupportedKeyTypes", _key.Algorithm))
            return Reply("KeyProvServerHello", null, "NoSupportedKeyTypes");
        if (!Offers("SupportedEncryptionAlgorithms", Prf) || !Offers("SupportedMacAlgorithms", Prf))
            return Reply("KeyProvServerHello", null, "NoSupportedEncryptionAlgorithms");

        var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var serverNonce = RandomNumberGenerator.GetBytes(16);
        var serverHello = Reply("KeyProvServerHello", sessionId, "Success",
            new XElement(Dskpp + "KeyType", _key.Algorithm),
            new XElement(Dskpp + "EncryptionAlgorithm", Prf),
            new XElement(Dskpp + "MacAlgorithm", Prf),
            new XElement(Dskpp + "KeyPackageFormat", "urn:ietf:params:xml:ns:keyprov:dskpp:pskc-key-container"),
            new XElement(Dskpp + "Payload", new XElement(Dskpp + "Nonce", Convert.ToBase64String(serverNonce))));
        _sessions[sessionId] = new Session(clientHello, serverHello, serverNonce);
        return serverHello;
    }

    private byte[] ServerFinished(byte[] clientNonce, XElement nonce, string url)
    {
        var sessionId = (string?)nonce.Attribute("SessionID") ?? "";
        if (!_sessions.TryRemove(sessionId, out var session))
            return Reply("KeyProvServerFinished", sessionId, "Abort");

        var auth = nonce.Element(Dskpp + "AuthenticationData");
        var codeMac = auth?.Element(Dskpp + "AuthenticationCodeMac");
        if (auth?.Element(Dskpp + "ClientID")?.Value != _clientId || codeMac == null)
            return Reply("KeyProvServerFinished", sessionId, "AuthenticationDataInvalid");
        var authNonce = Convert.FromBase64String(codeMac.Element(Dskpp + "Nonce")!.Value);
        var iterations = int.Parse(codeMac.Element(Dskpp + "IterationCount")!.Value);

        // K_sh from the activation PIN, K_AC from the activation code; the client's MAC over
        // client ID, URL, R_A and R_S proves it knows both.
        byte[] sharedSalt = [.. Ascii("Key generation"), .. Encoding.UTF8.GetBytes(_clientId)];
        var sharedKey = Rfc2898DeriveBytes.Pbkdf2(_activationPin, sharedSalt, 10000, HashAlgorithmName.SHA1, 16);
        byte[] authSalt = [.. authNonce, .. sharedKey];
        var kac = Rfc2898DeriveBytes.Pbkdf2(_activationCode, authSalt, iterations, HashAlgorithmName.SHA1, 16);
        var expected = PrfSha256(kac, [.. Encoding.UTF8.GetBytes(_clientId), .. Ascii(url), .. authNonce, .. session.ServerNonce], 16);
        var mac = Convert.FromBase64String(codeMac.Element(Dskpp + "Mac")!.Value);
        if (!CryptographicOperations.FixedTimeEquals(expected, mac))
            return Reply("KeyProvServerFinished", sessionId, "AuthenticationDataInvalid");

        var encrypted = Convert.FromBase64String(nonce.Element(Dskpp + "EncryptedNonce")!.Value);
        var pad = PrfSha256(sharedKey, [.. Ascii("Encryption"), .. session.ServerNonce], encrypted.Length);
        var clientRandom = encrypted.Select((b, i) => (byte)(b ^ pad[i])).ToArray();
        var derived = PrfSha256(clientRandom, [.. Ascii("Key generation"), .. sharedKey, .. session.ServerNonce], 64);
        ProvisionedSecret = derived[32..52];

        var hash = SHA256.HashData([.. session.ClientHello, .. session.ServerHello, .. clientNonce]);
        var finishedMac = PrfSha256(derived[..32], [.. Ascii("MAC 1 computation"), .. hash], 32);
        bool hotp = _key.Algorithm.EndsWith(":hotp");
        var data = new XElement(Pskc + (hotp ? "Counter" : "TimeInterval"),
            new XElement(Pskc + "PlainValue", hotp ? _key.Counter : _key.TimeInterval));
        var container = new XElement(Dskpp + "KeyContainer", new XAttribute("Version", "1.0"),
            new XElement(Pskc + "KeyPackage",
                new XElement(Pskc + "DeviceInfo", new XElement(Pskc + "UserId", _key.UserId)),
                new XElement(Pskc + "Key", new XAttribute("Id", sessionId), new XAttribute("Algorithm", _key.Algorithm),
                    new XElement(Pskc + "Issuer", _key.Issuer),
                    new XElement(Pskc + "AlgorithmParameters",
                        new XElement(Pskc + "Suite", _key.Suite),
                        new XElement(Pskc + "ResponseFormat", new XAttribute("Encoding", "DECIMAL"), new XAttribute("Length", _key.Digits))),
                    new XElement(Pskc + "Data", data),
                    new XElement(Pskc + "Policy", new XElement(Pskc + "KeyUsage", "OTP")))));
        return Reply("KeyProvServerFinished", sessionId, "Success",
            new XElement(Dskpp + "KeyPackage",
                new XElement(Dskpp + "ServerID", url),
                new XElement(Dskpp + "KeyProtectionMethod", "urn:ietf:params:xml:schema:keyprov:dskpp:transport"),
                container),
            new XElement(Dskpp + "Mac", new XAttribute("MacAlgorithm", Prf), Convert.ToBase64String(finishedMac)));
    }

    private static byte[] Reply(string name, string? sessionId, string status, params object[] content)
    {
        var root = new XElement(Dskpp + name,
            new XAttribute(XNamespace.Xmlns + "dskpp", Dskpp), new XAttribute(XNamespace.Xmlns + "pskc", Pskc),
            new XAttribute("Version", "1.0"), new XAttribute("Status", status), content);
        if (sessionId != null) root.Add(new XAttribute("SessionID", sessionId));
        return Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
    }

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    /// <summary>DSKPP-PRF-SHA256: HMAC-SHA256 blocks over a 4-byte big-endian block number, from 1, and s.</summary>
    private static byte[] PrfSha256(byte[] key, byte[] s, int length)
    {
        using var hmac = new HMACSHA256(key);
        var output = new byte[length];
        for (int i = 0; i * 32 < length; i++)
        {
            var index = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(index, i + 1);
            hmac.ComputeHash([.. index, .. s]).AsSpan(0, Math.Min(32, length - i * 32)).CopyTo(output.AsSpan(i * 32));
        }
        return output;
    }
}
