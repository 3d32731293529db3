using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Security;

/// <summary>
/// The application, built in code: it has no XAML of its own, so it hands XAML type lookups to
/// WinUI's control library and to the dialogs' library itself.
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
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // The dialogs' XAML names these converters as StaticResources.
        Resources["BooleanToVisibilityConverter"] = new Dialogs.BooleanToVisibilityConverter();
        Resources["BooleanNegationConverter"] = new Dialogs.BooleanNegationConverter();
        _window = new MainWindow(_launchLink);
        _window.Activate();
    }

    public IXamlType GetXamlType(Type type) => _controlsMetadata.GetXamlType(type) ?? _dialogsMetadata.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _controlsMetadata.GetXamlType(fullName) ?? _dialogsMetadata.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => [.. _controlsMetadata.GetXmlnsDefinitions(), .. _dialogsMetadata.GetXmlnsDefinitions()];
}
