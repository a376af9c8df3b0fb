/*
 * Takes a screenshot of one monitor, lets the user drag a rectangle over a frozen, dimmed copy,
 * and animates an image flying between two screen rectangles. Select grabs the monitor's pixels
 * with GDI+, converts them to a frozen WPF bitmap and shows a SelectionWindow. That window's mouse
 * handlers crop the bitmap and complete a shared TaskCompletionSource when it closes.
 * SelectionView only paints the backdrop and the dim mask. ClipboardImage pulls an image from
 * clipboard data, and FlightWindow is a click-through overlay that moves a framed picture and
 * calls back once near landing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace WatchLock;

/// <summary>
/// ScreenPixels is the crop rectangle in absolute desktop pixels, i.e. the monitor origin plus the
/// offset inside the screenshot.
/// </summary>
internal sealed record CaptureResult(BitmapSource Image, Rect ScreenPixels, WinForms.Screen Screen);

internal static class ScreenCapture
{
    /// <summary>
    /// Sets position and size in device pixels on the native handle, bypassing WPF's DIP sizing, so
    /// the window covers the monitor exactly. EnsureHandle creates the handle if the window has
    /// none yet.
    /// </summary>
    internal static void PlaceBounds(Window window, System.Drawing.Rectangle bounds)
    {
        Native.SetWindowPos(new WindowInteropHelper(window).EnsureHandle(), new IntPtr(-1),
            bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x0010);
    }

    /// <summary>
    /// Returns immediately; the task completes when the selection window closes, with a null result
    /// if the user cancelled.
    /// </summary>
    internal static Task<CaptureResult> Select(WinForms.Screen screen)
    {
        var bounds = screen.Bounds;
        using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bitmap.Size,
                System.Drawing.CopyPixelOperation.SourceCopy);
        using var shot = new MemoryStream();
        // Round-tripping through PNG turns the GDI+ bitmap into a WPF BitmapFrame, and OnLoad
        // decodes it fully so the stream can be disposed when the method returns.
        bitmap.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
        shot.Position = 0;
        var backdrop = BitmapFrame.Create(shot, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        backdrop.Freeze();
        var done = new TaskCompletionSource<CaptureResult>();
        var window = new SelectionWindow(backdrop, screen, done);
        window.Show();
        // Runs after Show so a real handle exists for the monitor's DPI.
        PlaceBounds(window, bounds);
        window.Activate();
        window.Focus();
        return done.Task;
    }

    /// <summary>
    /// Tries the "PNG" format first (byte array or stream), then Clipboard.GetImage, then the first
    /// dropped file that exists and passes Clothesline.IsImage; null if none match.
    /// </summary>
    internal static BitmapSource? ClipboardImage(IDataObject data)
    {
        if (data.GetDataPresent("PNG"))
        {
            var raw = data.GetData("PNG");
            if (raw is byte[] bytes) raw = new MemoryStream(bytes);
            if (raw is Stream stream)
            {
                // The stream may already have been read, so it is rewound before decoding.
                if (stream.CanSeek) stream.Position = 0;
                var image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                image.Freeze();
                return image;
            }
        }
        if (Clipboard.ContainsImage())
        {
            return Clipboard.GetImage();
        }
        if (data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
            foreach (var path in paths)
                if (File.Exists(path) && Clothesline.IsImage(path))
                {
                    // Sharing flags let other programs keep writing or deleting the file; OnLoad
                    // finishes reading before the stream is disposed.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    var image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    image.Freeze();
                    return image;
                }
        return null;
    }
}

/// <summary>
/// Borderless, topmost full-monitor window showing the frozen screenshot. start and selecting track
/// the current drag, and result stays null until a large enough drag finishes.
/// </summary>
internal sealed class SelectionWindow : Window
{
    readonly SelectionView view;
    readonly BitmapSource backdrop;
    readonly WinForms.Screen screen;
    readonly TaskCompletionSource<CaptureResult> done;
    Point start;
    bool selecting;
    CaptureResult? result;

    internal SelectionWindow(BitmapSource backdrop, WinForms.Screen screen,
        TaskCompletionSource<CaptureResult> done)
    {
        this.backdrop = backdrop;
        this.screen = screen;
        this.done = done;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // Final bounds are supplied after the window has a real HWND; its DPI
        // can differ from the first screen the process created at startup.
        Width = 1000;
        Height = 700;
        Cursor = Cursors.Cross;
        Content = view = new SelectionView(backdrop);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        MouseRightButtonDown += (_, _) => Close();
        MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(view);
            selecting = true;
            // Capturing the mouse keeps MouseLeftButtonUp arriving even if the pointer leaves the
            // window.
            CaptureMouse();
        };
        MouseMove += (_, e) =>
        {
            if (!selecting) return;
            view.Selection = new Rect(start, e.GetPosition(view));
            view.InvalidateVisual();
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (!selecting) return;
            selecting = false;
            ReleaseMouseCapture();
            // Rect(Point, Point) normalizes corners, so dragging up or left works; intersecting
            // with the view clips drags that end outside it.
            var drag = Rect.Intersect(new Rect(start, e.GetPosition(view)),
                new Rect(0, 0, view.ActualWidth, view.ActualHeight));
            // Drags under 3 DIPs either way count as a click and cancel.
            if (drag.IsEmpty || drag.Width < 3 || drag.Height < 3)
            {
                Close();
                return;
            }
            // Converts view DIPs to screenshot pixels: a 2880-pixel-wide monitor shown 1920 DIPs
            // wide gives sx 1.5, so a drag starting at X 100 crops from pixel 150.
            double sx = backdrop.PixelWidth / view.ActualWidth;
            double sy = backdrop.PixelHeight / view.ActualHeight;
            // Clamps keep the Int32Rect inside the bitmap with width and height of at least one
            // pixel.
            int x = Math.Clamp((int)(drag.X * sx), 0, backdrop.PixelWidth - 1);
            int y = Math.Clamp((int)(drag.Y * sy), 0, backdrop.PixelHeight - 1);
            int w = Math.Clamp((int)(drag.Width * sx), 1, backdrop.PixelWidth - x);
            int h = Math.Clamp((int)(drag.Height * sy), 1, backdrop.PixelHeight - y);
            var cropped = new CroppedBitmap(backdrop, new Int32Rect(x, y, w, h));
            cropped.Freeze();
            result = new CaptureResult(cropped,
                new Rect(screen.Bounds.Left + x, screen.Bounds.Top + y, w, h), screen);
            Close();
        };
        // Closed fires on every exit path (Escape, right click, small drag, finished drag), so the
        // task always completes; result is null unless a crop was made.
        Closed += (_, _) => done.TrySetResult(result!);
    }
}

internal sealed class SelectionView : FrameworkElement
{
    readonly BitmapSource backdrop;
    internal Rect Selection { get; set; }

    internal SelectionView(BitmapSource image)
    {
        backdrop = image;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var full = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawImage(backdrop, full);
        // Excludes the selection from the full area so only its surroundings get the translucent
        // black; before any drag Selection is empty and the whole view is dimmed.
        var dimmed = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(full), new RectangleGeometry(Selection));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), null, dimmed);
        if (!Selection.IsEmpty)
            dc.DrawRectangle(null, new Pen(Brushes.White, 1.5), Selection);
    }
}

/// <summary>
/// from and to are the flight's end rectangles in DIPs relative to the monitor; announced makes
/// landed run at most once, and finished makes Finish run once.
/// </summary>
internal sealed class FlightWindow : Window
{
    readonly Border photo;
    readonly Canvas canvas = new();
    readonly Rect from;
    readonly Rect to;
    readonly System.Diagnostics.Stopwatch clock = new();
    readonly Action landed;
    readonly double dpi;
    bool finished;
    bool announced;

    /// <summary>
    /// fromPixels and toPixels are absolute desktop pixels, like CaptureResult.ScreenPixels.
    /// </summary>
    internal FlightWindow(BitmapSource image, Rect fromPixels, Rect toPixels,
        WinForms.Screen screen, Action landed)
    {
        this.landed = landed;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Width = 1000; Height = 700;
        Content = canvas;
        var handle = new WindowInteropHelper(this).EnsureHandle();
        // This keeps a direct click passing through the animation to the live window.
        int exStyle = Native.GetWindowLong(handle, Native.GWL_EXSTYLE);
        Native.SetWindowLong(handle, Native.GWL_EXSTYLE,
            exStyle | Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT |
            Native.WS_EX_TOOLWINDOW);
        Show();
        ScreenCapture.PlaceBounds(this, screen.Bounds);
        // Read after PlaceBounds so it reflects the target monitor; 144 DPI gives 1.5, so a point
        // 300 pixels right of the monitor's left edge maps to 200 DIPs.
        dpi = Math.Max(1, Native.GetDpiForWindow(handle) / 96.0);
        Rect Dips(Rect r) => new((r.X - screen.Bounds.Left) / dpi,
            (r.Y - screen.Bounds.Top) / dpi, r.Width / dpi, r.Height / dpi);
        from = Dips(fromPixels);
        to = Dips(toPixels);
        photo = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Effect = new Media.Effects.DropShadowEffect
            { BlurRadius = 17, ShadowDepth = 4, Opacity = 0.18 },
            RenderTransformOrigin = new Point(.5, .12),
            Child = new System.Windows.Controls.Image
            { Source = image, Stretch = Media.Stretch.Uniform }
        };
        canvas.Children.Add(photo);
        // Painting frame zero first puts the photo on the start rectangle before the first
        // Rendering tick.
        Paint(0);
        clock.Start();
        Media.CompositionTarget.Rendering += Frame;
        // Closing early still unsubscribes from Rendering and fires landed if it had not yet run.
        Closed += (_, _) => Finish();
    }

    /// <summary>
    /// t runs from 0 to 1. e is an ease-out cubic, so t 0.5 gives 0.875 of the way. The sine arc
    /// lifts the photo up to 38 DIPs and tilts it up to 7 degrees at mid-flight, and opacity fades
    /// linearly over the last 16%.
    /// </summary>
    void Paint(double t)
    {
        double e = 1 - Math.Pow(1 - t, 3);
        double x = from.X + (to.X - from.X) * e;
        double y = from.Y + (to.Y - from.Y) * e - Math.Sin(Math.PI * t) * 38;
        photo.Width = Math.Max(1, from.Width + (to.Width - from.Width) * e);
        photo.Height = Math.Max(1, from.Height + (to.Height - from.Height) * e);
        Canvas.SetLeft(photo, x);
        Canvas.SetTop(photo, y);
        photo.RenderTransform = new RotateTransform(-Math.Sin(Math.PI * t) * 7);
        photo.Opacity = t < .84 ? 1 : Math.Max(0, 1 - (t - .84) / .16);
    }

    void Frame(object? sender, EventArgs e)
    {
        // The flight lasts 0.68 seconds and p is capped at 1 so the final frame lands exactly on
        // the target.
        double p = Math.Min(1, clock.Elapsed.TotalSeconds / .68);
        Paint(p);
        // landed fires when the fade begins, about 0.57 seconds in, rather than at the very end.
        if (p >= .84 && !announced) { announced = true; landed(); }
        if (p >= 1) Close();
    }

    void Finish()
    {
        if (finished) return;
        finished = true;
        Media.CompositionTarget.Rendering -= Frame;
        if (!announced) { announced = true; landed(); }
    }

}
