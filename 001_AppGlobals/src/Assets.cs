/*
 * Resolves paths to files in the Assets folder beside the executable.
 */
using System.IO;

namespace AppGlobals;

public static class Assets
{
    public static string AssetPath(string asset) => Path.Combine(Current.AppRootFolder, "Assets", asset);
    public static string NexusIconPath => AssetPath("App.ico");
}
