/*
 * Reads a delete request's profile id and the smart card id nested under "vscinfo"; a missing
 * value reaches FromString as an empty string.
 */
using Newtonsoft.Json.Linq;
using ServiceApi;

namespace Fenbebex;

public class DeleteMessage : Message
{
    public DeleteMessage(JObject parameters, CommonParams commonParams) : base(commonParams)
    {
        ProfileId = ProfileId.FromString(parameters?["profileid"]?.ToString() ?? string.Empty);
        SmartCardId = SmartCardId.FromString(parameters?["vscinfo"]?["smartcardid"]?.ToString() ?? string.Empty);
    }

    public ProfileId ProfileId { get; }
    public SmartCardId SmartCardId { get; }
}
