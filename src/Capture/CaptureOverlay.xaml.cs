/*
 * Runs one screen-capture session in a topmost borderless window. It shows a frozen snapshot under
 * a dim layer, lets the user drag a selection, and then switches to edit mode, where the
 * AnnotationSurface draws inside the selection and the tool column and action row sit beside it on
 * the monitor it overlaps most. The window is placed in physical pixels through SetWindowPos,
 * while all layout is in DIPs; _scale and _origin map DIPs to snapshot pixels for the export
 * region. A pooled instance is parked off screen by Warm, given a new snapshot by Present, and
 * emptied by ReturnToPool instead of being closed. Closing, cancelling, copying and saving all end
 * in CloseSafely or the Closed handler, and both reach MarkFinished, so Finished is raised once
 * per capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using BravaNo.Editor;
using BravaNo.Interop;
using BravaNo.Settings;
using BravaNo.Sharing;
using BravaNo.Storage;

namespace BravaNo.Capture
{
    /// <summary>
    /// Full-screen capture overlay: frozen desktop, drag a region, then an editing
    /// toolbox. The region can be resized afterwards; the drawing tools only
    /// work inside it, and annotations are clipped to it.
    /// </summary>
    public partial class CaptureOverlay : Window
    {
        /// <summary>
        /// Side of each square resize handle in DIPs; PositionHandles subtracts half of it so each
        /// handle is centred on its corner or edge point.
        /// </summary>
        private const double HandleSize = 9;
        /// <summary>
        /// Gap in DIPs between the selection edge and the tool column or action row.
        /// </summary>
        private const double BarGap = 8;
        /// <summary>
        /// Smallest distance in DIPs that the bars and the status toast keep from the edges of
        /// their monitor.
        /// </summary>
        private const double EdgeMargin = 6;
        /// <summary>
        /// Distance in DIPs of the hint label below the top of the monitor under the cursor.
        /// </summary>
        private const double HintTop = 40;
        /// <summary>Fraction of the usable monitor the loaded image may occupy in edit mode.</summary>
        private const double EditFitFraction = 0.95;

        public bool EditExistingImage { get; set; }

        /// <summary>The frozen desktop the overlay currently shows (re-cut per capture when pooled).</summary>
        private System.Windows.Media.Imaging.BitmapSource _snapshot;
        /// <summary>
        /// Captured area in virtual-screen device pixels. It sets the window's physical position
        /// and size and converts monitor rects into DIPs; it is readonly, so a pooled instance
        /// keeps the same bounds for every capture.
        /// </summary>
        private readonly System.Drawing.Rectangle _virtualBounds;

        /// <summary>Where a warming window is parked: far off the virtual screen, so it can
        /// be shown and rendered without being seen.</summary>
        private const int OffscreenCoordinate = -32000;

        // Drag state.
        private System.Windows.Point _start;
        /// <summary>
        /// Set from the selection mouse-down until mouse-up; OnMouseMove and OnMouseUp do nothing
        /// while it is false.
        /// </summary>
        private bool _dragging;

        // Edit mode state (dip coordinates, relative to the overlay window).
        private bool _editing;
        /// <summary>True when an existing image is being edited: that image is shown fully
        /// and the annotations start empty on top of it (nothing of it is "deleted").</summary>
        private bool _editExisting;
        /// <summary>
        /// Current selection in overlay DIPs, as clamped by UpdateSelectionVisual; the handles, the
        /// bars and the surface's export region are all derived from it.
        /// </summary>
        private System.Windows.Rect _selDip;
        /// <summary>
        /// Stays (0,0) for a desktop capture, where the snapshot fills the window;
        /// BeginEditLoadedImage sets it to centre a loaded image.
        /// </summary>
        private System.Windows.Point _origin;     // overlay point of the image's top-left
        private bool _initialized;
        private bool _warming;                   // created ahead of time, waiting for its first capture
        /// <summary>
        /// Present clears it again, so a pooled instance can raise Finished once more for its next
        /// capture.
        /// </summary>
        private bool _finished;                  // raised Finished once; the instance ignores later events
        /// <summary>
        /// Set while a resize handle is held; a handle's MouseMove resizes only while this is set
        /// and _activeHandle matches that handle.
        /// </summary>
        private bool _resizing;
        /// <summary>
        /// Eight handles in the order NW, N, NE, E, SE, S, SW, W; ResizeTo, PositionHandles and
        /// HandleCursor all rely on this index order.
        /// </summary>
        private readonly List<Rectangle> _handles = new();
        /// <summary>
        /// -1 when no handle is being dragged.
        /// </summary>
        private int _activeHandle = -1;

        /// <summary>
        /// Kept so the share flow can disable the button during an upload and restore its tint.
        /// </summary>
        private Button? _shareButton;
        /// <summary>
        /// Null until BuildToolBar runs, which is why the UndoStateChanged handler checks it first.
        /// </summary>
        private Button? _undoButton;
        /// <summary>
        /// Set by the Closed handler, or directly when the HwndSource is disposed without a Closed
        /// event.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Non-null only while an upload is awaited; MarkFinished cancels it so an upload stops
        /// when the capture ends.
        /// </summary>
        private CancellationTokenSource? _uploadCts;

        public event Action? SelectionStarted;   // first mouse-down — the editing session actually begins
        /// <summary>
        /// Raised only through MarkFinished, which guards it with _finished.
        /// </summary>
        public event Action? Finished;           // may fire before the clipboard copy completes

        /// <summary>True once this overlay can no longer be shown.</summary>
        public bool IsClosed => _closed;

        /// <summary>Owned by a pool: cancelling hides the window and keeps it for reuse
        /// instead of closing it.</summary>
        internal bool Pooled { get; init; }
        /// <summary>
        /// A region in snapshot pixels to restore when the capture begins; BeginCapture clears it
        /// before applying it, so it is used once.
        /// </summary>
        internal Int32Rect? PendingSelection { get; set; }

        /// <summary>True as soon as Cancel/Save has run, while the close itself may still be pending.</summary>
        public bool IsFinished => _finished;

        /// <summary>
        /// Example: a 3840-px-wide snapshot stretched over a 1920-DIP-wide window gives 0.5.
        /// </summary>
        private double _scale = 1.0; // DIPs per device pixel of the captured snapshot

        /// <summary>Monitor rects in this overlay's DIP space.</summary>
        private readonly List<System.Windows.Rect> _monitors = new();

        /// <summary>
        /// When false, BeginCapture neither activates nor focuses the window.
        /// </summary>
        public bool ActivateOnLoad { get; set; } = true;
        public bool ShowHint { get; set; } = true;

        /// <summary>
        /// Holds the snapshot and the capture bounds; the window is positioned later, in
        /// OnSourceInitialized, once its handle exists.
        /// </summary>
        public CaptureOverlay(BitmapSource snapshot, System.Drawing.Rectangle virtualBounds)
        {
            InitializeComponent();
            _snapshot = snapshot;
            _virtualBounds = virtualBounds;

            // The same bitmap is shown under the dim rectangle and above it; BrightImage is
            // clipped to the selection, so the selected area appears undimmed during the drag.
            BaseImage.Source = snapshot;
            BrightImage.Source = snapshot;

            // The first Show must not take focus; activation is left to BeginCapture and
            // ActivateOnLoad.
            ShowActivated = false;

            Loaded += OnLoaded;
            MouseLeftButtonDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseUp;
            // A right click cancels at any stage, even mid-drag or in edit mode.
            MouseRightButtonDown += (_, _) => Cancel();
            PreviewKeyDown += OnPreviewKeyDown;
            // A real close also ends the capture: MarkFinished raises Finished here unless an
            // earlier path already did.
            Closed += (_, _) =>
            {
                _closed = true;
                MarkFinished();
            };

            // Status messages from the annotation surface appear in the toast under the action
            // bar.
            Surface.Status += ShowStatus;
            // Keeps the undo button's enabled state in step with the surface's undo stack.
            Surface.UndoStateChanged += () => {
                if (_undoButton is not null) _undoButton.IsEnabled = Surface.CanUndo;
            };
        }

        /// <summary>
        /// Runs once the Win32 handle exists, which is the earliest point where SetWindowPos and
        /// the message hook can be used.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window is positioned in physical pixels through Win32; the hook keeps it
            // there when a monitor's DPI changes.
            var hwnd = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // Hooking the window procedure lets KeepBounds intercept WM_DPICHANGED before WPF
            // rescales the window.
            hwnd?.AddHook(KeepBounds);

            // Software rendering has to be chosen on the composition target before the first frame
            // is drawn.
            if (SoftwareRendering && hwnd?.CompositionTarget is not null)
                hwnd.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;

            // A warming window is only moved, to the off-screen park, while a normal one is shown
            // at the capture bounds in the same call.
            ApplyBounds(show: !_warming);
        }

        /// <summary>Set the window's screen rect in PHYSICAL pixels, straight through
        /// Win32 — never through WPF's DPI math — and keep it topmost. With
        /// <paramref name="show"/> the window is also shown in the same call; either way it is
        /// not activated. A warming window is parked off screen.</summary>
        private void ApplyBounds(bool show)
        {
            // Coordinates are device pixels taken straight from _virtualBounds, so a window
            // spanning monitors with different scaling still covers the captured area exactly. Both
            // paths pass SWP_NOACTIVATE, leaving activation to BeginCapture and ActivateOnLoad.
            NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle, HWND_TOPMOST,
                _warming ? OffscreenCoordinate : _virtualBounds.X,
                _warming ? OffscreenCoordinate : _virtualBounds.Y,
                _virtualBounds.Width, _virtualBounds.Height,
                (show ? 0x0040u /* SWP_SHOWWINDOW */ : 0u) | 0x0010u /* SWP_NOACTIVATE */);
        }

        /// <summary>True when the captured area covers more than one monitor.</summary>
        private bool SpansMonitors =>
            ScreenCapture.MonitorBounds().Count(m => m.IntersectsWith(_virtualBounds)) > 1;

        /// <summary>
        /// Window-procedure hook; it only reacts to the DPI-change message and leaves all other
        /// messages unhandled.
        /// </summary>
        private IntPtr KeepBounds(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            // Any other message returns zero with handled left false, so WPF processes it
            // normally.
            if (msg != 0x02E0 /* WM_DPICHANGED */) return IntPtr.Zero;
            // With the bounds across several monitors, one monitor's new DPI would make WPF resize
            // the whole window to fit that monitor's suggestion.
            if (SpansMonitors)
            {
                // The bounds cover several monitors and don't change with one monitor's
                // DPI — swallow the notification so WPF doesn't rescale the window.
                handled = true;
            }
            else
            {
                // On a single monitor WPF handles the change, and afterwards the physical bounds
                // are applied again at Send priority. Passing IsVisible keeps a hidden pooled
                // window hidden.
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => ApplyBounds(show: IsVisible)));
            }
            // The return value is ignored by WPF once handled is true; zero is what a window
            // returns for this message.
            return IntPtr.Zero;
        }

        /// <summary>
        /// For a window created directly, Loaded is where the capture starts.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Bars and handles are built before BeginCapture, because a PendingSelection there
            // enters edit mode, which positions them.
            EnsureBarsBuilt();
            // A warming instance waits for Present(); a presented one has begun its capture already.
            if (!_warming && !_captureBegun) BeginCapture();
        }

        /// <summary>Render this window in software; set before the window is shown.</summary>
        internal bool SoftwareRendering { get; set; }

        /// <summary>
        /// Right edge of the action row in DIPs; the toast is right-aligned to it.
        /// </summary>
        private double _actionBarRight;
        /// <summary>
        /// Top of the toast below the action row; PositionStatusToast moves the toast above the row
        /// when this would run past the monitor.
        /// </summary>
        private double _statusToastTop;
        /// <summary>
        /// Monitor rect the bars were last placed on. It is empty before the first placement, so
        /// PositionStatusToast falls back to the whole overlay.
        /// </summary>
        private System.Windows.Rect _barArea;

        /// <summary>Build the (state-independent) toolbar, action bar and resize handles once. Split out of
        /// <see cref="OnLoaded"/> so a pooled instance can build them when it is first presented.</summary>
        private void EnsureBarsBuilt()
        {
            // Runs once per instance, so a pooled window reused many times keeps one set of
            // buttons and eight handles.
            if (!_initialized) { BuildToolBar(); BuildActionBar(); CreateHandles(); _initialized = true; }
        }

        /// <summary>
        /// Sets up a capture whose snapshot is already assigned; it needs a completed layout,
        /// because the scale and monitor rects come from ActualWidth values.
        /// </summary>
        private void BeginCapture()
        {
            // Set first, so a Loaded event that arrives later cannot start the same capture a
            // second time.
            _captureBegun = true;
            if (ActivateOnLoad) { Activate(); Focus(); }
            // The hint is shown again for each capture, because OnMouseDown and ResetSelection
            // collapse it.
            HintLabel.Visibility = ShowHint ? Visibility.Visible : Visibility.Collapsed;

            // BaseImage stretches over the whole window, so displayed DIP width divided by pixel
            // width is the DIP-per-pixel factor; it is 1.0 before layout has given a width.
            _scale = BaseImage.ActualWidth > 0
                ? BaseImage.ActualWidth / _snapshot.PixelWidth
                : 1.0;
            // For a desktop capture the surface sits at the overlay origin at the snapshot's
            // display size, so overlay DIPs and surface DIPs coincide.
            Surface.LoadImage(_snapshot);
            Surface.SetDisplayScale(_scale);
            Canvas.SetLeft(Surface, 0);
            Canvas.SetTop(Surface, 0);

            // Monitor rects (virtual-screen device px) -> this overlay's DIP space.
            _monitors.Clear();
            // DIPs per device pixel of the capture bounds. Example: bounds 3840 px wide in a
            // 1920-DIP window give 0.5, so a monitor starting at device x 1920 maps to DIP x 960.
            double dipsPerPixel = ActualWidth > 0 ? ActualWidth / _virtualBounds.Width : 1.0;
            foreach (var m in ScreenCapture.MonitorBounds())
            {
                // Monitor rects are clipped to the overlay; a monitor outside the captured area
                // gives an empty rect.
                var r = Rect.Intersect(WholeOverlay, new Rect(
                    (m.X - _virtualBounds.X) * dipsPerPixel, (m.Y - _virtualBounds.Y) * dipsPerPixel,
                    m.Width * dipsPerPixel, m.Height * dipsPerPixel));
                // Only monitors with a visible area are kept, so later lookups see only monitors
                // that intersect the capture.
                if (!r.IsEmpty && r.Width > 0 && r.Height > 0) _monitors.Add(r);
            }

            // The hint goes onto the monitor the cursor is on, not the centre of the whole span.
            var target = MonitorUnderCursor();
            // Forces a measure, so the label's ActualWidth is known for centring.
            HintLabel.UpdateLayout();
            // Centred horizontally; when the label is wider than the monitor, Math.Max keeps its
            // left edge at the monitor's left.
            Canvas.SetLeft(HintLabel,
                target.X + Math.Max(0, (target.Width - HintLabel.ActualWidth) / 2));
            Canvas.SetTop(HintLabel, target.Y + HintTop);

            // Cleared before use, so the selection applies to this capture only; SelectRegion then
            // enters edit mode.
            if (PendingSelection is { } pending) { PendingSelection = null; SelectRegion(pending); }
        }

        /// <summary>Build and render the window once off screen, then hide it: the first paint
        /// is paid when the pool is filled instead of inside the user's hotkey press.</summary>
        internal void Warm()
        {
            // Must be set before Show, so OnSourceInitialized parks the window off screen and
            // OnLoaded skips BeginCapture.
            _warming = true;
            // Hide only once the content has been rendered.
            ContentRendered += HideAfterFirstRender;
            // Showing creates the handle and visual tree and paints the first frame at the
            // off-screen position.
            Show();
        }
        /// <summary>
        /// One-shot handler for the first ContentRendered of a warming window.
        /// </summary>
        private void HideAfterFirstRender(object? sender, EventArgs e)
        {
            // Detached first, so later renders of a presented window never hide it.
            ContentRendered -= HideAfterFirstRender;
            // When Present runs before the first render, _warming is already false and the window
            // stays up.
            if (_warming) Hide();
        }

        /// <summary>
        /// Makes BeginCapture run once per capture even though OnLoaded and Present can both call
        /// it; Present clears it for each new capture.
        /// </summary>
        private bool _captureBegun;

        /// <summary>Present a freshly-cut screenshot in a WARM, pooled instance: the window and
        /// its visual tree were built when the pool was made, so here only the content changes
        /// and the window is shown.</summary>
        internal void Present(BitmapSource snapshot)
        {
            // Only the content changes here; _virtualBounds is unchanged, so the new snapshot is
            // expected to cover the same area.
            _snapshot = snapshot;
            BaseImage.Source = BrightImage.Source = snapshot;
            _finished = false;                 // this instance is a fresh capture again — re-arm the Finished signal
            _captureBegun = false;             // this is a FRESH capture again (gates OnLoaded's re-run)
            _warming = false;                  // no longer the dormant pool instance
            ApplyBounds(show: false);          // park at the right size WITHOUT showing — no Activate, stay topmost
            // After ApplyBounds has placed the window at the capture bounds, Show makes it visible
            // there.
            Show();
            // A synchronous layout pass, so BaseImage.ActualWidth and ActualWidth are valid for
            // the scale and monitor maths in BeginCapture.
            UpdateLayout();
            // Builds the bars on a pooled instance whose Loaded has not run yet; otherwise it does
            // nothing.
            EnsureBarsBuilt();
            BeginCapture();
        }

        /// <summary>Dismantle for reuse without destroying the window: hide, drop
        /// this capture's state, clear the content, keep only the default tool selected.</summary>
        private void ReturnToPool()
        {
            // The teardown is independent and best-effort: any step can find the
            // window's state already torn down (a second Cancel racing a posted
            // Dispatcher.Close), and an exception mid-way skipped the disposal and
            // stranded the window visible — the exact ghost this class must prevent.
            try { Hide(); } catch { }

            // When the window is still visible after Hide, for example because Hide threw,
            // disposing its source removes it from the screen.
            if (IsVisible)
            {
                // Disposing the HwndSource destroys the native window directly.
                try { (PresentationSource.FromVisual(this) as HwndSource)?.Dispose(); }
                catch { }
                // Disposing the source detaches the window without the Closed event —
                // but the overlay IS closed now, and must not be presented again.
                _closed = true;
            }
            _dragging = _editing = _resizing = false;       // mid-drag / mid-edit when cancelled: don't resurface the dashed "drawing" border on the next capture
            // A zero origin and selection return the coordinate mapping to the desktop-capture
            // default.
            _activeHandle = -1; _origin = default; _selDip = default;
            // An open colour popup would otherwise float over the desktop after the window is
            // hidden.
            if (_stylePopup is not null) _stylePopup.IsOpen = false;
            // Collapses the surface, bars and handles, and resets the cursor to the selection
            // cross.
            LeaveEditMode();
            BrightImage.Visibility = SelectionBorder.Visibility = SizeLabel.Visibility = Visibility.Collapsed;
            // The surface content and both image references are released, so a parked window does
            // not keep the last snapshot in memory.
            Surface.Clear(); BaseImage.Source = BrightImage.Source = null;
            // The first RadioButton is the Select tool, added first with isDefault in
            // BuildToolBar.
            var tool = ToolPanel.Children.OfType<RadioButton>().FirstOrDefault();   // re-select the default tool so it can't linger from the last use
            if (tool is not null) tool.IsChecked = true;
            // Called last, so whoever handles Finished sees an already hidden and cleared window.
            MarkFinished();
        }

        /// <summary>Raise <see cref="Finished"/> exactly once per capture and cancel a running upload.</summary>
        private void MarkFinished()
        {
            // Guards against a second call from ReturnToPool, CloseSafely and the Closed handler
            // in one capture.
            if (_finished) return;
            _finished = true;
            // An upload still awaited in OnShare is cancelled; OnShare then sees _finished and
            // does not touch the window.
            _uploadCts?.Cancel();
            Finished?.Invoke();
        }

        #region Monitor geometry

        /// <summary>
        /// Whole client area in DIPs; the fallback when no monitor rects are known.
        /// </summary>
        private System.Windows.Rect WholeOverlay => new(0, 0, ActualWidth, ActualHeight);

        /// <summary>The monitor the cursor is on, in DIP terms.</summary>
        private System.Windows.Rect MonitorUnderCursor()
        {
            // Cursor position in overlay DIPs; the first monitor that contains it wins.
            var p = Mouse.GetPosition(this);
            foreach (var m in _monitors)
                if (m.Contains(p)) return m;
            // With the cursor outside every monitor, the first one is used, or the whole overlay
            // when none are known.
            return _monitors.Count > 0 ? _monitors[0] : WholeOverlay;
        }

        /// <summary>Which monitor a selection belongs to (the one it overlaps most).</summary>
        private System.Windows.Rect MonitorFor(System.Windows.Rect r)
        {
            // Before BeginCapture has filled _monitors, the whole overlay acts as the only
            // monitor.
            if (_monitors.Count == 0) return WholeOverlay;
            var best = _monitors[0];
            // bestArea starts at -1, so the first monitor is taken even when it does not overlap
            // the selection at all.
            double bestArea = -1, bestDist = double.MaxValue;
            // Centre of the selection, used only to break ties.
            var c = new System.Windows.Point(r.X + r.Width / 2, r.Y + r.Height / 2);
            foreach (var m in _monitors)
            {
                var i = System.Windows.Rect.Intersect(m, r);
                double area = i.IsEmpty ? 0 : i.Width * i.Height;
                double dist = (new System.Windows.Point(m.X + m.Width / 2, m.Y + m.Height / 2) - c).Length;
                // On equal overlap the monitor whose centre is nearer wins. Example: a 100x100
                // selection split evenly across a seam goes to the monitor with the nearer centre;
                // with no overlap anywhere it goes to the nearest monitor.
                if (area > bestArea || (area == bestArea && dist < bestDist))
                { best = m; bestArea = area; bestDist = dist; }
            }
            return best;
        }

        #endregion

        /// <summary>Edit an existing image: hide the frozen desktop, fit the image into the
        /// monitor under the cursor and open edit mode with the whole image selected.</summary>
        public void BeginEditLoadedImage()
        {
            // In this mode _snapshot holds the loaded image, and mouse-down is ignored, so the
            // selection is always the whole image.
            _editExisting = true;
            // Both desktop layers are hidden; only the dim rectangle stays as a backdrop.
            BaseImage.Visibility = BrightImage.Visibility = Visibility.Collapsed;
            // Raised above the dim layer's usual opacity so the loaded image stands out.
            DimRect.Opacity = 0.85;             // the dim backdrop behind the image
            HintLabel.Visibility = Visibility.Collapsed;

            var monitor = MonitorUnderCursor(); // whole image in the usable area of that monitor
            // Fits the image into 95% of the monitor without ever enlarging it. Example: a
            // 4000x3000 image on a 1920x1080 monitor gives min(1824/4000, 1026/3000) = 0.342,
            // shown as 1368x1026 DIPs.
            _scale = Math.Min(1.0, Math.Min(monitor.Width * EditFitFraction / _snapshot.PixelWidth,
                                            monitor.Height * EditFitFraction / _snapshot.PixelHeight));
            Surface.SetDisplayScale(_scale);
            double w = _snapshot.PixelWidth * _scale;
            double h = _snapshot.PixelHeight * _scale;
            // Centres the image on that monitor; later DIP-to-pixel conversions subtract this
            // origin.
            _origin = new System.Windows.Point(monitor.X + (monitor.Width - w) / 2, monitor.Y + (monitor.Height - h) / 2);
            Canvas.SetLeft(Surface, _origin.X);
            Canvas.SetTop(Surface, _origin.Y);
            // Called while _editing is still false, so this sets the selection and clip;
            // EnterEditMode then places the handles and bars.
            UpdateSelectionVisual(new Rect(_origin.X, _origin.Y, w, h));   // draws the handles too
            EnterEditMode();
        }

        #region Selection

        /// <summary>
        /// Starts a new selection drag unless the click belongs to the current edit session.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_editExisting) return;          // an existing image is being edited: the toolbox only
            // In edit mode a click inside the selection or on a bar or handle is left to those
            // elements. A click elsewhere leaves edit mode and starts a new drag; the surface is
            // only hidden, not cleared.
            if (_editing)
            {
                var p = e.GetPosition(BaseImage);
                if (_selDip.Contains(p) || IsOverChrome(e.OriginalSource)) return;
                LeaveEditMode();
            }
            // Positions are taken relative to BaseImage, which fills the window, so they equal
            // overlay DIPs.
            _start = e.GetPosition(BaseImage); _dragging = true;
            HintLabel.Visibility = Visibility.Collapsed;
            // Mouse capture keeps move and up events coming even when the pointer leaves the
            // window during the drag.
            CaptureMouse();
            // Lets the host know the session is in use, for example to stop treating the overlay
            // as idle.
            SelectionStarted?.Invoke();
        }

        /// <summary>Return to selection mode: undo the current selection and start over.</summary>
        public void ResetSelection()
        {
            // Does nothing while an existing image is edited or after the capture has ended.
            if (_editExisting || _finished) return;
            // Releases the mouse capture a drag in progress still holds.
            if (_dragging) { _dragging = false; ReleaseMouseCapture(); }
            if (_editing) LeaveEditMode();
            // Hides the selection visuals but leaves _selDip unchanged; the next drag replaces it.
            BrightImage.Visibility = SelectionBorder.Visibility = SizeLabel.Visibility = Visibility.Collapsed;
            HintLabel.Visibility = Visibility.Collapsed;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Moves only matter during the initial drag; handle resizing runs through the handles'
            // own events.
            if (!_dragging) return;
            // Rect(Point, Point) normalises the corners, so the drag can go in any direction.
            UpdateSelectionVisual(new System.Windows.Rect(_start, e.GetPosition(BaseImage)));
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A mouse-up without a preceding selection mouse-down is ignored.
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            var r = new System.Windows.Rect(_start, e.GetPosition(BaseImage));
            // A drag under 3 DIPs in either direction counts as a click, and a click without a
            // drag cancels the capture.
            if (r.Width < 3 || r.Height < 3) { Cancel(); return; }
            UpdateSelectionVisual(r);
            EnterEditMode();
        }

        /// <summary>Select the whole overlay (all captured screens).</summary>
        public void SelectAll() { UpdateSelectionVisual(new System.Windows.Rect(0, 0, ActualWidth, ActualHeight)); EnterEditMode(); }

        /// <summary>Restore a selection rectangle given in image pixels.</summary>
        public void SelectRegion(Int32Rect px)
        {
            // Inverse of ToPixels. Example: scale 0.5, origin (0,0), pixels (200,100,400,300)
            // become DIPs (100,50,200,150).
            UpdateSelectionVisual(new System.Windows.Rect(_origin.X + px.X * _scale, _origin.Y + px.Y * _scale,
                                                px.Width * _scale, px.Height * _scale));
            // Edit mode is entered immediately, so the restored region shows the bars and accepts
            // annotation input at once.
            EnterEditMode();
            // A restored selection must not stay inert until a manual re-click into the
            // box — the annotation surface has to take input right away.
            SelectionStarted?.Invoke();
        }

        /// <summary>
        /// Central update for any selection change: it clamps, stores, clips both images, sets the
        /// export region, draws the border and size label, and, in edit mode, moves the handles and
        /// bars.
        /// </summary>
        private void UpdateSelectionVisual(System.Windows.Rect dipRect)
        {
            // Clamped before it is stored, so _selDip and the export region never extend beyond
            // the window.
            dipRect = ClampToOverlay(dipRect);
            _selDip = dipRect;

            // During the drag the bright copy shows the region; in edit mode the surface shows it
            // instead.
            BrightImage.Visibility = _editing ? Visibility.Collapsed : Visibility.Visible;
            BrightImage.Clip = new RectangleGeometry(dipRect);
            // The surface's clip is in its own coordinates, so the overlay origin is subtracted;
            // for a desktop capture the origin is (0,0).
            Surface.Clip = new RectangleGeometry(new Rect(dipRect.X - _origin.X, dipRect.Y - _origin.Y,
                                                          dipRect.Width, dipRect.Height));
            // The surface exports only this pixel region of the image.
            Surface.ExportRegion = ToPixels(dipRect);

            SelectionBorder.Visibility = Visibility.Visible;
            SelectionBorder.Width = dipRect.Width;
            SelectionBorder.Height = dipRect.Height;
            Canvas.SetLeft(SelectionBorder, dipRect.X);
            Canvas.SetTop(SelectionBorder, dipRect.Y);

            // The label shows snapshot pixels, not DIPs, so on a 200% display a 100-DIP box reads
            // as 200.
            var px = ToPixels(dipRect);
            SizeText.Text = $"{px.Width} × {px.Height}";
            SizeLabel.Visibility = Visibility.Visible;
            SizeLabel.UpdateLayout();
            // The label sits 6 DIPs above the selection; when that would cross the top of the
            // selection's monitor, it moves inside the selection, 6 DIPs below its top.
            double ly = dipRect.Y - SizeLabel.ActualHeight - 6;
            if (ly < MonitorFor(dipRect).Top) ly = dipRect.Y + 6;
            Canvas.SetLeft(SizeLabel, dipRect.X);
            Canvas.SetTop(SizeLabel, ly);

            // Handles and bars exist only in edit mode; during the first drag only the border and
            // label move.
            if (_editing)
            {
                PositionHandles();
                PositionBars();
            }
        }

        /// <summary>Keep a selection rectangle inside the overlay's visible area (it can be larger).</summary>
        private System.Windows.Rect ClampToOverlay(System.Windows.Rect r)
        {
            // Each edge is clamped separately; a rect entirely outside the window comes out with
            // zero width or height.
            double left = Math.Max(0, r.X), top = Math.Max(0, r.Y);
            double right = Math.Min(ActualWidth, r.Right), bottom = Math.Min(ActualHeight, r.Bottom);
            return new System.Windows.Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Converts overlay DIPs to snapshot pixels by removing the origin and dividing by the
        /// scale, then rounding.
        /// </summary>
        private Int32Rect ToPixels(System.Windows.Rect dipRect)
        {
            // A scale of zero would divide by zero, so it is held at a tiny positive minimum.
            double invScale = 1.0 / Math.Max(1e-6, _scale);
            // Example: scale 0.5, origin (0,0), DIP rect (100.2,50,200,150) gives pixels
            // (200,100,400,300).
            int x = (int)Math.Round((dipRect.X - _origin.X) * invScale);
            int y = (int)Math.Round((dipRect.Y - _origin.Y) * invScale);
            int w = (int)Math.Round(dipRect.Width * invScale);
            int h = (int)Math.Round(dipRect.Height * invScale);
            // Clamp to the image so the export region never reaches outside it.
            x = Math.Clamp(x, 0, _snapshot.PixelWidth);
            y = Math.Clamp(y, 0, _snapshot.PixelHeight);
            // Width and height are clamped to what remains after x and y, so x+w and y+h stay
            // inside the image.
            w = Math.Clamp(w, 0, _snapshot.PixelWidth - x);
            h = Math.Clamp(h, 0, _snapshot.PixelHeight - y);
            return new Int32Rect(x, y, w, h);
        }

        #endregion

        #region Edit mode

        /// <summary>
        /// Switches from selecting to annotating; the order matters because _editing must be true
        /// before UpdateSelectionVisual places the handles and bars.
        /// </summary>
        private void EnterEditMode()
        {
            _editing = true;
            Cursor = Cursors.Arrow;
            BrightImage.Visibility = Visibility.Collapsed;
            Surface.Visibility = Visibility.Visible;
            ToolBar.Visibility = Visibility.Visible;
            ActionBar.Visibility = Visibility.Visible;
            foreach (var h in _handles) h.Visibility = Visibility.Visible;
            // Runs the selection update again now that edit mode is on, so the handles and bars
            // are placed for the current rect.
            UpdateSelectionVisual(_selDip);
            // ShowStatus also makes the toast visible, which PositionStatusToast requires.
            ShowStatus("Pick a tool and draw  •  Enter to copy  •  Esc to cancel");
        }

        /// <summary>
        /// Hides the editing chrome but keeps the surface content and _selDip; ReturnToPool clears
        /// those separately.
        /// </summary>
        private void LeaveEditMode()
        {
            _editing = false;
            Cursor = Cursors.Cross;
            Surface.Visibility = Visibility.Collapsed;
            ToolBar.Visibility = Visibility.Collapsed;
            ActionBar.Visibility = Visibility.Collapsed;
            StatusToast.Visibility = Visibility.Collapsed;
            foreach (var h in _handles) h.Visibility = Visibility.Collapsed;
        }

        /// <summary>True when the event came from the toolbar, the action bar or a resize handle.</summary>
        private bool IsOverChrome(object source)
        {
            // Walks up the visual tree from the clicked element until it reaches a bar, a handle
            // or the root.
            DependencyObject? d = source as DependencyObject;
            while (d is not null)
            {
                if (ReferenceEquals(d, ToolBar) || ReferenceEquals(d, ActionBar)) return true;
                // Handles are direct Canvas children, so they are matched by instance rather than
                // by an ancestor.
                if (d is Rectangle r && _handles.Contains(r)) return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }

        private void CreateHandles()
        {
            // Creates the eight handles in the fixed index order that ResizeTo and PositionHandles
            // use.
            for (int i = 0; i < 8; i++)
            {
                var h = new Rectangle
                {
                    Width = HandleSize, Height = HandleSize,
                    Fill = Brushes.White,
                    Stroke = new SolidColorBrush(Color.FromRgb(0xF7, 0xD3, 0x0C)),
                    StrokeThickness = 1.5,
                    Visibility = Visibility.Collapsed,
                    Cursor = HandleCursor(i),
                    Tag = i
                };
                // A per-iteration copy, so each lambda keeps its own index rather than the loop's
                // final value.
                int idx = i;
                // Marking the press handled stops it from bubbling to the window's OnMouseDown,
                // which would start a new selection.
                h.MouseLeftButtonDown += (s, e) => { _activeHandle = idx; _resizing = true; h.CaptureMouse(); e.Handled = true; };
                // Only the handle that was pressed resizes, and it uses positions relative to
                // BaseImage, which are overlay DIPs.
                h.MouseMove += (s, e) => { if (_resizing && _activeHandle == idx) { ResizeTo(idx, e.GetPosition(BaseImage)); e.Handled = true; } };
                // The release always clears the resize state and the handle's mouse capture.
                h.MouseLeftButtonUp += (s, e) => { _resizing = false; _activeHandle = -1; h.ReleaseMouseCapture(); e.Handled = true; };
                _handles.Add(h);
                Overlay.Children.Add(h);
            }
        }

        /// <summary>
        /// Maps a handle index to its resize cursor; indices 3 and 7 (E and W) fall to the
        /// horizontal cursor.
        /// </summary>
        private static System.Windows.Input.Cursor HandleCursor(int i) => i switch
        {
            0 or 4 => Cursors.SizeNWSE, // NW/SE
            2 or 6 => Cursors.SizeNESW, // NE/SW
            1 or 5 => Cursors.SizeNS,   // N/S
            _ => Cursors.SizeWE
        };

        /// <summary>Move handle <paramref name="handle"/> (0-7) to <paramref name="p"/>, keeping the rect normalized.</summary>
        private void ResizeTo(int handle, System.Windows.Point p)
        {
            // Starts from the current edges and replaces only the ones the dragged handle
            // controls.
            double l = _selDip.Left, t = _selDip.Top, r = _selDip.Right, b = _selDip.Bottom;
            switch (handle)
            {
                case 0: l = p.X; t = p.Y; break; // NW
                case 1: t = p.Y; break;          // N
                case 2: r = p.X; t = p.Y; break;   // NE
                case 3: r = p.X; break;            // E
                case 4: r = p.X; b = p.Y; break;   // SE
                case 5: b = p.Y; break;            // S
                case 6: l = p.X; b = p.Y; break;   // SW
                case 7: l = p.X; break;            // W
            }
            // Built from min and max, so dragging a handle past the opposite edge flips the rect
            // rather than producing a negative size.
            var n = new System.Windows.Rect(new System.Windows.Point(Math.Min(l, r), Math.Min(t, b)),
                                new System.Windows.Point(Math.Max(l, r), Math.Max(t, b)));
            // A resize that would go below 8 DIPs in either direction is ignored, and the
            // selection keeps its previous size.
            if (n.Width < 8 || n.Height < 8) return;
            UpdateSelectionVisual(n);
        }

        /// <summary>
        /// Handle points follow the same order as the handles list: the corners and the edge
        /// midpoints, clockwise from the top-left.
        /// </summary>
        private void PositionHandles()
        {
            double l = _selDip.Left, t = _selDip.Top, r = _selDip.Right, b = _selDip.Bottom;
            double cx = l + _selDip.Width / 2, cy = t + _selDip.Height / 2;
            var pts = new[]
            {
                new System.Windows.Point(l, t), new System.Windows.Point(cx, t), new System.Windows.Point(r, t),
                new System.Windows.Point(r, cy), new System.Windows.Point(r, b), new System.Windows.Point(cx, b),
                new System.Windows.Point(l, b), new System.Windows.Point(l, cy)
            };
            // Each handle's top-left is offset by half its size so its centre lies on the
            // selection outline.
            for (int i = 0; i < _handles.Count; i++)
            {
                Canvas.SetLeft(_handles[i], pts[i].X - HandleSize / 2);
                Canvas.SetTop(_handles[i], pts[i].Y - HandleSize / 2);
            }
        }

        /// <summary>
        /// Places the tool column and action row next to the selection, kept on the monitor the
        /// selection overlaps most.
        /// </summary>
        private void PositionBars()
        {
            // Forces a measure, so ActualWidth and ActualHeight are valid before they are used for
            // placement.
            ToolBar.UpdateLayout();
            ActionBar.UpdateLayout();
            var mon = _barArea = MonitorFor(_selDip);

            // Clamps into the monitor with the edge margin; for a bar wider than the monitor,
            // Math.Max wins and the bar starts at the left margin.
            double ClampX(double x, double w) => Math.Max(mon.Left + EdgeMargin, Math.Min(x, mon.Right - w - EdgeMargin));
            double ClampY(double y, double s) => Math.Max(mon.Top + EdgeMargin, Math.Min(y, mon.Bottom - s - EdgeMargin));

            // Tool column: right of the selection, or left if there is no room.
            double tw = ToolBar.ActualWidth, th = ToolBar.ActualHeight;
            // The tool column goes right of the selection, or to the left when it would pass the
            // monitor edge. Example: monitor right edge 1920, selection right edge 1880, column 40
            // wide: 1888+40+6 > 1920, so it moves left.
            double tx = _selDip.Right + BarGap;
            if (tx + tw + EdgeMargin > mon.Right) tx = _selDip.Left - tw - BarGap;
            Canvas.SetLeft(ToolBar, ClampX(tx, tw));
            Canvas.SetTop(ToolBar, ClampY(_selDip.Top, th));

            // Action row: below the selection, or above if there is no room.
            double aw = ActionBar.ActualWidth, ah = ActionBar.ActualHeight;
            // The action row goes below the selection, or above it when it would run past the
            // monitor's bottom.
            double ay = _selDip.Bottom + BarGap;
            if (ay + ah + EdgeMargin > mon.Bottom) ay = _selDip.Top - ah - BarGap;
            ay = ClampY(ay, ah);
            // Right-aligned with the selection's right edge, then clamped into the monitor.
            var ax = ClampX(_selDip.Right - aw, aw);
            Canvas.SetLeft(ActionBar, ax);
            Canvas.SetTop(ActionBar, ay);
            // The toast anchors are recorded here, so PositionStatusToast can run later on its
            // own, after ShowStatus.
            _actionBarRight = ax + aw;              // anchor for the status toast
            _statusToastTop = ay + ah + 4;

            // Moves an already visible toast along with the bars.
            PositionStatusToast();
        }

        /// <summary>The toast hangs under the action bar and must stay ON that bar's monitor — no
        /// hard-coded pixel line, which is off-screen or straddles the wrong monitor on multi-monitor.</summary>
        private void PositionStatusToast()
        {
            // A hidden toast is left where it is; it is positioned when ShowStatus makes it
            // visible.
            if (StatusToast.Visibility != Visibility.Visible) return;
            StatusToast.UpdateLayout();
            // Before the bars are first placed, the whole overlay stands in for the monitor.
            var area = _barArea.IsEmpty || _barArea.Width == 0 ? WholeOverlay : _barArea;
            double w = StatusToast.ActualWidth, h = StatusToast.ActualHeight;
            // Right-aligned to the action row, but held inside the area between its margins.
            double x = Math.Max(area.Left + EdgeMargin, Math.Min(_actionBarRight - w, area.Right - w - EdgeMargin));
            // When the toast would run past the bottom of the monitor, it sits just above the
            // action row instead.
            double y = _statusToastTop + h + EdgeMargin > area.Bottom
                ? Canvas.GetTop(ActionBar) - h - 4 : _statusToastTop;
            Canvas.SetLeft(StatusToast, x);
            Canvas.SetTop(StatusToast, y);
        }

        /// <summary>Annotation colours offered in the colour/size popup.</summary>
        private static readonly Color[] Palette =
        {
            Color.FromRgb(0xEF, 0x44, 0x44), // red
            Color.FromRgb(0xFA, 0xCC, 0x15), // yellow
            Color.FromRgb(0x22, 0xC5, 0x5E), // green
            Color.FromRgb(0x3B, 0x82, 0xF6), // blue
            Color.FromRgb(0x11, 0x11, 0x11), // black
            Color.FromRgb(0xFF, 0xFF, 0xFF)  // white
        };

        /// <summary>17 px DIP tool glyphs. Default stroke = tint via the
        /// button Foreground binding; a "|F" suffix marks a solid fill glyph (selection arrow, blur drop).</summary>
        private static class Ico
        {
            /// <summary>
            /// Each string is WPF path markup parsed by Geometry.Parse in MakeIcon; Stretch.Uniform
            /// fits it to 17 DIPs, so the coordinates set only shape and proportion.
            /// </summary>
            public const string Select    = "M6 3 L6 20 L10 15 L13 21 L15 20 L12 14 L18 14 Z|F";
            public const string Pencil    = "M4 20 L4 16 L14 6 L18 10 L8 20 Z M13 7 L17 11";
            public const string Line      = "M5 19 L19 5";
            public const string Arrow     = "M5 19 L19 5 M19 5 L12.5 5 M19 5 L19 11.5";
            public const string Rect      = "M4 6 L20 6 L20 18 L4 18 Z";
            public const string Highlight = "M4 21 H20 M9 17 L16 5 L20 9 L13 17 Z";
            public const string Text      = "M6 6 H18 M12 6 V18 M9 18 H15";
            public const string Blur      = "M12 3 C11 6 6 11 6 15 A6 6 0 0 0 18 15 C18 11 13 6 12 3 Z|F";
            public const string Undo      = "M9 7 L5 11 L9 15 M5 11 H14 A4.5 4.5 0 0 1 14 20 H11";
            public const string Cloud     = "M8 18 H16.5 A3.6 3.6 0 0 0 16.8 11 A5 5 0 0 0 7.4 9.4 A3.8 3.8 0 0 0 8 18 Z";
            public const string Copy      = "M9 8 H19 V19 H9 Z M5 4 H15 V6 M5 4 V15 H7";
            public const string Save      = "M5 5 H16 L19 8 V19 H5 Z M8 5 V9 H15 V5 M8 13 H16 V19 H8 Z";
            public const string SaveAs    = "M7 4 H13 L17 8 V20 H7 Z M13 4 V8 H17 M12 11 V16 M9.5 13.5 L12 16 L14.5 13.5";
            public const string Close     = "M6 6 L18 18 M18 6 L6 18";
        }

        /// <summary>Z-order handle that keeps the window above all non-topmost windows.</summary>
        private static readonly IntPtr HWND_TOPMOST = new(-1);

        /// <summary>
        /// Builds the tool column once per instance; the Select tool must be added first, because
        /// ReturnToPool checks the first RadioButton to restore the default.
        /// </summary>
        private void BuildToolBar()
        {
            AddTool(Ico.Select, "Move / select annotations", AnnotationTool.Select, isDefault: true);
            AddTool(Ico.Pencil, "Pencil", AnnotationTool.Pencil);
            AddTool(Ico.Line, "Line", AnnotationTool.Line);
            AddTool(Ico.Arrow, "Arrow", AnnotationTool.Arrow);
            AddTool(Ico.Rect, "Rectangle", AnnotationTool.Rectangle);
            AddTool(Ico.Highlight, "Highlight", AnnotationTool.Highlight);
            AddTool(Ico.Text, "Text", AnnotationTool.Text);
            AddTool(Ico.Blur, "Blur (baked into the image)", AnnotationTool.Blur);

            // A thin divider between the drawing tools and the colour and undo buttons.
            ToolPanel.Children.Add(new Border { Height = 1, Margin = new Thickness(4), Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)) });
            // Swatch inside the colour button that shows the current annotation colour; a palette
            // click updates it.
            _colorButtonSwatch = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Palette[0]), BorderBrush = Brushes.White, BorderThickness = new Thickness(1) };
            // The ActBtn and ToolBtn styles come from resources that FindResource must be able to
            // reach; a missing key throws here.
            var colorBtn = new Button { Style = (Style)FindResource("ActBtn"), Content = _colorButtonSwatch, ToolTip = "Colour & size" };
            colorBtn.Click += (_, _) => { if (_stylePopup is not null) _stylePopup.IsOpen = !_stylePopup.IsOpen; };
            ToolPanel.Children.Add(colorBtn);
            BuildStylePopup(colorBtn);
            // Starts disabled; UndoStateChanged enables it once the surface can undo.
            var undoBtn = new Button { Style = (Style)FindResource("ActBtn"), Content = MakeIcon(Ico.Undo), ToolTip = "Undo (Ctrl+Z)", IsEnabled = false };
            _undoButton = undoBtn;
            _undoButton.Click += (_, _) => Surface.Undo();
            ToolPanel.Children.Add(_undoButton);
            // The surface starts in the same colour the swatch shows, the first palette entry.
            Surface.Color = Palette[0];
        }

        /// <summary>A 17 px icon whose stroke (or fill, for "|F" glyphs) follows the Foreground
        /// of the button it sits in.</summary>
        private static Path MakeIcon(string data)
        {
            // A trailing "|F" selects fill instead of stroke and is removed before parsing.
            bool fill = data.EndsWith("|F");
            if (fill) data = data[..^2];
            var p = new Path { Data = Geometry.Parse(data), Stretch = Stretch.Uniform, Width = 17, Height = 17,
                               StrokeThickness = fill ? 0 : 2, StrokeLineJoin = PenLineJoin.Round,
                               StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                               SnapsToDevicePixels = true };
            // Binds to the Foreground of the nearest ButtonBase ancestor, so icons follow the
            // button styles and the share button's gold brush.
            var tintBinding = new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ButtonBase), 1)
            };
            // Filled glyphs take the tint as fill with zero stroke; line glyphs take it as stroke.
            p.SetBinding(fill ? Path.FillProperty : Path.StrokeProperty, tintBinding);
            return p;
        }

        /// <summary>
        /// Adds one tool button; RadioButtons without a GroupName in the same panel form one group,
        /// so only one tool is checked at a time.
        /// </summary>
        private void AddTool(string icon, string tip, AnnotationTool tool, bool isDefault = false)
        {
            var rb = new RadioButton
            {
                Style = (Style)FindResource("ToolBtn"),
                Content = MakeIcon(icon),
                ToolTip = tip,
                IsChecked = isDefault
            };
            // Checking a tool switches the surface to it; only Blur gets the cross cursor.
            rb.Checked += (_, _) =>
            {
                Surface.Tool = tool;
                Surface.Cursor = tool == AnnotationTool.Blur ? Cursors.Cross : Cursors.Arrow;
            };
            ToolPanel.Children.Add(rb);
            // IsChecked is set in the initializer before the Checked handler is attached, so the
            // default tool is assigned to the surface directly.
            if (isDefault) Surface.Tool = tool;
        }

        private Border? _colorButtonSwatch;
        private Popup? _stylePopup;

        /// <summary>The colour/size popout: a compact tile of swatches + size and text-size sliders,
        /// shown as a Popup anchored to the colour button.</summary>
        private void BuildStylePopup(UIElement anchor)
        {
            // At 108 DIPs wide, three 28-DIP swatches (22 plus 6 of margin) fit per row, so the
            // six colours form two rows.
            var swatches = new WrapPanel { Width = 108 };
            foreach (var c in Palette)
            {
                var sw = new Border { Width = 22, Height = 22, Margin = new Thickness(3), CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(c), BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x5C)),
                    BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
                // A per-iteration copy of the colour for the click handler.
                var col = c;
                // Choosing a colour sets the surface colour, updates the button swatch and closes
                // the popup.
                sw.MouseLeftButtonDown += (_, _) => { Surface.Color = col; if (_colorButtonSwatch is not null) _colorButtonSwatch.Background = new SolidColorBrush(col); if (_stylePopup is not null) _stylePopup.IsOpen = false; };
                swatches.Children.Add(sw);
            }
            // Stroke size from 1 to 16, starting at 3; only changes are forwarded, so the
            // surface's initial stroke size is not set from here.
            var sizeSlider = new Slider { Minimum = 1, Maximum = 16, Value = 3, Width = 100, Margin = new Thickness(3, 6, 3, 0) };
            sizeSlider.ValueChanged += (_, e) => Surface.StrokeSize = e.NewValue;
            // Text size from 10 to 64, starting at 22; as with the stroke slider, only changes
            // reach the surface.
            var textSlider = new Slider { Minimum = 10, Maximum = 64, Value = 22, Width = 100, Margin = new Thickness(3, 6, 3, 0) };
            textSlider.ValueChanged += (_, e) => Surface.TextSize = e.NewValue;
            var body = new StackPanel { Margin = new Thickness(6) };
            body.Children.Add(swatches);
            body.Children.Add(Label("Size"));
            body.Children.Add(sizeSlider);
            body.Children.Add(Label("Text size"));
            body.Children.Add(textSlider);
            // StaysOpen=false closes the popup on any click outside it; it opens to the left of
            // the colour button, away from the selection.
            _stylePopup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Left, StaysOpen = false, AllowsTransparency = true,
                Child = new Border { Background = new SolidColorBrush(Color.FromArgb(0xF5, 0x24, 0x24, 0x24)), CornerRadius = new CornerRadius(7), Child = body } };
        }

        /// <summary>
        /// Small grey caption used above each slider.
        /// </summary>
        private static TextBlock Label(string text) => new() { Text = text, Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xB0)), FontSize = 11, Margin = new Thickness(3, 4, 0, 0) };

        /// <summary>
        /// Builds the action row; the share button starts the share flow, while copy and save end the
        /// capture.
        /// </summary>
        private void BuildActionBar()
        {
            // The button is kept so its tint can be set here and its state changed during an
            // upload.
            _shareButton = AddAction(Ico.Cloud, "Upload & Share", OnShare);
            _shareButton.Foreground = new SolidColorBrush(Color.FromRgb(0xF7, 0xD3, 0x0C));   // gold, like the highlighter
            // Copy ends the capture unconditionally, closing on a later dispatcher pass.
            AddAction(Ico.Copy, "Copy (Ctrl+C / Enter)", () => { Surface.CopyToClipboard(); CloseSoon(); });
            // The capture ends only when the surface reports that the save succeeded; otherwise it
            // stays open.
            AddAction(Ico.Save, "Save (Ctrl+S)", () => { if (Surface.SaveToDefaultLocation()) CloseSoon(); });
            AddAction(Ico.SaveAs, "Save As… (Ctrl+Shift+S)", () => { if (Surface.SaveAsDialog(this)) CloseSoon(); });
            AddAction(Ico.Close, "Cancel (Esc)", Cancel);
        }

        /// <summary>
        /// Adds one button to the action row and returns it, so callers can keep a reference.
        /// </summary>
        private Button AddAction(string icon, string tip, Action onClick)
        {
            var b = new Button { Style = (Style)FindResource("ActBtn"), Content = MakeIcon(icon), ToolTip = tip };
            b.Click += (_, _) => onClick();
            ActionPanel.Children.Add(b);
            return b;
        }

        /// <summary>
        /// Sets the toast text and makes it visible at once, but positions it only after layout has
        /// measured the new text.
        /// </summary>
        private void ShowStatus(string msg)
        {
            StatusText.Text = msg;
            StatusToast.Visibility = Visibility.Visible;
            // Position once the toast has been laid out.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(PositionStatusToast));
        }
        /// <summary>
        /// Background priority lets the current click or key event finish before the window is
        /// hidden or closed.
        /// </summary>
        private void CloseSoon()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => CloseSafely()));
        }

        /// <summary>
        /// Share flow: asks for consent once and stores it, requires sign-in, encodes the export as
        /// PNG, uploads with a cancellable token, then either shows the link or reports the error.
        /// An upload that completes after the capture ended is deleted again.
        /// </summary>
        private async void OnShare()
        {
            if (!SettingsStore.Current.ShareConsentAccepted)
            {
                var go = System.Windows.MessageBox.Show(this,
                    "Upload & Share sends this screenshot to Garrobex's servers and creates " +
                    "a public link that anyone with the link can open until it expires (30 days).\n\n" +
                    "Don't share images containing sensitive information you wouldn't want public.\n\n" +
                    "Enable cloud sharing and continue?",
                    "Enable cloud sharing", System.Windows.MessageBoxButton.OKCancel,
                    System.Windows.MessageBoxImage.Warning);
                // Anything but OK leaves the settings unchanged and aborts the share.
                if (go != System.Windows.MessageBoxResult.OK) return;

                // The current settings are cloned, changed and saved, not modified in place.
                var s = SettingsStore.Current.Clone();
                s.ShareConsentAccepted = true;
                s.CloudSharingEnabled = true;
                SettingsStore.Save(s);
            }

            // Sign in first.
            if (!AccountStore.IsLoggedIn && !new ShareLoginWindow { Owner = this }.ShowDialog().GetValueOrDefault()) return;
            // The stored token is read after sign-in; without it the share stops with a status
            // message.
            var token = AccountStore.LoadToken();
            if (token is null)
            {
                ShowStatus("Sign-in is required to share.");
                return;
            }

            // Disabled during the upload so a second click cannot start a parallel one.
            if (_shareButton is not null) _shareButton.IsEnabled = false;
            ShowStatus("Uploading to Garrobex…");

            byte[] png; ShareResult result;
            // Encoding runs before any network call; a failure re-enables the button and stops.
            try { png = ImageIO.EncodePng(Surface.Export()); }
            catch (Exception ex)
            {
                ShowStatus($"Could not prepare the image: {ex.Message}");
                if (_shareButton is not null) _shareButton.IsEnabled = true;
                return;
            }

            var client = new ShareClient(SettingsStore.Current.ShareServerUrl);
            // Stored in a field so MarkFinished can cancel the await from elsewhere.
            _uploadCts = new CancellationTokenSource();
            result = await client.UploadAsync(png, token, _uploadCts.Token, "screenshot.png");
            // Cleared after the await, so MarkFinished does not cancel a disposed source.
            _uploadCts.Dispose(); _uploadCts = null;

            // The capture ended during the upload, so the window is not updated.
            if (_finished)
            {
                if (result.Success) client.DeleteAsync(token, result.Id);   // the overlay went away meanwhile (Alt+Tab, second hotkey, …) — don't pin an orphaned row
                return;
            }
            if (_shareButton is not null) _shareButton.IsEnabled = true;
            // On success the result dialog is shown modally, and the capture closes after it.
            if (result.Success)
            {
                ShowStatus("Shared — link copied to clipboard");
                new ShareResultWindow(result) { Owner = this }.ShowDialog();
                CloseSafely();
            }
            else
            {
                // An unauthenticated error clears the stored account, so the next attempt asks for
                // sign-in again.
                if (result.Error?.Contains("Unauthenticated", StringComparison.OrdinalIgnoreCase) == true)
                    AccountStore.Clear();
                ShowStatus($"Share failed: {result.Error}");
            }
        }

        #endregion

        #region Keyboard

        /// <summary>
        /// PreviewKeyDown tunnels, so these shortcuts are seen before the focused element, except
        /// keys that a focused TextBox has already consumed.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers are read from the keyboard state, not from the event.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // While annotation text is being edited, Enter, Ctrl+C and Delete belong to the text box.
            bool typing = _editing && Surface.IsEditingText;

            if (e.Key == Key.Escape)
            {
                // Escape leaves the text box first; otherwise it cancels the capture.
                if (typing) { Keyboard.ClearFocus(); Focus(); }
                else Cancel();
                // Marked handled so the key does not reach any other handler.
                e.Handled = true; return;
            }

            // Mid-selection (not yet finished dragging) the annotation tools are
            // unavailable — only Escape (handled above) does anything then.
            if (!_editing) return;

            // The tests run in order, and the Ctrl+Shift+S check must precede Ctrl+S, since the
            // Ctrl+S test does not rule out Shift.
            if (ctrl && e.Key == Key.Z) { Surface.Undo(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.Y) { Surface.Redo(); e.Handled = true; return; }
            if (ctrl && shift && e.Key == Key.S) { SaveAs(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.S) { if (Surface.SaveToDefaultLocation()) CloseSoon(); e.Handled = true; return; }
            // Enter or Ctrl+C copies and closes, except while text is being typed.
            if (!typing && (e.Key == Key.Enter || (ctrl && e.Key == Key.C))) { Surface.CopyToClipboard(); CloseSoon(); e.Handled = true; return; }
            // Delete removes the selected annotation, but not while text is being typed.
            if (!typing && e.Key == Key.Delete) { Surface.DeleteSelected(); e.Handled = true; }
        }

        /// <summary>Test hook that replaces the Save As dialog.</summary>
        internal static Action<CaptureOverlay>? SaveAsOverrideForTest;

        /// <summary>
        /// Shared by the shortcut and the forwarded key; the window closes only when the dialog
        /// reports a save.
        /// </summary>
        private void SaveAs()
        {
            // With a test hook installed, it runs in place of the dialog and the window stays
            // open.
            if (SaveAsOverrideForTest is { } dialog) { dialog(this); return; }
            if (Surface.SaveAsDialog(this)) CloseSoon();
        }

        /// <summary>
        /// Ctrl+Shift+S can be consumed by the focused annotation-text TextBox (text has no
        /// save binding) before this window's PreviewKeyDown sees it. The host forwards the
        /// hook's press here during editing.
        /// Runs as a queued task — blocking the WH_KEYBOARD_LL callback until a modal dialog
        /// closes would freeze keyboard input system-wide for the whole dialog.
        /// </summary>
        public bool TryHandleForwardedShortcut(Key key, ModifierKeys modifiers)
        {
            // Only in edit mode and before the capture has ended; false tells the caller the key
            // was not taken.
            if (!_editing || _finished) return false;
            // The modifiers must match exactly; Ctrl+Shift+Alt+S is not taken.
            if (key == Key.S && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // Queued at normal priority, so the keyboard hook returns before the modal dialog
                // opens.
                Dispatcher.BeginInvoke(new Action(SaveAs));
                return true;
            }
            return false;
        }

        /// <summary>
        /// All cancel paths (Escape, right click, tiny drag, Close button) end in CloseSafely.
        /// </summary>
        private void Cancel()
        {
            CloseSafely();
        }

        /// <summary>Cancel the capture from outside, the same way Escape does.</summary>
        public void RequestCancel() => CloseSafely();

        /// <summary>Guarded close: a second request can land while the first one is still
        /// closing the window. And if Close really fails, strip the overlay out of sight
        /// instead of leaving a dead layered window up.</summary>
        private void CloseSafely()
        {
            if (_finished) return;                          // Cancel/ReturnToPool already ran — a queued second invocation (double Escape, shutdown) must not re-run the teardown on a recycled instance
            // A pooled window is emptied and kept instead of being closed.
            if (Pooled) { ReturnToPool(); return; }
            // If the close completes, the Closed handler has already set _closed and raised
            // Finished by the time Close returns.
            try { Close(); } catch { }
            // _closed still false means Close did not complete, so the window is removed by hand.
            if (_closed) return;
            try { Hide(); } catch { }
            // Disposing the source destroys the native window without a Closed event, so the state
            // is set below.
            try { (PresentationSource.FromVisual(this) as HwndSource)?.Dispose(); }
            catch { }
            // Marks the instance closed and raises Finished, doing by hand what the Closed handler
            // would have done.
            _closed = true;
            MarkFinished();
        }
        #endregion
    }
}
