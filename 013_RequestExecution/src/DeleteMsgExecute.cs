using Fenbebex;
using Core;
using Error = ServiceApi.ErrorDetail;

namespace RequestExecution;

internal static class DeleteMsgExecute
{
    /// <summary>
    /// Removes every stored profile for the card; a profile/card pair with no stored profile is
    /// answered with TokenNotFound.
    /// </summary>
    public static async Task<MessageResponse> Execute(DeleteMessage msg)
    {
        if (!ProfileStore.TryGetStored(msg.ProfileId, msg.SmartCardId, out var profile))
        {
            return MessageResponse.CreateErrorResponse(Error.TokenNotFound, "");
        }
        await ProfileStore.RemoveAll(profile);
        return MessageResponse.CreateSuccessWithReasonResponse(string.Empty);
    }
}
