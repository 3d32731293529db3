using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using static SmartCardAdmin.CSC_NativeMethods;

namespace SmartCardAdmin
{
    public sealed class CertEnroll
    {
        /// <summary>
        /// PFX bytes, password, container name prefix and friendly name used to enrol a
        /// certificate.
        /// </summary>
        public sealed class PfxArgs
        {
            public byte[] Pfx { get; set; }
            public SecurePin PfxPassword { get; set; }
            public string ContainerNamePrefix { get; set; }
            public string FriendlyName { get; set; }
        };
        /// <summary>
        /// Key protection applied to the enrolled key; the values are passed on as stored numbers,
        /// so keep them fixed.
        /// </summary>
        public enum ProtectionLevel
        {
            NoProtection = 0x0,
            OptionalPassword = 0x1,
            ForcedPassword = 0x2
        };
        public CertEnroll()
        {
        }

        private const string SmartCardKsp = "Microsoft Smart Card Key Storage Provider";
        private const string SoftwareKsp = "Microsoft Software Key Storage Provider";

        /// <summary>
        /// A card's key container name holds at most 39 characters.
        /// </summary>
        private const int MaxContainerNameLength = 39;

        /// <summary>
        /// NCRYPT_UI_POLICY: version 1, the protection flags (the ProtectionLevel values) and three
        /// optional strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct UiPolicy
        {
            public int dwVersion, dwFlags;
            public IntPtr pszCreationTitle, pszFriendlyName, pszDescription;
        }

        /// <summary>
        /// Imports the PFX's private key onto the card in reader (unlocked with cardPin) and its
        /// certificate into the user's store; returns the key's unique container name.
        /// </summary>
        public static string ImportPfxToSmartCardStore(PfxArgs args, string reader, SecurePin cardPin) =>
            ImportPfx(args, SmartCardKsp, reader, key => SecurePin.UnlockCngKey(key, cardPin));

        /// <summary>
        /// Imports the PFX's private key into the software key store with the given protection
        /// and its certificate into the user's store; returns the key's unique container name.
        /// </summary>
        public static unsafe string ImportPfxToSoftwareStore(PfxArgs args, ProtectionLevel level) =>
            ImportPfx(args, SoftwareKsp, null, key =>
            {
                var policy = new UiPolicy { dwVersion = 1, dwFlags = (int)level };
                Check(NCryptSetProperty(key, "UI Policy", &policy, sizeof(UiPolicy), 0), "NCryptSetProperty(UI Policy)");
            });

        /// <summary>
        /// Creates a persisted key named after the prefix from the PFX's RSA private key, lets
        /// beforeFinalize set what must be set before the key is finalized, and installs the
        /// certificate with that key in CurrentUser\My.
        /// </summary>
        private static unsafe string ImportPfx(PfxArgs args, string provider, string? reader, Action<SafeNCryptKeyHandle> beforeFinalize)
        {
            using var cert = LoadPfx(args);
            using var pfxKey = cert.GetRSAPrivateKey() ?? throw new CryptographicException("The PFX holds no RSA private key");
            var blob = RsaPrivateBlob(pfxKey.ExportParameters(true));
            try
            {
                Check(NCryptOpenStorageProvider(out var prov, provider, 0), "NCryptOpenStorageProvider");
                using (prov)
                {
                    if (reader != null)
                    {
                        fixed (char* r = reader)
                        {
                            Check(NCryptSetProperty(prov, "SmartCardReader", r, (reader.Length + 1) * sizeof(char), 0), "NCryptSetProperty(SmartCardReader)");
                        }
                    }
                    var name = (args.ContainerNamePrefix ?? string.Empty) + Guid.NewGuid().ToString("N");
                    Check(NCryptCreatePersistedKey(prov, out var key, "RSA", name[..Math.Min(name.Length, MaxContainerNameLength)], 0, 0), "NCryptCreatePersistedKey");
                    using (key)
                    {
                        fixed (byte* b = blob)
                        {
                            Check(NCryptSetProperty(key, "RSAPRIVATEBLOB", b, blob.Length, 0), "NCryptSetProperty(RSAPRIVATEBLOB)");
                        }
                        beforeFinalize(key);
                        try
                        {
                            // A card key finalizes silently: without a valid PIN it fails instead of prompting.
                            Check(NCryptFinalizeKey(key, reader != null ? NCRYPT_SILENT_FLAG : 0), "NCryptFinalizeKey");
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                SecurePin.LockCngKey(key);
                            }
                        }
                        using var cngKey = CngKey.Open(key, CngKeyHandleOpenOptions.None);
                        using var rsa = new RSACng(cngKey);
                        using var installed = cert.CopyWithPrivateKey(rsa);
                        if (args.FriendlyName != null)
                        {
                            installed.FriendlyName = args.FriendlyName;
                        }
                        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(installed);
                        return cngKey.UniqueName;
                    }
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(blob);
            }
        }

        /// <summary>
        /// The certificate with the private key, whose key is exportable and held only in memory.
        /// </summary>
        private static X509Certificate2 LoadPfx(PfxArgs args)
        {
            var password = args.PfxPassword.ToPinnedChars(terminated: false);
            try
            {
                return X509CertificateLoader.LoadPkcs12(args.Pfx, password, X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.Exportable);
            }
            finally
            {
                Array.Clear(password);
            }
        }

        /// <summary>
        /// BCRYPT_RSAPRIVATE_BLOB: the header (magic "RSA2", bit length, then the byte lengths of
        /// exponent, modulus, P and Q) followed by those values big-endian. The parameters' private
        /// parts are wiped.
        /// </summary>
        private static byte[] RsaPrivateBlob(RSAParameters p)
        {
            var parts = new[] { p.Exponent, p.Modulus, p.P, p.Q };
            var header = new[] { 0x32415352, p.Modulus.Length * 8, p.Exponent.Length, p.Modulus.Length, p.P.Length, p.Q.Length };
            var blob = new byte[header.Length * sizeof(int) + parts.Sum(a => a.Length)];
            MemoryMarshal.AsBytes(header.AsSpan()).CopyTo(blob);
            var at = header.Length * sizeof(int);
            foreach (var part in parts)
            {
                part.CopyTo(blob, at);
                at += part.Length;
            }
            foreach (var secret in new[] { p.D, p.DP, p.DQ, p.InverseQ, p.P, p.Q })
            {
                CryptographicOperations.ZeroMemory(secret);
            }
            return blob;
        }
    }
}
