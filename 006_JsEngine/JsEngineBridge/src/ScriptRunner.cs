using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Logger;

namespace JsEngineBridge;

/// <summary>
/// One engine process with one JavaScript engine: scripts run in it one after another, sharing
/// its globals, until it is disposed.
/// </summary>
public interface IScriptRunner : IDisposable
{
    /// <summary>
    /// The script's value as JSON. A script error is thrown, with the JS message and stack.
    /// </summary>
    Task<string> Run(string script);
}

public sealed class ScriptRunner : IScriptRunner
{
    private readonly Process process;

    private ScriptRunner(Process process)
    {
        this.process = process;
    }

    /// <summary>
    /// Starts JsEngine.exe (64-bit where Windows is) or JsEngine32.exe (x86) from the JsEngine
    /// folder beside this assembly; off Windows under Mono, which runs either at its own bitness.
    /// </summary>
    public static Task<IScriptRunner> Setup(bool runAs64)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "JsEngine", runAs64 ? "JsEngine.exe" : "JsEngine32.exe");
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(exe) : new ProcessStartInfo("mono", [exe]);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.StandardInputEncoding = start.StandardOutputEncoding = new UTF8Encoding(false);
        var process = Process.Start(start)!;
        // The engine's log lines come on stderr.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Info("JsEngine|" + e.Data); };
        process.BeginErrorReadLine();
        Log.Info($"Started {exe}, process {process.Id}");
        return Task.FromResult<IScriptRunner>(new ScriptRunner(process));
    }

    /// <summary>
    /// Sends the script as one line, a JSON string, and reads one line back: {"Result": json} or
    /// {"Error": text}.
    /// </summary>
    public async Task<string> Run(string script)
    {
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(script));
        await process.StandardInput.FlushAsync();
        var line = await process.StandardOutput.ReadLineAsync() ?? throw new Exception("The JS engine process has ended");
        using var answer = JsonDocument.Parse(line);
        if (answer.RootElement.TryGetProperty("Error", out var error))
        {
            throw new Exception(error.GetString());
        }
        return answer.RootElement.GetProperty("Result").GetString()!;
    }

    /// <summary>
    /// Closing stdin ends the engine, which disposes its contexts first.
    /// </summary>
    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000))
        {
            process.Kill();
        }
        process.Dispose();
    }
}
