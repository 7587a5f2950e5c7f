/*
 * Makes the names of new files: timestamped screenshots in the chosen folder, and unique names
 * for history thumbnails and clipboard images under the app's data folder.
 */
using System.IO;
using BravaNo.Settings;

namespace BravaNo.Storage;

public static class FileNaming
{
    /// <summary>
    /// Example: "BravaNo 2026-12-23 19-30-05.png"; a name already taken gets " (2)", " (3)" and so on.
    /// </summary>
    public static string NewScreenshotPath(string folder, ImageFormat format)
    {
        var ext = format switch { ImageFormat.Jpeg => ".jpg", ImageFormat.Webp => ".webp", _ => ".png" };
        var stem = Path.Combine(folder, $"BravaNo {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
        var path = stem + ext;
        for (int i = 2; File.Exists(path); i++) path = $"{stem} ({i}){ext}";
        return path;
    }

    public static string NewThumbnailPath() => Path.Combine(AppPaths.ThumbnailsFolder, Guid.NewGuid().ToString("N") + ".png");

    public static string NewClipboardImagePath() => Path.Combine(AppPaths.ClipboardImagesFolder, Guid.NewGuid().ToString("N") + ".png");
}
