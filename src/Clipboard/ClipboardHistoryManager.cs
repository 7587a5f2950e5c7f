/*
 * Keeps a newest-first list of copied text and images, saved as JSON. OnClipboardUpdate reads the
 * clipboard and skips content that matches either the newest item or the item Activate just put
 * back. New content is inserted at the front and the list is trimmed to the configured cap. An
 * image entry appears at once, and its PNG file is written on a thread-pool task. Insert, Delete
 * and Clear all end in Persist, which writes the file and raises Changed for the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using BravaNo.Settings;
using BravaNo.Storage;
using BravaNo.UI;

namespace BravaNo.Clipboard;

public static class ClipboardHistoryManager
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Index 0 is the newest item; Insert, the size cap and IsRepeat all rely on this order.
    /// </summary>
    private static List<ClipboardItem> _items = new();

    // Encoding a large capture to PNG is slow, so the disk write runs on a background thread
    // instead of the UI thread.
    private static Task _pendingSave = Task.CompletedTask;

    public static event Action? Changed;

    public static IReadOnlyList<ClipboardItem> Items => _items;

    public static void Load()
    {
        // Any read or parse failure hands the file to SafeFile.PreserveCorrupt and starts with an
        // empty history; a JSON null becomes an empty list.
        try
        {
            if (File.Exists(AppPaths.ClipboardHistoryFile))
            {
                _items = JsonSerializer.Deserialize<List<ClipboardItem>>(File.ReadAllText(AppPaths.ClipboardHistoryFile), Options) ?? new();
                // Drop items whose image file is gone.
                _items.RemoveAll(i => i.Type == ClipboardItemType.Image && !File.Exists(i.ImagePath));
            }
        }
        catch { SafeFile.PreserveCorrupt(AppPaths.ClipboardHistoryFile); _items = new(); }
    }

    private static void Persist()
    {
        // A failed write is ignored, but Changed still fires so listeners see the in-memory list.
        try { SafeFile.WriteAllTextAtomic(AppPaths.ClipboardHistoryFile, JsonSerializer.Serialize(_items, Options)); }
        catch { }
        Changed?.Invoke();
    }

    /// <summary>Called when the OS clipboard changes.</summary>
    public static void OnClipboardUpdate()
    {
        if (!SettingsStore.Current.ClipboardHistoryEnabled) return;
        try
        {
            var image = ClipboardSafe.TryGetImage();
            if (image != null)
            {
                // The key comes from decoded pixels, so a repeat is detected before any file is
                // written or encoded.
                var key = ClipboardImageKey.Compute(image);
                if (IsRepeat(ClipboardItemType.Image, key)) return;
                // Put the item in the panel now and write the image file afterwards.
                var item = new ClipboardItem { Type = ClipboardItemType.Image, ImagePath = FileNaming.NewClipboardImagePath(), ImageHash = key };
                // The item is listed before its file exists; if the save fails, the item is
                // deleted again.
                Insert(item);
                SaveImageInBackground(image, item);
            }
            else if (ClipboardSafe.TryGetText(out var text))
            {
                if (IsRepeat(ClipboardItemType.Text, text)) return;
                Insert(new ClipboardItem { Type = ClipboardItemType.Text, Text = text });
            }
        }
        catch { }
    }

    private static void SaveImageInBackground(BitmapSource img, ClipboardItem item)
    {
        // A frozen image can be handed to the thread pool. Otherwise it is saved synchronously.
        if (!img.IsFrozen && img.CanFreeze) img.Freeze();
        if (img.IsFrozen)
        {
            // Captured on the calling thread so the continuation, and any Delete it makes, runs
            // there rather than on the pool.
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            (_pendingSave = Task.Run(() => ImageIO.Save(img, item.ImagePath, ImageFormat.Png, 92)))
                .ContinueWith(t =>
                {
                    // An item already removed meanwhile by Delete, Clear or the size cap found no
                    // file to remove then, so the file just written is removed here.
                    if (!_items.Contains(item)) TryDelete(item.ImagePath);
                    else if (t.IsFaulted) Delete(item);
                    MemoryRelief.Schedule();
                }, ui);
            return;
        }
        // An image that cannot be frozen cannot go to another thread, so it is saved here,
        // blocking the caller.
        try { ImageIO.Save(img, item.ImagePath, ImageFormat.Png, 92); } catch { Delete(item); }
        MemoryRelief.Schedule();
    }

    /// <summary>For tests only: waits for any background image save to finish.</summary>
    internal static bool WaitForPendingSave(TimeSpan timeout)
    {
        try { return _pendingSave.Wait(timeout); } catch { return true; }
    }

    // ---- De-duplication -------------------------------------------------------------------------

    private static bool IsRepeat(ClipboardItemType type, string content)
    {
        // Example: text "abc" gives "Text:abc"; an image gives "Image:" followed by its size and
        // hash.
        var key = ContentKey(type, content);

        // Right after Activate puts an item on the clipboard, the OS reports that change back to us.
        // Treat it as a repeat; any other content clears the marker.
        if (_activatedKey != null)
        {
            if (_activatedKey == key) return true;
            _activatedKey = null;
        }

        // Only the newest item is compared, so copying A, B, A stores three items while A, A
        // stores one.
        var latest = _items.FirstOrDefault();
        return latest != null && ContentKey(latest) == key;
    }

    private static string? _activatedKey;

    private static string ContentKey(ClipboardItemType type, string content) => $"{type}:{content}";

    private static string ContentKey(ClipboardItem item) =>
        ContentKey(item.Type, item.Type == ClipboardItemType.Image ? item.ImageHash : item.Text);

    private static void Insert(ClipboardItem item)
    {
        _items.Insert(0, item);
        // A setting of 0 or less becomes 1. Example with a cap of 3: the fourth insert drops the
        // oldest item, and an image file goes to RecycleBin.TrySend rather than being deleted.
        var max = Math.Max(1, SettingsStore.Current.ClipboardHistoryMaxItems);
        while (_items.Count > max)
        {
            var last = _items[^1];
            _items.RemoveAt(_items.Count - 1);
            if (last.Type == ClipboardItemType.Image) RecycleBin.TrySend(last.ImagePath);
        }
        Persist();
    }

    /// <summary>Copy a history item back onto the OS clipboard (used by the Clipboard panel's Copy button).</summary>
    public static void Activate(ClipboardItem item)
    {
        try
        {
            if (item.Type == ClipboardItemType.Text)
            {
                // Set before writing the clipboard, so the update notification that follows is
                // recognised by IsRepeat.
                _activatedKey = ContentKey(item);
                ClipboardSafe.SetText(item.Text);
            }
            else if (File.Exists(item.ImagePath))
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit; Freeze makes the bitmap usable from
                // other threads.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(item.ImagePath);
                img.EndInit();
                img.Freeze();
                // Uses the same pixel key that OnClipboardUpdate computes, taken from the file as
                // loaded.
                _activatedKey = ContentKey(ClipboardItemType.Image, ClipboardImageKey.Compute(img));
                ClipboardSafe.SetImage(img);
            }
        }
        catch { _activatedKey = null; }
    }

    public static void Delete(ClipboardItem item)
    {
        // Also reached from the failed-save path; Remove does nothing if the item is no longer
        // listed.
        _items.Remove(item);
        if (item.Type == ClipboardItemType.Image) TryDelete(item.ImagePath);
        Persist();
    }

    public static void Clear()
    {
        // Files are deleted before the list is emptied; a file that cannot be deleted is skipped
        // by TryDelete.
        foreach (var item in _items)
            if (item.Type == ClipboardItemType.Image) TryDelete(item.ImagePath);
        _items.Clear();
        Persist();
    }

    private static void TryDelete(string path)
    {
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }
}
