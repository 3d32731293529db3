using Logger;
using ServiceApi;
using Windows.Devices.Enumeration;
using Windows.Devices.SmartCards;
using Windows.Security.Cryptography;
using Task_ = System.Threading.Tasks.Task;

namespace Core;

/// <summary>
/// A profile on a Microsoft TPM virtual smart card, which Windows creates and deletes.
/// </summary>
public class VscProfileMetadata : ProfileMetadata
{
    public VscProfileMetadata(ProfileType type)
        : base(type)
    {
    }

    public VscProfileMetadata(ProfileType type, Fenbebex.NewProfileProvMessage msg)
        : base(type, msg)
    {
    }

    /// <summary>
    /// Windows asks the user to confirm and to choose the card's PIN within the policy; a refusal
    /// gives VscCreationFailed.
    /// </summary>
    protected override async Task_ ProvideTokenImpl(Fenbebex.NewProfileProvMessage msg)
    {
        var policy = new SmartCardPinPolicy
        {
            MinLength = 8,
            MaxLength = 127,
            Digits = SmartCardPinCharacterPolicyOption.Allow,
            LowercaseLetters = SmartCardPinCharacterPolicyOption.Allow,
            UppercaseLetters = SmartCardPinCharacterPolicyOption.Allow,
            SpecialCharacters = SmartCardPinCharacterPolicyOption.Allow,
        };
        Log.Info("Creating TPM virtual smart card; PIN policy " + policy.AsString());
        var card = await SmartCardProvisioning.RequestVirtualSmartCardCreationAsync(
                       DisplayName, CryptographicBuffer.DecodeFromHexString(msg.NewAdminKey), policy)
                   ?? throw new ServiceApiException(ErrorDetail.VscCreationFailed);
        ClaimToken(SmartCardGuid.FromGuid(await card.GetIdAsync()), SmartCardReaderName.FromString(card.SmartCard.Reader.Name));
    }

    protected override async Task_ DeleteTokenImpl(SmartCardGuid guid)
    {
        foreach (var device in await DeviceInformation.FindAllAsync(SmartCardReader.GetDeviceSelector(SmartCardReaderKind.Tpm)))
        {
            foreach (var card in await (await SmartCardReader.FromIdAsync(device.Id)).FindAllCardsAsync())
            {
                if (!Equals(SmartCardGuid.FromGuid(await (await SmartCardProvisioning.FromSmartCardAsync(card)).GetIdAsync()), guid))
                    continue;
                // Windows asks the user to confirm; a refusal leaves the card and the profile.
                if (!await SmartCardProvisioning.RequestVirtualSmartCardDeletionAsync(card))
                    throw new UserCancelException();
                return;
            }
        }

        // A card that is already gone counts as deleted.
        Log.Warn("TPM virtual smart card not found: " + guid);
    }
}
