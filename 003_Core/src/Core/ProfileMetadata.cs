/*
 * Holds one profile's identity, issuer, key list, optional smart card binding and OTP data. It
 * round-trips through a string-keyed record: GetRecord writes the keys, and Create picks the class
 * by stored type before Recall reads the same keys back. Other factories build provisioned stored
 * profiles, local OTP profiles and temporary profiles for a card in a reader. A temporary profile
 * is filled in later through SetSmartCardInfo and SetSmartCardCertificates. Token provisioning,
 * deletion and reader resolution go through virtual Impl methods that the subclasses chosen by the
 * factories can override.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CngUtilities;
using Fenbebex;
using personalx.Settings;
using ServiceApi;

namespace Core
{
    public class ProfileMetadata : ITemporaryProfile, IProfileInfo
    {
        /// <summary>
        /// While null, GetAvailableOperations derives the operations from Type and _deleteDisabled;
        /// temporary profiles set it explicitly.
        /// </summary>
        private AvailableOperations? _availableOperations;
        private bool _deleteDisabled;
        private SmartCardGuid? _smartCardGuid;
        private SmartCardReaderName? _smartCardReaderName;
        private KeyRepository _keys;
        
        /// <summary>
        /// Stays empty until card certificates are loaded; while empty, GetAssociatedCertificates
        /// searches the user store instead.
        /// </summary>
        private System.Security.Cryptography.X509Certificates.X509Certificate2Collection _smartCardCertificates = new();

        public ProfileType Type { get; private set; }
        public SmartCardId SmartCardId { get; private set; }
        public ProfileId ProfileId { get; private set; }
        public string? DisplayName { get; private set; }
        public string? UserId { get; private set; }
        public string? Issuer { get; private set; }
        public DateTime Activated { get; private set; }
        public SmartCardType? TemporaryCardType { get; private set; }
        /// <summary>
        /// Nullable ToString yields an empty string, not null, when no card is claimed.
        /// </summary>
        public string? CardDisplayGuid => _smartCardGuid.ToString();
        public string? ReaderDisplayName => _smartCardReaderName.ToString();
        public bool HasPendingCertificates { get; private set; }
        public Uri? BoxUri { get; set; }
        public string? Token { get; set; }
        public string? OtpUri { get; set; }
        public string? OtpProtectedSecret { get; set; }

        /// <summary>
        /// Replaces any earlier binding; leaving readerName null makes the base
        /// ResolveSmartCardReaderNameImpl throw later.
        /// </summary>
        public void ClaimToken(SmartCardGuid guid, SmartCardReaderName? readerName = null)
        {
            _smartCardGuid = guid;
            _smartCardReaderName = readerName;
        }

        public IReadOnlyKeyRepository Keys => _keys;

        public ReadAndDeleteKeys ReadAndDeleteKeys()
        {
            return new ReadAndDeleteKeys(_keys);
        }

        /// <summary>
        /// The reader name is resolved only for a profile bound to a card, and that resolution can
        /// throw; unbound profiles get a KeyManager with no reader.
        /// </summary>
        public async Task<KeyManager> ManageKeys()
        {
            return _smartCardGuid.HasValue
                ? new KeyManager(_keys, await ResolveSmartCardReaderName())
                : new KeyManager(_keys, null);
        }

        protected ProfileMetadata(ProfileType type)
        {
            Type = type;
            _keys = new KeyRepository(type);
            // Recall overwrites this with the stored activation time when loading.
            Activated = DateTime.Now;
        }

        protected ProfileMetadata(ProfileType type, NewProfileProvMessage msg) : this(type)
        {
            ProfileId = msg.ProfileId;
            SmartCardId = msg.SmartCardId;
            UserId = msg.UserId;
            Issuer = msg.ServerName;
            DisplayName = msg.Name;
            _deleteDisabled = msg.DesktopEx.DeleteDisabled;
        }

        protected virtual Task ProvideTokenImpl(NewProfileProvMessage msg)
        {
            return Task.CompletedTask;
        }

        protected virtual Task DeleteTokenImpl(SmartCardGuid guid)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The base check requires the stored reader to report the same card GUID as the claimed
        /// one: no reader name gives InvalidOperationException, and a mismatched card gives
        /// ServiceApiException.
        /// </summary>
        protected virtual Task<SmartCardReaderName> ResolveSmartCardReaderNameImpl(SmartCardGuid guid)
        {
            if (_smartCardReaderName == null) throw new InvalidOperationException("Profile has no smart card reader name");
            var name = (SmartCardReaderName)_smartCardReaderName;
            if (!Equals(SmartCardToken.GetSmartCardGuid(name), guid))
            {
                throw new ServiceApiException(ErrorDetail.AssociatedTokenOrCardNotFound);
            }

            return Task.FromResult(name);
        }

        public Task ProvideToken(NewProfileProvMessage msg)
        {
            return ProvideTokenImpl(msg);
        }

        public Task DeleteToken()
        {
            // Profiles without a card GUID have no token to delete, so this completes at once.
            return _smartCardGuid == null ? Task.CompletedTask : DeleteTokenImpl((SmartCardGuid)_smartCardGuid);
        }

        public Task<SmartCardReaderName> ResolveSmartCardReaderName()
        {
            return _smartCardGuid == null
                ? throw new InvalidOperationException("Profile has no smart card GUID")
                : ResolveSmartCardReaderNameImpl((SmartCardGuid)_smartCardGuid);
        }

        public IDictionary<string, object> GetRecord()
        {
            // Recall reads back every key written here, so both lists must stay in step. Absent
            // strings are stored as null, Type as its integer value, and Activated in invariant
            // culture.
            Dictionary<string, object> record = new Dictionary<string, object>
            {
                { "Id", ProfileId.ToString() },
                { "UserId", UserId! },
                { "SmartCardId", SmartCardId.ToString() },
                { "BoxUri", BoxUri?.ToString()! },
                { "Token", Token! },
                { "DisplayName", DisplayName! },
                { "Type", (int)Type },
                { "Issuer", Issuer! },
                { "Activated", Activated.ToString(CultureInfo.InvariantCulture) },
                { "KeyList", _keys.Serialized() },
                { "DeleteDisabled", _deleteDisabled.ToString() }
            };
            // Absent card GUID or reader name is written as null, which ReadOptional turns back
            // into no value.
            record.Add("CardIdentifier", _smartCardGuid?.ToString()!);
            record.Add("ReaderName", _smartCardReaderName?.ToString()!);
            record.Add("OtpUri", OtpUri!);
            record.Add("OtpProtectedSecret", OtpProtectedSecret!);
            return record;
        }

        private static T ToEnum<T>(object o)
        {
            // Converts the stored integral value to the enum, so a stored 2 becomes the
            // ProfileType member with value 2.
            return (T)Enum.ToObject(typeof(T), o);
        }

        private void Recall(IDictionary<string, object> record)
        {
            DateTime ToDateTime(string? s)
            {
                // A missing or unparsable date falls back to the Unix epoch instead of failing the
                // load.
                if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    return DateTime.UnixEpoch;
                return d;
            }

            T? ReadOptional<T>(string key, Func<string, T> parse) where T : struct
            {
                // Only a string value is parsed; null or any other stored type gives no value.
                return record[key] is string v ? parse(v) : null;
            }

            ProfileId = ProfileId.FromString((record["Id"] as string)!);
            UserId = record["UserId"] as string;
            SmartCardId = SmartCardId.FromString((record["SmartCardId"] as string)!);
            var uri = (record["BoxUri"] as string)!;
            // A null or empty URI string means no box URI.
            BoxUri = string.IsNullOrEmpty(uri) ? null : new Uri((string)uri);
            Token = record["Token"] as string;
            DisplayName = record["DisplayName"] as string;
            Type = ToEnum<ProfileType>(record["Type"]);
            Issuer = record["Issuer"] as string;
            Activated = ToDateTime(record["Activated"] as string);
            // Replaces the empty repository from the constructor with one rebuilt from the
            // serialized key list.
            _keys = new KeyRepository(Type, record["KeyList"] as string);
            // Accepts the "True"/"False" text that GetRecord writes.
            _deleteDisabled = Convert.ToBoolean(record["DeleteDisabled"]);
            _smartCardGuid = ReadOptional("CardIdentifier", v => SmartCardGuid.FromString(v));
            _smartCardReaderName = ReadOptional("ReaderName", v => SmartCardReaderName.FromString(v));
            OtpUri = record["OtpUri"] as string;
            OtpProtectedSecret = record["OtpProtectedSecret"] as string;
        }

        public static ProfileMetadata Create(IDictionary<string, object> record)
        {
            var type = ToEnum<ProfileType>(record["Type"]);
            // Arms are tried in order, so a type matching IsMicrosoftVscType is caught before the
            // later arms. Unmatched deprecated types throw ProfileTypeDeprecatedException, which
            // ProfileStore handles by removing the record; other types throw ArgumentException.
            ProfileMetadata p = type switch
            {
                _ when type.IsMicrosoftVscType() => new VscProfileMetadata(type),
                ProfileType.Sw => new ProfileMetadata(type),
                ProfileType.NextVsc => new NextVscProfileMetadata(),
                _ when type.IsOtpType() => new ProfileMetadata(type),
                _ => type.IsDeprecatedAsStoredType() ? throw new ProfileTypeDeprecatedException(type) :
                    throw new ArgumentException($"Can not create profile for unknown type: {type}")
            };
            // Recall then overwrites every field, Type included, from the record.
            p.Recall(record);
            return p;
        }

        public static ProfileMetadata CreateStoredProfile(NewProfileProvMessage msg)
        {
            var type = msg.Storage;
            // Only these four storage types can be provisioned; Vsc and Hybrid share
            // VscProfileMetadata with a different Type.
            return type switch
            {
                ProfileType.Vsc => new VscProfileMetadata(ProfileType.Vsc, msg),
                ProfileType.Hybrid => new VscProfileMetadata(ProfileType.Hybrid, msg),
                ProfileType.NextVsc => new NextVscProfileMetadata(msg),
                ProfileType.Sw => new ProfileMetadata(ProfileType.Sw, msg),
                _ => throw new ArgumentException(
                    $"Provisioning stored profile is not supported for profile type: {type}")
            };
        }

        public static ProfileMetadata CreateOtpProfile(ProfileType type, string userId, string issuer, string otpUri,
            string otpSecret)
        {
            // The user ID doubles as the display name.
            var p = CreateLocalProfile(type, userId, issuer, userId);
            p.OtpUri = otpUri;
            p.OtpProtectedSecret = otpSecret;
            return p;
        }

        private static ProfileMetadata CreateLocalProfile(ProfileType type, string userId, string issuer,
            string displayName)
        {
            // One fresh GUID string serves as both SmartCardId and ProfileId.
            var uuid = Guid.NewGuid().ToString();
            return new ProfileMetadata(type)
            {
                SmartCardId = SmartCardId.FromString(uuid),
                ProfileId = ProfileId.FromString(uuid),
                UserId = userId,
                Issuer = issuer,
                DisplayName = displayName
            };
        }

        AvailableOperations IProfileInfo.GetAvailableOperations()
        {
            // Defaults: delete unless the record disabled it, change PIN for every type except Sw,
            // and import only for Vsc.
            return _availableOperations ?? new AvailableOperations
            {
                DeleteProfile = !_deleteDisabled,
                ChangePin = Type != ProfileType.Sw,
                Import = Type == ProfileType.Vsc
            };
        }

        IEnumerable<CertificateInformationModel> IProfileInfo.GetAssociatedCertificates()
        {
            // Keys whose associated thumbprint is not found among these certificates are skipped
            // rather than reported.
            var certs = _smartCardCertificates.Any() ? _smartCardCertificates : CngUtilities.CngUtilities.GetUserStoreCertificates();
            var result = new List<CertificateInformationModel>();
            foreach (var keyInfo in Keys.All())
            {
                if (!CngUtilities.CngUtilities.TryGetCertificate(certs, keyInfo.AssociatedCertThumbprint, out var cert))
                    continue;
                result.Add(new CertificateInformationModel(keyInfo, cert));
            }

            return result;
        }

        public static ITemporaryProfile CreateTemporaryProfile(SmartCardType cardType, SmartCardReaderName readerName)
        {
            // Known card types get a display label; any other type uses its enum name.
            var cardTypeName = cardType switch
            {
                SmartCardType.CardOS => "CardOS",
                SmartCardType.Gemalto => "Thales",
                SmartCardType.JCOP3 => "NXP JCOP3",
                SmartCardType.Yubi => "YubiKey",
                _ => cardType.ToString()
            };
            
            // A YubiKey becomes a Yubi profile and every other card an Sc profile, with an empty
            // user ID and the reader name as issuer.
            var p = CreateLocalProfile(cardType == SmartCardType.Yubi
                    ? ProfileType.Yubi : ProfileType.Sc,
                string.Empty, readerName.ToString(), cardTypeName);
            p.TemporaryCardType = cardType;
            p._smartCardReaderName = readerName;
            // Stays true until SetSmartCardCertificates runs.
            p.HasPendingCertificates = true;
            // Default operations until SetSmartCardInfo supplies the card's own.
            p._availableOperations = new AvailableOperations();
            return p;
        }

        /// <summary>
        /// Throws InvalidOperationException from Value if no reader name is set; temporary profiles
        /// always set one.
        /// </summary>
        SmartCardReaderName ITemporaryProfile.ReaderName => _smartCardReaderName!.Value;

        void ITemporaryProfile.SetSmartCardInfo(SmartCardInfo info)
        {
            _smartCardGuid = info.Guid;
            _availableOperations = info.AvailableOperations;
        }

        void ITemporaryProfile.SetSmartCardCertificates(
            CngUtilities.CngUtilities.SmartCardCertificates certsFromCard)
        {
            // Builds a fresh key set with no keys and registers each card certificate anonymously
            // under its container. _keys and _smartCardCertificates are swapped only after the
            // loop.
            var keys = _keys.CloneWithoutKeys();
            var certs = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
            foreach (var (cert, containerName) in certsFromCard)
            {
                keys.AddAnonymous(containerName, CertificateThumbprint.FromString(cert.Thumbprint));
                certs.Add(cert);
            }

            _keys = keys;
            _smartCardCertificates = certs;
            HasPendingCertificates = false;
        }
    }
}
