using Fenbebex;
using Jose;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RequestExecution;

internal static class ProvMsgExecuteResponse
{
    /// <summary>
    /// The answer to a provisioning message is its payload as a compact JWS (HS256) under the key
    /// the message brought from the identity manager, so the server knows it answers its request.
    /// </summary>
    public static string SignResponseWithIdmKey(JObject payload, ProvMessage msg)
        => JWT.Encode(payload.ToString(Formatting.None), Base64Url.Decode(msg.IdmKey), JwsAlgorithm.HS256);
}
