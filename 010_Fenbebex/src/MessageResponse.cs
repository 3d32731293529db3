using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServiceApi;

namespace Fenbebex;

/// <summary>
/// A reply to a message. On the wire it is {"resultcode": ErrorDetail as its number, "reason":
/// text or null, "payload": the command's answer or null}; the replies below build the payloads.
/// </summary>
public class MessageResponse
{
    public ErrorDetail ResultCode { get; }
    public string? Reason { get; }
    JToken? Payload { get; }

    MessageResponse(ErrorDetail resultCode, string? reason, JToken? payload)
    {
        ResultCode = resultCode;
        Reason = reason;
        Payload = payload;
    }

    public static MessageResponse Success() => new(ErrorDetail.NoError, null, null);

    public static MessageResponse CreateSuccessResponse(JToken payload) => new(ErrorDetail.NoError, null, payload);

    public static MessageResponse CreateSuccessWithReasonResponse(string reason) => new(ErrorDetail.NoError, reason, null);

    public static MessageResponse CreateErrorResponse(ErrorDetail errorDetail, string reason) => new(errorDetail, reason, null);

    public static MessageResponse Error(ServiceApiResult result) => new(result.ErrorDetail, result.Argument, null);

    internal string ToJson() => new JObject
    {
        ["resultcode"] = (int)ResultCode,
        ["reason"] = Reason,
        ["payload"] = Payload,
    }.ToString(Formatting.None);
}

public static class SignResponse
{
    /// <summary>
    /// Format and mechanism are written back in the relay's names, the certificate as base64 DER.
    /// </summary>
    public static MessageResponse Create(string signed, SignMechanism mechanism, SignMessage msg, X509Certificate2 certificate)
        => MessageResponse.CreateSuccessResponse(new JObject
        {
            ["signature"] = signed,
            ["format"] = SignFormatConverter.ToHermodString(msg.ExpectedSignatureFormat),
            ["mechanism"] = SignMechanismConverter.ToHermodString(mechanism),
            ["certificate"] = Convert.ToBase64String(certificate.RawData),
        });
}

public static class PingResponse
{
    /// <summary>
    /// Lists the device and the profiles only when they are given.
    /// </summary>
    public static MessageResponse Create(DeviceInformation? device, IEnumerable<IProfileInfo>? profiles)
    {
        var payload = new JObject();
        if (device != null)
        {
            payload["device"] = device.GetJson();
        }
        if (profiles != null)
        {
            payload["profiles"] = new JArray(profiles.Select(p => new JObject
            {
                ["profileid"] = p.ProfileId.ToString(),
                ["smartcardid"] = p.SmartCardId.ToString(),
                ["profiletype"] = p.Type.ToString(),
            }));
        }
        return MessageResponse.CreateSuccessResponse(payload);
    }
}

public static class ImportCertResponse
{
    /// <summary>
    /// A certificate that failed to import does not fail the request; the reply lists them.
    /// </summary>
    public static MessageResponse Create(IEnumerable<string> failed)
        => MessageResponse.CreateSuccessResponse(new JObject { ["failed"] = new JArray(failed) });
}

public static class PEncodeResponse
{
    public static MessageResponse Create(string scriptId, string[]? results = null)
        => MessageResponse.CreateSuccessResponse(new JObject
        {
            ["scriptid"] = scriptId,
            ["results"] = results == null ? null : new JArray(results),
        });
}

public static class ProvResponse
{
    /// <summary>
    /// A key the client created, with its certificate request (base64 DER) signed by that key.
    /// </summary>
    public sealed record SignedKey(KeyIdentifier KeyId, string Csr);

    public sealed class ResponsePayload(JObject payload)
    {
        public JObject Payload { get; } = payload;
    }

    /// <summary>
    /// A new profile's answer also names the device, the profile and the card its keys are on.
    /// </summary>
    public static ResponsePayload CreateResponsePayload(DeviceInformation device, NewProfileProvMessage msg, IProfileInfo profile, IEnumerable<SignedKey> keys)
    {
        var payload = CreateResponsePayload(keys).Payload;
        payload["device"] = device.GetJson();
        payload["profileid"] = msg.ProfileId.ToString();
        payload["cardguid"] = profile.CardDisplayGuid;
        return new ResponsePayload(payload);
    }

    public static ResponsePayload CreateResponsePayload(IEnumerable<SignedKey> keys)
        => new(new JObject
        {
            ["keys"] = new JArray(keys.Select(k => new JObject { ["keyid"] = k.KeyId.ToString(), ["csr"] = k.Csr })),
        });
}
