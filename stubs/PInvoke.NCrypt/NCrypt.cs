// Stand-in for the PInvoke.NCrypt package (not served here): only the ncrypt.dll calls, handles and
// enums that Core's Enrollment makes, declared over the real ncrypt.dll (Windows only at run time).
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace PInvoke;

/// <summary>
/// The status an NCrypt function returns; zero is success, anything else an HRESULT.
/// </summary>
public enum SECURITY_STATUS
{
    ERROR_SUCCESS = 0,
}

public static class SECURITY_STATUSExtensions
{
    /// <summary>
    /// Throws a CryptographicException whose HResult is the failed status, as CngKey's own
    /// failures do.
    /// </summary>
    public static void ThrowOnError(this SECURITY_STATUS status)
    {
        if (status != SECURITY_STATUS.ERROR_SUCCESS)
        {
            throw new CryptographicException((int)status);
        }
    }
}

public static class NCrypt
{
    public enum LegacyKeySpec
    {
        AT_NONE = 0,
    }

    [Flags]
    public enum NCryptCreatePersistedKeyFlags
    {
        None = 0,
    }

    [Flags]
    public enum NCryptFinalizeKeyFlags
    {
        None = 0,
        NCRYPT_SILENT_FLAG = 0x40,
    }

    /// <summary>
    /// A provider or key handle, freed with NCryptFreeObject.
    /// </summary>
    public abstract class SafeNCryptHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => NCryptFreeObject(handle) == SECURITY_STATUS.ERROR_SUCCESS;
    }

    public sealed class SafeProviderHandle : SafeNCryptHandle;

    public sealed class SafeKeyHandle : SafeNCryptHandle;

    /// <summary>
    /// Opens a key storage provider by name; throws if it cannot be loaded.
    /// </summary>
    public static SafeProviderHandle NCryptOpenStorageProvider(string pszProviderName, int dwFlags = 0)
    {
        NCryptOpenStorageProvider(out SafeProviderHandle provider, pszProviderName, dwFlags).ThrowOnError();
        return provider;
    }

    /// <summary>
    /// Reads a provider or key property: one call for its size, one for its bytes.
    /// </summary>
    public static byte[] NCryptGetProperty(SafeHandle hObject, string pszProperty, int dwFlags)
    {
        NCryptGetProperty(hObject, pszProperty, null, 0, out var size, dwFlags).ThrowOnError();
        var value = new byte[size];
        NCryptGetProperty(hObject, pszProperty, value, value.Length, out size, dwFlags).ThrowOnError();
        return value[..size];
    }

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern SECURITY_STATUS NCryptCreatePersistedKey(SafeProviderHandle hProvider, out SafeKeyHandle phKey, string pszAlgId, string pszKeyName, LegacyKeySpec dwLegacyKeySpec, NCryptCreatePersistedKeyFlags dwFlags);

    [DllImport("ncrypt.dll")]
    public static extern SECURITY_STATUS NCryptFinalizeKey(SafeKeyHandle hKey, NCryptFinalizeKeyFlags dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern SECURITY_STATUS NCryptOpenStorageProvider(out SafeProviderHandle phProvider, string pszProviderName, int dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern SECURITY_STATUS NCryptGetProperty(SafeHandle hObject, string pszProperty, byte[]? pbOutput, int cbOutput, out int pcbResult, int dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern SECURITY_STATUS NCryptFreeObject(IntPtr hObject);
}
