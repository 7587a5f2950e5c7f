/*
 * Keeps the screenshot history as an in-memory list, newest first, mirrored to a JSON index file.
 * Load reads the index. Add, Delete and Clear change the list, remove thumbnails where needed and
 * call Persist, which writes the file and then raises Changed for open views.
 */
using System.IO;
using System.Text.Json;
using BravaNo.Settings;
using BravaNo.Storage;

namespace BravaNo.History;

/// <summary>Screenshot history persisted as a small JSON index (metadata only — no pixel data).</summary>
public static class HistoryStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static List<HistoryItem> _items = new();

    public static IReadOnlyList<HistoryItem> Items => _items;

    public static event Action? Changed;

    public static void Load()
    {
        try
        {
            if (File.Exists(AppPaths.HistoryIndexFile))
            {
                // A missing index file leaves the current list untouched, and a JSON null gives an
                // empty list.
                _items = JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(AppPaths.HistoryIndexFile), Options) ?? new();
            }
        }
        catch
        {
            // Unreadable or malformed JSON is set aside, and history starts empty instead of
            // throwing.
            SafeFile.PreserveCorrupt(AppPaths.HistoryIndexFile);
            _items = new();
        }
    }

    private static void Persist()
    {
        try
        {
            SafeFile.WriteAllTextAtomic(AppPaths.HistoryIndexFile, JsonSerializer.Serialize(_items, Options));
        }
        catch { /* history is best-effort */ }
        // Changed fires even when the write failed, so views still follow the in-memory list.
        Changed?.Invoke();
    }

    public static void Add(System.Windows.Media.Imaging.BitmapSource flattened, string savedFilePath)
    {
        if (!SettingsStore.Current.ScreenshotHistoryEnabled)
        {
            return;
        }
        var thumbPath = FileNaming.NewThumbnailPath();
        try
        {
            // If the thumbnail can't be made, ThumbnailPath is left empty and the entry is still
            // recorded.
            ImageIO.SaveThumbnail(flattened, thumbPath, 240);
        }
        catch
        {
            thumbPath = "";
        }

        // Inserting at index 0 keeps the list newest first.
        _items.Insert(0, new HistoryItem
        {
            FilePath = savedFilePath,
            ThumbnailPath = thumbPath,
            CapturedAt = DateTime.Now,
            Width = flattened.PixelWidth,
            Height = flattened.PixelHeight
        });
        Persist();
    }

    public static void Delete(HistoryItem item, bool deleteFile)
    {
        // Removal is by reference, so item must be an instance taken from Items.
        _items.Remove(item);
        TryDelete(item.ThumbnailPath);
        if (deleteFile)
        {
            TryDelete(item.FilePath);
        }
        Persist();
    }

    public static void Clear(bool deleteFiles)
    {
        foreach (var item in _items)
        {
            TryDelete(item.ThumbnailPath);
            if (deleteFiles)
            {
                TryDelete(item.FilePath);
            }
        }
        _items.Clear();
        Persist();
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Empty paths, such as the one a failed thumbnail leaves, and files already gone are
            // skipped.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }
}
