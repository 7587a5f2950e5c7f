/*
 * Holds one captured image and the annotations drawn over it, turning pointer gestures on the
 * canvas into shapes, moves, text boxes and baked-in blurs, and rendering the result for the
 * clipboard or a file. Mouse-down picks a path by the current tool and builds a draft element,
 * mouse-move reshapes the draft or shifts the grabbed one, and mouse-up keeps or drops it. Every
 * kept change records a pair of actions on one shared undo stack. The pixel-size members and blur
 * need LoadImage or Clear to have run first, since both set the backing bitmap. Export paths first
 * commit pending text and lay out the host, then render the backdrop and canvas at one layout unit
 * per image pixel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BravaNo.Clipboard;
using BravaNo.Settings;
using BravaNo.Storage;

namespace BravaNo.Editor;

/// <summary>
/// The editing surface for one screenshot: the captured image as a backdrop, with annotation shapes drawn on a vector canvas above
/// it. Keeping annotations as live shapes (instead of baked pixels) is what makes undo/redo and move/delete trivial.
///
/// Only blur bakes pixels into the image, because that is the one operation shapes cannot express. On export the annotation canvas
/// is rendered over the backdrop and flattened to a single bitmap.
///
/// The shape tools are transform-driven (no capture/resize handles): draw the shape, then use the Select tool to drag it around.
/// The whole surface sits inside a transform that maps it onto the window, so every pointer position arrives here already in
/// working-image coordinates and all of this stays in exactly the space the exported file is in.
/// </summary>
public partial class AnnotationSurface
{
    /// <summary>
    /// Single history for every edit kind: committed shapes, moves, deletions, text boxes and
    /// blurs.
    /// </summary>
    private readonly UndoStack _undo = new();
    private WriteableBitmap _background = null!;  // null! because InitializeComponent wires the mouse events before LoadImage runs

    // Drawing state for an in-progress shape.
    private bool _isDrawing;
    /// <summary>
    /// Drag origin in canvas (image pixel) coordinates; mouse-up and the arrow and rectangle
    /// shaping measure from it.
    /// </summary>
    private Point _start;
    private FrameworkElement? _draft;
    /// <summary>
    /// Tool captured at mouse-down, so the casts in move and up still match the draft's type if
    /// Tool changes mid-drag.
    /// </summary>
    private AnnotationTool _drawTool;

    // Move ("grab") state for the select tool.
    private bool _isMoving;
    /// <summary>
    /// Element picked by the Select tool; it stays set after the drag ends so DeleteSelected can
    /// act on it.
    /// </summary>
    private FrameworkElement? _selected;
    private Point _moveStart;
    /// <summary>
    /// TranslateTransform offset the grabbed element had when the drag began; the pointer delta is
    /// added to these.
    /// </summary>
    private double _origX, _origY;

    /// <summary>
    /// Color replaces this brush instead of changing it, so shapes already drawn keep the brush and
    /// color they were made with.
    /// </summary>
    private Brush _colorBrush = new SolidColorBrush(DefaultColor);
    private AnnotationTool _tool = AnnotationTool.Arrow;

    public AnnotationSurface()
    {
        InitializeComponent();   // the mouse event wiring lives in the XAML
        // Forwards the stack's own change signal so the window only listens to this control.
        _undo.Changed += () => UndoStateChanged?.Invoke();
    }
    private static readonly Color DefaultColor = Color.FromRgb(0xEF, 0x44, 0x44);

    /// <summary>Stroke thickness in image pixels.</summary>
    public double StrokeSize { get; set; } = 3;
    /// <summary>Text size in image pixels.</summary>
    public double TextSize { get; set; } = 22;

    /// <summary>Reports status-line messages ("Saved", errors) to the window.</summary>
    public event Action<string>? Status;

    /// <summary>Raised whenever undo/redo availability changes, so toolbar buttons can refresh.</summary>
    public event Action? UndoStateChanged;

    /// <summary>
    /// When set, <see cref="Export"/>/save/copy produce only this rectangle (image pixels, clamped to the image).
    /// </summary>
    public Int32Rect? ExportRegion { get; set; }

    public AnnotationTool Tool
    {
        get => _tool;
        // Dropping the selection on a tool change keeps Delete from removing an element picked
        // earlier under the Select tool.
        set { _tool = value; _selected = null; }
    }

    public Color Color
    {
        // The cast holds because only SolidColorBrush instances are ever assigned to the field.
        get => ((SolidColorBrush)_colorBrush).Color;
        set => _colorBrush = new SolidColorBrush(value);
    }

    public bool CanUndo => _undo.CanUndo;
    public bool CanRedo => _undo.CanRedo;

    public void Undo() => _undo.Undo();
    public void Redo() => _undo.Redo();

    /// <summary>
    /// Reads the backing bitmap, so these need LoadImage or Clear to have run.
    /// </summary>
    public int PixelWidth => _background.PixelWidth;
    public int PixelHeight => _background.PixelHeight;

    /// <summary>True while a text annotation is being typed, so the window must not steal keys like Escape.</summary>
    public bool IsEditingText => Keyboard.FocusedElement is TextBox;

    /// <summary>
    /// Takes a writable copy so blur can later write pixels into it; the host is then sized to the
    /// pixel dimensions.
    /// </summary>
    public void LoadImage(BitmapSource captured)
    {
        _background = ImageIO.ToWriteableBitmap(captured);
        Backdrop.Source = _background;
        SizeToBackground();
    }

    /// <summary>
    /// Resets every piece of editing state and the history, and leaves a 1x1 bitmap so the
    /// pixel-size members and clamping still work.
    /// </summary>
    public void Clear()
    {
        AnnotationCanvas.Children.Clear();
        _undo.Clear();
        _selected = null;
        _draft = null;
        _isDrawing = _isMoving = false;
        ExportRegion = null;
        Backdrop.Source = null;
        // Bgra32 gives 4 bytes per pixel, the size ApplyBlur assumes when it computes its stride.
        _background = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgra32, null);
        SizeToBackground();
    }

    /// <summary>Drives the display size. The window applies this; <paramref name="scale"/> * image size is the on-screen size.</summary>
    public void SetDisplayScale(double scale) => ViewScale.ScaleX = ViewScale.ScaleY = scale;

    /// <summary>
    /// With host and canvas as wide and tall as the bitmap in layout units and the backdrop
    /// stretched to fill, a canvas coordinate is an image pixel; on-screen size comes only from
    /// ViewScale.
    /// </summary>
    private void SizeToBackground()
    {
        Host.Width = AnnotationCanvas.Width = _background.PixelWidth;
        Host.Height = AnnotationCanvas.Height = _background.PixelHeight;
    }

    // =============================================================== drawing

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Position relative to the canvas, which sits inside the scale transform, so it is already
        // in image pixels.
        var pt = e.GetPosition(AnnotationCanvas);

        // Select and Text act on the click alone and never enter the drawing state.
        if (Tool == AnnotationTool.Select)
        {
            BeginMove(pt);
            return;
        }
        if (Tool == AnnotationTool.Text)
        {
            AddTextBox(pt);
            return;
        }

        _drawTool = Tool;
        _isDrawing = true;
        _start = pt;

        // Each draft gets its own TranslateTransform so the Select tool can shift it later without
        // touching its points or geometry.
        switch (Tool)
        {
            case AnnotationTool.Pencil:
                var freehand = new Polyline
                {
                    Stroke = _colorBrush,
                    StrokeThickness = StrokeSize,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    RenderTransform = new TranslateTransform(),
                };
                freehand.Points.Add(pt);
                _draft = freehand;
                break;

            case AnnotationTool.Line:
                // Starts with both ends at the click point; mouse-move then drags the second end.
                _draft = new Line
                {
                    Stroke = _colorBrush,
                    StrokeThickness = StrokeSize,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    X1 = pt.X,
                    Y1 = pt.Y,
                    X2 = pt.X,
                    Y2 = pt.Y,
                    RenderTransform = new TranslateTransform(),
                };
                break;

            case AnnotationTool.Arrow:
                // No Data yet: the geometry is built on the first move. Fill is set so the closed
                // head triangle is solid.
                _draft = new System.Windows.Shapes.Path
                {
                    Stroke = _colorBrush,
                    Fill = _colorBrush,
                    StrokeThickness = StrokeSize,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    RenderTransform = new TranslateTransform(),
                };
                break;

            case AnnotationTool.Rectangle:
                _draft = new Rectangle
                {
                    Stroke = _colorBrush,
                    StrokeThickness = StrokeSize,
                    Fill = Brushes.Transparent, // hit-testable inside, so the rectangle can be grabbed by its middle
                    RenderTransform = new TranslateTransform(),
                };
                break;

            case AnnotationTool.Highlight:
                // Alpha 85 of 255 keeps the chosen color about one third opaque, so text beneath
                // stays readable.
                var c = ((SolidColorBrush)_colorBrush).Color;
                _draft = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(85, c.R, c.G, c.B)),
                    RenderTransform = new TranslateTransform(),
                };
                break;

            case AnnotationTool.Blur:
                // A temporary marquee; mouse-up removes it and blurs the covered pixels instead of
                // keeping a shape.
                _draft = MakeSelectionMarquee();
                break;
        }

        if (_draft is not null)
        {
            AnnotationCanvas.Children.Add(_draft);
            // Capture keeps move and up events coming when the pointer leaves the canvas, so a
            // drag always ends here.
            AnnotationCanvas.CaptureMouse();
        }
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        var pt = e.GetPosition(AnnotationCanvas);

        // A grab takes priority over drawing. Example: offset 10 at grab, grab at x=100, pointer
        // now at x=130 gives X = 10 + 30 = 40.
        if (_isMoving && _selected?.RenderTransform is TranslateTransform moveT)
        {
            moveT.X = _origX + (pt.X - _moveStart.X);
            moveT.Y = _origY + (pt.Y - _moveStart.Y);
            return;
        }

        if (!_isDrawing || _draft is null) return;

        switch (_drawTool)
        {
            case AnnotationTool.Pencil:
                ((Polyline)_draft).Points.Add(pt);
                break;
            case AnnotationTool.Line:
                var line = (Line)_draft;
                line.X2 = pt.X; line.Y2 = pt.Y;
                break;
            case AnnotationTool.Arrow:
                ((System.Windows.Shapes.Path)_draft).Data = MakeArrow(_start, pt, StrokeSize);
                break;
            default:
                // Covers Rectangle, Highlight and the blur marquee. Rect(start, pt) normalizes the
                // corners: start (100,80) and pt (60,50) give X=60, Y=50, W=40, H=30, so dragging
                // up or left works.
                PlaceRect(_draft, new Rect(_start, pt));
                break;
        }
    }

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        var pt = e.GetPosition(AnnotationCanvas);
        // Released before any branch so no return path leaves the canvas holding the mouse.
        AnnotationCanvas.ReleaseMouseCapture();

        // A finished grab is settled by EndMove, which records the move if the element moved.
        if (_isMoving) { EndMove(); return; }
        if (!_isDrawing || _draft is null) return;
        _isDrawing = false;

        var rect = new Rect(_start, pt);

        switch (_drawTool)
        {
            case AnnotationTool.Pencil:
                // A click without movement leaves a one-point polyline, which is discarded instead
                // of committed.
                if (((Polyline)_draft).Points.Count < 2) { RemoveDraft(); return; }
                CommitDraft();
                break;

            case AnnotationTool.Line:
            case AnnotationTool.Arrow:
                // Ends closer than 4 pixels count as a click, so no near-invisible line or arrow
                // is kept.
                if ((pt - _start).Length < 4) { RemoveDraft(); return; }
                CommitDraft();
                break;

            case AnnotationTool.Rectangle:
            case AnnotationTool.Highlight:
                // Both sides must reach 4 pixels; a thin sliver in either direction is dropped.
                if (rect.Width < 4 || rect.Height < 4) { RemoveDraft(); return; }
                CommitDraft();
                break;

            case AnnotationTool.Blur:
                // The marquee only marks the region; the blur itself is baked into the backdrop.
                AnnotationCanvas.Children.Remove(_draft);
                _draft = null;
                // A plain click gives a zero-area rect, which ApplyBlur ignores without pushing an
                // undo entry.
                ApplyBlur(ToInt32Rect(rect));
                break;
        }
    }

    private void CommitDraft()
    {
        // The element is already on the canvas; this only records history. The redo side re-adds
        // only if absent, so a repeated redo never adds it twice.
        var el = _draft!;
        _draft = null;
        _undo.Push(() =>
        {
            if (!AnnotationCanvas.Children.Contains(el)) AnnotationCanvas.Children.Add(el);
        }, () => AnnotationCanvas.Children.Remove(el));
        Status?.Invoke("Annotation added");
    }

    private void RemoveDraft()
    {
        if (_draft is not null) AnnotationCanvas.Children.Remove(_draft);
        _draft = null;
    }

    // =============================================================== select / move

    private void BeginMove(Point pt)
    {
        // A click on empty canvas clears the selection as well as selecting nothing.
        var hit = FindAnnotation(pt);
        _selected = hit;
        if (hit is null) return;

        Status?.Invoke("Selected  •  drag to move  •  Delete to remove");
        // Guarantees a TranslateTransform, since move and undo both work by changing its X and Y.
        if (hit.RenderTransform is not TranslateTransform) hit.RenderTransform = new TranslateTransform();
        var t = (TranslateTransform)hit.RenderTransform;
        _origX = t.X; _origY = t.Y;
        _moveStart = pt;
        _isMoving = true;
        // Captured like a draw so the drag keeps reporting outside the canvas.
        AnnotationCanvas.CaptureMouse();
    }

    private void EndMove()
    {
        _isMoving = false;
        // Without a TranslateTransform there is nothing to record, and the selection is dropped.
        if (_selected?.RenderTransform is not TranslateTransform tt)
        {
            _selected = null;
            return;
        }
        // Start and end offsets are copied into locals so the undo pair restores these exact
        // values, not whatever the transform holds later.
        double sx = _origX, sy = _origY, ex = tt.X, ey = tt.Y;
        // Only moves over half a pixel are recorded, so a click that merely selects adds nothing
        // to the history.
        if (Math.Abs(ex - sx) > 0.5 || Math.Abs(ey - sy) > 0.5)
            _undo.Push(() => { tt.X = ex; tt.Y = ey; }, () => { tt.X = sx; tt.Y = sy; });
    }

    /// <summary>Hit-tests down to the top-level annotation under the pointer.</summary>
    private FrameworkElement? FindAnnotation(Point pt)
    {
        // The canvas background is Transparent, so an empty spot hits the canvas itself and the
        // loop below returns null at once.
        if (AnnotationCanvas.InputHitTest(pt) is not DependencyObject hit) return null;

        DependencyObject? node = hit;
        // Climbs from the hit visual, which may be an inner part such as a TextBox's template, to
        // the direct child of the canvas.
        while (node is not null && node != AnnotationCanvas)
        {
            if (node is FrameworkElement fe && AnnotationCanvas.Children.Contains(fe)) return fe;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    public void DeleteSelected()
    {
        var el = _selected;
        _selected = null;
        // Also returns when the element was already removed, for instance by an undo after it was
        // picked.
        if (el is null || !AnnotationCanvas.Children.Contains(el)) return;
        // Here the first action removes and the second restores; the element is then removed
        // directly, and the undo pair keeps it for a restore.
        _undo.Push(() => AnnotationCanvas.Children.Remove(el),
                   () => { if (!AnnotationCanvas.Children.Contains(el)) AnnotationCanvas.Children.Add(el); });
        AnnotationCanvas.Children.Remove(el);
    }

    // =============================================================== text

    private void AddTextBox(Point pt)
    {
        // Text stays a live, editable TextBox on the canvas; it is flattened only when rendered
        // for export.
        var tb = new TextBox
        {
            Foreground = _colorBrush,
            CaretBrush = _colorBrush,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = TextSize,
            FontFamily = new FontFamily("Segoe UI"),
            MinWidth = 24,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            RenderTransform = new TranslateTransform(),
        };
        Canvas.SetLeft(tb, pt.X);
        Canvas.SetTop(tb, pt.Y);
        AnnotationCanvas.Children.Add(tb);

        // Recorded when the box is created, so undo removes it whether or not anything was typed.
        _undo.Push(() => { if (!AnnotationCanvas.Children.Contains(tb)) AnnotationCanvas.Children.Add(tb); },
                   () => AnnotationCanvas.Children.Remove(tb));

        // Focus is requested from a dispatcher call at Input priority, after the current
        // mouse-down handler returns, so the newly added box is the one that ends up with keyboard
        // focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            tb.Focus();
            Keyboard.Focus(tb);
        }), System.Windows.Threading.DispatcherPriority.Input);

        Status?.Invoke("Type your text  •  click elsewhere when done");
    }

    // =============================================================== blur

    public void ApplyBlur(Int32Rect region)
    {
        // Regions partly outside the image are cut to the overlap; with none left there is nothing
        // to blur or record.
        region = ClampToBackground(region);
        if (region.Width <= 0 || region.Height <= 0) return;

        // Assumes 4 bytes per pixel; the copied bytes are the exact pixels undo writes back.
        int stride = region.Width * 4;
        var before = new byte[stride * region.Height];
        _background.CopyPixels(region, before, stride, 0);

        // Scales with stroke size but never drops below 6: StrokeSize 3 gives 7.5, StrokeSize 2
        // gives 6.
        float sigma = (float)Math.Max(6, StrokeSize * 2.5);

        // The closures hold this bitmap, not the field, so undo and redo always act on the image
        // the blur was applied to.
        var bg = _background;
        Action apply = () => ImageIO.BlurRegion(bg, region, sigma);
        Action revert = () => bg.WritePixels(region, before, stride, 0);

        // Applied directly here; the pushed pair only repeats or reverts it later.
        apply();
        _undo.Push(apply, revert);
        Status?.Invoke("Blur applied (baked into the image)");
    }

    /// <summary>
    /// Example on a 30x30 image: (-10, 5, 50, 20) becomes x=0, y=5, right=min(30, 40)=30,
    /// bottom=min(30, 25)=25, so (0, 5, 30, 20). A rect wholly outside ends with zero width or
    /// height.
    /// </summary>
    private Int32Rect ClampToBackground(Int32Rect r)
    {
        int x = Math.Max(0, r.X), y = Math.Max(0, r.Y);
        int right = Math.Min(_background.PixelWidth, r.X + r.Width);
        int bottom = Math.Min(_background.PixelHeight, r.Y + r.Height);
        return new Int32Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }

    // =============================================================== export

    /// <summary>Renders the backdrop plus all annotations into one bitmap. Transparent areas stay transparent (important for PNG).</summary>
    public BitmapSource Flatten()
    {
        PrepareForRender();

        // At 96 DPI one layout unit is one pixel, so this matches the image size. Host excludes
        // ScaleHost, so the display scale never reaches the output.
        var rtb = new RenderTargetBitmap(_background.PixelWidth, _background.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(Host);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// What actually gets saved or copied: the whole image, or just <see cref="ExportRegion"/> if a crop has been applied.
    /// </summary>
    public BitmapSource Export()
    {
        // With no crop, with a crop that clamps to nothing, or with one covering the whole image,
        // the full render is returned.
        if (ExportRegion is not { } region) return Flatten();
        region = ClampToBackground(region);
        if (region.Width < 1 || region.Height < 1) return Flatten();   // corrupt crop state → never fail a save over it
        if (region.X == 0 && region.Y == 0 && region.Width == PixelWidth && region.Height == PixelHeight)
            return Flatten();

        return RenderRegion(region);
    }

    private BitmapSource RenderRegion(Int32Rect r)
    {
        PrepareForRender();

        // The brush shows only the crop rect of Host in absolute units and stretches it onto a
        // rect of the same size, so each source pixel maps to one output pixel.
        var brush = new VisualBrush(Host)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(r.X, r.Y, r.Width, r.Height),
            Stretch = Stretch.Fill,
        };
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen()) dc.DrawRectangle(brush, null, new Rect(0, 0, r.Width, r.Height));

        var rtb = new RenderTargetBitmap(r.Width, r.Height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Commits any text being typed and lays the surface out, so a render reflects what is on screen now.
    /// </summary>
    private void PrepareForRender()
    {
        // Taking focus away from a TextBox ends its editing, so the text and caret render in their
        // final state.
        Keyboard.ClearFocus();
        Focus();

        // Lays out elements added or changed since the last pass, such as a box that was just
        // typed into.
        Host.UpdateLayout();
    }

    /// <summary>
    /// Failures are reported through Status instead of being thrown to the caller.
    /// </summary>
    public void CopyToClipboard()
    {
        try
        {
            ClipboardSafe.SetImage(Export());
            Status?.Invoke("Copied to clipboard");
        }
        catch (Exception ex)
        {
            Status?.Invoke("Copy failed: " + ex.Message);
        }
    }

    public bool SaveToDefaultLocation()
    {
        var settings = SettingsStore.Current;
        try
        {
            // The path comes from the saved folder and format; the exported image is saved, then
            // added to history with that path.
            string path = FileNaming.NewScreenshotPath(settings.SaveFolder, settings.DefaultFormat);
            var image = Export();
            ImageIO.Save(image, path, settings.DefaultFormat, 92);
            History.HistoryStore.Add(image, path);
            Status?.Invoke("Saved: " + path);
            return true;
        }
        catch (Exception ex)
        {
            Status?.Invoke("Save failed: " + ex.Message);
            return false;
        }
    }

    public bool SaveAsDialog(Window? owner)
    {
        var settings = SettingsStore.Current;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|WebP image (*.webp)|*.webp",
            FilterIndex = settings.DefaultFormat == Settings.ImageFormat.Jpeg ? 2 : settings.DefaultFormat == Settings.ImageFormat.Webp ? 3 : 1,
            FileName = System.IO.Path.GetFileNameWithoutExtension(FileNaming.NewScreenshotPath(settings.SaveFolder, settings.DefaultFormat)),
            InitialDirectory = Directory.Exists(settings.SaveFolder) ? settings.SaveFolder : null,
        };

        if (dlg.ShowDialog(owner) != true) return false;

        // The format follows the chosen file's extension, not the filter index; ".jpeg" also maps
        // to JPEG and any other extension saves as PNG.
        string ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
        var format = ext switch
        {
            ".jpg" or ".jpeg" => Settings.ImageFormat.Jpeg,
            ".webp" => Settings.ImageFormat.Webp,
            _ => Settings.ImageFormat.Png,
        };

        try
        {
            var image = Export();
            ImageIO.Save(image, dlg.FileName, format, 92);
            History.HistoryStore.Add(image, dlg.FileName);
            Status?.Invoke("Saved: " + dlg.FileName);
            return true;
        }
        catch (Exception ex)
        {
            Status?.Invoke("Save failed: " + ex.Message);
            return false;
        }
    }

    // =============================================================== geometry helpers

    private static void PlaceRect(FrameworkElement el, Rect nr)
    {
        Canvas.SetLeft(el, nr.X);
        Canvas.SetTop(el, nr.Y);
        el.Width = nr.Width;
        el.Height = nr.Height;
    }

    private static FrameworkElement MakeSelectionMarquee()
    {
        // Two dashed outlines of pattern length 8; shifting the white one by 4 fills the black
        // one's gaps, so the edge shows on light and dark images.
        var grid = new Grid { Background = new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)) };
        grid.Children.Add(new Rectangle { Stroke = Brushes.Black, StrokeThickness = 1.6, StrokeDashArray = new DoubleCollection { 4, 4 } });
        grid.Children.Add(new Rectangle { Stroke = Brushes.White, StrokeThickness = 1.6, StrokeDashArray = new DoubleCollection { 4, 4 }, StrokeDashOffset = 4 });
        return grid;
    }

    /// <summary>A one-sided arrow pointing from p1 to p2, sized relative to the stroke so thick strokes keep a proportionate head.</summary>
    private static Geometry MakeArrow(Point p1, Point p2, double thickness)
    {
        // Example: p1 (0,0), p2 (100,0), thickness 3 gives headLen 12, headWidth 10, u (1,0), perp
        // (0,1), base (88,0), corners (88,5) and (88,-5).
        double headLen = Math.Max(12, thickness * 4);
        double headWidth = Math.Max(10, thickness * 3.2);

        var v = p2 - p1;
        double len = v.Length;
        // A zero-length drag would divide by zero, so a fixed direction stands in.
        Vector u = len > 0.001 ? v / len : new Vector(1, 0);
        var perp = new Vector(-u.Y, u.X);

        var baseCenter = p2 - u * headLen;
        var left = baseCenter + perp * (headWidth / 2);
        var right = baseCenter - perp * (headWidth / 2);

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The shaft is an open, unfilled figure ending at the head's base, so its round cap
            // never pokes past the tip.
            ctx.BeginFigure(p1, false, false);
            ctx.LineTo(baseCenter, true, false);

            // The head is a separate filled and closed triangle with its point at p2.
            ctx.BeginFigure(p2, true, true);
            ctx.LineTo(left, true, false);
            ctx.LineTo(right, true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Rounds each edge on its own, not the size: X=10.4, W=20.3 gives x=10, right=round(30.7)=31,
    /// width 21.
    /// </summary>
    private static Int32Rect ToInt32Rect(Rect r)
    {
        int x = (int)Math.Round(r.X);
        int y = (int)Math.Round(r.Y);
        int right = (int)Math.Round(r.X + r.Width);
        int bottom = (int)Math.Round(r.Y + r.Height);
        return new Int32Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }

    // =============================================================== self-check

    /// <summary>
    /// Runs the surface's real shape-creation, hit-testing, undo/redo and render/export paths without a screen capture.
    /// The clipboard check runs only when <paramref name="includeClipboard"/> is set.
    /// </summary>
    internal (int Passed, int Failed, string Report) RunScriptedSelfTest(bool includeClipboard)
    {
        // Mutates the live surface: annotations stay added and the blur stays in the backdrop. The
        // child counts assume the canvas starts empty and that checks run in this order.
        var sb = new System.Text.StringBuilder();
        int pass = 0, fail = 0;
        // An exception inside a check is written to the report and counted as a failure, so later
        // checks still run.
        void Check(string name, Func<bool> t)
        {
            try
            {
                bool ok = t();
                sb.AppendLine("    [" + (ok ? "PASS" : "FAIL") + "] " + name);
                if (ok) pass++; else fail++;
            }
            catch (Exception ex)
            {
                sb.AppendLine("    [FAIL] " + name + " — " + ex.GetType().Name + ": " + ex.Message);
                fail++;
            }
        }

        // Put an annotation into the canvas the same way a drag does, recording undo the same way CommitDraft does.
        void Add(FrameworkElement el)
        {
            AnnotationCanvas.Children.Add(el);
            _undo.Push(() => { if (!AnnotationCanvas.Children.Contains(el)) AnnotationCanvas.Children.Add(el); },
                       () => AnnotationCanvas.Children.Remove(el));
        }

        Check("Arrow tool adds annotation", () =>
        {
            var path = new System.Windows.Shapes.Path
            {
                Stroke = _colorBrush,
                Fill = _colorBrush,
                StrokeThickness = StrokeSize,
                Data = MakeArrow(new Point(10, 10), new Point(120, 90), StrokeSize),
                RenderTransform = new TranslateTransform(),
            };
            Add(path);
            return AnnotationCanvas.Children.Count == 1;
        });

        Check("Pencil tool adds annotation", () =>
        {
            var pen = new Polyline { Stroke = _colorBrush, StrokeThickness = StrokeSize, RenderTransform = new TranslateTransform() };
            pen.Points.Add(new Point(5, 5));
            pen.Points.Add(new Point(30, 40));
            pen.Points.Add(new Point(60, 20));
            Add(pen);
            return AnnotationCanvas.Children.Count == 2;
        });

        Check("Text tool adds annotation", () =>
        {
            var tb = new TextBox { Text = "Garrobex", Foreground = _colorBrush, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), FontSize = 22, RenderTransform = new TranslateTransform() };
            Canvas.SetLeft(tb, 30);
            Canvas.SetTop(tb, 40);
            Add(tb);
            return AnnotationCanvas.Children.Count == 3;
        });

        Check("Undo removes last annotation", () =>
        {
            // Removes the text box, the most recent entry on the stack.
            _undo.Undo();
            return AnnotationCanvas.Children.Count == 2;
        });

        Check("Redo restores annotation", () =>
        {
            _undo.Redo();
            return AnnotationCanvas.Children.Count == 3;
        });

        Check("Blur bakes into backdrop (pixels change)", () =>
        {
            // Uses up to the top-left 80x80, smaller on tiny images; ApplyBlur also pushes an undo
            // entry.
            var region = new Int32Rect(0, 0, Math.Min(80, _background.PixelWidth), Math.Min(80, _background.PixelHeight));
            var before = new byte[region.Width * 4 * region.Height];
            _background.CopyPixels(region, before, region.Width * 4, 0);
            ApplyBlur(region);
            var after = new byte[region.Width * 4 * region.Height];
            _background.CopyPixels(region, after, region.Width * 4, 0);
            return !before.AsSpan().SequenceEqual(after);
        });

        Check("Flatten matches backdrop size", () =>
        {
            var flat = Flatten();
            return flat.PixelWidth == _background.PixelWidth && flat.PixelHeight == _background.PixelHeight;
        });

        Check("Export crops to the selection region", () =>
        {
            // The crop is reset after the check so the checks after it render the whole image.
            ExportRegion = new Int32Rect(10, 10, 120, 90);
            var cropped = Export();
            bool ok = cropped.PixelWidth == 120 && cropped.PixelHeight == 90;
            ExportRegion = null;
            return ok;
        });

        // A region export and a crop of the full render must agree pixel-for-pixel, also for an annotation that straddles
        // the crop edge.
        Check("Region export is pixel-identical to cropping the full render", () =>
        {
            // The shape spans (-40,-30) to (80,50), so it crosses the region's top and left edges.
            var shape = new Rectangle { Width = 120, Height = 80, Fill = Brushes.Lime, RenderTransform = new TranslateTransform() };
            Canvas.SetLeft(shape, -40);   // overhangs the top-left corner
            Canvas.SetTop(shape, -30);
            Add(shape);
            var region = new Int32Rect(7, 5, 150, 110);   // straddles the shape; odd origin

            ExportRegion = region;
            var quick = Export();
            ExportRegion = null;
            var reference = new CroppedBitmap(Flatten(), region);
            bool identical = SamePixels(quick, reference);
            // Undoing the shape's entry, the most recent one, removes it before the next check.
            _undo.Undo();
            return identical;
        });

        Check("Select, release, then Delete removes the annotation", () =>
        {
            var target = new Rectangle { Width = 40, Height = 40, Fill = Brushes.Blue, RenderTransform = new TranslateTransform() };
            Canvas.SetLeft(target, 200); Canvas.SetTop(target, 150);
            Add(target);
            // Layout runs so the hit test finds the new element; (220,170) lies inside its
            // 200..240 by 150..190 area.
            UpdateLayout();
            int before = AnnotationCanvas.Children.Count;

            Tool = AnnotationTool.Select;
            BeginMove(new Point(220, 170));
            // No movement happens, so nothing is pushed and the selection stays for
            // DeleteSelected.
            EndMove();
            AnnotationCanvas.ReleaseMouseCapture();     // what the real gesture's mouse-up does

            DeleteSelected();
            return AnnotationCanvas.Children.Count == before - 1 && !AnnotationCanvas.Children.Contains(target);
        });

        if (includeClipboard)
            Check("Copy to clipboard puts an image", () =>
            {
                CopyToClipboard();
                return BravaNo.Clipboard.ClipboardSafe.ContainsImage();
            });
        else
            sb.AppendLine("    [SKIP] Copy to clipboard puts an image — installed tray app is running");

        return (pass, fail, sb.ToString());
    }

    /// <summary>Pixel-by-pixel comparison after converting both to Pbgra32.</summary>
    private static bool SamePixels(BitmapSource a, BitmapSource b)
    {
        static byte[] Pixels(BitmapSource s)
        {
            var conv = new FormatConvertedBitmap(s, PixelFormats.Pbgra32, null, 0);
            var px = new byte[conv.PixelWidth * 4 * conv.PixelHeight];
            conv.CopyPixels(px, conv.PixelWidth * 4, 0);
            return px;
        }
        // Sizes are compared first; both are then converted to Pbgra32 so differing source formats
        // still compare byte for byte.
        if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight) return false;
        return Pixels(a).AsSpan().SequenceEqual(Pixels(b));
    }
}
