/*
 * Holds every user setting in one mutable object that SettingsStore saves as JSON. The
 * initialisers supply first-run defaults and also fill any property missing from an older file,
 * because deserialisation only overwrites the properties present in the JSON.
 */
using BravaNo.Storage;

namespace BravaNo.Settings;

public sealed class AppSettings
{
    public string SaveFolder { get; set; } = AppPaths.DefaultScreenshotsFolder;
    public ImageFormat DefaultFormat { get; set; } = ImageFormat.Png;
    /// <summary>
    /// This property has no initialiser, so it starts as CurrentMonitor, the enum's first member.
    /// </summary>
    public FullScreenMode FullScreenMode { get; set; }
    public bool ScreenshotHistoryEnabled { get; set; } = true;
    public bool ClipboardHistoryEnabled { get; set; } = true;
    public int ClipboardHistoryMaxItems { get; set; } = 50;
    public bool LaunchOnStartup { get; set; } = true;
    public bool DarkTheme { get; set; } = true;

    /// <summary>Default server for screenshot sharing; can be changed (e.g. self-hosted).</summary>
    public string ShareServerUrl { get; set; } = "https://capture.garrobex.com";
    public string ShareAccountEmail { get; set; } = "";
    /// <summary>
    /// Sharing stays off until a successful sign-in in ShareLoginWindow sets this to true.
    /// </summary>
    public bool CloudSharingEnabled { get; set; } = false;

    /// <summary>
    /// Set once the user has agreed to the sharing disclosure. Separate from
    /// <see cref="CloudSharingEnabled"/> so that re-enabling sharing after a dismissal
    /// doesn't silently skip the disclosure.
    /// </summary>
    public bool ShareConsentAccepted { get; set; } = false;

    /// <summary>Check for a new release at startup.</summary>
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>
    /// Version the user chose to skip in the update prompt. Empty when nothing is skipped.
    /// </summary>
    public string SkippedUpdateVersion { get; set; } = "";

    public string HotkeyRegion { get; set; } = "Ctrl+Shift+S";
    public string HotkeyFullScreen { get; set; } = "Ctrl+Shift+F";
    public string HotkeyActiveWindow { get; set; } = "Ctrl+Shift+W";

    /// <summary>
    /// A shallow copy is enough because every property is a string, number, bool or enum. Callers
    /// edit the copy and pass it to SettingsStore.Save.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}

public enum ImageFormat { Png, Jpeg, Webp }
public enum FullScreenMode { CurrentMonitor, AllMonitors }
