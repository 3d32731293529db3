using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Security;

public static class Program
{
    /// <summary>
    /// The program's start. One instance runs at a time: a second start (a protocol activation
    /// with a launch link, say) hands its activation to the running one and ends.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var instance = AppInstance.FindOrRegisterForKey(AppGlobals.Current.AppId!);
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        if (!instance.IsCurrent)
        {
            Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return;
        }

        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App(LaunchLink(activation) ?? LaunchLink(args));
        });
    }

    /// <summary>
    /// The link of a protocol activation, or of a launch whose arguments hold one.
    /// </summary>
    public static Uri? LaunchLink(AppActivationArguments activation) => activation.Data switch
    {
        IProtocolActivatedEventArgs protocol => protocol.Uri,
        ILaunchActivatedEventArgs launch => LaunchLink(launch.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
        _ => null,
    };

    /// <summary>
    /// The first argument that is an absolute URI other than a file path (a launch's command line
    /// begins with the program's own path), or null when the program starts without a link.
    /// </summary>
    public static Uri? LaunchLink(IEnumerable<string> args) =>
        args.Select(a => Uri.TryCreate(a.Trim('"'), UriKind.Absolute, out var uri) ? uri : null).FirstOrDefault(u => u is { IsFile: false });
}
