/*
 * Shows a borderless, topmost, see-through window along one screen, where every path in the shared
 * Clothesline store hangs as a card on a drawn rope. RenderCards reconciles the cardViews
 * dictionary with the current order, creating cards as needed and handing each card's CardMotion
 * its slot. A per-frame Rendering handler steps every motion, and a gust timer nudges them at
 * random. Mouse handlers on each card separate a delayed single click (copy or edit), a double
 * click (open or edit), a Shift-drag reorder that edits a private copy of the order until release,
 * and a plain drag that starts a file drag out of the window. Reveal and Fold animate the window
 * in and out. holdUntil, pinned, contextOpen, ArrivalUntil and Dragging keep AutoFold from folding
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;

namespace WatchLock;

/// <summary>屏幕顶部的晾衣绳窗口：文件以卡片形式挂在绳上，可拖入、拖出、排序，也可放进文件夹卡片。</summary>
internal sealed class RopeWindow : Window
{
    /// <summary>
    /// The monitor this window belongs to; it is passed to Clothesline.Place when revealing and to
    /// FallWindow when a card is taken down.
    /// </summary>
    public Forms.Screen Screen { get; }
    private readonly Clothesline shelf;
    private readonly Grid root = new();
    private readonly Canvas cards = new();
    private readonly RopeDrawing rope = new() { Height = 80, IsHitTestVisible = false };
    /// <summary>
    /// One card view per path, keyed case-insensitively so paths differing only in case share a
    /// card; each view's Tag carries its CardMotion, which Motions() and most handlers read back.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> cardViews = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock emptyText;
    private readonly ScrollViewer scroll;
    private readonly TextBlock hint;
    /// <summary>
    /// Delays a single click's action until the double-click time has passed, so a double click can
    /// cancel it.
    /// </summary>
    private readonly DispatcherTimer singleClick;
    private readonly DispatcherTimer gust;
    /// <summary>
    /// Common time base in seconds for Frame, gusts and delayed nudges; it starts running when the
    /// window is constructed.
    /// </summary>
    private readonly Stopwatch frameClock = Stopwatch.StartNew();
    private readonly Random random = new();
    /// <summary>
    /// Custom data format put on drags started from this window; AcceptDrag refuses any drag that
    /// carries it, so a card dragged out cannot be dropped back onto the rope.
    /// </summary>
    private const string OwnDrag = "WatchLock.Clothesline.Reference";

    /// <summary>
    /// Timestamp of the previous Frame call, used to compute the step length.
    /// </summary>
    private double lastFrame;
    /// <summary>在这之前窗口不会自动收起。</summary>
    internal DateTime ArrivalUntil { get; set; }
    /// <summary>
    /// AutoFold will not fold while this is true.
    /// </summary>
    internal bool ArrivalActive => DateTime.UtcNow < ArrivalUntil;
    /// <summary>
    /// Short grace period that many handlers push 1–2 seconds ahead; AutoFold does nothing before
    /// it.
    /// </summary>
    private DateTime holdUntil;
    private bool pinned;
    /// <summary>
    /// True while a card's context menu is open; both Fold and AutoFold refuse to run then.
    /// </summary>
    private bool contextOpen;
    /// <summary>
    /// True only for the duration of the blocking DoDragDrop call in StartDragOut.
    /// </summary>
    private bool dragOut;
    /// <summary>
    /// Card whose single-click action is waiting on the singleClick timer; null means nothing is
    /// pending.
    /// </summary>
    private string? clickPath;
    /// <summary>
    /// Card that received the last left press; MouseMove and MouseLeftButtonUp act only while it
    /// still matches their card.
    /// </summary>
    private string? pressedPath;
    /// <summary>
    /// Press position in window coordinates, compared with later positions against the system drag
    /// threshold.
    /// </summary>
    private Point pressPoint;
    /// <summary>
    /// Bumped by both Reveal and Fold; a Fold's fade-out hides the window only if no later call has
    /// bumped it in the meantime.
    /// </summary>
    private int animationGeneration;

    /// <summary>正在拖动排序的那张卡片的路径。</summary>
    private string? reorderPath;
    /// <summary>
    /// Index the dragged card had when the reorder began; EndReorder persists only if it differs
    /// from reorderIndex.
    /// </summary>
    private int reorderStart;
    /// <summary>
    /// Current index of the dragged card inside order.
    /// </summary>
    private int reorderIndex;
    /// <summary>拖动排序期间跟手的顺序；松手前不写回存储。</summary>
    private List<string>? order;
    /// <summary>
    /// Horizontal gap between the cursor and the card's X at grab time, so the card keeps its grip
    /// point instead of jumping under the cursor.
    /// </summary>
    private double grabOffset;
    /// <summary>拖动排序时，鼠标正悬着的文件夹（移动 / 复制进去）。</summary>
    private string? folderTarget;
    /// <summary>排序中用跟手的顺序，否则用存储里的顺序。</summary>
    private IReadOnlyList<string> Order => order ?? shelf.Store.Items;

    /// <summary>
    /// True for either kind of drag; it blocks folding, gusts, hover effects and click handling.
    /// </summary>
    internal bool Dragging => dragOut || reorderPath != null;

    /// <summary>
    /// Builds the whole visual tree once and wires window-level events. Cards themselves are
    /// created later by RenderCards.
    /// </summary>
    internal RopeWindow(Clothesline shelf, Forms.Screen screen)
    {
        this.shelf = shelf;
        Screen = screen;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Width = 900;
        Height = 250;
        AllowDrop = true;
        FontFamily = new FontFamily("Microsoft YaHei UI");

        // Alpha 1 rather than fully transparent: in a layered window, pixels with zero alpha let
        // mouse input fall through to what lies behind, so the nearly invisible fill keeps the
        // empty areas receiving mouse and drag events.
        root.Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
        // Row 0 (202 px) holds the scrolling rope and cards; row 1 holds the toolbar.
        // UpdateReorder's Y limit of 200 is tied to this height.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(202) });
        root.RowDefinitions.Add(new RowDefinition());
        // 卡片多了就横向滚动。
        scroll = new ScrollViewer { Content = cards, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(scroll);
        cards.Children.Add(rope);
        emptyText = new TextBlock
        {
            Text = "拖来文件，或按 Ctrl + Alt + S 截图",
            Foreground = Brushes.White,
            FontSize = 16,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 1, Opacity = .65 },
        };
        cards.Children.Add(emptyText);

        // Action buttons dock on the right and the hint text fills the remaining space.
        var bar = new DockPanel { Margin = new Thickness(10, 3, 10, 3), LastChildFill = true };
        var barGlass = new Border
        {
            Child = bar,
            Background = new SolidColorBrush(Color.FromArgb(242, 251, 252, 254)),
            CornerRadius = new CornerRadius(19),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(8, 1, 8, 7),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = .13 },
        };
        Grid.SetRow(barGlass, 1);
        root.Children.Add(barGlass);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        // Every toolbar button pushes holdUntil two seconds ahead before running its action, so
        // the click itself cannot let AutoFold hide the window.
        Button Action(string title, Action action)
        {
            // 自带模板是方的，换成药丸形的模板。
            var button = new Button { Content = title, Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(4, 0, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, Template = PillTemplate() };
            button.Click += (_, _) => { holdUntil = DateTime.UtcNow.AddSeconds(2); action(); };
            actions.Children.Add(button);
            return button;
        }
        Action("截图", () => shelf.Capture());
        Action("＋ 文件", () => shelf.AddFilesDialog());
        Action("粘贴", () => shelf.Paste());
        // Passes an empty action so the button still gets the hold behaviour; the toggle itself
        // lives in the extra Click handler below.
        var pin = Action("固定", () => { });
        pin.Click += (_, _) => { pinned = !pinned; pin.Content = pinned ? "取消固定" : "固定"; };
        Action("清空", () => shelf.Clear());
        // Clears the pin before folding, so AutoFold works again the next time the window is
        // revealed; Fold itself ignores pinned.
        Action("收起", () => { pinned = false; pin.Content = "固定"; Fold(); });
        hint = new TextBlock { Text = "晾衣绳", Foreground = Brushes.SlateGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0), MaxWidth = 220, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        bar.Children.Add(hint);
        Content = root;

        // Slightly longer than the system double-click time. For example, a 500 ms setting gives
        // 525 ms, so a second click lands before the tick and cancels the single-click action.
        singleClick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Forms.SystemInformation.DoubleClickTime + 25) };
        // When the timer fires, an image opens in the editor; any other path is copied, with a
        // hint and a flash on its card.
        singleClick.Tick += (_, _) =>
        {
            singleClick.Stop();
            if (clickPath == null) return;
            if (Clothesline.IsImage(clickPath)) shelf.EditImage(clickPath);
            else
            {
                shelf.Copy(clickPath);
                hint.Text = "已复制 · " + System.IO.Path.GetFileName(clickPath);
                if (cardViews.TryGetValue(clickPath, out var card)) Flash(card, "✓ 已复制");
            }
            clickPath = null;
        };

        // 每隔 7 到 16 秒随机吹一阵风。
        gust = new DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
        gust.Tick += (_, _) =>
        {
            // Each tick picks the next interval, so gusts come 7 to 16 seconds apart. For example,
            // NextDouble 0.5 gives 7 + 4.5 = 11.5 s.
            gust.Interval = TimeSpan.FromSeconds(7 + random.NextDouble() * 9);
            if (!IsVisible || Dragging) return;
            var now = frameClock.Elapsed.TotalSeconds;
            // Each card gets its own strength between 1.6 and 3.4 and a start delay of up to 0.35
            // s, so the cards do not swing in unison.
            foreach (var motion in Motions()) motion.NudgeLater(1.6 + random.NextDouble() * 1.8, now + random.NextDouble() * 0.35);
        };
        gust.Start();
        // Frame runs on every WPF render pass; the Closed handler unhooks it.
        CompositionTarget.Rendering += Frame;

        // A width change moves every slot, because SlotX centres the row in the canvas width.
        SizeChanged += (_, _) => RenderCards();
        DragEnter += (_, e) => AcceptDrag(e);
        // Each DragOver also holds the window open for one more second, so it cannot fold under a
        // drag that is still hovering.
        DragOver += (_, e) => { AcceptDrag(e); holdUntil = DateTime.UtcNow.AddSeconds(1); };
        Drop += (_, e) => AcceptDrop(e);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                pinned = false;
                Fold();
                e.Handled = true;
            }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                shelf.Paste();
                e.Handled = true;
            }
        };
        // Turns vertical wheel motion into horizontal scrolling. With the usual Delta of 120 per
        // notch, one notch up moves the view 120 px to the left.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        // After the native handle exists, adds the tool-window extended style (0x80 in the
        // GWL_EXSTYLE slot, -20), which keeps the window out of the Alt+Tab list.
        SourceInitialized += (_, _) =>
        {
            const int GwlExStyle = -20, WsExToolWindow = 0x80;
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Native.SetWindowLong(handle, GwlExStyle, Native.GetWindowLong(handle, GwlExStyle) | WsExToolWindow);
        };
        // CompositionTarget.Rendering is a static event, so Frame stays subscribed, and the window
        // referenced, until it is removed here.
        Closed += (_, _) =>
        {
            singleClick.Stop();
            gust.Stop();
            CompositionTarget.Rendering -= Frame;
            foreach (var motion in Motions()) motion.Stop();
        };
    }

    /// <summary>
    /// Walks cardViews lazily, so callers must not add or remove cards while they iterate the
    /// result.
    /// </summary>
    private IEnumerable<CardMotion> Motions()
    {
        foreach (var card in cardViews.Values)
            if (card.Tag is CardMotion motion) yield return motion;
    }

    /// <summary>每个渲染帧推进一次卡片动画。</summary>
    private void Frame(object? sender, EventArgs e)
    {
        // The step is capped at 0.05 s, so after a long gap the motions take one bounded step
        // instead of a huge one. For example, a 2 s stall yields dt = 0.05. lastFrame advances
        // even while hidden, and a zero step is skipped.
        var now = frameClock.Elapsed.TotalSeconds;
        var dt = Math.Min(.05, now - lastFrame);
        lastFrame = now;
        if (!IsVisible || dt <= 0) return;
        foreach (var motion in Motions()) motion.Step(dt, now);
    }

    /// <summary>
    /// Does nothing while the shelf is disabled. Otherwise it shows the window (if hidden),
    /// restores opacity and resets the slide, and also works on a window that is still visible.
    /// </summary>
    internal void Reveal()
    {
        if (!shelf.Enabled) return;
        var wasHidden = !IsVisible;
        // Also cancel a Fold that is still mid-animation. Otherwise its completion
        // handler can hide the window shortly after ownership has been claimed.
        animationGeneration++;
        // Gives the window two seconds before AutoFold may hide it again.
        holdUntil = DateTime.UtcNow.AddSeconds(2);
        // Only a hidden window needs showing, positioning on its screen and a fresh card layout.
        if (wasHidden) { Show(); Clothesline.Place(this, Screen, false); RenderCards(); }
        // Fades from whatever opacity a running Fold reached, back to 1.
        root.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(170)));
        if (root.RenderTransform is not TranslateTransform transform)
        {
            transform = new TranslateTransform();
            root.RenderTransform = transform;
        }
        // Clears any running Y animation, such as Fold's slide up, because an animated value
        // overrides a local one; without this, setting Y to 0 would have no visible effect.
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        transform.Y = 0;
        // 从隐藏状态出现时，从上方落下并回弹。
        if (wasHidden)
        {
            // Keyframes start 248 px above, overshoot to +6 at 320 ms, rebound to -2 at 430 ms and
            // settle at 0 at 520 ms.
            var fall = new DoubleAnimationUsingKeyFrames();
            fall.KeyFrames.Add(new DiscreteDoubleKeyFrame(-248, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fall.KeyFrames.Add(new SplineDoubleKeyFrame(6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320)), new KeySpline(.18, .8, .3, 1)));
            fall.KeyFrames.Add(new SplineDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(430)), new KeySpline(.3, 0, .65, 1)));
            fall.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)), new KeySpline(.3, 0, .65, 1)));
            transform.BeginAnimation(TranslateTransform.YProperty, fall);
            // 同时吹一阵风。
            var now = frameClock.Elapsed.TotalSeconds;
            // The gust starts 0.22 to 0.42 s later, close to the moment the fall overshoots.
            foreach (var motion in Motions()) motion.NudgeLater(1.2 + random.NextDouble() * 1.6, now + .22 + random.NextDouble() * .2);
        }
    }

    /// <summary>
    /// Refuses to run while hidden, while a drag is active or while a context menu is open. It does
    /// not check pinned, so the Escape key and the collapse button fold even a pinned window.
    /// </summary>
    internal void Fold()
    {
        if (!IsVisible || Dragging || contextOpen) return;
        // Captures this call's generation; a Reveal or another Fold within the 150 ms fade makes
        // the values differ, and the Hide is skipped.
        var generation = ++animationGeneration;
        // Clears hover so cards do not reappear in a hover pose on the next reveal.
        foreach (var motion in Motions()) motion.Hovered = false;
        var animation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
        animation.Completed += (_, _) => { if (generation == animationGeneration) Hide(); };
        root.BeginAnimation(OpacityProperty, animation);
        // The transform exists only after the first Reveal, so the slide-up is skipped until then.
        if (root.RenderTransform is TranslateTransform transform)
            transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-230, TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
    }

    internal void AutoFold()
    {
        // Folds only when every hold is off: unpinned, no drag, no menu, mouse outside, arrival
        // window over and grace period elapsed.
        if (IsVisible && !pinned && !Dragging && !contextOpen && !IsMouseOver && !ArrivalActive && DateTime.UtcNow >= holdUntil) Fold();
    }

    internal void AcceptDrag(DragEventArgs e)
    {
        // Accepts only external file lists or bitmaps, and only as Copy when the source allows
        // copying; anything else is shown as None.
        var accepted = !e.Data.GetDataPresent(OwnDrag)
            && (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Bitmap));
        e.Effects = accepted && (e.AllowedEffects & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Re-runs the acceptance check, then adds files, or the bitmap when no file list is present;
    /// any exception is reported through the shelf instead of propagating.
    /// </summary>
    internal void AcceptDrop(DragEventArgs e)
    {
        AcceptDrag(e);
        if (e.Effects == DragDropEffects.None) return;
        try
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files) shelf.Add(files);
            else if (e.Data.GetData(DataFormats.Bitmap) is BitmapSource image) shelf.AcceptImageDrop(image);
            holdUntil = DateTime.UtcNow.AddSeconds(2);
        }
        catch (Exception ex) { shelf.Report("拖入失败：" + ex.Message); }
    }

    // ----- 绘制 -----

    private double SlotX(int index, int count) => (cards.Width - count * ItemStep) / 2 + ItemStep / 2 + index * ItemStep;

    /// <summary>
    /// Lays out every card for the current order and drops views whose paths are gone.
    /// </summary>
    internal void RenderCards()
    {
        // If the store changed under a reorder in progress (different count, or a path no longer
        // stored), the reorder is abandoned; AbandonReorder calls back here with order cleared.
        if (order is not null && (order.Count != shelf.Store.Items.Count || order.Except(shelf.Store.Items, StringComparer.OrdinalIgnoreCase).Any()))
            AbandonReorder();
        var items = Order;
        // Width is the larger of the window width (at least 480) minus 2, and count × 164 + 70.
        // For example, with 3 items in a 900 px window the width is max(898, 562) = 898, and SlotX
        // gives centres 285, 449 and 613.
        var width = Math.Max(Math.Max(ActualWidth, 480) - 2, items.Count * ItemStep + Edge);
        cards.Width = width;
        cards.Height = CanvasHeight;
        rope.Width = width;
        // Remove the card views of items that are no longer on the line.
        foreach (var path in cardViews.Keys.Except(items, StringComparer.OrdinalIgnoreCase).ToArray())
        {
            // A removed card's motion is stopped so it no longer animates after leaving the
            // canvas.
            var card = cardViews[path];
            if (card.Tag is CardMotion orphan) orphan.Stop();
            cards.Children.Remove(card);
            cardViews.Remove(path);
        }
        emptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Centres the hint text, assuming it is about 310 px wide, but never closer than 24 px to
        // the left edge.
        Canvas.SetLeft(emptyText, Math.Max(24, (width - 310) / 2));
        Canvas.SetTop(emptyText, 95);
        for (var index = 0; index < items.Count; index++)
        {
            var path = items[index];
            if (!cardViews.TryGetValue(path, out var card))
            {
                // The index passed to the new CardMotion is the card's position at creation time.
                card = CreateCard(path, index);
                cardViews.Add(path, card);
                cards.Children.Add(card);
            }
            // 正在拖动的那张归拖动自己管；其余的按位置交还给弹簧。
            if (card.Tag is CardMotion motion && !string.Equals(path, reorderPath, StringComparison.OrdinalIgnoreCase))
                motion.MoveTo(SlotX(index, items.Count), width);
            else if (card.Tag is CardMotion carried) carried.Span = width;
        }
        hint.Text = items.Count == 0 ? "晾衣绳" : $"晾衣绳 · {items.Count} · 按住 Shift 拖动可排序";
    }

    /// <summary>按钮自带的模板是方的；药丸形靠这个模板。</summary>
    private static ControlTemplate PillTemplate()
    {
        // The border is named "pill" so the hover trigger's Setter can target it by name.
        var visual = new FrameworkElementFactory(typeof(Border), "pill");
        visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        // Template bindings pass the Button's own Background and Padding into the border.
        visual.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        visual.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        content.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        visual.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = visual };
        // Hovering swaps the pill's background for a light blue-grey.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(231, 237, 247)), "pill"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>算出卡片在屏幕上的落点，供飞入动画使用；卡片先隐藏，落地后由 <see cref="Land"/> 显示。</summary>
    internal bool PrepareFlight(string path, out Rect destination)
    {
        // Returns false, with an empty rect, when the path has no card.
        destination = Rect.Empty;
        if (!cardViews.TryGetValue(path, out var card)) return false;
        // 先把卡片滚到可视区中间。
        var x = Canvas.GetLeft(card);
        // Scrolls so the card sits in the middle of the view, then forces layout so the new offset
        // is in effect before any positions are read.
        scroll.ScrollToHorizontalOffset(Math.Max(0, x - ActualWidth / 2 + CardWidth / 2));
        UpdateLayout();
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        Native.GetWindowRect(handle, out var window);
        // GetWindowRect returns physical pixels while canvas positions are in 1/96-inch units, so
        // positions are scaled by the window DPI. For example, 144 DPI gives 1.5; anything below
        // 96 is treated as 1.
        var dpi = Math.Max(1, Native.GetDpiForWindow(handle) / 96.0);
        // Covers only the placard: the left edge is the card's canvas X minus the scroll offset,
        // and the top adds the card's top and PlacardTop, all scaled.
        destination = new Rect(window.Left + (x - scroll.HorizontalOffset) * dpi, window.Top + Canvas.GetTop(card) * dpi + PlacardTop * dpi, CardWidth * dpi, PlacardHeight * dpi);
        // Removes any running opacity animation first, otherwise it would override the local value
        // of 0.
        card.BeginAnimation(OpacityProperty, null);
        card.Opacity = 0;
        return true;
    }

    /// <summary>
    /// Reverses PrepareFlight's hiding with a 120 ms fade-in; it does nothing if the card is gone.
    /// </summary>
    internal void Land(string path)
    {
        if (!cardViews.TryGetValue(path, out var card)) return;
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        // 落到绳上自己也晃一下。
        if (card.Tag is CardMotion motion) motion.Arrive();
    }

    /// <summary>
    /// Places a dark label centred under the card, 150 px below its top and above the cards in
    /// z-order; the label removes itself when its fade ends.
    /// </summary>
    private void Flash(FrameworkElement card, string text)
    {
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 30, 34, 42)), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 4), IsHitTestVisible = false,
            Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 11.5 },
        };
        // Measure is needed because DesiredSize stays zero until layout, and the centring uses it.
        pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(pill, Canvas.GetLeft(card) + (CardWidth - pill.DesiredSize.Width) / 2);
        Canvas.SetTop(pill, Canvas.GetTop(card) + 150);
        Panel.SetZIndex(pill, 20);
        cards.Children.Add(pill);
        // Opacity / Y 都是 DependencyProperty，WPF 在合成那一层自己线性插值，不用自己启定时器。
        pill.RenderTransform = new TranslateTransform(0, 5);
        ((TranslateTransform)pill.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // Fades in by 0.2 s, holds until 1.3 s, fades out by 1.55 s, then the Completed handler
        // removes the label from the canvas.
        var fadeSeconds = 1.3;
        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.2))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(fadeSeconds))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.25 + fadeSeconds))));
        fade.Completed += (_, _) => cards.Children.Remove(pill);
        pill.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>取下的卡片落下去；找不到卡片或窗口不可见时直接移除。</summary>
    private void TakeDown(string path)
    {
        // Without a view there is nothing to animate, so the path is only removed from the store.
        if (!cardViews.TryGetValue(path, out var card))
        {
            shelf.Remove(path);
            return;
        }
        // 这一刻的摆动角度带进落体。
        var angle = card.Tag is CardMotion motion ? motion.Angle : 0;
        (card.Tag as CardMotion)?.Stop();
        // 落下动画从卡片的屏幕位置开始。
        Point origin;
        // PointToScreen throws InvalidOperationException when the visual has no presentation
        // source; a NaN origin then means the fall is skipped.
        try { origin = cards.PointToScreen(new Point(Canvas.GetLeft(card), Canvas.GetTop(card))); }
        catch (InvalidOperationException) { origin = new Point(double.NaN, 0); }
        cards.Children.Remove(card);
        cardViews.Remove(path);
        if (IsVisible && !double.IsNaN(origin.X))
            try { new FallWindow(card, origin, Screen, angle); } catch { }
        shelf.Remove(path);
    }

    /// <summary>鼠标悬在哪个文件夹上，就看得出松手是放进去、移动还是复制。</summary>
    private void SetFolderTarget(string? path)
    {
        // Does nothing if the target is unchanged, so repeated mouse moves over one folder do not
        // redo the highlight.
        if (string.Equals(path, folderTarget, StringComparison.OrdinalIgnoreCase)) return;
        // Un-highlights the previous folder before switching; null simply clears the highlight.
        if (folderTarget != null && cardViews.TryGetValue(folderTarget, out var old) && old.Tag is CardMotion previous)
        {
            previous.Highlight(false);
            SetAccent(old, false);
        }
        folderTarget = path;
        if (path != null && cardViews.TryGetValue(path, out var card) && card.Tag is CardMotion motion)
        {
            motion.Highlight(true);
            SetAccent(card, true);
            // The hint reflects the Ctrl state at this moment; DropIntoFolder reads Ctrl again
            // when the drop actually happens.
            hint.Text = (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? "松手复制进这个文件夹" : "松手放进这个文件夹 · Ctrl 复制";
        }
    }

    private static void SetAccent(FrameworkElement card, bool on)
    {
        // Looks for the child Border named "body" that CreateCard builds; any non-Grid card is
        // ignored.
        if (card is not Grid grid) return;
        // 高亮时把卡片的边框换成加粗的蓝色。
        foreach (var child in grid.Children)
            if (child is Border body && body.Name == "body")
            {
                body.BorderBrush = on ? new SolidColorBrush(Color.FromRgb(47, 111, 236)) : Brushes.White;
                body.BorderThickness = new Thickness(on ? 2.5 : 1);
            }
    }

    /// <summary>Shift 拖动开始排序：拿当前顺序的副本跟手调整，松手时才写回存储。</summary>
    private void BeginReorder(string path, FrameworkElement body, MouseEventArgs e)
    {
        // Works on a copy of the stored order; the store is only written in EndReorder, through
        // shelf.Reorder.
        if (!cardViews.TryGetValue(path, out var card) || card.Tag is not CardMotion motion) return;
        order = shelf.Store.Items.ToList();
        reorderStart = reorderIndex = order.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        // If the path is not in the store, the copy is discarded and no reorder starts.
        if (reorderIndex < 0) { order = null; return; }
        reorderPath = path;
        // 自由拖：牌子跟着鼠标走，保持按下时的抓点偏移。
        grabOffset = e.GetPosition(cards).X - motion.X;
        motion.DragX = motion.X;
        motion.Dragging = true;
        motion.Pressed = false;
        motion.Hovered = false;
        ShowCross(card, false);
        // Mouse capture keeps MouseMove and MouseLeftButtonUp arriving on this card even when the
        // cursor leaves it.
        body.CaptureMouse();
    }

    private void UpdateReorder(string path, FrameworkElement body, MouseEventArgs e)
    {
        // Does nothing unless a reorder is active and the card still exists.
        if (order == null || !cardViews.TryGetValue(path, out var card) || card.Tag is not CardMotion motion) return;
        var point = e.GetPosition(this);
        // 拖出绳带就改成把文件拖出去。
        if (point.Y > 200 || point.Y < -40 || point.X < -30 || point.X > ActualWidth + 30)
        {
            AbandonReorder();
            body.ReleaseMouseCapture();
            StartDragOut(path, body);
            return;
        }
        // 靠近两端时自动横向滚动。
        if (point.X < 50) scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - 14);
        else if (point.X > ActualWidth - 50) scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset + 14);
        // The card is kept between Edge and canvas width minus Edge.
        motion.DragX = Math.Clamp(e.GetPosition(cards).X - grabOffset, Edge, cards.Width - Edge);

        var last = order.Count - 1;
        // Picks the nearest slot. For example, with 3 items and slot 0 at 285, DragX 470 gives
        // (470 − 285) / 164 ≈ 1.13, which rounds to index 1.
        var target = Math.Clamp((int)Math.Round((motion.DragX - SlotX(0, order.Count)) / ItemStep), 0, last);
        var over = order[target];
        // 悬在文件夹牌上：还没越过它的中线、或离它很近时不重排，足够近就高亮它。
        if (target != reorderIndex && Directory.Exists(over))
        {
            var offset = motion.DragX - SlotX(target, order.Count);
            var distance = Math.Abs(offset);
            // The product is ≤ 0 when the card has not yet crossed the folder's centre in the
            // direction of travel. For example, moving right with offset −30 holds position.
            // Within 80 px the folder is highlighted; within 40 px no reorder happens in either
            // direction.
            if (offset * (target - reorderIndex) <= 0 || distance < 40)
            {
                SetFolderTarget(distance < 80 ? over : null);
                return;
            }
        }
        SetFolderTarget(null);
        if (target != reorderIndex)
        {
            // Moves the path within the private copy; RenderCards then sends the other cards'
            // springs toward their new slots.
            order.RemoveAt(reorderIndex);
            order.Insert(target, path);
            reorderIndex = target;
            hint.Text = "松手放在这里";
            RenderCards();
            // 刚被反推过去的那张也受一下力。
            if (cardViews.TryGetValue(over, out var displaced) && displaced.Tag is CardMotion pushed) pushed.Nudge(2.2);
        }
    }

    /// <summary>
    /// Snapshots the folder target and both indices before SetFolderTarget and the resets below
    /// clear the state they come from.
    /// </summary>
    private void EndReorder(string path)
    {
        // Makes a second call a no-op. Releasing capture raises LostMouseCapture, which calls this
        // method first, so the explicit call from MouseLeftButtonUp then returns here.
        if (reorderPath == null) return;
        var dropInto = folderTarget;
        var start = reorderStart;
        var end = reorderIndex;
        SetFolderTarget(null);
        if (cardViews.TryGetValue(path, out var card) && card.Tag is CardMotion motion)
        {
            motion.Dragging = false;
            motion.Nudge(3);
            if (dropInto != null) DropIntoFolder(path, card, motion, dropInto);
        }
        reorderPath = null;
        order = null;
        holdUntil = DateTime.UtcNow.AddSeconds(1);
        // Writes to the store only for a real move that did not end in a folder; otherwise
        // RenderCards puts every card back into its stored slot.
        if (dropInto == null && start != end) shelf.Reorder(path, end);
        else RenderCards();
    }

    /// <summary>拖动没结算就结束了（切换、删除、另一张被从头重建）。把它当成没拖动过。</summary>
    private void AbandonReorder()
    {
        // Drops the drag without writing anything, so the stored order stays as it was.
        if (reorderPath != null && cardViews.TryGetValue(reorderPath, out var card) && card.Tag is CardMotion motion) motion.Dragging = false;
        SetFolderTarget(null);
        reorderPath = null;
        order = null;
        RenderCards();
    }

    /// <summary>放进文件夹卡片：先让卡片淡出，再把文件移动或复制进去。</summary>
    private void DropIntoFolder(string path, FrameworkElement card, CardMotion motion, string folder)
    {
        // Ctrl is read at release time: held means copy, otherwise move.
        var copy = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        motion.Absorbing = true;
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(170)));
        // Waits 170 ms, matching the fade, before transferring; if the card is still on the rope
        // afterwards, for example after a copy, it fades back in.
        var later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(170) };
        later.Tick += (_, _) =>
        {
            later.Stop();
            var moved = shelf.Transfer(new[] { path }, folder, copy);
            if (cardViews.TryGetValue(path, out var released))
            {
                released.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
                if (released.Tag is CardMotion back) back.Absorbing = false;
            }
            // Pulse, flash and hint appear only when Transfer reports success and the folder card
            // is still present.
            if (moved && cardViews.TryGetValue(folder, out var target) && target.Tag is CardMotion landing)
            {
                landing.Pulse();
                landing.Nudge(3);
                Flash(target, copy ? "✓ 已复制进去" : "✓ 已放入");
                hint.Text = copy ? "已复制到文件夹" : "已放入文件夹";
            }
        };
        later.Start();
    }

    private void StartDragOut(string path, FrameworkElement body)
    {
        // Does nothing if the file no longer exists.
        if (!shelf.Exists(path)) return;
        var data = new DataObject(DataFormats.FileDrop, new[] { path });
        // 自己拖出去的东西也得走正常放置；但不能被自己收回去。
        data.SetData(OwnDrag, "1");
        // 首选效果设为移动（2）；对方报告移动完成后才从绳上取下，其余结果都原样留在绳上。
        data.SetData("Preferred DropEffect", new System.IO.MemoryStream(BitConverter.GetBytes(2)));
        try
        {
            dragOut = true;
            // DoDragDrop blocks in its own message loop until the drop finishes, so dragOut stays
            // true for the whole drag. Only a Move result reports the move to the shelf.
            if (DragDrop.DoDragDrop(body, data, DragDropEffects.Copy | DragDropEffects.Move) == DragDropEffects.Move)
                shelf.ExternalMoveFinished(path);
        }
        finally
        {
            // Runs even if the drag throws, so dragOut is never left set and the card loses its
            // pressed pose.
            dragOut = false;
            holdUntil = DateTime.UtcNow.AddSeconds(1);
            if (cardViews.TryGetValue(path, out var card) && card.Tag is CardMotion motion)
            {
                motion.Pressed = false;
                motion.Nudge(2.5);
            }
        }
    }

    private static void ShowCross(FrameworkElement card, bool show)
    {
        // The cross accepts clicks only while shown, so the invisible cross cannot swallow clicks
        // on the placard's corner. It scales between 0.6 and 1 as it fades.
        foreach (var child in ((Grid)card).Children)
            if (child is Border cross && cross.Name == "cross")
            {
                cross.IsHitTestVisible = show;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                cross.BeginAnimation(OpacityProperty, new DoubleAnimation(show ? 1 : 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                if (cross.RenderTransform is ScaleTransform scale)
                {
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(show ? 1 : .6, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(show ? 1 : .6, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                }
            }
    }

    private const double CardWidth = 140;
    /// <summary>相邻卡片的间距；拖动排序时也按它换算目标位置。</summary>
    private const double ItemStep = 164;
    /// <summary>拖动时卡片离绳两端的最小距离，也是绳长的余量。</summary>
    private const double Edge = 70;
    /// <summary>
    /// Height of the card canvas; the ScrollViewer sits in a 202 px row.
    /// </summary>
    private const double CanvasHeight = 184;
    /// <summary>
    /// Top margin of the placard below the peg; PrepareFlight also adds it to reach the placard's
    /// top.
    /// </summary>
    private const double PlacardTop = 14;
    /// <summary>
    /// Height of the flight target rect in PrepareFlight.
    /// </summary>
    private const double PlacardHeight = 128;

    /// <summary>
    /// Builds the holder Grid with placard, peg and remove cross, stores its CardMotion in Tag, and
    /// wires the mouse, drop and menu handlers that share this window's click and drag state.
    /// </summary>
    private FrameworkElement CreateCard(string path, int index)
    {
        var holder = new Grid { Width = CardWidth, Height = 142, ToolTip = path };
        // Whether the path is a folder is decided once, at creation; it picks the icon and whether
        // the card accepts drops.
        var folder = Directory.Exists(path);
        var body = new Border
        {
            Name = "body", Margin = new Thickness(0, PlacardTop, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(248, 252, 251, 248)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
            Padding = new Thickness(5),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        var shadow = new DropShadowEffect { BlurRadius = 13, ShadowDepth = 4, Opacity = .16, Direction = 270 };
        body.Effect = shadow;
        var motion = new CardMotion(holder, body, index);
        holder.Tag = motion;
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
        var area = new Grid { ClipToBounds = true };
        var icon = new TextBlock
        {
            Text = folder ? "📁" : Clothesline.IsImage(path) ? "▧" : "▤", FontSize = 43,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 107, 145)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        area.Children.Add(icon);
        layout.Children.Add(area);
        var name = new TextBlock
        {
            Text = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar)), FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(45, 49, 60)),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, TextAlignment = TextAlignment.Center,
        };
        Grid.SetRow(name, 1);
        layout.Children.Add(name);
        body.Child = layout;
        holder.Children.Add(body);
        var gradient = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0xB3, 0xB3, 0xB3), 0));
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0xED, 0xED, 0xED), .35));
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0xD1, 0xD1, 0xD1), .65));
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x9E, 0x9E, 0x9E), 1));
        var peg = new Border
        {
            Width = 9, Height = 26,
            CornerRadius = new CornerRadius(3.5), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Background = gradient,
            BorderBrush = new SolidColorBrush(Color.FromArgb(178, 255, 255, 255)),
            BorderThickness = new Thickness(.6),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 1.5, Opacity = .3, Direction = 270 },
        };
        var pegHole = new Grid();
        pegHole.Children.Add(new Border
        {
            Width = 5, Height = 1.4, CornerRadius = new CornerRadius(.7),
            Background = new SolidColorBrush(Color.FromArgb(0x52, 0, 0, 0)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8.5, 0, 0),
        });
        peg.Child = pegHole;
        holder.Children.Add(peg);
        var remove = new Border
        {
            Name = "cross", Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(-7, 7, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(250, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "从绳上取下（不删文件）",
            Opacity = 0,
            IsHitTestVisible = false,
            RenderTransform = new ScaleTransform(.6, .6), RenderTransformOrigin = new Point(.5, .5),
            Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = .25, Direction = 270 },
            Child = new TextBlock { Text = "✕", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(60, 64, 72)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center },
        };
        // The cross swallows the press, so the placard below never records a press or starts a
        // drag from it.
        remove.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        remove.MouseLeftButtonUp += (_, e) => { e.Handled = true; TakeDown(path); };
        holder.Children.Add(remove);
        // While any drag is active, entering another card shows no hover or cross.
        holder.MouseEnter += (_, _) =>
        {
            if (Dragging) return;
            motion.Hovered = true;
            ShowCross(holder, true);
            shadow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(.26, TimeSpan.FromMilliseconds(180)));
            shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(18, TimeSpan.FromMilliseconds(180)));
            shadow.BeginAnimation(DropShadowEffect.ShadowDepthProperty, new DoubleAnimation(7, TimeSpan.FromMilliseconds(180)));
        };
        holder.MouseLeave += (_, _) =>
        {
            motion.Hovered = false;
            // During a reorder the dragged card keeps its pressed state even after the cursor
            // leaves it.
            if (reorderPath == null) motion.Pressed = false;
            ShowCross(holder, false);
            shadow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(.16, TimeSpan.FromMilliseconds(180)));
            shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(13, TimeSpan.FromMilliseconds(180)));
            shadow.BeginAnimation(DropShadowEffect.ShadowDepthProperty, new DoubleAnimation(4, TimeSpan.FromMilliseconds(180)));
        };
        // 图片缩略图异步加载。
        if (Clothesline.IsImage(path)) _ = LoadPreview(path, area, icon);
        var menu = new ContextMenu();
        void Menu(string label, Action action)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Menu("复制", () => shelf.Copy(path));
        Menu("打开", () => shelf.Open(path, false));
        Menu("在文件夹中显示", () => shelf.Open(path, true));
        menu.Items.Add(new Separator());
        Menu("从绳上取下（不删文件）", () => TakeDown(path));
        // Opening the menu cancels any pending single click, so its action does not fire behind
        // the menu.
        menu.Opened += (_, _) => { contextOpen = true; singleClick.Stop(); clickPath = null; };
        menu.Closed += (_, _) => { contextOpen = false; holdUntil = DateTime.UtcNow.AddSeconds(1); };
        body.ContextMenu = menu;

        if (folder)
        {
            // 文件夹格子是放置区：松手即「放进去/移动进去」，Ctrl 改成复制（不搬原件）。
            body.AllowDrop = true;
            // These handlers are set on the placard and mark events handled, so drops on a folder
            // card go to the folder instead of being added by the window-level Drop.
            body.DragEnter += (_, e) => { e.Effects = DropEffect(e); e.Handled = true; motion.Highlight(true); SetAccent(holder, true); };
            body.DragOver += (_, e) => { e.Effects = DropEffect(e); e.Handled = true; holdUntil = DateTime.UtcNow.AddSeconds(2); hint.Text = e.Effects == DragDropEffects.Copy ? "松手复制到文件夹" : "松手移动 · Ctrl 复制"; };
            body.DragLeave += (_, _) => { motion.Highlight(false); SetAccent(holder, false); };
            body.Drop += (_, e) =>
            {
                var effect = DropEffect(e);
                e.Handled = true;
                // Effects stay None unless Transfer succeeds, so the source never treats a failed
                // drop as a completed move.
                e.Effects = DragDropEffects.None;
                motion.Highlight(false);
                SetAccent(holder, false);
                if (effect != DragDropEffects.None && e.Data.GetData(DataFormats.FileDrop) is string[] files && shelf.Transfer(files, path, effect == DragDropEffects.Copy))
                {
                    e.Effects = effect;
                    if (cardViews.TryGetValue(path, out var target) && target.Tag is CardMotion landing) { landing.Pulse(); landing.Nudge(3); Flash(target, effect == DragDropEffects.Copy ? "✓ 已复制进去" : "✓ 已放入"); }
                    hint.Text = effect == DragDropEffects.Copy ? "已复制到文件夹" : "已移动到文件夹";
                }
            };
        }

        // 单击稍后生效（复制，图片则编辑）；双击打开，图片则编辑。
        body.MouseLeftButtonDown += (_, e) =>
        {
            // Second click of a double click: cancels the pending single-click action and opens
            // the file, or edits it if it is an image.
            if (e.ClickCount == 2)
            {
                singleClick.Stop();
                clickPath = null;
                pressedPath = null;
                motion.Pressed = false;
                if (Clothesline.IsImage(path)) shelf.EditImage(path);
                else shelf.Open(path, false);
                e.Handled = true;
                return;
            }
            // An ordinary press only records position and card; MouseMove decides whether it
            // becomes a drag, and release decides whether it is a click.
            pressPoint = e.GetPosition(this);
            pressedPath = path;
            motion.Pressed = true;
            e.Handled = true;
        };
        body.MouseLeftButtonUp += (_, e) =>
        {
            motion.Pressed = false;
            // Release during this card's reorder: releasing capture triggers LostMouseCapture,
            // which already runs EndReorder, so the explicit call then finds nothing left to do.
            if (string.Equals(reorderPath, path, StringComparison.OrdinalIgnoreCase))
            {
                body.ReleaseMouseCapture();
                EndReorder(path);
                pressedPath = null;
                e.Handled = true;
                return;
            }
            // A plain click (re)starts the timer; the action happens only if no second click
            // arrives in time.
            if (pressedPath == path && !Dragging)
            {
                clickPath = path;
                singleClick.Stop();
                singleClick.Start();
            }
            pressedPath = null;
            e.Handled = true;
        };
        // Capture can also be lost without a release, for example when another window takes it;
        // the reorder is then settled as if released.
        body.LostMouseCapture += (_, _) => { if (string.Equals(reorderPath, path, StringComparison.OrdinalIgnoreCase)) EndReorder(path); };
        body.MouseMove += (_, e) =>
        {
            if (string.Equals(reorderPath, path, StringComparison.OrdinalIgnoreCase))
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    // 松手没进窗口就收不到 MouseLeftButtonUp——不在这里收掉就一直挂在那。
                    body.ReleaseMouseCapture();
                    return;
                }
                UpdateReorder(path, body, e);
                return;
            }
            // 没按键移进来时补上悬停状态。
            if (e.LeftButton != MouseButtonState.Pressed && !motion.Hovered && !Dragging)
            {
                motion.Hovered = true;
                ShowCross(holder, true);
            }
            // From here on, only a held press that started on this card can turn into a drag.
            if (e.LeftButton != MouseButtonState.Pressed || pressedPath != path || Dragging) return;
            var position = e.GetPosition(this);
            var dx = position.X - pressPoint.X;
            var dy = position.Y - pressPoint.Y;
            // Movement below the system drag distance on both axes is still treated as a click.
            if (Math.Abs(dx) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(dy) < SystemParameters.MinimumVerticalDragDistance) return;
            // 够开始拖之后单击就不再当成「复制」了。
            singleClick.Stop();
            clickPath = null;
            pressedPath = null;
            // Shift：在绳上拖动排序。
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                BeginReorder(path, body, e);
                return;
            }
            // 否则把文件拖出去。
            motion.Pressed = false;
            StartDragOut(path, body);
        };
        return holder;
    }

    /// <summary>
    /// Reads the image on the thread pool; the await resumes on the UI thread, which is required to
    /// change the controls. A null result or any exception leaves the icon in place.
    /// </summary>
    private async Task LoadPreview(string path, Grid preview, TextBlock fallback)
    {
        try
        {
            var thumbnail = await Task.Run(() => Clothesline.ReadImage(path));
            if (thumbnail == null) return;
            fallback.Visibility = Visibility.Collapsed;
            preview.Children.Add(new System.Windows.Controls.Image { Source = thumbnail, Stretch = Stretch.UniformToFill });
        }
        catch { }
    }

    /// <summary>
    /// None without a file list. Copy when Ctrl is held or the source does not allow Move,
    /// otherwise Move, and None if the chosen effect is not allowed. For example, a source allowing
    /// only Copy gets Copy, and a Move-only source with Ctrl held gets None.
    /// </summary>
    internal static DragDropEffects DropEffect(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return DragDropEffects.None;
        var chosen = (e.KeyStates & DragDropKeyStates.ControlKey) != 0 || (e.AllowedEffects & DragDropEffects.Move) == 0
            ? DragDropEffects.Copy : DragDropEffects.Move;
        return (e.AllowedEffects & chosen) == 0 ? DragDropEffects.None : chosen;
    }
}
