using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Security;

/// <summary>
/// The main window, built in code. It registers itself as the application's main window, which
/// the dialogs take their XamlRoot from.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The link the program was launched with, for the message pump.
    /// </summary>
    public Uri? LaunchLink { get; }

    public MainWindow(Uri? launchLink)
    {
        LaunchLink = launchLink;
        Title = AppGlobals.Current.AppTitle;
        Content = new Grid();
        AppGlobals.Current.MainWindow = this;
    }
}
