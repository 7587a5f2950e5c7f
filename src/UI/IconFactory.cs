/*
 * Draws the app icon in code: a rounded dark square with a gold selection frame and corner marks,
 * rendered at the size asked for. Windows use it as their icon and the App as the tray icon.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BravaNo.UI;

public static class IconFactory
{
    /// <summary>Returns a frozen square bitmap of <paramref name="size"/> pixels.</summary>
    public static ImageSource CreateAppIcon(int size)
    {
        double s = size;
        var gold = new Pen(new SolidColorBrush(Color.FromRgb(0xF7, 0xD3, 0x0C)), Math.Max(1, s / 12));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)), null,
                new Rect(0, 0, s, s), s / 5, s / 5);
            dc.DrawRectangle(null, gold, new Rect(s * 0.25, s * 0.25, s * 0.5, s * 0.5));
            // Crop marks reaching out from two opposite corners of the frame.
            dc.DrawLine(gold, new Point(s * 0.12, s * 0.25), new Point(s * 0.25, s * 0.25));
            dc.DrawLine(gold, new Point(s * 0.25, s * 0.12), new Point(s * 0.25, s * 0.25));
            dc.DrawLine(gold, new Point(s * 0.75, s * 0.75), new Point(s * 0.88, s * 0.75));
            dc.DrawLine(gold, new Point(s * 0.75, s * 0.75), new Point(s * 0.75, s * 0.88));
        }
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }
}
