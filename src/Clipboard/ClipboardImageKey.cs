/*
 * Builds an image's repeat key from its size and a SHA-256 of its pixels, taken after conversion
 * to opaque 24-bit BGR. Images that differ only in alpha therefore get the same key.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace BravaNo.Clipboard;

internal static class ClipboardImageKey
{
    private const int Bgr24BytesPerPixel = 3;

    /// <summary>
    /// Dedup key for a clipboard image, i.e. "is this the same picture as the last time".
    /// </summary>
    /// <remarks>
    /// The decoded pixels are hashed rather than an encoded PNG, so no encode is needed per copy and the
    /// key depends only on the image data, not on encoder settings.
    /// </remarks>
    public static string Compute(BitmapSource image)
    {
        var src = ClipboardSafe.ToOpaqueBgr24(image);
        // Rows are packed without padding. Example: a 2x1 image gives a 6-byte buffer and the key
        // "2x1:" plus 64 hex characters.
        var stride = src.PixelWidth * Bgr24BytesPerPixel;
        var buf = new byte[stride * src.PixelHeight];
        src.CopyPixels(buf, stride, 0);
        return $"{src.PixelWidth}x{src.PixelHeight}:{Convert.ToHexString(SHA256.HashData(buf))}";
    }
}
