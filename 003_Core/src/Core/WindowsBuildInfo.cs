using Microsoft.Win32;

namespace Core;

/// <summary>
/// The running Windows version with its update build revision, e.g. 10.0.22631.4169, for the log
/// and the device information sent to servers.
/// </summary>
public static class WindowsBuildInfo
{
    public static string Build { get; } = ReadBuild();

    private static string ReadBuild()
    {
        var v = Environment.OSVersion.Version;
        // Environment.OSVersion leaves out the update build revision; the registry has it.
        var ubr = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null)
            : null;
        return $"{v.Major}.{v.Minor}.{v.Build}.{ubr ?? v.Revision}";
    }
}
