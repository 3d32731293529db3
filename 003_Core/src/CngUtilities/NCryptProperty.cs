using Windows.Security.Cryptography.Certificates;

namespace CngUtilities;

/// <summary>
/// Property values for a new key, in the byte form NCryptSetProperty takes.
/// </summary>
public static class NCryptProperty
{
    /// <summary>
    /// An export policy with none of the NCRYPT_ALLOW_*EXPORT* flags: the private key never leaves.
    /// </summary>
    public static byte[] NoExportPolicyBytes() => BitConverter.GetBytes(0u);

    /// <summary>
    /// EnrollKeyUsages' values are the NCRYPT_ALLOW_* usage flags.
    /// </summary>
    public static byte[] KeyUsagesBytes(EnrollKeyUsages usages) => BitConverter.GetBytes((uint)usages);

    public static byte[] KeyLengthBytes(uint bits) => BitConverter.GetBytes(bits);

    /// <summary>
    /// An NCRYPT_UI_POLICY: version 1, the protection flags, then null title, friendly name and
    /// description pointers.
    /// </summary>
    public static byte[] UiPolicyBytes(KeyProtectionLevel level)
    {
        uint flags = level switch
        {
            KeyProtectionLevel.NoConsent => 0,
            KeyProtectionLevel.ConsentOnly => 0x1, // NCRYPT_UI_PROTECT_KEY_FLAG
            KeyProtectionLevel.ConsentWithPassword => 0x2, // NCRYPT_UI_FORCE_HIGH_PROTECTION_FLAG
            KeyProtectionLevel.ConsentWithFingerprint => 0x4, // NCRYPT_UI_FINGERPRINT_PROTECTION_FLAG
            _ => throw new ArgumentOutOfRangeException(nameof(level), level, null),
        };
        var policy = new byte[2 * sizeof(uint) + 3 * IntPtr.Size];
        BitConverter.TryWriteBytes(policy, 1u);
        BitConverter.TryWriteBytes(policy.AsSpan(sizeof(uint)), flags);
        return policy;
    }
}
