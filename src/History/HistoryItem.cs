/*
 * Holds one history entry's paths, capture time and pixel size; FileName and FileExists are
 * computed from FilePath on each read, and FileExists checks the disk.
 */
using System.IO;

namespace BravaNo.History;

/// <summary>One saved screenshot in the history index.</summary>
public sealed class HistoryItem
{
    public string FilePath { get; set; } = "";

    public string ThumbnailPath { get; set; } = "";

    public DateTime CapturedAt { get; set; } = DateTime.Now;

    public int Width { get; set; }

    public int Height { get; set; }

    public string FileName => Path.GetFileName(FilePath);

    public bool FileExists => File.Exists(FilePath);
}
