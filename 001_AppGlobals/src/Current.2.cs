/*
 * Exposes process-wide application facts: the title and data folder name come from assembly
 * attributes, the version from the assembly version, and folders sit under the local and common
 * application data roots. Static property initializers run in textual order, so AppDataFolderName
 * is read before LocalFolder, AppDataFolder and LocalSettings build paths from it, and those
 * folders are created during type initialization. MainWindow must be assigned once, on the UI
 * thread. SetTheme and ApplicationExit queue their work to that thread's dispatcher and silently
 * do nothing before then.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel;
using Windows.Foundation.Collections;

namespace AppGlobals;

public partial class Current
{
    private static PackageVersion GetVersion()
    {
        var v = typeof(Current).Assembly.GetName().Version!;
        return new PackageVersion((ushort)v.Major, (ushort)v.Minor, (ushort)v.Build, (ushort)v.Revision);
    }

    private static string GetCustomAssemblyAttribute(string name)
    {
        // Matches any two-argument custom attribute whose first argument equals name and returns
        // the second as a string; with no match, or a non-string second value, the name itself is
        // returned, so AppTitle falls back to "AppTitle".
        return (from args in typeof(Current).Assembly.CustomAttributes.OfType<CustomAttributeData>().Select(a => a.ConstructorArguments)
                where args.Count == 2 && args[0].Value!.Equals(name)
                select args[1].Value as string).FirstOrDefault() ?? name;
    }

    private static IAppStorageFolder ApplicationFolder(Environment.SpecialFolder parent) => ApplicationFolder(Environment.GetFolderPath(parent));

    /// <summary>
    /// Each call builds a new Folder, whose constructor creates the directory if it is missing.
    /// </summary>
    public static IAppStorageFolder ApplicationFolder(string parent) => new Folder(ApplicationFolderPath(parent));

    private static string ApplicationFolderPath(string parent) => Path.Combine(parent, AppDataFolderName);

    #region Static API

    public static string? AppId => "ExampleCredentialApp";
    public static string AppTitle { get; } = GetCustomAssemblyAttribute("AppTitle");
    public static string AppDataFolderName { get; } = GetCustomAssemblyAttribute("AppDataFolderName");

    /// <summary>
    /// The entry assembly may be a .dll, so its extension is swapped: a location ending in App.dll
    /// gives App.exe in the same folder.
    /// </summary>
    public static string AppExePath => Path.ChangeExtension(Assembly.GetEntryAssembly()!.Location, "exe");

    /// <summary>
    /// Root folder where the executable resides.
    /// </summary>
    public static string AppRootFolder => Path.GetDirectoryName(AppExePath)!;

    /// <summary>
    /// Application version, taken from this assembly's version.
    /// </summary>
    public static PackageVersion Version { get; } = GetVersion();

    public static IAppStorageFolder LocalFolder { get; } = ApplicationFolder(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// Only builds a path for another profile root, without creating it: parent P gives
    /// P\AppData\Local\&lt;AppDataFolderName&gt;.
    /// </summary>
    public static string LocalApplicationFolderPath(string parent) => ApplicationFolderPath(Path.Combine(parent, @"AppData\Local"));

    public static IAppStorageFolder AppDataFolder { get; } = ApplicationFolder(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Loaded once from Settings.json inside LocalFolder when the type initializes.
    /// </summary>
    public static IPropertySet LocalSettings { get; } = new PropertySet(SettingsPath(LocalFolder.Path));

    #region Settings
    public static string DefaultSettingsPath => Path.Combine(AppDataFolder.Path, "DefaultSettings.json");
    public static string SettingsPath(string parent) => Path.Combine(parent, "Settings.json");
    #endregion Settings

    public static string LogFilePath => Path.Combine(LocalFolder.Path, "Log.txt");

    /// <summary>
    /// Root UI element of the application.
    /// </summary>
    public static Window MainWindow
    {
        get => _mainWindow!;
        set
        {
            // Single assignment is enforced; a second set throws even if the value is the same
            // window.
            if (_mainWindow != null)
                throw new Exception("Application main window already set");

            _mainWindow = value;
            // Captures the setting thread's dispatcher, so the setter must run on the UI thread
            // for queued work to execute.
            _uiThread = DispatcherQueue.GetForCurrentThread();
        }
    }

    /// <summary>
    /// The TryEnqueue result is ignored, and while _uiThread is null the callback is dropped.
    /// </summary>
    private static void RunOnUiThread(DispatcherQueueHandler value) => _uiThread?.TryEnqueue(value);

    public static void SetTheme(ElementTheme theme)
    {
        RunOnUiThread(() =>
        {
            // A window whose content is not a FrameworkElement is left unchanged.
            if (MainWindow.Content is FrameworkElement shell)
                shell.RequestedTheme = theme;
        });
    }

    /// <summary>
    /// Performs the equivalent of Application.Current.Exit on the UI thread. Application.Current
    /// is read there, so before MainWindow is set the exit is dropped without touching it.
    /// </summary>
    public static void ApplicationExit() => RunOnUiThread(() => Application.Current.Exit());

    #endregion Static API

    #region privates

    private static Window? _mainWindow = null;
    private static DispatcherQueue? _uiThread = null;

    #endregion privates

    private sealed class Folder : IAppStorageFolder
    {
        private readonly string _path;

        string IAppStorageFolder.Path => _path;

        public Folder(string path)
        {
            _path = path;
            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(_path))
                Directory.CreateDirectory(_path);
        }
    }
}
