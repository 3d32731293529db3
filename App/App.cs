using Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppLifecycle;
using personalx.Settings;
using ServiceApi;

namespace Security;

/// <summary>
/// The application, built in code: it has no XAML of its own, so it hands XAML type lookups to
/// WinUI's control library and to the dialogs' library itself. At launch it starts logging, the
/// settings and the smart-card monitor, opens the main window and runs the launch link.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _controlsMetadata = new();
    private readonly Dialogs.Dialogs_XamlTypeInfo.XamlMetaDataProvider _dialogsMetadata = new();
    private readonly Uri? _launchLink;
    private MainWindow? _window;

    public App(Uri? launchLink)
    {
        _launchLink = launchLink;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        IServiceApi service = new ServiceApiImpl();
        // Logging first: entries written before it are dropped.
        service.InitializeLogging();
        NextVscLogging.LogUtil.RemoveOldLogFiles();

        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // The dialogs' XAML names these converters as StaticResources.
        Resources["BooleanToVisibilityConverter"] = new Dialogs.BooleanToVisibilityConverter();
        Resources["BooleanNegationConverter"] = new Dialogs.BooleanNegationConverter();

        _window = new MainWindow(service);
        ApplySettings();
        var monitor = new SmartCardMonitor(SmartCardProfiles.Instance());
        _window.Closed += (_, _) =>
        {
            monitor.Stop();
            NextVscLogging.Log.CloseAndFlush();
        };
        _window.Activate();

        // A later start hands its link over to this instance.
        AppInstance.GetCurrent().Activated += (_, activation) =>
            _window.DispatcherQueue.TryEnqueue(() => RunLink(Program.LaunchLink(activation)));
        RunLink(_launchLink);
    }

    private void RunLink(Uri? link)
    {
        if (link != null)
            _window!.RunLink(link);
    }

    /// <summary>
    /// The machine's default settings are taken on the first run after installation; the theme and
    /// the proxy follow the settings from then on.
    /// </summary>
    private static void ApplySettings()
    {
        var settings = PersistentSettings.Instance;
        if (settings.IsUserFirstRunAfterInstallation)
        {
            if (File.Exists(AppGlobals.Current.DefaultSettingsPath))
                settings.ImportJson(File.ReadAllText(AppGlobals.Current.DefaultSettingsPath));
            settings.IsUserFirstRunAfterInstallation = false;
        }

        settings.SubscribeToSettingsChanged(name =>
        {
            switch (name)
            {
                case nameof(PersistentSettings.Theme):
                    AppGlobals.Current.SetTheme(settings.Theme);
                    break;
                case nameof(PersistentSettings.ProxySettingsUseProxy):
                case nameof(PersistentSettings.ProxySettingsAddress):
                    Fenbebex.ProxyService.Use(settings.ProxySettingsUseProxy, settings.ProxySettingsAddress);
                    break;
            }
        });
    }

    public IXamlType GetXamlType(Type type) => _controlsMetadata.GetXamlType(type) ?? _dialogsMetadata.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _controlsMetadata.GetXamlType(fullName) ?? _dialogsMetadata.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => [.. _controlsMetadata.GetXmlnsDefinitions(), .. _dialogsMetadata.GetXmlnsDefinitions()];
}
