/*
 * Gives static access to profiles: stored ones persisted through PersistentSettings under their
 * SmartCardId, and temporary ones held by SmartCardProfiles. Each stored record is rebuilt through
 * ProfileMetadata.Create on every read. Failed loads are skipped, and records of deprecated types
 * are deleted as a side effect of reading them. Lookup by SmartCardId reads one record, while
 * lookup by ProfileId loads and scans all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CngUtilities;
using Logger;
using personalx.Settings;
using ServiceApi;

namespace Core
{
    public static class ProfileStore
    {
        public static void Store(ProfileMetadata p)
        {
            PersistentSettings.Instance.StoreProfile(p.SmartCardId, p.GetRecord());
        }

        /// <summary>
        /// Keys go first, then the token, then the record; if DeleteToken throws, the record stays.
        /// </summary>
        public static async Task RemoveAll(ProfileMetadata p)
        {
            p.ReadAndDeleteKeys().RemoveAllSilent();
            await p.DeleteToken();
            PersistentSettings.Instance.RemoveProfile(p.SmartCardId);
        }

        public static IEnumerable<ProfileMetadata> Stored()
        {
            // Lazy: every enumeration re-reads settings and can remove deprecated records.
            return PersistentSettings.Instance.GetSmartCardIds()
                .Select(id => TryGetStored(id, out var p) ? p : null)
                .Where(p => p != null)!;
        }

        public static IEnumerable<ProfileMetadata> Temporary()
        {
            return SmartCardProfiles.Instance().Profiles().OfType<ProfileMetadata>();
        }

        public static IEnumerable<ProfileMetadata> All()
        {
            return Stored().Concat(Temporary());
        }

        public static ProfileMetadata GetStored(ProfileId profileId)
        {
            if (!TryGetStored(profileId, out var p))
                throw new ArgumentException($"Stored profile not found from profile ID: {profileId}");
            return p!;
        }

        public static ProfileMetadata GetStored(SmartCardId smartCardId)
        {
            // Unlike TryGetStored, exceptions from Create are not caught here, so a deprecated
            // record throws and is not removed.
            if (!PersistentSettings.Instance.TryGetProfile(smartCardId, out var p))
                throw new ArgumentException($"Stored profile not found from smart card ID: {smartCardId}");
            return ProfileMetadata.Create(p);
        }

        public static bool TryGetStored(ProfileId? profileId, SmartCardId? smartCardId, out ProfileMetadata? profile)
        {
            profile = null;
            // The profile ID is tried first; the smart card ID is used only if the profile ID is
            // absent or not found.
            return (profileId != null && TryGetStored((ProfileId)profileId, out profile)) ||
                   (smartCardId != null && TryGetStored((SmartCardId)smartCardId, out profile));
        }

        public static bool TryGetStored(ProfileId profileId, out ProfileMetadata? profile)
        {
            // Loads every stored profile to compare IDs.
            profile = Stored().FirstOrDefault(p => Equals(p.ProfileId, profileId));
            return profile != null;
        }

        public static bool TryGetStored(SmartCardId smartCardId, out ProfileMetadata? profile)
        {
            profile = null;
            if (!PersistentSettings.Instance.TryGetProfile(smartCardId, out var p)) return false;
            try
            {
                profile = ProfileMetadata.Create(p);
            }
            catch (ProfileTypeDeprecatedException e)
            {
                Log.Warn($"Profile type {e.Deprecated} is deprecated; will remove profile.");
                // The deprecated record is deleted and the lookup reports false.
                PersistentSettings.Instance.RemoveProfile(smartCardId);
            }
            catch (Exception e)
            {
                // Any other load failure is logged and reported as not found, leaving the record
                // in place.
                Log.Error("Could not load profile", e);
            }

            return profile != null;
        }

        public static void VerifyNotAssociated(CertificateThumbprint thumb)
        {
            // Checks stored profiles only; temporary profiles are not considered.
            if (Stored().Any(p => p.Keys.All().Any(k => Equals(k.AssociatedCertThumbprint, thumb))))
                throw new ServiceApiException(ErrorDetail.CertificateAlreadyUsedInAnotherProfile);
        }

        public static List<CertificateInformationModel> GetCertificatesForSignAuth(CertFilterfun filter)
        {
            Log.Info("Filtering certificates for Sign/Auth");
            var returnCertificates = new List<CertificateInformationModel>();
            // Stored profiles come before temporary ones; a certificate associated with two
            // profiles is added once for each profile whose filter passes.
            foreach (IProfileInfo profil in All())
            {
                foreach (var certKeyPair in profil.GetAssociatedCertificates())
                {
                    var passFilter = filter(certKeyPair.Certificate,
                        new CertFilterInput(profil, certKeyPair.KeyInformation));
                    Log.Info($"Filter result for {certKeyPair.Certificate.Thumbprint} in profile {profil.DisplayName}: {passFilter}");
                    if (passFilter)
                        returnCertificates.Add(certKeyPair);
                }
            }

            return returnCertificates;
        }
    }
}
