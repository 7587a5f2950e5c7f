/*
 * Settings saved and loaded back through the settings file, a missing file and a corrupt one.
 */
using BravaNo.Settings;
using BravaNo.Storage;
using Xunit;

namespace BravaNo.Tests;

public class SettingsStoreTests
{
    public SettingsStoreTests()
    {
        foreach (var f in Directory.GetFiles(AppPaths.DataFolder, "settings.json*")) File.Delete(f);
    }

    [Fact]
    public void SavedSettingsLoadBackWithEnumsStoredByName()
    {
        var s = new AppSettings { DefaultFormat = ImageFormat.Jpeg, FullScreenMode = FullScreenMode.AllMonitors, HotkeyRegion = "Alt+Shift+R" };
        SettingsStore.Save(s);
        var json = File.ReadAllText(AppPaths.SettingsFile);
        Assert.Contains("\"DefaultFormat\": \"Jpeg\"", json);
        Assert.Contains("\"FullScreenMode\": \"AllMonitors\"", json);

        SettingsStore.Load();
        Assert.NotSame(s, SettingsStore.Current);
        Assert.Equal(ImageFormat.Jpeg, SettingsStore.Current.DefaultFormat);
        Assert.Equal(FullScreenMode.AllMonitors, SettingsStore.Current.FullScreenMode);
        Assert.Equal("Alt+Shift+R", SettingsStore.Current.HotkeyRegion);
    }

    [Fact]
    public void MissingFileGivesDefaultsThatAreSaved()
    {
        SettingsStore.Load();
        Assert.Equal(ImageFormat.Png, SettingsStore.Current.DefaultFormat);
        Assert.Contains("\"DefaultFormat\": \"Png\"", File.ReadAllText(AppPaths.SettingsFile));
    }

    [Fact]
    public void CorruptFileIsKeptAsideWhileDefaultsLoad()
    {
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        SettingsStore.Load();

        var kept = Assert.Single(Directory.GetFiles(AppPaths.DataFolder, "settings.json.corrupt-*"));
        Assert.Equal("{ not json", File.ReadAllText(kept));
        Assert.Equal(FullScreenMode.CurrentMonitor, SettingsStore.Current.FullScreenMode);
        Assert.Contains("\"FullScreenMode\": \"CurrentMonitor\"", File.ReadAllText(AppPaths.SettingsFile));
    }
}
