using AppGlobals;
using CngUtilities;
using Core;
using Fenbebex;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;
using personalx.Settings;
using ServiceApi;
using SmartCardAdmin;
using Xunit;

namespace Tests;

/// <summary>
/// Core keeps its profiles in the settings file that AppGlobalsTests rewrites by hand, so these
/// tests run alone.
/// </summary>
[CollectionDefinition(nameof(CoreTests), DisableParallelization = true)]
public class CoreTestsCollection;

/// <summary>
/// This class runs in the collection defined above, whose DisableParallelization keeps it from
/// running alongside any other test class.
/// </summary>
[Collection(nameof(CoreTests))]
public class CoreTests
{
    private static NewProfileProvMessage ProvMessage(string storage)
    {
        // A fresh id on each call keeps these profiles and cards from clashing with any that
        // earlier tests or runs left in the shared settings file.
        var id = Guid.NewGuid();
        var json = new JObject
        {
            ["command"] = "prov",
            ["params"] = new JObject
            {
                ["profileid"] = $"p-{id}", ["smartcardid"] = $"c-{id}", ["userid"] = "alice", ["servername"] = "ACME CPS",
                ["name"] = "Alice", ["storage"] = storage, ["serverurl"] = "https://cps.example/boxes",
            },
        };
        // Message.Parse takes the reply address first and then the source. The cast fails unless
        // "prov" parses as a NewProfileProvMessage.
        return (NewProfileProvMessage)Message.Parse(json.ToString(), new Uri("https://relay.example/reply"), new Uri("https://relay.example/box"));
    }

    /// <summary>
    /// The settings reread their file at the next indexed read, as they are read after a restart.
    /// </summary>
    private static void ReloadSettings() => _ = Current.LocalSettings["reload"];

    [Fact]
    public async Task StoredProfilesAreFoundByProfileAndCardIdListedAndRemoved()
    {
        var profile = ProfileMetadata.CreateStoredProfile(ProvMessage("sw"));
        var key = new KeyInformation(KeyIdentifier.FromString("k1"), KeyContainerName.FromString("OS-PDA1f2e"),
            CertificateThumbprint.FromString("AB12CD"), ProfileType.Sw, KeyProviderNames.Sw);
        // Keys are added before Store, so the stored record carries them.
        await (await profile.ManageKeys()).ReplaceOrAddKey(key);
        ProfileStore.Store(profile);
        // Reload here so that the lookups below read what was written to the file.
        ReloadSettings();

        Assert.True(ProfileStore.TryGetStored(profile.ProfileId, out var found));
        Assert.Equal((ProfileType.Sw, "alice", "ACME CPS", "Alice", profile.SmartCardId),
            (found!.Type, found.UserId, found.Issuer, found.DisplayName, found.SmartCardId));
        Assert.Equal(key.ToString(), Assert.Single(found.Keys.All()).ToString());
        Assert.Equal(profile.ProfileId, ProfileStore.GetStored(profile.SmartCardId).ProfileId);
        // An unknown profile id falls back to the card id.
        Assert.True(ProfileStore.TryGetStored(ProfileId.FromString("unknown"), profile.SmartCardId, out _));
        Assert.Contains(ProfileStore.All(), p => Equals(p.ProfileId, profile.ProfileId));
        // A certificate bound to a stored profile is refused, whatever the case of its thumbprint.
        Assert.Equal(ErrorDetail.CertificateAlreadyUsedInAnotherProfile, Assert.Throws<ServiceApiException>(
            () => ProfileStore.VerifyNotAssociated(CertificateThumbprint.FromString("ab12cd"))).Result.ErrorDetail);

        await ProfileStore.RemoveAll(found);
        Assert.False(ProfileStore.TryGetStored(profile.ProfileId, profile.SmartCardId, out _));
        // After RemoveAll, a lookup by card id throws rather than returning null.
        Assert.Throws<ArgumentException>(() => ProfileStore.GetStored(profile.SmartCardId));
    }

    [Fact]
    public void DeprecatedProfileTypesAreDroppedFromTheSettingsAndBrokenOnesKept()
    {
        string StoreWithType(ProfileType type)
        {
            // The record is written straight into the settings under its profile key, past
            // ProfileStore, so any type value can be stored.
            var record = ProfileMetadata.CreateStoredProfile(ProvMessage("sw")).GetRecord();
            record["Type"] = (int)type;
            var key = ProfileRecordKeys.ProfilePrefix + record["SmartCardId"];
            Current.LocalSettings[key] = record;
            return key;
        }

        var deprecated = StoreWithType(ProfileType.Yubi);
        // 99 is not a defined ProfileType.
        var unknown = StoreWithType((ProfileType)99);
        ReloadSettings();

        // Stored() skips both records, the deprecated type and the undefined one.
        Assert.DoesNotContain(ProfileStore.Stored(), p => p.Type is ProfileType.Yubi or (ProfileType)99);
        // Only the deprecated record is deleted from the settings. Remove returning true shows
        // that the undefined one is still there, and it also clears that record for later tests.
        Assert.False(Current.LocalSettings.ContainsKey(deprecated));
        Assert.True(Current.LocalSettings.Remove(unknown));
    }

    [Fact]
    public void KeyListsSerialiseAndReadBackWithTheirRules()
    {
        KeyIdentifier Id(string s) => KeyIdentifier.FromString(s);
        KeyContainerName Name(string s) => KeyContainerName.FromString(s);

        // A hybrid profile's keys go to the card or, with the software prefix, to the software
        // provider; a name with neither prefix is refused.
        var hybrid = new KeyRepository(ProfileType.Hybrid);
        // Card keys need the prefix that InitializeKey gives, and software keys the prefix that
        // InitializeSoftwareKey gives.
        hybrid.Set(Id("k1"), Name(hybrid.InitializeKey().ContainerNamePrefix + "1f2e"), CertificateThumbprint.FromString("AB12CD"));
        hybrid.Set(Id("k2"), Name(KeyRepository.InitializeSoftwareKey().ContainerNamePrefix + "3c4d"), CertificateThumbprint.FromString("ef56"));
        Assert.Throws<ArgumentException>(() => hybrid.Set(Id("k3"), Name("3c4d"), CertificateThumbprint.FromString("ef56")));

        var read = new KeyRepository(ProfileType.Hybrid, hybrid.Serialized());
        Assert.Equal(hybrid.All().Select(k => k.ToString()), read.All().Select(k => k.ToString()));
        // Keys read back in the order they were set. The card key reports NextVsc with the card
        // provider, and the software key reports Sw with the software provider.
        Assert.Equal(new[] { (ProfileType.NextVsc, KeyProviderNames.Sc), (ProfileType.Sw, KeyProviderNames.Sw) },
            read.All().Select(k => (k.Symbol, k.LocationForSigning().KeyProviderName)));
        // The thumbprint was set as "AB12CD" and compares equal to its lower-case form.
        Assert.Equal(CertificateThumbprint.FromString("ab12cd"), read.Get(Id("k1")).AssociatedCertThumbprint);
        // An empty repository survives a round trip as empty.
        Assert.Empty(new KeyRepository(ProfileType.Sw, new KeyRepository(ProfileType.Sw).Serialized()).All());

        // The stored types that create keys create them on the card, OTP profiles none.
        Assert.All(new[] { ProfileType.Vsc, ProfileType.NextVsc }, t => Assert.Equal(KeyProviderNames.Sc, new KeyRepository(t).InitializeKey().KeyProviderName));
        Assert.Throws<InvalidOperationException>(() => new KeyRepository(ProfileType.Totp).InitializeKey());
    }

    [Fact]
    public void ASettingsChangeIsSavedAndRaisesSettingsChanged()
    {
        var changed = new List<string>();
        PersistentSettings.Instance.SubscribeToSettingsChanged(changed.Add);
        // The list is cleared after subscribing, so only events from the import below are counted.
        changed.Clear();

        PersistentSettings.Instance.ImportJson("""{ "Settings": { "ForwardProxy": "proxy.example:3128", "Theme": "dark", "LogLevel": "3" } }""");

        // ForwardProxy becomes two settings, a use-proxy flag and the address. "dark" is stored as
        // "Dark", and the imported LogLevel raises none of these events.
        Assert.Equal(["ProxySettingsUseProxy", "ProxySettingsAddress", "Theme"], changed);
        Assert.Equal(["True", "proxy.example:3128", "Dark"], new[] { "ProxySettingsUseProxy", "ProxySettingsAddress", "Theme" }.Select(k => Current.LocalSettings[k]));
        Assert.Equal(ElementTheme.Dark, PersistentSettings.Instance.Theme);
    }

    /// <summary>
    /// This is a reader set the test drives by hand. WaitUntilOldOrCanceled signals "waiting" once
    /// the monitor reaches it, then blocks until the test releases "changed".
    /// </summary>
    private sealed class Readers(ReaderWithCard[] cards, SemaphoreSlim changed, SemaphoreSlim waiting) : ICurrentSmartCardSet
    {
        /// <summary>
        /// The flag is set by Cancel and read by the thread blocked in WaitUntilOldOrCanceled.
        /// </summary>
        private volatile bool _canceled;

        public IEnumerable<ReaderWithCard> AllWithCard() => cards;

        public bool WaitUntilOldOrCanceled()
        {
            waiting.Release();
            changed.Wait();
            return !_canceled;
        }

        public void Cancel()
        {
            // The flag is set before the release, so the wait it wakes returns false.
            _canceled = true;
            changed.Release();
        }

        public void Dispose()
        {
        }
    }

    [Fact]
    public void TheMonitorTurnsACardsArrivalAndRemovalIntoATemporaryProfile()
    {
        var yubiKey = new ReaderWithCard("Yubico YubiKey CCID 0", Convert.FromHexString("3BFD1300008131FE158073C021C057597562694B657940"), false);
        var virtualCard = new ReaderWithCard("Virtual Smart Card 0", Convert.FromHexString("3B8D0180FBA000000397425446590401CF"), false);
        ReaderWithCard[] cards = [];
        using var changed = new SemaphoreSlim(0);
        using var waiting = new SemaphoreSlim(0);
        // The lambda reads cards when it is called, so each set the monitor makes holds the array
        // Show assigned last. A Readers that already exists keeps the array it was built with.
        SmartCardProfiles.Instance().NewReaderSet = () => new Readers(cards, changed, waiting);

        var monitor = new SmartCardMonitor(SmartCardProfiles.Instance());
        try
        {
            // Each step returns once the monitor has told the profiles what changed.
            void Show(params ReaderWithCard[] now)
            {
                cards = now;
                changed.Release();
                // The monitor's next wait means it has handled the change. Ten seconds bounds a
                // hang.
                Assert.True(waiting.Wait(TimeSpan.FromSeconds(10)));
            }

            // This first wait is the monitor's initial pass, made with no cards.
            Assert.True(waiting.Wait(TimeSpan.FromSeconds(10)));
            Show(yubiKey, virtualCard);
            // Only the YubiKey reader yields a temporary profile; the virtual card adds none.
            var profile = Assert.Single(ProfileStore.Temporary());
            Assert.Equal((ProfileType.Yubi, SmartCardType.Yubi, yubiKey.Name), (profile.Type, profile.TemporaryCardType, profile.ReaderDisplayName));

            Show(virtualCard);
            Assert.Empty(ProfileStore.Temporary());
        }
        finally
        {
            // This runs even when an assertion fails.
            monitor.Stop();
        }
    }

    [Fact]
    public void AnOtpProfileIsAddedFromItsUriAndItsPinChanged()
    {
        IOtpService otp = new OtpServiceImpl();
        // User bob and issuer ACME are taken from the label and from the issuer parameter.
        const string uri = "otpauth://totp/ACME:bob?secret=JBFHX9CSUMMI2IFV&issuer=ACME";

        var profile = ProfileStore.GetStored(otp.AddOtpProfile(uri, "135790"));
        Assert.Equal((ProfileType.Totp, "bob", "ACME"), (profile.Type, profile.UserId, profile.Issuer));
        // A second token of the same user and issuer gets an issuer of its own.
        Assert.Equal("ACME 1", ProfileStore.GetStored(otp.AddOtpProfile(uri, "135790")).Issuer);

        otp.ChangeOtpProfilePin(profile.SmartCardId, "135790", "246801");
        var verifier = otp.GetOtpProfilePinVerifier(profile.SmartCardId);
        // After the change, only the new PIN verifies.
        Assert.Equal((true, false), (verifier.VerifyPin("246801"), verifier.VerifyPin("135790")));
    }
}
