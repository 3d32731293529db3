using Newtonsoft.Json.Linq;

namespace Fenbebex;

/// <summary>
/// Asks the client to answer; the flags say whether the answer lists the device and the profiles.
/// A missing flag is false.
/// </summary>
public class PingMessage : Message
{
    public bool DeviceInformation { get; }
    public bool ProfileInformation { get; }

    internal PingMessage(JObject parameters, CommonParams commonParams)
        : base(commonParams)
    {
        DeviceInformation = (bool)(parameters["deviceinformation"] ?? false);
        ProfileInformation = (bool)(parameters["profileinformation"] ?? false);
    }
}
