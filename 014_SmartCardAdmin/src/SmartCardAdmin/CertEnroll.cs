using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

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
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 112)]
internal unsafe struct PfxArgsImpl
{
}
