using System.Text;
using Logger;
using Xunit;

namespace Tests;

public class LoggerTests
{
    [Fact]
    public void LogFileShrinksLargeFileToLastWholeLines()
    {
        var path = Path.GetTempFileName();
        var line = Encoding.ASCII.GetBytes(new string('x', 99) + "\n");
        using (var fs = File.OpenWrite(path))
            for (var i = 0; i < 200_001; i++)
                fs.Write(line);
        var lastLine = "last entry";
        File.AppendAllText(path, lastLine + "\n");

        var logFile = new LogFile(path);

        var bytes = File.ReadAllBytes(path);
        Assert.InRange(bytes.Length, 15_000_000 - 100, 15_000_000);
        Assert.Equal(0, bytes.Length % 100 - lastLine.Length - 1);
        Assert.Equal((byte)'x', bytes[0]);
        Assert.EndsWith(lastLine + "\n", Encoding.ASCII.GetString(bytes, bytes.Length - 20, 20));

        logFile.WriteLog(LogLevel.Info, "appended");
        Assert.EndsWith("appended" + Environment.NewLine, File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void LogFileKeepsSmallFile()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "partial line without end");
        new LogFile(path);
        Assert.Equal("partial line without end", File.ReadAllText(path));
        File.Delete(path);
    }
}
