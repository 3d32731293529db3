using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 96)]
internal unsafe struct SmartCardConfigImpl
{
}

namespace SmartCardAdmin
{
    /// <summary>
    /// Card name, minidriver and version as reported for a card.
    /// </summary>
    public struct SmartCardConfig
    {
        public string Card { get; set; }
        public string Minidriver { get; set; }
        public string Version { get; set; }
    };
}
