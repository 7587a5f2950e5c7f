/*
 * Writes files so that a crash mid-write never leaves a half-written file behind, and sets aside
 * a file that can't be read so that it is kept rather than overwritten.
 */
using System.IO;

namespace BravaNo.Storage;

public static class SafeFile
{
    /// <summary>
    /// Writes the text to a temporary file beside <paramref name="path"/>, then replaces the
    /// target with it, creating the folder first.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Renames an unreadable file to "name.corrupt-yyyyMMdd-HHmmss" beside it. Never throws.
    /// </summary>
    public static void PreserveCorrupt(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var target = $"{path}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
            for (int i = 2; File.Exists(target); i++) target = $"{path}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}-{i}";
            File.Move(path, target);
        }
        catch { }
    }
}
