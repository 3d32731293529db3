using Core;
using Fenbebex;
using HermodRelay;
using Jose;
using Newtonsoft.Json.Linq;
using RequestExecution;
using ServiceApi;
using ServiceApi.Models.Requests;
using Xunit;

namespace Tests;

/// <summary>
/// The message pump (013) run with launch links to the relay stand-in, as the App runs it, with the
/// user interface's signals recorded.
/// </summary>
public class RequestExecutionTests
{
    /// <summary>
    /// Records each signal the pump sends, in call order. It keeps only the last sign request,
    /// profile request and result, so each test reads the signal that came last.
    /// </summary>
    private sealed class Signals : ILinkActivSignals
    {
        public List<string> Calls { get; } = [];
        public SignAuthRequest? SignRequest { get; private set; }
        public ProfileRequest? ProfileRequest { get; private set; }
        public ServiceApiResult? Result { get; private set; }

        public void Sign(SignAuthRequest request) => Record("Sign", () => SignRequest = request);
        public void Authenticate(SignAuthRequest request) => Record("Authenticate", () => SignRequest = request);
        public void HandleProfileRequest(ProfileRequest req) => Record("ProfileRequest", () => ProfileRequest = req);
        public void HandleDelete(ServiceApiResult response) => Record("Delete", () => Result = response);
        public void HandlePing(ServiceApiResult response) => Record("Ping", () => Result = response);
        public void FirstMessageDone() => Record("Done");
        public void FirstMessageFailed(ServiceApiResultCode resultCode) => Record("Failed " + resultCode);
        public void PEncodeStart(string description) => Record("Start " + description);
        public void PEncodeExecute(string description) => Record("Execute " + description);
        public void PEncodeEnd(string description) => Record("End " + description);
        public void ReportError(string message, ServiceApiResult result) => Record("Error " + message);
        public void ReportError(string message) => Record("Error " + message);

        /// <summary>
        /// The name is added before keep runs, so Calls stays in call order.
        /// </summary>
        private void Record(string call, Action? keep = null)
        {
            Calls.Add(call);
            keep?.Invoke();
        }
    }

    private static string Json(string command, JObject parameters) => new JObject { ["command"] = command, ["params"] = parameters }.ToString();

    private static string SignJson(string mechanism) => Json("sign", new JObject
    {
        ["format"] = "jws", ["mechanism"] = mechanism,
        ["description"] = new JArray(new JObject { ["key"] = "requester", ["data"] = "ACME" }),
        ["tbs"] = new JArray(new JObject { ["key"] = "contract", ["data"] = "I agree" }),
    });

    private static Uri Link(string kind, Uri address, string? token = null)
        => new($"security://{kind}?url={Uri.EscapeDataString(address.ToString())}" + (token == null ? "" : "&token=" + token));

    /// <summary>
    /// Fails the test when nothing was sent. Replies come out in the order the pump sent them.
    /// </summary>
    private static JObject NextReply(Relay relay)
    {
        Assert.True(relay.Replies.TryDequeue(out var reply));
        return JObject.Parse(reply.Body);
    }

    /// <summary>
    /// A reply without a reason gives null, which differs from an empty reason.
    /// </summary>
    private static (int, string?) Code(JObject reply) => ((int)reply["resultcode"]!, (string?)reply["reason"]);

    /// <summary>
    /// A software profile stored with its box; a profile's box is where the launch link without a
    /// token finds its token. An OTP profile has neither.
    /// </summary>
    private static ProfileMetadata StoreProfile(Uri? box, string? token)
    {
        // The same id serves as both the profile id and the smart card id.
        var id = Guid.NewGuid().ToString();
        var prov = (NewProfileProvMessage)Message.Parse(Json("prov", new JObject
        {
            ["profileid"] = id, ["smartcardid"] = id, ["userid"] = "alice", ["storage"] = "Sw", ["serverurl"] = "https://cps.example/",
        }), null!, null!);
        var profile = ProfileMetadata.CreateStoredProfile(prov);
        (profile.BoxUri, profile.Token) = (box, token);
        ProfileStore.Store(profile);
        return profile;
    }

    [Fact]
    public async Task PingIsAnsweredWithTheStoredProfilesOfThatServer()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        // There are three profiles: one without a box, one on this box and one on another box.
        // Only the one on this box may be listed.
        StoreProfile(null, null);
        var here = StoreProfile(box, token);
        StoreProfile(new Uri("https://elsewhere.example/box/1"), "t");
        relay.Put(box, Json("ping", new JObject { ["profileinformation"] = true }));
        var signals = new Signals();

        // No token in the link: the stored profile with that box gives it; one without a box is passed over.
        await new MessagePump(signals).Run(Link("box", box));

        var profiles = (JArray)NextReply(relay)["payload"]!["profiles"]!;
        Assert.Equal([here.ProfileId.ToString()], profiles.Select(p => (string)p["profileid"]!));
        // The first message is signalled as done before it is handled.
        Assert.Equal(["Done", "Ping"], signals.Calls);
        Assert.Equal(ServiceApiResultCode.Ok, signals.Result!.ResultCode);
    }

    [Fact]
    public async Task DeleteRemovesAStoredProfileAndAnswersAnUnknownOneWithTokenNotFound()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        var profile = StoreProfile(box, token);
        var dele = Json("dele", new JObject { ["profileid"] = profile.ProfileId.ToString(), ["vscinfo"] = new JObject { ["smartcardid"] = profile.SmartCardId.ToString() } });
        var signals = new Signals();

        // The same delete is sent twice. The second finds no profile left.
        relay.Put(box, dele);
        await new MessagePump(signals).Run(Link("box", box, token));
        // Success here carries an empty reason, not a missing one.
        Assert.Equal((0, ""), Code(NextReply(relay)));
        Assert.False(ProfileStore.TryGetStored(profile.ProfileId, out _));
        Assert.Equal(ServiceApiResultCode.Ok, signals.Result!.ResultCode);

        relay.Put(box, dele);
        await new MessagePump(signals).Run(Link("box", box, token));
        Assert.Equal(((int)ErrorDetail.TokenNotFound, ""), Code(NextReply(relay)));
        Assert.Equal((ServiceApiResultCode.Error, ErrorDetail.TokenNotFound), (signals.Result.ResultCode, signals.Result.ErrorDetail));
    }

    [Fact]
    public async Task RejectedSignRequestIsAnsweredAsCanceledByTheUser()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        relay.Put(box, SignJson("RS256"));
        var signals = new Signals();

        await new MessagePump(signals).Run(Link("box", box, token));
        Assert.Equal(["Done", "Sign"], signals.Calls);
        // The rejection itself succeeds. The refusal travels in the reply as UserCanceled with the
        // reason "Rejected".
        var result = await signals.SignRequest!.Reject();

        Assert.Equal(((int)ErrorDetail.UserCanceled, "Rejected"), Code(NextReply(relay)));
        Assert.Equal(ServiceApiResultCode.Ok, result.ResultCode);
    }

    /// <summary>
    /// The mechanism the parser reads reaches the signing step under the same name: an RSA one is
    /// taken to the key (which does not exist here, so signing fails), an EC one is refused first.
    /// </summary>
    [Fact]
    public async Task AcceptedSignRequestGoesOnToSignOnlyWithAnRsaMechanism()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var cert = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=alice", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        // The key container does not exist, so any attempt to sign with this key fails.
        var key = new KeyInformation(KeyIdentifier.FromString("k1"), KeyContainerName.FromString("no-such-key"),
            CngUtilities.CertificateThumbprint.FromString(cert.Thumbprint), ProfileType.Sw, CngUtilities.KeyProviderNames.Sw);

        // ES256 is refused before the key is reached. RS256 gets as far as the missing key.
        foreach (var (mechanism, expected) in new[] { ("ES256", ErrorDetail.UnexpectedMessageParam), ("RS256", ErrorDetail.SigningFailure) })
        {
            // The box is reused, and each run takes the one message put before it.
            relay.Put(box, SignJson(mechanism));
            var signals = new Signals();
            await new MessagePump(signals).Run(Link("box", box, token));
            var result = await signals.SignRequest!.Accept(new CertificateInformationModel(key, cert));

            Assert.Equal((int)expected, Code(NextReply(relay)).Item1);
            Assert.Equal(expected, result.ErrorDetail);
        }
    }

    [Fact]
    public async Task LinksReportWhetherTheirFirstMessageCame()
    {
        // The short wait lets the second run on the location give up quickly once its message has
        // been taken.
        using var relay = new Relay(TimeSpan.FromMilliseconds(300));
        var location = relay.AddLocation(Json("ping", new JObject()));
        var signals = new Signals();
        var pump = new MessagePump(signals);

        await pump.Run(Link("location", location));
        Assert.Equal((0, null), Code(NextReply(relay)));
        Assert.Equal(["Done", "Ping"], signals.Calls);

        // A location gives its message once; a box refuses a wrong token.
        await pump.Run(Link("location", location));
        var (box, _) = relay.CreateBox();
        // This box was made with its own token discarded. The wrong token makes Run throw, whereas
        // the empty location run above returned.
        var error = await Assert.ThrowsAsync<ServiceApiException>(() => pump.Run(Link("box", box, "wrong")));
        Assert.Equal(ErrorDetail.CommandReject, error.Result.ErrorDetail);
        // Both failures signal "Failed Error" once each.
        Assert.Equal(["Done", "Ping", "Failed Error", "Failed Error"], signals.Calls);
    }

    [Fact]
    public async Task CardEncodingSessionRunsItsScriptsInTheEngineAndAnswersEachStep()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        // The session's scripts share one engine under scriptid "enc-1", so n set here is still
        // there for exec. A declaration gives "null" and numbers come back as doubles: 40 + 1
        // gives "41.0".
        relay.Put(box, Json("scon", new JObject { ["scriptid"] = "enc-1", ["description"] = "Reading", ["scriptstorun"] = new JArray("var n = 40;", "n + 1") }));
        relay.Put(box, Json("exec", new JObject { ["description"] = "Writing", ["scriptstorun"] = new JArray("n + 2") }));
        relay.Put(box, Json("econ", new JObject { ["description"] = "Done" }));
        var signals = new Signals();

        await new MessagePump(signals).Run(Link("box", box, token));

        Assert.Equal(["Done", "Start Reading", "Execute Writing", "End Done"], signals.Calls);
        // The order is scon, then exec, then econ. The econ answer has null results.
        Assert.Equal(["{\"scriptid\":\"enc-1\",\"results\":[\"null\",\"41.0\"]}", "{\"scriptid\":\"enc-1\",\"results\":[\"42.0\"]}", "{\"scriptid\":\"enc-1\",\"results\":null}"],
            relay.Replies.Select(r => JObject.Parse(r.Body)["payload"]!.ToString(Newtonsoft.Json.Formatting.None)));
        // The end of the session ended its engine process.
        await Assert.ThrowsAsync<Exception>(() => JsEngineManager.ExecuteScript("enc-1", ["n"]));
    }

    [Fact]
    public async Task PinResetForAnUnknownProfileEndsInTokenNotFound()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        // No profile has these ids. The failure is thrown out of Run rather than only answered.
        relay.Put(box, Json("spin", new JObject { ["profileid"] = "nobody", ["smartcardid"] = "none" }));

        var error = await Assert.ThrowsAsync<ServiceApiException>(() => new MessagePump(new Signals()).Run(Link("box", box, token)));

        Assert.Equal(ErrorDetail.TokenNotFound, error.Result.ErrorDetail);
    }

    [Fact]
    public async Task RenewingNoKeysAnswersWithAPayloadSignedByTheIdmKeyThenTakesTheCertificates()
    {
        using var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        var profile = StoreProfile(box, token);
        // A random 32-byte HS256 key, sent base64url-encoded as idmkey.
        var idmKey = new byte[32];
        Random.Shared.NextBytes(idmKey);
        relay.Put(box, Json("gkey", new JObject { ["profileid"] = profile.ProfileId.ToString(), ["idmkey"] = Base64Url.Encode(idmKey) }));
        relay.Put(box, Json("cert", new JObject { ["profileid"] = profile.ProfileId.ToString() }));
        var signals = new Signals();

        // The link has no token, so it is found through the stored profile's box.
        await new MessagePump(signals).Run(Link("box", box));
        Assert.Equal("Profile_Request_Title_Renew_Keys", signals.ProfileRequest!.Title);
        var result = await signals.ProfileRequest.Accept(new Progress<ProgressState>());

        var answer = (string)NextReply(relay)["payload"]!;
        // The payload is a JWS over the empty key list. Only the idm key verifies it; any other
        // 32-byte key raises IntegrityException.
        Assert.Equal("{\"keys\":[]}", JWT.Decode(answer, idmKey, JwsAlgorithm.HS256));
        Assert.Throws<IntegrityException>(() => JWT.Decode(answer, new byte[32], JwsAlgorithm.HS256));
        // The second reply answers the cert message.
        Assert.Equal((0, null), Code(NextReply(relay)));
        Assert.Equal(ServiceApiResultCode.Ok, result.ResultCode);
    }

    [Fact]
    public async Task RenewalWhoseAnswerTheRelayCannotTakeEndsWithThatError()
    {
        // This relay is disposed by hand before the accept, so the renewal answer cannot be
        // delivered.
        var relay = new Relay(TimeSpan.FromSeconds(5));
        var (box, token) = relay.CreateBox();
        var profile = StoreProfile(box, token);
        relay.Put(box, Json("gkey", new JObject { ["profileid"] = profile.ProfileId.ToString(), ["idmkey"] = Base64Url.Encode(new byte[32]) }));
        var signals = new Signals();
        await new MessagePump(signals).Run(Link("box", box));

        relay.Dispose();
        var result = await signals.ProfileRequest!.Accept(new Progress<ProgressState>());

        Assert.Equal((ServiceApiResultCode.Error, ErrorDetail.HermodNotAvailable), (result.ResultCode, result.ErrorDetail));
    }

    [Fact]
    public void EngineBitnessFollowsTheMachineTypeOfTheCardDll()
    {
        string Dll(string runtime) => Path.Combine(AppContext.BaseDirectory, "runtimes", runtime, "native", "Microsoft.WindowsAppRuntime.Bootstrap.dll");

        // x86 gives false, while both x64 and arm64 give true.
        Assert.Equal([false, true, true], new[] { "win-x86", "win-x64", "win-arm64" }.Select(r => JsEngineManager.Isx64(Dll(r))));
        // A path to a file that does not exist raises ArgumentException.
        Assert.Throws<ArgumentException>(() => JsEngineManager.Isx64(Dll("win-none")));
    }
}
