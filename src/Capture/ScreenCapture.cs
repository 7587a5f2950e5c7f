/*
 * Reads the monitor layout and copies part of the screen into a frozen bitmap. The process is
 * per-monitor DPI aware (app.manifest), so every rectangle here is in physical pixels.
 */
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BravaNo.Capture;

public static class ScreenCapture
{
    /// <summary>Each monitor's bounds in virtual-screen pixels.</summary>
    public static List<System.Drawing.Rectangle> MonitorBounds() =>
        Screen.AllScreens.Select(s => s.Bounds).ToList();

    /// <summary>The rectangle that holds every monitor.</summary>
    public static System.Drawing.Rectangle VirtualScreen => SystemInformation.VirtualScreen;

    /// <summary>Bounds of the monitor the mouse cursor is on.</summary>
    public static System.Drawing.Rectangle MonitorUnderCursor() => Screen.FromPoint(Cursor.Position).Bounds;

    /// <summary>Copies the screen pixels inside <paramref name="area"/> into a frozen Bgr32 bitmap.</summary>
    public static BitmapSource Capture(System.Drawing.Rectangle area)
    {
        using var bitmap = new System.Drawing.Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
            g.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, area.Width, area.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            var source = BitmapSource.Create(area.Width, area.Height, 96, 96, PixelFormats.Bgr32, null,
                data.Scan0, data.Stride * area.Height, data.Stride);
            source.Freeze();
            return source;
        }
        finally { bitmap.UnlockBits(data); }
    }
}
