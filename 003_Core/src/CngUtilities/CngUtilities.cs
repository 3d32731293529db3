using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Logger;
using PInvoke;
using ServiceApi;

namespace CngUtilities;

/// <summary>
/// The current user's CNG keys and certificate stores, and the smart card key storage provider.
/// </summary>
public static class CngUtilities
{
    private const int NCryptSilentFlag = 0x40;
    private const int NCryptPersistFlag = unchecked((int)0x80000000);
    private const SECURITY_STATUS NteNoMoreItems = unchecked((SECURITY_STATUS)0x8009002A);

    /// <summary>
    /// Opens a key of the current user. A key opened for deletion is opened silently, so deleting
    /// it fails with NTE_SILENT_CONTEXT instead of asking for a PIN.
    /// </summary>
    public static CngKey OpenCngUserKey(KeyLocation location) =>
        CngKey.Open(
            location.KeyContainerName.ToString(),
            new CngProvider(location.KeyProviderName.ToString()),
            location.Purpose == KeyPurpose.Deletion ? CngKeyOpenOptions.Silent : CngKeyOpenOptions.None);

    public static bool IsSoftwareKey(CngKey key) => key.Provider?.Provider == KeyProviderNames.Sw.ToString();

    /// <summary>
    /// The certificates of the current user's personal store.
    /// </summary>
    public static X509Certificate2Collection GetUserStoreCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates;
    }

    public static bool TryGetCertificate(X509Certificate2Collection certs, CertificateThumbprint thumb, out X509Certificate2 cert)
    {
        cert = certs.FirstOrDefault(c => thumb.Equals(CertificateThumbprint.FromString(c.Thumbprint)));
        return cert != null;
    }

    public static bool IsInstalledToUserStore(CertificateThumbprint thumb) =>
        TryGetCertificate(GetUserStoreCertificates(), thumb, out _);

    /// <summary>
    /// Removes the certificate from the current user's personal store; false if that failed.
    /// </summary>
    public static bool TryRemoveFromUserStore(CertificateThumbprint thumb)
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // A store holds a certificate only once.
            if (TryGetCertificate(store.Certificates, thumb, out var cert))
            {
                store.Remove(cert);
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not remove certificate {thumb} from user store", ex);
            return false;
        }
    }

    /// <summary>
    /// The current user's REQUEST store, which holds the requests whose certificates are not yet
    /// installed.
    /// </summary>
    public static X509Store OpenUserRequestStore(OpenFlags flags)
    {
        var store = new X509Store("REQUEST", StoreLocation.CurrentUser);
        store.Open(flags);
        return store;
    }

    /// <summary>
    /// Points the smart card key storage provider at the card in the given reader.
    /// </summary>
    public static void SetSmartCardReader(SafeHandle provider, SmartCardReaderName readerName) =>
        SetProperty(provider, "SmartCardReader", Encoding.Unicode.GetBytes(readerName + "\0"), 0);

    /// <summary>
    /// The certificates on the card in the reader, each with the key container it belongs to. Keys
    /// without a certificate are left out.
    /// </summary>
    public static SmartCardCertificates GetSmartCardCertificates(SmartCardReaderName readerName)
    {
        var scope = $@"\\.\{readerName}\";
        var certs = new List<(X509Certificate2, KeyContainerName)>();
        using var provider = NCrypt.NCryptOpenStorageProvider(KeyProviderNames.Sc.ToString());
        var enumState = IntPtr.Zero;
        try
        {
            while (true)
            {
                var status = NCryptEnumKeys(provider, scope, out var keyName, ref enumState, NCryptSilentFlag);
                if (status == NteNoMoreItems)
                {
                    break;
                }

                status.ThrowOnError();
                // NCryptKeyName starts with the pointer to the key's name.
                var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(keyName))!;
                NCryptFreeBuffer(keyName);

                using var key = CngKey.Open(scope + name, new CngProvider(KeyProviderNames.Sc.ToString()), CngKeyOpenOptions.Silent);
                if (key.HasProperty("SmartCardKeyCertificate", CngPropertyOptions.None))
                {
                    var der = key.GetProperty("SmartCardKeyCertificate", CngPropertyOptions.None).GetValue();
                    certs.Add((X509CertificateLoader.LoadCertificate(der), KeyContainerName.FromString(name)));
                }
            }
        }
        finally
        {
            if (enumState != IntPtr.Zero)
            {
                NCryptFreeBuffer(enumState);
            }
        }

        return new SmartCardCertificates(certs);
    }

    /// <summary>
    /// A NUL-terminated UTF-16 property value as a string.
    /// </summary>
    internal static string UnicodeString(byte[] value) => Encoding.Unicode.GetString(value).TrimEnd('\0');

    private static void SetProperty(SafeHandle handle, string property, byte[] value, int flags) =>
        NCryptSetProperty(handle, property, value, value.Length, flags).ThrowOnError();

    /// <summary>
    /// Sets and reads properties of a key that is created but not yet finalized. A smart card
    /// key is handled silently, since its PIN is supplied, never asked for.
    /// </summary>
    public sealed class KeyPropertyAccess(SafeHandle key, bool isSmartCard)
    {
        private readonly int _flags = isSmartCard ? NCryptSilentFlag : 0;

        /// <summary>
        /// Stores the property with the key; it takes effect when the key is finalized.
        /// </summary>
        public void Persist(string property, byte[] value) => SetProperty(key, property, value, NCryptPersistFlag | _flags);

        /// <summary>
        /// The name the provider opens this very key by.
        /// </summary>
        public string GetUniqueName() => UnicodeString(NCrypt.NCryptGetProperty(key, "Unique Name", _flags));
    }

    /// <summary>
    /// Certificates read from a card with their key containers; default holds none.
    /// </summary>
    public readonly struct SmartCardCertificates(IReadOnlyList<(X509Certificate2 cert, KeyContainerName containerName)> certs)
        : IEnumerable<(X509Certificate2 cert, KeyContainerName containerName)>
    {
        public IEnumerator<(X509Certificate2 cert, KeyContainerName containerName)> GetEnumerator() =>
            (certs ?? []).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern SECURITY_STATUS NCryptSetProperty(SafeHandle hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern SECURITY_STATUS NCryptEnumKeys(SafeHandle hProvider, string pszScope, out IntPtr ppKeyName, ref IntPtr ppEnumState, int dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern SECURITY_STATUS NCryptFreeBuffer(IntPtr pvInput);
}
