/*
 * Tracks keys in a KeyRepository and keeps provider keys and user-store certificates in step with
 * it. ReadAndDeleteKeys removes the certificate or pending request linked to each stored key and
 * can delete every key without prompting. KeyManager adds creation, installation and import, where
 * each step writes the key's container name and thumbprint back into the repository under its
 * identifier. CreateKey records the request's key identifier, which InstallCert or ImportP12 later
 * overwrites with the installed certificate's thumbprint.
 */
using Logger;
using SmartCardAdmin;
using ServiceApi;
using CngUtilities;
using System.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;
using static SmartCardAdmin.CertEnroll;

namespace Core
{
    public class ReadAndDeleteKeys
    {
        /// <summary>
        /// HResult that DeleteKeySilent logs as a warning rather than an error.
        /// </summary>
        private const int NteSilentContext = unchecked((int)0x80090022);

        private readonly KeyRepository _keys;

        public ReadAndDeleteKeys(KeyRepository keys) =>
            this._keys = keys;

        /// <summary>
        /// Read-only view of the same repository the class modifies.
        /// </summary>
        public IReadOnlyKeyRepository Keys => this._keys;

        public void RemoveCertificatesFromUserStore()
        {
            foreach (var key in this._keys.All())
            {
                RemoveAssociatedCertificate(key);
            }
        }

        /// <summary>
        /// Certificates are removed first, while every key is still listed; ToList takes a snapshot
        /// because the loop removes entries from the repository.
        /// </summary>
        public void RemoveAllSilent()
        {
            this.RemoveCertificatesFromUserStore();

            foreach (var key in _keys.All().ToList())
            {
                // The entry leaves the repository even if deleting the provider key then fails,
                // since deletion errors are only logged.
                this._keys.Remove(key);
                DeleteKeySilent(key);
            }
        }

        private static void DeleteKeySilent(KeyInformation keyInfo)
        {
            var locationForDeletion = keyInfo.LocationForDeletion();
            try
            {
                using var key = CngUtilities.CngUtilities.OpenCngUserKey(locationForDeletion);
                key.Delete();
            }
            catch (CryptographicException cre) when (cre.HResult == NteSilentContext) // Happens quite often for SmartCard-keys
            {
                Log.Warn($"Could not delete user key silently: {locationForDeletion}");
            }
            catch (Exception ex)
            {
                Log.Error($"Could not delete user key: {locationForDeletion}", ex);
            }
        }

        /// <summary>
        /// A thumbprint not found in the user store is treated as a pending request and removed by
        /// its subject key identifier.
        /// </summary>
        protected static void RemoveAssociatedCertificate(KeyInformation keyInfo)
        {
            var certThumb = keyInfo.AssociatedCertThumbprint;
            if (CngUtilities.CngUtilities.IsInstalledToUserStore(certThumb))
            {
                if (!CngUtilities.CngUtilities.TryRemoveFromUserStore(certThumb))
                {
                    Log.Error($"Could not remove certificate from user store: thumbprint={certThumb}");
                }
            }
            else
            {
                Enrollment.Csr.Remove(certThumb);
            }
        }
    }

    public class KeyManager : ReadAndDeleteKeys
    {
        /// <summary>
        /// A second reference to the base class's repository, since the base field is private.
        /// </summary>
        private readonly KeyRepository _keys;
        private readonly SmartCardReaderName? _readerName;

        public KeyManager(KeyRepository keys, SmartCardReaderName? readerName)
            : base(keys)
        {
            _keys = keys;
            _readerName = readerName;
        }

        /// <summary>
        /// The copy keeps the reader name, so new keys still go to the same smart card.
        /// </summary>
        public KeyManager CloneWithoutKeys() =>
            new KeyManager(this._keys.CloneWithoutKeys(), this._readerName);

        public async Task ReplaceOrAddKey(KeyInformation key)
        {
            // An existing entry for the identifier is fully removed (repository entry,
            // certificate, provider key) before the new one is recorded.
            if (this._keys.TryGet(key.Identifier, out var prevKey))
            {
                Log.Info($"Replacing key: " + prevKey.ToString());
                Log.Info($"With key     : " + key.ToString());
                await Remove(prevKey);
            }

            this._keys.Set(key.Identifier, key.ContainerName, key.AssociatedCertThumbprint);
        }

        public async Task RemoveAll()
        {
            foreach (var key in this._keys.All().ToList())
            {
                await Remove(key);
            }
        }

        /// <summary>
        /// An unknown identifier completes immediately without removing anything.
        /// </summary>
        public Task DeletePreactivationKey(KeyIdentifier keyId) =>
            this._keys.TryGet(keyId, out var keyInfo) ? Remove(keyInfo) : Task.CompletedTask;

        /// <summary>
        /// Removes the repository entry and the certificate synchronously; only the provider key
        /// deletion is returned as a task.
        /// </summary>
        private Task Remove(KeyInformation key)
        {
            this._keys.Remove(key);
            RemoveAssociatedCertificate(key);
            return PinAdmin.DeleteKey(key.LocationForDeletion());
        }

        public async Task<Enrollment.Csr> CreateKey(
            KeyIdentifier kid, string b64DerCsrTemplate, KeyTypeAndSize keyType, EnrollKeyUsages usage, KeyProtectionLevel? swKeyProtectionLevel)
        {
            Log.Info("Creating key and CSR for identifier: " + kid.ToString());

            // Only the container name prefix is used from this initialization.
            var keyInit = this._keys.InitializeKey();

            var csrArgs = new Enrollment.RequestArgs
            {
                CsrInput = b64DerCsrTemplate,
                KeyUsages = usage,
                KeyType = keyType,
                ContainerNamePrefix = keyInit.ContainerNamePrefix,
                SoftwareKeyProtectionLevel = swKeyProtectionLevel,
                ReaderName = this._readerName,
            };

            var csr = await Enrollment.CreateRequest(csrArgs);

            // Stores the request's SHA-1 key identifier as the thumbprint until a certificate is
            // installed.
            this._keys.Set(kid, csr.KeyLocation.KeyContainerName, csr.Thumbprint);

            Log.Info($"Key and CSR created: {csr}");
            return csr;
        }

        public async Task InstallCert(KeyIdentifier kid, byte[] derCert)
        {
            Log.Info($"Installing certificate for key identifier: " + kid.ToString());

            // Get expects the identifier to exist already, normally from an earlier CreateKey.
            var location = this._keys.Get(kid).LocationForInstallation();
            var installedCert = await Enrollment.InstallCertificate(derCert, location);

            // Replaces the request's key identifier with the installed certificate's thumbprint.
            this._keys.Set(kid, installedCert.KeyContainerName, installedCert.Thumbprint);
            Log.Info($"Certificate installed: {installedCert}");
        }

        public Task ImportP12Anonymous(byte[] p12, SecurePin password) =>
            this.ImportP12(KeyIdentifier.NewAnonymous(), p12, password);

        public async Task ImportP12(KeyIdentifier kid, byte[] p12, SecurePin password)
        {
            // With forceSofwareKey set, the attempt ignores the reader name and uses a software
            // key prefix.
            Task<Enrollment.InstalledCert> ImportAttempt(bool forceSofwareKey = false)
            {
                var keyInit = forceSofwareKey ? KeyRepository.InitializeSoftwareKey() : this._keys.InitializeKey();
                var readerName = forceSofwareKey ? null : this._readerName;
                var args = new PfxArgs
                {
                    Pfx = p12,
                    PfxPassword = password,
                    ContainerNamePrefix = keyInit.ContainerNamePrefix,
                };

                return Enrollment.ImportPfx(args, readerName);
            }

            Log.Trace($"Importing P12; kid={kid}");

            Enrollment.InstalledCert installedCert;

            try
            {
                installedCert = await ImportAttempt();
            }
            catch
            {
                // Only hybrid repositories retry; otherwise the original exception propagates.
                if (!this._keys.IsHybrid)
                {
                    throw;
                }

                Log.Info("Trying Hybrid P12 import to Software token.");
                // A failure of this second attempt propagates to the caller.
                installedCert = await ImportAttempt(forceSofwareKey: true);
            }

            this._keys.Set(kid, installedCert.KeyContainerName, installedCert.Thumbprint);
            Log.Trace($"P12 imported: {installedCert}");
        }
    }
}
