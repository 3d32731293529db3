using AppGlobals;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

public class AppGlobalsTests
{
    [Fact]
    public void SettingsPersistAsJsonAndReloadFromFile()
    {
        var settings = Current.LocalSettings;
        var file = Current.SettingsPath(Current.LocalFolder.Path);
        // The settings file sits in a Security folder under the local folder.
        Assert.Contains(Path.Combine("Security", "Settings.json"), file);

        settings["Count"] = 3;
        Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(file))["Count"]!);

        // A value written to the file by someone else is seen at the next read.
        var json = JObject.Parse(File.ReadAllText(file));
        json["Nested"] = new JObject { ["Name"] = "n" };
        File.WriteAllText(file, json.ToString());
        // A JSON object in the file reads back as a dictionary, and a key not present reads as
        // null rather than throwing.
        var nested = Assert.IsAssignableFrom<IDictionary<string, object?>>(settings["Nested"]);
        Assert.Equal("n", nested["Name"]);
        Assert.Null(settings["Missing"]);

        Assert.True(settings.Remove("Count"));
        // Remove reports whether the key was there.
        Assert.False(settings.Remove("Count"));
        Assert.Null(JObject.Parse(File.ReadAllText(file))["Count"]);
    }
}
