/*
 * Converts, blurs, encodes and saves the editor's bitmaps. PNG and JPEG go through WPF's own
 * encoders; WebP, which WPF can't write, and the Gaussian blur go through SkiaSharp on a copy of
 * the Bgra32 pixels.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BravaNo.Settings;
using SkiaSharp;

namespace BravaNo.Storage;

public static class ImageIO
{
    /// <summary>A writable Bgra32 copy (4 bytes a pixel), whatever the source's format.</summary>
    public static WriteableBitmap ToWriteableBitmap(BitmapSource source) =>
        new(source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0));

    /// <summary>
    /// Gaussian-blurs the region of a Bgra32 bitmap in place; pixels outside the region don't
    /// bleed in, as the region's edges are repeated outwards.
    /// </summary>
    public static void BlurRegion(WriteableBitmap bitmap, Int32Rect region, float sigma)
    {
        int stride = region.Width * 4;
        var pixels = new byte[stride * region.Height];
        bitmap.CopyPixels(region, pixels, stride, 0);
        var info = new SKImageInfo(region.Width, region.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var source = SKImage.FromPixelCopy(info, pixels, stride);
        using var blurred = new SKBitmap(info);
        using (var canvas = new SKCanvas(blurred))
        using (var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) })
        {
            canvas.Clear();
            canvas.DrawImage(source, 0, 0, paint);
        }
        bitmap.WritePixels(region, blurred.Bytes, blurred.RowBytes, 0);
    }

    /// <summary>
    /// Saves in the given format, creating the folder; <paramref name="quality"/> (1-100) applies
    /// to JPEG and WebP.
    /// </summary>
    public static void Save(BitmapSource image, string path, ImageFormat format, int quality)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        if (format == ImageFormat.Webp)
        {
            var bgra = ToWriteableBitmap(image);
            int stride = bgra.PixelWidth * 4;
            var pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            using var skImage = SKImage.FromPixelCopy(
                new SKImageInfo(bgra.PixelWidth, bgra.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul), pixels, stride);
            using var data = skImage.Encode(SKEncodedImageFormat.Webp, quality);
            File.WriteAllBytes(path, data.ToArray());
            return;
        }
        BitmapEncoder encoder = format == ImageFormat.Jpeg
            ? new JpegBitmapEncoder { QualityLevel = quality }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>Saves a PNG whose longer side is at most <paramref name="maxSide"/>; never enlarges.</summary>
    public static void SaveThumbnail(BitmapSource image, string path, int maxSide)
    {
        double scale = Math.Min(1.0, (double)maxSide / Math.Max(image.PixelWidth, image.PixelHeight));
        var thumb = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        Save(thumb, path, ImageFormat.Png, 100);
    }

    public static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
