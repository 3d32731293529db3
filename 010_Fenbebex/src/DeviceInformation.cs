/*
 * Describes the device as JSON. The OS version and host name are read once in the constructor, and
 * GetJson formats them together with the package version and the given build string.
 */
using System;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.System.Profile;
using Newtonsoft.Json.Linq;

namespace Fenbebex;

public class DeviceInformation
{
    private readonly string _build;
    private readonly AnalyticsVersionInfo _osVer;
    private readonly PackageVersion _appVer;
    private readonly string _hostName;

    public DeviceInformation(string build, PackageVersion appVer)
    {
        _build = build;
        _osVer = AnalyticsInfo.VersionInfo;
        _appVer = appVer;

        var names = NetworkInformation.GetHostNames();
        // Takes the first host name of domain-name type; with none, GetJson sends "???".
        _hostName = names.FirstOrDefault(x => x.Type == HostNameType.DomainName)?.DisplayName;
    }

    public JObject GetJson()
    {
        // The model ends with the four-part package version, and the build follows a "|" after the
        // OS family and version.
        return new JObject
        {
            ["model"] = $"Contoso Smart ID {_appVer.Major}.{_appVer.Minor}.{_appVer.Build}.{_appVer.Revision}",
            ["name"] = _hostName ?? "???",
            ["operatingsystem"] = $"{_osVer.DeviceFamily} {_osVer.DeviceFamilyVersion}|{_build}"
        };
    }
}
