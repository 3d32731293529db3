using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Dskpp;
using DskppServer;
using Otp;
using OtpNet;
using ServiceApi;
using Xunit;

namespace Tests;

public class OtpTests
{
    private const string Rfc4226Secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"; // "12345678901234567890"

    /// <summary>
    /// The token's key with the DPAPI wrapping left out: passcodes are computed on Windows only
    /// (ProtectedKey), so here the key parsed from the URI is handed to the same Totp/Hotp calls.
    /// </summary>
    private sealed class PlainSecret(byte[] key) : IOtpSecret
    {
        IKeyProvider IOtpSecret.ProtectedKey(string pin) => new InMemoryKey(key);
    }

    [Fact]
    public void HotpTokenGivesRfc4226CodesAsItsStoredCounterAdvances()
    {
        var uri = $"otpauth://hotp/ACME:alice%40example.com?secret={Rfc4226Secret}&counter=0";
        var token = OtpToken.Create(uri, "135792");
        Assert.True(token.IsHotp);
        Assert.Equal(("alice@example.com", "ACME"), (token.User, token.Issuer));

        var key = new PlainSecret(new OtpUriParser(uri).ParseSecret());
        var stored = token.ToUriString();
        var codes = new List<string>();
        for (int i = 0; i < 10; i++)
        {
            var opened = OtpToken.Open(stored, key);
            codes.Add(opened.Passcode("135792").Code);
            stored = opened.Next().ToUriString();
        }
        Assert.Equal(["755224", "287082", "359152", "969429", "338314", "254676", "287922", "162583", "399871", "520489"], codes);
    }

    [Theory]
    [InlineData("SHA1", "12345678901234567890", "94287082", "07081804")]
    [InlineData("SHA256", "12345678901234567890123456789012", "46119246", "68084774")]
    [InlineData("SHA512", "1234567890123456789012345678901234567890123456789012345678901234", "90693936", "25091201")]
    public void TotpTokenGivesRfc6238Codes(string algorithm, string secret, string at59, string at1111111109)
    {
        var uri = $"otpauth://totp/ACME:alice?secret={Base32Encoding.ToString(Encoding.ASCII.GetBytes(secret))}&algorithm={algorithm}&digits=8";
        var token = OtpToken.Open(uri, new PlainSecret(new OtpUriParser(uri).ParseSecret()));
        var passcode = (TotpPasscode)token.Passcode("135792");

        Assert.Equal(at59, passcode.Update(DateTimeOffset.FromUnixTimeSeconds(59).UtcDateTime));
        Assert.Equal(at1111111109, passcode.Update(DateTimeOffset.FromUnixTimeSeconds(1111111109).UtcDateTime));
        var window = passcode.RemaningTimeAtTime(DateTimeOffset.FromUnixTimeSeconds(1111111109).UtcDateTime);
        Assert.Equal((1, 30), (window.RemainingSeconds, window.TotalSeconds));
    }

    [Theory]
    [InlineData("otpauth://totp/ACME:alice?secret=" + Rfc4226Secret, true)]
    [InlineData("https://totp/ACME:alice?secret=" + Rfc4226Secret, false)]
    [InlineData("otpauth://totp/ACME:alice", false)]
    [InlineData("otpauth://motp/ACME:alice?secret=" + Rfc4226Secret, false)]
    [InlineData("otpauth://totp/ACME:alice:x?secret=" + Rfc4226Secret, false)]
    [InlineData("otpauth://totp/ACME:alice?digits=7&secret=" + Rfc4226Secret, false)]
    [InlineData("otpauth://totp/ACME:alice?period=0&secret=" + Rfc4226Secret, false)]
    [InlineData("otpauth://hotp/ACME:alice?secret=" + Rfc4226Secret, false)]
    [InlineData("otpauth://totp/ACME:alice?algorithm=MD5&secret=" + Rfc4226Secret, false)]
    public void OtpUriCheckRefusesBadUris(string uri, bool valid)
    {
        Assert.Equal(valid, OtpToken.IsValidOtpUri(uri));
    }

    [Fact]
    public void DskppLinkCheckRefusesBadLinks()
    {
        Assert.True(DskppActivation.IsValidDskppUri("dskpp://otp.example/dskpp?u=alice&ac=123"));
        Assert.False(DskppActivation.IsValidDskppUri("ftp://otp.example/dskpp?u=alice&ac=123"));
        Assert.False(DskppActivation.IsValidDskppUri("dskpp://otp.example/dskpp?u=alice&ac="));
    }

    [Theory]
    [InlineData("135792", true)]
    [InlineData("123459", true)]
    [InlineData("13579", false)]
    [InlineData("13579a", false)]
    [InlineData("135000", false)]
    [InlineData("123456", false)]
    [InlineData("987654", false)]
    public void PinPolicyRules(string pin, bool valid)
    {
        Assert.Equal(valid, OtpPinPolicy.IsValidPin(pin));
    }
}

/// <summary>Starts the DSKPP stand-in and trusts its certificate for this user while it runs.</summary>
public sealed class DskppServerFixture : IDisposable
{
    public ProvisioningServer Server { get; } = new("device-7", "ACT-2718", "4711",
        new OtpKey("urn:ietf:params:xml:ns:keyprov:pskc:hotp", "ACME", "alice@example.com", "SHA256", 8, Counter: 5));
    private readonly X509Certificate2 _trusted;

    public DskppServerFixture()
    {
        _trusted = X509CertificateLoader.LoadCertificate(Server.Certificate.RawData);
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(_trusted);
    }

    public void Dispose()
    {
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Remove(_trusted);
        Server.Dispose();
    }
}

public class DskppActivationTests(DskppServerFixture fixture) : IClassFixture<DskppServerFixture>
{
    private Task<OtpToken> Activate(string activationPin) =>
        new DskppActivation($"dskpp://localhost:{fixture.Server.Port}/dskpp?u=device-7&ac=ACT-2718")
            .Activate(activationPin, "135792", TimeSpan.FromSeconds(30));

    [Fact]
    public async Task ActivationEndsInASecretSealedUnderTheTokenPin()
    {
        var token = await Activate("4711");

        Assert.NotNull(token);
        Assert.Equal(("alice@example.com", "ACME"), (token.User, token.Issuer));
        var parameters = new OtpUriParser(token.ToUriString()).ParseParameters();
        Assert.Equal((OtpType.Hotp, OtpHashMode.Sha256, 8, 5), (parameters.Type, parameters.Algorithm, parameters.Digits, parameters.Counter));
        // Each seal has a salt of its own, so the same key under the same PIN gives another string.
        var again = ProtectedSecret.Protect(new Cleartext(fixture.Server.ProvisionedSecret!), "135792");
        Assert.NotEqual(again.ToString(), token.Secret.ToString());

        IOtpPinVerifier verifier = new OtpPinVerifier(new ProtectedSecret(token.Secret.ToString()!));
        Assert.True(verifier.VerifyPin("135792"));
        Assert.False(verifier.VerifyPin("135793"));
        // A secret sealed before seals had salts still opens under its PIN.
        IOtpPinVerifier unsalted = new OtpPinVerifier(new ProtectedSecret("uEYXA0JubNORVUvCiqUo0o3jSn8uAcQQ6ZdCcwFd9tY=|NmNlw1VQh8td1LB/HT0kP6Nnin69feP8XFISkoUrVUQ="));
        Assert.True(unsalted.VerifyPin("135792"));
        Assert.False(unsalted.VerifyPin("135793"));

        // DSKPP-PRF-SHA256 numbers its blocks from 1 (RFC 6063).
        byte[] k = [1, 2, 3], s = [4, 5];
        Assert.Equal([.. HMACSHA256.HashData(k, (byte[])[0, 0, 0, 1, .. s]), .. HMACSHA256.HashData(k, (byte[])[0, 0, 0, 2, .. s])[..8]], DskppCipher.DSKPP_PRF_SHA256(k, s, 40));
    }

    [Fact]
    public async Task WrongActivationPinIsRefused()
    {
        Assert.Null(await Activate("4712"));
    }
}
