using System.Security.Cryptography;
using ServiceApi;

namespace CngUtilities;

/// <summary>
/// The smart card key storage provider's properties of a card key: the reader of its card, its
/// unique name and the id of the PIN that unlocks it.
/// </summary>
public sealed class SmartCardKeyProperties(CngKey key)
{
    public SmartCardReaderName ReaderName { get; } =
        SmartCardReaderName.FromString(CngUtilities.UnicodeString(key.GetProperty("SmartCardReader", CngPropertyOptions.None).GetValue()));

    public string UniqueName { get; } = key.UniqueName;

    public uint PinId { get; } = BitConverter.ToUInt32(key.GetProperty("SmartCardPinId", CngPropertyOptions.None).GetValue());
}
