/*
 * Runs every clipboard access through a retry loop. Writes use Retry, which rethrows the last
 * exception once all attempts fail. Reads use TryDo, which swallows failures, so callers see
 * false, null or empty. Images are written both as a PNG stream and as an opaque BGR24 bitmap.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BravaNo.Clipboard;

/// <summary>
/// The one safe way to read and write the Windows clipboard in this app.
/// </summary>
/// <remarks>
/// The Windows clipboard is a single, global, system-wide resource. Clipboard managers and other
/// applications hold it open for a moment, and any access that lands during that time throws.
/// Every access is therefore retried a number of times with a short delay.
/// </remarks>
internal static class ClipboardSafe
{
    /// <summary>
    /// A sleep follows each failed attempt, so a failing access blocks the calling thread for about
    /// 1.8 seconds.
    /// </summary>
    private const int RetryTimes = 12;
    private const int RetryDelayMs = 150;

    public static void SetText(string text) => Retry(() => System.Windows.Clipboard.SetText(text));

    internal static BitmapSource ToOpaqueBgr24(BitmapSource image)
    {
        // Any other format is converted, dropping alpha; freezing lets other threads read the
        // result.
        var src = image.Format == PixelFormats.Bgr24
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0);
        if (src.CanFreeze) src.Freeze();
        return src;
    }

    public static void SetImage(BitmapSource image)
    {
        Retry(() =>
        {
            // Built inside the retry, so each attempt encodes into a fresh stream.
            var data = new DataObject();
            var pngStream = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(pngStream);
            pngStream.Position = 0;

            data.SetData("PNG", pngStream);
            data.SetImage(ToOpaqueBgr24(image));

            // PNG keeps the transparency; the opaque bitmap is the fallback for apps that don't read PNG.
            System.Windows.Clipboard.SetDataObject(data, true);
        });
    }

    /// <summary>Reads the clipboard text; returns false if there is none or it could not be read.</summary>
    public static bool TryGetText(out string text)
    {
        string result = "";
        // Empty text counts as no text, so the method returns false.
        var ok = TryDo(() => { result = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; return !string.IsNullOrEmpty(result); });
        text = result;
        return ok && !string.IsNullOrEmpty(text);
    }

    /// <summary>Returns the clipboard image, or null if it could not be read.</summary>
    public static BitmapSource? TryGetImage()
    {
        BitmapSource? result = null;
        // Null both when the clipboard holds no image and when every attempt throws.
        TryDo(() => { result = System.Windows.Clipboard.ContainsImage() ? System.Windows.Clipboard.GetImage() : null; return result != null; });
        return result;
    }

    public static bool ContainsImage()
    {
        bool result = false;
        TryDo(() => { result = System.Windows.Clipboard.ContainsImage(); return result; });
        return result;
    }

    private static void Retry(Action action)
    {
        Exception? last = null;
        // Each failed attempt, including the last, is followed by a sleep; after the final one the
        // last exception is rethrown.
        for (int i = 0; i < RetryTimes; i++)
        {
            try { action(); return; }
            catch (Exception ex) { last = ex; Thread.Sleep(RetryDelayMs); }
        }
        if (last != null) throw last;
    }

    /// <summary>
    /// Returns true once read completes without throwing, whatever read returned; callers check the
    /// value read sets.
    /// </summary>
    private static bool TryDo(Func<bool> read)
    {
        for (int i = 0; i < RetryTimes; i++)
            try { read(); return true; }
            catch { Thread.Sleep(RetryDelayMs); }
        return false;
    }

    private static void TryDo(Action read)
    {
        for (int i = 0; i < RetryTimes; i++)
            try { read(); return; }
            catch { Thread.Sleep(RetryDelayMs); }
    }
}
