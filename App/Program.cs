using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Security;

public static class Program
{
    /// <summary>
    /// The program's start. A launch link (a protocol activation hands it over as the first
    /// command-line argument) is kept for the message pump.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App(LaunchLink(args));
        });
    }

    /// <summary>
    /// The first argument that is an absolute URI, or null when the program starts without a link.
    /// </summary>
    public static Uri? LaunchLink(IEnumerable<string> args) =>
        args.Select(a => Uri.TryCreate(a.Trim('"'), UriKind.Absolute, out var uri) ? uri : null).FirstOrDefault(u => u != null);
}
