using System.Runtime.CompilerServices;

namespace Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the per-user data folder (AppGlobals.Current.LocalFolder, where Settings.json lives)
    /// at a fresh temporary folder before any test touches it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "security-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }
}
