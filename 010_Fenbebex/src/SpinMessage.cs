/*
 * Reads profile and smart card identifiers from a message's JSON parameters. When parameters or a
 * key is missing, an empty string is passed to FromString.
 */
using Newtonsoft.Json.Linq;
using ServiceApi;

namespace Fenbebex;

public class SpinMessage : Message
{
    public ProfileId ProfileId { get; }
    public SmartCardId SmartCardId { get; }

    public SpinMessage(JObject parameters, CommonParams commonParams)
        : base(commonParams)
    {
        ProfileId = ProfileId.FromString(parameters?["profileid"]?.ToString() ?? string.Empty);
        SmartCardId = SmartCardId.FromString(parameters?["smartcardid"]?.ToString() ?? string.Empty);
    }
}
