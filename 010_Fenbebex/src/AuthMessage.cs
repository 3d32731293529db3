using System.Linq;
using Newtonsoft.Json.Linq;

namespace Fenbebex;

/// <summary>
/// An authentication request: a sign request whose description items may also carry a picture to
/// show, an image item keyed "picture".
/// </summary>
public class AuthMessage : SignMessage
{
    public DataItem? Picture { get; }

    internal AuthMessage(JObject parameters, CommonParams commonParams)
        : base(parameters, commonParams)
    {
        var pictures = Descriptions.Where(x => x.Key == "picture").Where(x => x.IsImage());
        if (pictures.Any())
        {
            Picture = pictures.First();
        }
    }
}
