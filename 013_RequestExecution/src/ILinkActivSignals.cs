/*
 * Declares callbacks for signing and authentication prompts, profile, delete and ping results,
 * success or failure of a first message, three stages of a P-encode step, and error reports with
 * or without a service result.
 */
using ServiceApi;
using ServiceApi.Models.Requests;

namespace RequestExecution;

public interface ILinkActivSignals
{
    void Sign(SignAuthRequest request);
    void Authenticate(SignAuthRequest request);
    void HandleProfileRequest(ProfileRequest req);
    void HandleDelete(ServiceApiResult response);
    void HandlePing(ServiceApiResult response);
    void FirstMessageDone();
    void FirstMessageFailed(ServiceApiResultCode resultCode);

    void PEncodeStart(string description);
    void PEncodeExecute(string description);
    void PEncodeEnd(string description);

    void ReportError(string message, ServiceApiResult result);
    void ReportError(string message);
}
