/*
 * Creates a new private key in a CNG provider (smart card or software) together with a PKCS#10
 * request for it, installs issued certificates for that key, and imports PFX files. CreateRequest
 * picks the algorithm and the key storage, prompting for a card PIN before it moves the blocking
 * key work to the thread pool. CreateCsrWithPrivateKey decodes a template request, creates and
 * finalizes a persisted key, and encodes a fresh request that reuses only the template's subject,
 * hash algorithm and extensions. The returned Csr carries the key's location and a SHA-1 key
 * identifier, which Csr.Remove later uses to find the pending request. InstallCertificate unlocks
 * the key at a given location before installing the issued response.
 */
using CERTENROLLLib;
using CngUtilities;
using Logger;
using PInvoke;
using ServiceApi;
using SmartCardAdmin;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Windows.Security.Cryptography.Certificates;
using static PInvoke.NCrypt;
using static SmartCardAdmin.CertEnroll;

namespace Core
{
    public static class Enrollment
    {
        /// <summary>
        /// Inputs for CreateRequest: a non-null ReaderName selects the smart-card provider and a
        /// PIN prompt, otherwise the software provider is used with SoftwareKeyProtectionLevel.
        /// </summary>
        public readonly struct RequestArgs
        {
            /// <summary>
            /// Base64 PKCS#10 template; its signature is checked, and only its subject, hash
            /// algorithm and extensions reach the new request.
            /// </summary>
            public string CsrInput { get; init; }

            public EnrollKeyUsages KeyUsages { get; init; }

            public KeyTypeAndSize KeyType { get; init; }

            /// <summary>
            /// Prefix for the new key name; it may be null, and the name is cut to the provider's
            /// maximum length.
            /// </summary>
            public string ContainerNamePrefix { get; init; }

            public KeyProtectionLevel? SoftwareKeyProtectionLevel { get; init; }

            public SmartCardReaderName? ReaderName { get; init; }
        }

        public readonly struct Csr
        {
            /// <summary>
            /// Only the thumbprint is computed here; Request and KeyLocation are expected to come
            /// from an object initializer, as CreateCsrWithPrivateKey supplies them.
            /// </summary>
            public Csr(CX509CertificateRequestPkcs10 req)
            {
                Request = null;
                KeyLocation = default;
                Thumbprint = CreateThumbprint(req);
            }

            public string Request { get; init; }

            public CertificateThumbprint Thumbprint { get; }

            public KeyLocation KeyLocation { get; init; }

            public override string ToString() =>
                $"{KeyLocation}; {nameof(Request)}={Request}";

            /// <summary>
            /// Hashes the request's public key with SHA-1 and returns it as hex without line
            /// breaks, the form Remove passes to FindBySubjectKeyIdentifier.
            /// </summary>
            private static CertificateThumbprint CreateThumbprint(CX509CertificateRequestPkcs10 req)
            {
                var encoding = EncodingType.XCN_CRYPT_STRING_HEXRAW | EncodingType.XCN_CRYPT_STRING_NOCRLF;

                // KeyIdentifierHashAlgorithm.SKIHashSha1 will use SHA-1 hash for computing the public key ID.
                return CertificateThumbprint.FromString(req.PublicKey.ComputeKeyIdentifier(KeyIdentifierHashAlgorithm.SKIHashSha1, encoding));
            }

            /// <summary>
            /// Deletes the pending request certificate whose subject key identifier matches; a
            /// missing entry is a no-op, and any error is logged and swallowed.
            /// </summary>
            public static void Remove(CertificateThumbprint thumb)
            {
                try
                {
                    using var store = CngUtilities.CngUtilities.OpenUserRequestStore(OpenFlags.ReadWrite);
                    var cert = store.Certificates.Find(X509FindType.FindBySubjectKeyIdentifier, thumb.ToString(), false).FirstOrDefault();
                    if (cert != null)
                    {
                        store.Remove(cert);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Could not remove CSR from user REQUEST store: SKI={thumb}", ex);
                }
            }
        }

        private readonly struct KeyStorage
        {
            public KeyProviderName ProviderName { get; init; }

            public SmartCardReaderName? ReaderName { get; init; }

            public SecurePin Pin { get; init; }

            public KeyProtectionLevel? ProtectionLevel { get; init; }

            /// <summary>
            /// Smart-card mode is decided by ReaderName alone, so ProviderName and ReaderName must
            /// be set together, as CreateRequest does.
            /// </summary>
            public bool IsSmartCard => this.ReaderName != null;
        }

        private readonly struct KeyAlgorithm
        {
            public string NCryptName { get; init; }

            public uint Size { get; init; }
        }

        public readonly struct InstalledCert
        {
            public InstalledCert(X509Certificate2 cert, KeyContainerName containerName)
            {
                Thumbprint = CertificateThumbprint.FromString(cert.Thumbprint);
                KeyContainerName = containerName;
                Subject = cert.Subject;
            }

            public CertificateThumbprint Thumbprint { get; }

            public KeyContainerName KeyContainerName { get; }

            public string Subject { get; }

            public override string ToString() =>
                $"{nameof(Subject)}={this.Subject}; {nameof(Thumbprint)}={this.Thumbprint}; {nameof(KeyContainerName)}={this.KeyContainerName}";
        }

        public static async Task<Csr> CreateRequest(RequestArgs args)
        {
            // Example: Rsa3k gives NCrypt algorithm "RSA" with 3072 bits; any other enum value
            // throws before a PIN prompt or key creation.
            var algo = args.KeyType switch
            {
                KeyTypeAndSize.Rsa2k => new KeyAlgorithm { NCryptName = "RSA", Size = 2048 },
                KeyTypeAndSize.Rsa3k => new KeyAlgorithm { NCryptName = "RSA", Size = 3072 },
                KeyTypeAndSize.Rsa4k => new KeyAlgorithm { NCryptName = "RSA", Size = 4096 },
                _ => throw new Exception("Unknown key type: " + args.KeyType),
            };

            // The PIN prompt is awaited here on the caller's context, before the key work moves to
            // the thread pool.
            var keyStorage = args.ReaderName is { } readerName ?
                new KeyStorage
                {
                    ProviderName = KeyProviderNames.Sc,
                    ReaderName = readerName,
                    Pin = await GetCardPin(readerName),
                } :
                new KeyStorage
                {
                    ProviderName = KeyProviderNames.Sw,
                    ProtectionLevel = args.SoftwareKeyProtectionLevel,
                };

            // Key generation and request encoding block, so they run on a pool thread.
            return await Task.Run(() => CreateCsrWithPrivateKey(args, algo, keyStorage));
        }

        private static Task<SecurePin> GetCardPin(SmartCardReaderName readerName) =>
            PinAdmin.PromptUserForPin(PinAdmin.SmartCardPinId.Default(readerName));

        private static Csr CreateCsrWithPrivateKey(RequestArgs args, KeyAlgorithm keyAlgo, KeyStorage keyStorage)
        {
            string NewKeyName(string prefix, uint maxLen)
            {
                // Example: prefix "abc" plus the 32 hex digits of a GUID gives 35 characters; with
                // a maximum of 32 the last three GUID digits are dropped. A null prefix leaves
                // just the GUID.
                var longKeyName = (prefix ?? string.Empty) + Guid.NewGuid().ToString("N");
                return longKeyName[..Math.Min(longKeyName.Length, (int)maxLen)];
            }

            // The Sdk REQUEST cert will use SKI v3 - and therefore the browser can't find the cert anymore.
            // Also Sdk's REQUEST cert will always activate the SW-CSP key-store, regardless of the keyStorage.ProviderName - causing invalid Pin errors during cert installation.
            // We want the SKI v2, because it will use a SHA-1 of the public key, matching the SHA-1 of the issued certificate - finding and removal becomes easy
            CX509CertificateRequestPkcs10 sdkReq = new();

            // To ensure that we don't use other extensions than our own - we read from the CSR and copy the only wanted attribute.
            sdkReq.InitializeDecode(args.CsrInput, EncodingType.XCN_CRYPT_STRING_BASE64);
            // Verifies the template's signature before any of its fields are copied.
            sdkReq.CheckSignature(Pkcs10AllowedSignatureTypes.AllowedKeySignature);

            // A second, empty request that will be bound to the newly created key instead of the
            // template's.
            var universalReq = new CX509CertificateRequestPkcs10();
            universalReq.Initialize(X509CertificateEnrollmentContext.ContextUser);

            // Declared outside the try so the finally block can lock and dispose the key even when
            // a later step fails.
            SafeKeyHandle key = null;
            try
            {
                var providerName = keyStorage.ProviderName;
                using var prov = PInvoke.NCrypt.NCryptOpenStorageProvider(providerName.ToString(), default);
                if (keyStorage.ReaderName is { } v)
                {
                    // A smartcard requires explicitly setting the reader name.
                    CngUtilities.CngUtilities.SetSmartCardReader(prov, v);
                }

                // The provider reports its maximum key name length as a 4-byte unsigned integer.
                var maxNameLen = BitConverter.ToUInt32(NCryptGetProperty(prov, "Max Name Length", 0));
                string keyName = NewKeyName(args.ContainerNamePrefix, maxNameLen);
                // The key now exists in the provider, but its properties can still be set until
                // NCryptFinalizeKey runs.
                NCryptCreatePersistedKey(prov, out key, keyAlgo.NCryptName, keyName, LegacyKeySpec.AT_NONE, NCryptCreatePersistedKeyFlags.None).ThrowOnError();

                var kpa = new CngUtilities.CngUtilities.KeyPropertyAccess(key, keyStorage.IsSmartCard);

                kpa.Persist("Export Policy", NCryptProperty.NoExportPolicyBytes()); // Set export policy BEFORE finalizing the key

                // Key usages come from the caller, so the key carries only the usages that were
                // asked for.
                kpa.Persist("Key Usage", NCryptProperty.KeyUsagesBytes(args.KeyUsages));

                // Matches the length of the certificates itself
                kpa.Persist("Length", NCryptProperty.KeyLengthBytes(keyAlgo.Size));

                // If software protected - enable the GUI if supported.
                if (keyStorage.ProtectionLevel is { } level)
                {
                    kpa.Persist("UI Policy", NCryptProperty.UiPolicyBytes(level));
                }

                // For a smart card the PIN has to be applied before finalizing, because
                // finalization runs with the silent flag and must not prompt.
                if (keyStorage.IsSmartCard)
                {
                    SecurePin.UnlockCngKey(key, keyStorage.Pin);
                }

                var flags = keyStorage.IsSmartCard ? NCryptFinalizeKeyFlags.NCRYPT_SILENT_FLAG : NCryptFinalizeKeyFlags.None;
                NCryptFinalizeKey(key, flags).ThrowOnError();

                // Points the request's private key at the finalized key by provider and unique
                // container name and opens it, so the request is signed with that key.
                universalReq.PrivateKey.ProviderName = keyStorage.ProviderName.ToString();
                universalReq.PrivateKey.ContainerName = kpa.GetUniqueName();
                universalReq.PrivateKey.Open();
                universalReq.Subject = sdkReq.Subject;
                universalReq.HashAlgorithm = sdkReq.HashAlgorithm;
                // Copies the template's extensions as they are; the suppression below keeps the
                // encoder from adding to them.
                universalReq.X509Extensions.AddRange(sdkReq.X509Extensions);

                // Stops the request from adding more to the 2.5.29.37 extension
                universalReq.SuppressDefaults = true;
                universalReq.Encode();

                var univEnroll = new CX509Enrollment();
                univEnroll.InitializeFromRequest(universalReq);
                univEnroll.CertificateFriendlyName = string.Empty; // we don't want a friendly name
                // The request is emitted as Base64 without line breaks and becomes Csr.Request.
                var requestString = univEnroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64 | EncodingType.XCN_CRYPT_STRING_NOCRLF);

                // Container and provider names are read back from the opened key and stored as an
                // Exchange-purpose KeyLocation.
                var keyContainer = KeyContainerName.FromString(universalReq.PrivateKey.UniqueContainerName);
                var providerName2 = KeyProviderName.FromString(universalReq.PrivateKey.ProviderName);

                return new Csr(universalReq)
                {
                    Request = requestString,
                    KeyLocation = new(
                        KeyPurpose.Exchange,
                        keyContainer,
                        providerName2)
                };
            }
            catch (Exception ex)
            {
                Log.Error("Failed to create CSR: ", ex);
                // Rethrown after logging, so callers still see the original exception.
                throw;
            }
            finally
            {
                // Only a created, valid smart-card key was unlocked; key stays null if opening the
                // provider or creating the key failed.
                if (keyStorage.IsSmartCard && key != null && !key.IsInvalid)
                {
                    SecurePin.LockCngKey(key);
                }

                key?.Dispose();
            }
        }

        public static async Task<InstalledCert> InstallCertificate(byte[] asn1Certificate, KeyLocation keyLocation)
        {
            // The unlock handle stays alive until the method returns, which covers the
            // installation below.
            using var unlocked = await PinAdmin.Unlock(keyLocation);

            // CX509Enrollment.Install just does a blocking call to COM and the UI thread is also waiting for this finish.
            // Therefore the software keyProtection dialog cannot show up, and the installation will never come to an end.
            // We run it in a separate ThreadPool thread instead.
            await Task.Run(() =>
            {
                var universalEnroll = new CX509Enrollment();

                universalEnroll.Initialize(X509CertificateEnrollmentContext.ContextUser);

                // AllowUntrustedCertificate lets the response install even when its chain is not
                // trusted; the DER bytes are passed as Base64.
                universalEnroll.InstallResponse(
                    InstallResponseRestrictionFlags.AllowUntrustedCertificate,
                    Convert.ToBase64String(asn1Certificate),
                    EncodingType.XCN_CRYPT_STRING_BASE64,
                    null);
            });

            // The thumbprint and subject come from the same bytes that were installed.
            var installedCert = new X509Certificate2(asn1Certificate);
            return new InstalledCert(installedCert, keyLocation.KeyContainerName);
        }

        public static async Task<InstalledCert> ImportPfx(PfxArgs args, SmartCardReaderName? readerName)
        {
            // Parsing fails here on a wrong password, before any store is changed.
            using var targetCert = new X509Certificate2(args.Pfx, args.PfxPassword.ToSecureString());

            var targetThumb = CertificateThumbprint.FromString(targetCert.Thumbprint);
            // A certificate with the same thumbprint already in the user store must be removed
            // first; if removal fails, the import stops.
            if (CngUtilities.CngUtilities.IsInstalledToUserStore(targetThumb) && !CngUtilities.CngUtilities.TryRemoveFromUserStore(targetThumb))
            {
                throw new Exception($"PFX import failed: could not remove the cert {targetThumb} from user store");
            }

            string keyContainerName;
            if (readerName != null)
            {
                // The smart-card path prompts for the card PIN before importing.
                keyContainerName = CertEnroll.ImportPfxToSmartCardStore(args, readerName.ToString(), await GetCardPin(readerName.Value));
            }
            else
            {
                // Software keys from a PFX are always imported with
                // ProtectionLevel.ForcedPassword.
                keyContainerName = CertEnroll.ImportPfxToSoftwareStore(args, ProtectionLevel.ForcedPassword);
            }

            var kc = KeyContainerName.FromString(keyContainerName);
            return new InstalledCert(targetCert, kc);
        }
    }
}
