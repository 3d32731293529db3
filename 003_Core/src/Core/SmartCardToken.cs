using CngUtilities;
using ServiceApi;
using SmartCardAdmin;

namespace Core;

/// <summary>
/// What a card tells about itself through its minidriver, and the reader a card device shows in.
/// </summary>
public static class SmartCardToken
{
    /// <summary>
    /// The GUID of the card in the reader, in SmartCardGuid.FromGuid's form, so it equals the GUID
    /// a profile claimed for the card.
    /// </summary>
    public static SmartCardGuid GetSmartCardGuid(SmartCardReaderName readerName)
    {
        using var con = SmartCardConnection.Connect(readerName.ToString());
        using var card = new SmartCard(con);
        return SmartCardGuid.FromGuid(card.GetCardGuid());
    }

    /// <summary>
    /// The reader of a card device, such as a virtual smart card, by its device instance id.
    /// </summary>
    public static SmartCardReaderName GetSmartCardReaderName(DeviceInstanceId deviceInstanceId) =>
        SmartCardReaderName.FromString(CurrentReaders.ReadersOfDevice(deviceInstanceId.ToString()).FirstOrDefault()
            ?? throw new ServiceApiException(ErrorDetail.AssociatedTokenOrCardNotFound));

    /// <summary>
    /// The card's GUID and the PIN operations the user can do on it.
    /// </summary>
    public static SmartCardInfo GetSmartCardInfo(SmartCardConnection connection)
    {
        using var card = new SmartCard(connection);
        var permissions = card.GetPinPermissions();
        return new SmartCardInfo
        {
            Guid = SmartCardGuid.FromGuid(card.GetCardGuid()),
            AvailableOperations = new AvailableOperations
            {
                ChangePin = permissions.CanBeChanged != PinOptions.None,
                UnblockPin = permissions.CanBeUnblocked != PinOptions.None,
            },
        };
    }
}
