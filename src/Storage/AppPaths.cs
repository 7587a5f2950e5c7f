/*
 * Names every file and folder the app keeps. All app data lives under one folder in the user's
 * local application data; each property creates its folder on first use. Screenshots default to a
 * folder under the user's Pictures.
 */
using System.IO;

namespace BravaNo.Storage;

public static class AppPaths
{
    /// <summary>The app's data folder, created when it doesn't exist yet.</summary>
    public static string DataFolder => Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaNo"));

    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");

    public static string HistoryIndexFile => Path.Combine(DataFolder, "history.json");

    public static string ClipboardHistoryFile => Path.Combine(DataFolder, "clipboard.json");

    /// <summary>Holds the sharing server's sign-in token.</summary>
    public static string AccountTokenFile => Path.Combine(DataFolder, "account.token");

    /// <summary>History thumbnails.</summary>
    public static string ThumbnailsFolder => Ensure(Path.Combine(DataFolder, "thumbnails"));

    /// <summary>Images kept by the clipboard history.</summary>
    public static string ClipboardImagesFolder => Ensure(Path.Combine(DataFolder, "clipboard"));

    /// <summary>Not created here: the first save creates it.</summary>
    public static string DefaultScreenshotsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "BravaNo");

    private static string Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }
}
