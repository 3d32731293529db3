using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Fenbebex;
using HermodRelay;
using Jose;
using Newtonsoft.Json.Linq;
using ServiceApi;
using Xunit;

namespace Tests;

public class FenbebexTests
{
    /// <summary>
    /// Messages come from this source, so an fqdn must name its host, relay.example.
    /// </summary>
    private static readonly Uri Source = new("https://relay.example/box/1");
    private static readonly Uri ReplyTo = new("https://relay.example/reply/1");

    private static string Json(string command, JObject parameters, string? externalTag = null)
        => new JObject { ["command"] = command, ["params"] = parameters, ["externalTag"] = externalTag }.ToString();

    /// <summary>
    /// IsType fails unless the command parses to exactly T.
    /// </summary>
    private static T Parse<T>(string command, JObject parameters, string? externalTag = null) where T : Message
        => Assert.IsType<T>(Message.Parse(Json(command, parameters, externalTag), ReplyTo, Source));

    private static JObject Item(string key, string data, string type = "text/plain", bool base64 = false)
        => new() { ["key"] = key, ["data"] = data, ["content_type"] = type, ["content_encoding"] = base64 ? "base64" : null };

    private static JObject SignParams(string format, string mechanism, string? fqdn = null) => new()
    {
        ["format"] = format,
        ["mechanism"] = mechanism,
        ["nonce"] = "n-1",
        ["fqdn"] = fqdn,
        ["description"] = new JArray(Item("description", "Log in"), Item("requester", "ACME"), Item("picture", "iVBORw0KGgo=", "image/png", true)),
        ["tbs"] = new JArray(Item("challenge", "c2lnbg==", "text/plain", true)),
    };

    private static Uri Link(string kind, Uri address, string? token = null)
        => new($"security://{kind}?url={Uri.EscapeDataString(address.ToString())}" + (token == null ? "" : "&token=" + token));

    private static int ClosedPort()
    {
        // Port 0 lets the system pick a free port. Stopping the listener leaves nothing listening
        // there, so a connection is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void SignAndAuthMessagesCarryTheirFields()
    {
        // The fqdn matches the source host whatever its case. The tag is comma-separated with a
        // backslash escaping a comma, and quitafter gives milliseconds.
        var auth = Parse<AuthMessage>("auth", SignParams("jws", "RS256", "RELAY.example"), "quitafter=1500,a\\,b");
        Assert.Equal((SignFormat.Jws, SignMechanism.RS256, "n-1", "RELAY.example"), (auth.ExpectedSignatureFormat, auth.SigningMechanism, auth.Nonce, auth.Fqdn));
        // Request is the "requester" item, and Description is the "description" item.
        Assert.Equal(("ACME", "Log in"), (auth.Request.GetDataAsString(), auth.Description?.GetDataAsString()));
        Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), auth.Picture?.GetDataAsBytes());
        Assert.Equal("sign", Encoding.UTF8.GetString(auth.ToBeSigned.GetDataAsBytes()));
        Assert.Equal((true, TimeSpan.FromMilliseconds(1500)), (auth.QuitAfter, auth.QuitAfterDelayTime));
        Assert.Equal((ReplyTo, Source), (auth.ReplyTo, auth.MessageSource));

        var sign = Parse<SignMessage>("sign", SignParams("pkcs7", "PS256"));
        // Without a quitafter tag, QuitAfter is false.
        Assert.Equal((SignFormat.Pkcs7, SignMechanism.PS256, false), (sign.ExpectedSignatureFormat, sign.SigningMechanism, sign.QuitAfter));
        // The fqdn must name the host the message came from.
        Assert.Throws<ArgumentException>(() => Parse<SignMessage>("sign", SignParams("raw", "ES256", "evil.example")));
        // Format names are case-sensitive: "JWS" is refused, though "jws" is read.
        Assert.Equal(ErrorDetail.UnexpectedMessageParam, Assert.Throws<ParseException>(() => Parse<SignMessage>("sign", SignParams("JWS", "ES256"))).ErrorDetail);
    }

    [Fact]
    public void ProvisioningMessagesCarryTheirProfileCardAndKeyRequests()
    {
        var requests = new JArray(new JObject
        {
            ["keyid"] = "k1",
            ["csrtemplate"] = "MIIB",
            ["keytypes"] = new JArray(new JObject { ["keytype"] = "RSA", ["keylength"] = 3072, ["responsemechanism"] = "RS256" }),
        });
        var prov = Parse<NewProfileProvMessage>("prov", new JObject
        {
            ["profileid"] = "p1", ["smartcardid"] = "c1", ["userid"] = "alice", ["servername"] = "ACME CPS", ["name"] = "Alice",
            ["newadminkey"] = "00112233", ["storage"] = "nextvsc", ["serverurl"] = "https://cps.example/boxes",
            ["desktopextensions"] = new JArray(new JObject { ["key"] = "DeleteDisabled", ["data"] = "true" }),
            ["certificaterequests"] = requests,
        });
        Assert.Equal(("p1", "c1", "alice", "ACME CPS", "Alice", "00112233"),
            (prov.ProfileId.ToString(), prov.SmartCardId.ToString(), prov.UserId, prov.ServerName, prov.Name, prov.NewAdminKey));
        // Storage "nextvsc" reads as NextVsc, and the string "true" of DeleteDisabled reads as a
        // bool.
        Assert.Equal((ProfileType.NextVsc, new Uri("https://cps.example/boxes"), true), (prov.Storage, prov.ServerUrl, prov.DesktopEx.DeleteDisabled));
        var request = Assert.Single(prov.CertificateRequests);
        // RSA with a keylength of 3072 reads as Rsa3k.
        Assert.Equal(("k1", "MIIB", KeyTypeAndSize.Rsa3k), (request.KeyId.ToString(), request.CsrTemplate, Assert.Single(request.KeyTypes).KeyTypeAndSize));

        var gkey = Parse<RenewKeysProvMessage>("gkey", new JObject { ["profileid"] = "p2", ["certificaterequests"] = requests });
        Assert.Equal(("p2", "k1"), (gkey.ProfileId.ToString(), Assert.Single(gkey.CertificateRequests).KeyId.ToString()));
        // A prov message without its other fields is refused.
        Assert.Throws<ServiceApiException>(() => Parse<NewProfileProvMessage>("prov", new JObject { ["profileid"] = "p1" }));
    }

    [Fact]
    public void CertPinDeleteAndPingMessagesCarryTheirFields()
    {
        // kid, alg and enc are read from the first dot-separated part of the encrypted PIN, which
        // is a Base64Url JSON header.
        var jweHeader = Base64Url.Encode(Encoding.UTF8.GetBytes("{\"kid\":\"k9\",\"alg\":\"RSA-OAEP\",\"enc\":\"A256GCM\"}"));
        var cert = Parse<ImportCertMessage>("cert", new JObject
        {
            ["profileid"] = "p1",
            ["certificates"] = new JArray(new JObject { ["keyid"] = "k1", ["data"] = "AQID", ["keystate"] = "preactivation" }),
            ["p12data"] = new JObject
            {
                ["certificates"] = new JArray(new JObject { ["keyid"] = "k2", ["data"] = "BAU=" }),
                ["encryptedpin"] = jweHeader + ".a.b.c.d",
            },
        });
        // A cert message with no smartcardid gives a null SmartCardId.
        Assert.Equal(("p1", (SmartCardId?)null), (cert.ProfileId?.ToString(), cert.SmartCardId));
        var plain = Assert.Single(cert.Certs);
        // keystate "preactivation" sets IsPreactivationKey, and data is read as base64.
        Assert.Equal(("k1", true, "AQID"), (plain.KeyId.ToString(), plain.IsPreactivationKey, Convert.ToBase64String(plain.Data)));
        Assert.Equal("k2", Assert.Single(cert.P12Certs).KeyId.ToString());
        Assert.Equal(("k9", JweAlgorithm.RSA_OAEP, JweEncryption.A256GCM), (cert.P12EncPin.KeyIdentifier.ToString(), cert.P12EncPin.Algorithm, cert.P12EncPin.Encryption));

        var spin = Parse<SpinMessage>("spin", new JObject { ["profileid"] = "p1", ["smartcardid"] = "c1" });
        Assert.Equal(("p1", "c1"), (spin.ProfileId.ToString(), spin.SmartCardId.ToString()));
        Assert.Equal(new byte[] { 9, 8 }, Parse<EpinMessage>("epin", new JObject { ["encryptednonce"] = "CQg=" }).EncryptedNonce);
        // For dele, the card id comes from the nested vscinfo object.
        var dele = Parse<DeleteMessage>("dele", new JObject { ["profileid"] = "p1", ["vscinfo"] = new JObject { ["smartcardid"] = "c1" } });
        Assert.Equal(("p1", "c1"), (dele.ProfileId.ToString(), dele.SmartCardId.ToString()));
        var ping = Parse<PingMessage>("ping", new JObject { ["profileinformation"] = true });
        // A flag left out reads as false.
        Assert.Equal((false, true), (ping.DeviceInformation, ping.ProfileInformation));
        // Command names are case-sensitive, and an unknown one throws ArgumentException rather
        // than a ParseException.
        Assert.Throws<ArgumentException>(() => Parse<PingMessage>("Ping", new JObject()));
    }

    [Fact]
    public void CardEncodingStepsCarryTheirScripts()
    {
        // scon, exec and econ map to Start, Execute and End. A step without a scriptid gives null.
        var start = Parse<PEncodeMessage>("scon", new JObject { ["scriptid"] = "s1", ["description"] = "Encoding", ["scriptstorun"] = new JArray("a()", "b()") });
        Assert.Equal((PEncodeMessage.CommandType.Start, "s1", "Encoding"), (start.Command, start.ScriptId, start.Description));
        Assert.Equal(new[] { "a()", "b()" }, start.ScriptsToRun);
        var exec = Parse<PEncodeMessage>("exec", new JObject { ["scriptstorun"] = new JArray("c()") });
        Assert.Equal((PEncodeMessage.CommandType.Execute, null, "c()"), (exec.Command, exec.ScriptId, Assert.Single(exec.ScriptsToRun)));
        Assert.Equal(PEncodeMessage.CommandType.End, Parse<PEncodeMessage>("econ", new JObject()).Command);
    }

    [Theory]
    [InlineData(SignFormat.Jws, SignMechanism.ES256)]
    [InlineData(SignFormat.Pkcs7, SignMechanism.PS256)]
    [InlineData(SignFormat.XmlDsig, SignMechanism.RS256)]
    [InlineData(SignFormat.Raw, SignMechanism.CKM_SHA256_RSA_PKCS)]
    [InlineData(SignFormat.Jws, SignMechanism.RSA_SHA256)]
    public void SignFormatAndMechanismNamesReadAndWriteBackAlike(SignFormat format, SignMechanism mechanism)
    {
        // Each name is written by the converter, read by Parse, then written into a response, and
        // it must come back unchanged.
        var formatName = SignFormatConverter.ToHermodString(format);
        var mechanismName = SignMechanismConverter.ToHermodString(mechanism);
        var msg = Parse<SignMessage>("sign", SignParams(formatName, mechanismName));
        Assert.Equal((format, mechanism), (msg.ExpectedSignatureFormat, msg.SigningMechanism));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This self-signed P-256 certificate exists only so that SignResponse.Create has one.
        using var cert = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var payload = JObject.Parse(Payload(SignResponse.Create("sig", mechanism, msg, cert)));
        Assert.Equal((formatName, mechanismName), ((string)payload["format"]!, (string)payload["mechanism"]!));
    }

    /// <summary>
    /// ToJson wraps the body as resultcode, reason and payload; only the payload is compared.
    /// </summary>
    private static string Payload(MessageResponse response) => JObject.Parse(response.ToJson())["payload"]!.ToString();

    /// <summary>
    /// The token is unescaped ("t%2B1" gives "t+1"), and a location may be http. An ftp address or
    /// an unknown kind is Invalid, though an unknown kind still yields its address. A token is
    /// found even without a url.
    /// </summary>
    [Theory]
    [InlineData("security://box?url=https%3A%2F%2Frelay.example%2Fbox%2F7&token=t%2B1", MessageBox.UrlType.MessageBox, "https://relay.example/box/7", "t+1")]
    [InlineData("security://location?url=http%3A%2F%2Frelay.example%2Flocation%2F3", MessageBox.UrlType.Location, "http://relay.example/location/3", "")]
    [InlineData("security://box?url=ftp%3A%2F%2Frelay.example%2Fbox", MessageBox.UrlType.Invalid, null, "")]
    [InlineData("security://inbox?url=https%3A%2F%2Frelay.example%2Fbox%2F7", MessageBox.UrlType.Invalid, "https://relay.example/box/7", "")]
    [InlineData("security://box?token=abc", MessageBox.UrlType.Invalid, null, "abc")]
    public void LaunchLinkNamesTheBoxOrLocationAndItsToken(string link, MessageBox.UrlType type, string? address, string token)
    {
        Assert.Equal(type, MessageBox.GetInnerUrlType(new Uri(link), out var inner));
        Assert.Equal(address, inner?.ToString());
        // TryGetToken is false when there is no token, and the token then reads as empty.
        Assert.Equal(token.Length > 0, MessageBox.TryGetToken(new Uri(link), out var found));
        Assert.Equal(token, found);
    }

    [Fact]
    public async Task BoxMessageIsPolledAndRepliedToAndTheFlowGoesOn()
    {
        // The span is how long the relay holds a poll of an empty box before answering.
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (address, token) = relay.CreateBox();
        var flow = Guid.NewGuid().ToString();
        // The flow id puts both messages in one flow. The reply to the second carries it as
        // InReplyTo, while the reply to the first has none.
        relay.Put(address, Json("spin", new JObject { ["profileid"] = "p1", ["smartcardid"] = "c1" }), flow);

        var link = Link("box", address, token);
        Assert.Equal(MessageBox.UrlType.MessageBox, MessageBox.GetInnerUrlType(link, out var inner));
        Assert.True(MessageBox.TryGetToken(link, out var linkToken));
        var box = new MessageBox(inner, linkToken);
        // The client waits 11 seconds, longer than the relay's 5-second hold.
        var (err, message) = await box.PollMessageAsync(TimeSpan.FromSeconds(11));
        Assert.Equal(ErrorDetail.NoError, err);
        var spin = Assert.IsType<SpinMessage>(message);
        // MessageSource is the box address, and the reply goes to the relay's host.
        Assert.Equal(("p1", address, relay.BaseAddress.Authority), (spin.ProfileId.ToString(), spin.MessageSource, spin.ReplyTo.Authority));
        var nonce = await MessageBox.Respond(spin, MessageResponse.CreateSuccessResponse(new JObject { ["nonce"] = "AQI=" }));
        Assert.Equal(ServiceApiResultCode.Ok, nonce.ResultCode);

        // The poll is held until the next message of the flow comes.
        var next = box.GetNextMessage<EpinMessage>();
        // The pause lets the poll start before the message is put, so the held poll is what
        // receives it.
        await Task.Delay(200);
        relay.Put(address, Json("epin", new JObject { ["encryptednonce"] = "AwQ=" }), flow);
        var epin = await next;
        Assert.Equal(new byte[] { 3, 4 }, epin.EncryptedNonce);
        // An error response is still delivered. Respond's result is that of the post, and the body
        // carries resultcode 3 and the reason.
        var rejected = await MessageBox.Respond(epin, MessageResponse.CreateErrorResponse(ErrorDetail.UserCanceled, "Rejected"));
        Assert.Equal(ServiceApiResultCode.Ok, rejected.ResultCode);

        var replies = relay.Replies.ToArray();
        Assert.Equal(2, replies.Length);
        Assert.Equal((spin.ReplyTo, null), (replies[0].Address, replies[0].InReplyTo));
        // DeepEquals ignores property order.
        Assert.True(JToken.DeepEquals(JObject.Parse("{\"resultcode\":0,\"reason\":null,\"payload\":{\"nonce\":\"AQI=\"}}"), JObject.Parse(replies[0].Body)));
        Assert.Equal((epin.ReplyTo, flow), (replies[1].Address, replies[1].InReplyTo));
        Assert.Equal((3, "Rejected"), ((int)JObject.Parse(replies[1].Body)["resultcode"]!, (string?)JObject.Parse(replies[1].Body)["reason"]));

        // A reply address takes one reply.
        var again = await MessageBox.Respond(spin, MessageResponse.Success());
        Assert.Equal((ServiceApiResultCode.Error, ErrorDetail.HttpStatusCode_Gone), (again.ResultCode, again.ErrorDetail));
    }

    [Fact]
    public async Task LocationIsFetchedOnce()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(1));
        var location = relay.AddLocation(Json("ping", new JObject { ["deviceinformation"] = true }));
        Assert.Equal(MessageBox.UrlType.Location, MessageBox.GetInnerUrlType(Link("location", location), out var inner));

        // A location is read in one fetch; a second fetch gets Gone.
        var (err, message) = await MessageBox.ProcessLocation(inner, TimeSpan.FromSeconds(100));
        Assert.Equal(ErrorDetail.NoError, err);
        var ping = Assert.IsType<PingMessage>(message);
        Assert.Equal((true, location, relay.BaseAddress.Authority), (ping.DeviceInformation, ping.MessageSource, ping.ReplyTo.Authority));
        Assert.Equal((ErrorDetail.HttpStatusCode_Gone, (Message?)null), await MessageBox.ProcessLocation(inner, TimeSpan.FromSeconds(100)));
    }

    [Fact]
    public async Task PollFailuresGiveTheErrorDetailThatNamesThem()
    {
        using var relay = new Relay(TimeSpan.FromMilliseconds(300));
        var (address, token) = relay.CreateBox();
        var box = new MessageBox(address, token);

        // An empty box answers NotModified once the relay's 300 ms hold ends.
        Assert.Equal((ErrorDetail.HttpStatusCode_NotModified, (Message?)null), await box.PollMessageAsync(TimeSpan.FromSeconds(11)));
        // The relay holds this poll longer than the client waits (on a box of its own, as the held
        // poll would take the next message).
        var (other, otherToken) = relay.CreateBox();
        Assert.Equal(ErrorDetail.ResponseTimeout, (await new MessageBox(other, otherToken).PollMessageAsync(TimeSpan.FromMilliseconds(50))).Item1);
        // A wrong token is rejected.
        Assert.Equal(ErrorDetail.CommandReject, (await new MessageBox(address, "wrong").PollMessageAsync()).Item1);

        relay.Put(address, Json("nope", new JObject()));
        // From a poll, an unknown command comes back as ProcessingMsgException. GetNextMessage
        // throws that detail when the message is of another type.
        Assert.Equal(ErrorDetail.ProcessingMsgException, (await box.PollMessageAsync()).Item1);
        relay.Put(address, Json("ping", new JObject()));
        var wrongType = await Assert.ThrowsAsync<ServiceApiException>(() => box.GetNextMessage<ImportCertMessage>());
        Assert.Equal(ErrorDetail.ProcessingMsgException, wrongType.Result.ErrorDetail);

        var unreachable = new Uri($"http://127.0.0.1:{ClosedPort()}/box/1");
        // Nothing listens on the port, so both a poll and a reply give HermodNotAvailable.
        Assert.Equal(ErrorDetail.HermodNotAvailable, (await new MessageBox(unreachable, token).PollMessageAsync()).Item1);
        var reply = await MessageBox.Respond(Message.Parse(Json("ping", new JObject()), unreachable, unreachable), MessageResponse.Success());
        Assert.Equal((ServiceApiResultCode.Error, ErrorDetail.HermodNotAvailable), (reply.ResultCode, reply.ErrorDetail));
    }

    [Fact]
    public async Task PermanentBoxIsOnePerProfileAndTakesMessages()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(1));
        // Storage is read whatever its case: "Sw" here, with "sw" and "nextvsc" used elsewhere.
        var prov = Parse<NewProfileProvMessage>("prov", new JObject
        {
            ["profileid"] = "p1", ["userid"] = "alice", ["storage"] = "Sw", ["serverurl"] = relay.PermanentBoxService.ToString(),
        });
        var (boxUri, token) = await MessageBox.GetPermanentBox(prov.ServerUrl, prov.ProfileId);
        Assert.True(MessageBox.IsValid(boxUri, token));
        // The same profile id gets the same box and token back, and another id gets another box.
        Assert.Equal((boxUri, token), await MessageBox.GetPermanentBox(prov.ServerUrl, ProfileId.FromString("p1")));
        Assert.NotEqual(boxUri, (await MessageBox.GetPermanentBox(prov.ServerUrl, ProfileId.FromString("p2"))).Item1);

        relay.Put(boxUri, Json("cert", new JObject { ["profileid"] = "p1" }));
        var cert = await new MessageBox(boxUri, token).GetNextMessage<ImportCertMessage>();
        Assert.Equal("p1", cert.ProfileId?.ToString());
    }

    /// <summary>
    /// A host:port value or an http or https URI is accepted; another scheme or a value with a
    /// space is not.
    /// </summary>
    [Theory]
    [InlineData("proxy.example:8080", true)]
    [InlineData("https://10.1.2.3:3128", true)]
    [InlineData("ftp://proxy.example", false)]
    [InlineData("proxy example", false)]
    public void ProxyAddressIsHostAndPortOrHttpUri(string value, bool valid)
        => Assert.Equal(valid, ProxyService.IsValidAddressValue(value));
}
