/*
 * Carries out a PIN reset for a stored virtual smart card profile as a two-message exchange. It
 * answers the reset request with a nonce from the card's challenge and waits for the follow-up
 * message that holds the encrypted nonce. It then resets the card PIN using the new PIN taken from
 * the dialog. GetRequest looks up the same profile to build the request the user is asked to
 * accept.
 */
using System;
using System.Threading.Tasks;
using Core;
using Dialogs;
using Fenbebex;
using SmartCardAdmin;
using ServiceApi;

namespace RequestExecution;

static class PinMsgExecute
{
    public static async Task<ServiceApiResult> Execute(SpinMessage spin, MessageBox messageBox)
    {
        // ri points at the message the next reply goes to: the reset request until the follow-up
        // arrives, then the follow-up, so an error is answered on the right message.
        IMessageRespondInfo ri = spin;
        try
        {
            if (!ProfileStore.TryGetStored(spin.ProfileId, spin.SmartCardId, out var profile))
            {
                throw new ServiceApiException(ErrorDetail.TokenNotFound);
            }

            if (!profile.Type.IsVscType())
            {
                throw new InvalidOperationException($"PIN reset is not available for profile type {profile.Type}");
            }

            var prompt = new PinResetDialog(_ => Task.FromResult(new PinDialogResult(PinDialogStatus.Ok)));
            await prompt.ShowAsync();
            if (!prompt.ResetOk)
            {
                throw new ServiceApiException(ErrorDetail.UserCanceled);
            }

            var readerName = await profile.ResolveSmartCardReaderName();
            using var con = SmartCardConnection.Connect(readerName.ToString());
            using var sc = new SmartCard(con);

            var getChallengeResponse = MessageResponse.CreateSuccessResponse(new Newtonsoft.Json.Linq.JObject
            {
                ["nonce"] = Convert.ToBase64String(sc.GetChallenge()),
            });
            // An error reply from the server is rethrown as ServerSideErrorException, whose
            // handler returns that result without sending another reply.
            var resetOk = await MessageBox.Respond(ri, getChallengeResponse);
            if (resetOk.ResultCode == ServiceApiResultCode.Error)
            {
                throw new ServerSideErrorException(resetOk);
            }

            var epin = await messageBox.GetNextMessage<EpinMessage>();
            var epin2 = epin;
            ri = epin;
            // The card call runs off the caller's thread; epin2 is the value the lambda captures.
            var pinStatus = await Task.Run(() => sc.ResetPin(epin2.EncryptedNonce, prompt.Pin));
            // Complexity maps to its own error detail; any other status that is not Ok becomes a
            // generic reset failure.
            switch (pinStatus)
            {
                case PinStatus.Ok:
                    break;
                case PinStatus.Complexity:
                    throw new ServiceApiException(ErrorDetail.PinComplexityFailure);
                default:
                    throw new ServiceApiException(ErrorDetail.PinResetFailure);
            }

            await MessageBox.Respond(ri, MessageResponse.Success());
            // Quitting is checked only after the success reply has been sent.
            MessagePump.QuitIfRequested(epin);
            return ServiceApiResult.Success();
        }
        catch (ServerSideErrorException ex)
        {
            return ex.Result;
        }
        catch (Exception ex)
        {
            Logger.Log.Error("PIN reset failed", ex);
            // Only ServiceApiException carries a specific error detail; any other exception is
            // reported as ErrorInExecute.
            var result = ServiceApiResult.NewError(
                ((ex as ServiceApiException)?.Result?.ErrorDetail) ?? ErrorDetail.ErrorInExecute, ex.ToString());
            await MessageBox.Respond(ri, MessageResponse.Error(result));
            return result;
        }
    }

    /// <summary>
    /// Fails with TokenNotFound, as Execute does, when no stored profile matches.
    /// </summary>
    public static ProfileRequest GetRequest(SpinMessage msg, ProfileRequest.AcceptFun accept)
    {
        if (!ProfileStore.TryGetStored(msg.ProfileId, msg.SmartCardId, out var profile))
        {
            throw new ServiceApiException(ErrorDetail.TokenNotFound);
        }

        var request = new ProfileRequest(profile, accept)
        {
            Title = "Profile_Request_Title_Pin_Reset",
        };
        return request;
    }
}
