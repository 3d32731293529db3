using System.Diagnostics;
using System.Text;

namespace Core;

/// <summary>
/// Programs of the system that the app hands work to.
/// </summary>
public static class SystemPrograms
{
    /// <summary>
    /// Opens the file in the program the shell associates with it.
    /// </summary>
    public static void StartFile(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Runs the script in Windows PowerShell without a window. Its standard output is redirected
    /// for the caller to read.
    /// </summary>
    public static Process RunPowerShell(string script) =>
        Process.Start(new ProcessStartInfo("powershell.exe")
        {
            // An encoded command needs no quoting, whatever the script holds.
            ArgumentList = { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) },
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        })!;
}
