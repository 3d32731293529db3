using Logger;
using ServiceApi;
using Task_ = System.Threading.Tasks.Task;

namespace Core;

public class NextVscProfileMetadata : ProfileMetadata
{
    /// <summary>
    /// Registers the SDK log adapter once per type, before the first instance is created or any
    /// static member is used.
    /// </summary>
    static NextVscProfileMetadata()
    {
        NextVscLogging.Log.AddLogger(new Logger());
    }

    public NextVscProfileMetadata()
        : base(ProfileType.NextVsc)
    {
    }

    public NextVscProfileMetadata(Fenbebex.NewProfileProvMessage msg)
        : base(ProfileType.NextVsc, msg)
    {
    }

    protected override async Task_ ProvideTokenImpl(Fenbebex.NewProfileProvMessage msg)
    {
        // Parsed outside the try, so a malformed hex key throws a FormatException instead of
        // VscCreationFailed.
        var adminKey = Convert.FromHexString(msg.NewAdminKey);
        var defaultPin = new byte[4];

        try
        {
            Log.Info("Creating NextVsc virtual smart card...");

            // Any failure in creating, claiming or storing the token becomes
            // VscCreationFailed.
            using var connector = await NextVscPdaConnector.Connector.CreateAndConnect();
            var tokenId = await connector.CreateToken(defaultPin, adminKey, DisplayName);

            Log.Info("NextVSC token created: " + tokenId);
            ClaimToken(SmartCardGuid.FromGuid(tokenId));
            ProfileStore.Store(this);
        }
        catch (Exception ex)
        {
            Log.Error("NextVsc token creation failed.", ex);
            throw new ServiceApiException(ErrorDetail.VscCreationFailed);
        }

        // Runs only after the token is claimed and the profile stored. A failure here gives
        // PinResetFailure, and the stored profile stays in place.
        if (!await PinAdmin.ResetPin(await ResolveSmartCardReaderName(), adminKey))
        {
            throw new ServiceApiException(ErrorDetail.PinResetFailure);
        }
    }

    protected override async Task_ DeleteTokenImpl(SmartCardGuid guid)
    {
        try
        {
            using var connector = await NextVscPdaConnector.Connector.CreateAndConnect();
            // An unknown ID is only logged, so deleting a token that is already gone counts as
            // done. Other exceptions still propagate.
            await connector.DeleteToken(Guid.Parse(guid.ToString()));
        }
        catch (NextVscPdaConnector.UnknownTokenIdException)
        {
            Log.Warn("Token ID not found: " + guid);
        }
    }

    protected override async Task<SmartCardReaderName> ResolveSmartCardReaderNameImpl(SmartCardGuid guid)
    {
        using var connector = await NextVscPdaConnector.Connector.CreateAndConnect();
        return SmartCardToken.GetSmartCardReaderName(DeviceInstanceId.FromString(
            await connector.FetchReaderDeviceInstanceId(Guid.Parse(guid.ToString())))
        );
    }

    /// <summary>
    /// Forwards vendor SDK messages to the app log, except Debug ones.
    /// </summary>
    private sealed class Logger : NextVscLogging.ILogger
    {
        public void Debug(string messageTemplate)
        {
            // vendor SDK is too noisy, so just skip Debug-level trace messages as they're not informative
        }

        public void Information(string messageTemplate)
        {
            Log.Info(messageTemplate);
        }

        public void Warning(string messageTemplate)
        {
            Log.Warn(messageTemplate);
        }

        public void Error(string messageTemplate)
        {
            Log.Error(messageTemplate);
        }

        public void CloseAndFlush()
        {
        }
    }
}
