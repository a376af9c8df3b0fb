namespace WatchLock;

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;

// One spring controls one number. The card keeps overshooting until both movement and
// velocity are small enough to be visually "at rest", so drag release needs no special case.
internal sealed class Spring
{
    internal double Value, Velocity, Target;
    private readonly double stiffness, damping;
    internal Spring(double value,double stiffness,double damping)
    { Value=Target=value; this.stiffness=stiffness; this.damping=damping; }
    /// <summary>
    /// Both the offset from Target and the speed must be under 0.002, so a card that passes through
    /// its target at speed keeps moving.
    /// </summary>
    internal bool Resting => Math.Abs(Value-Target)<0.002 && Math.Abs(Velocity)<0.002;
    internal void Step(double dt)
    {
        // Once resting, the value is set exactly to Target, so later reads never show leftover
        // drift.
        if(Resting) { Value=Target; Velocity=0; return; }
        double force=-stiffness*(Value-Target)-damping*Velocity;
        // Velocity is updated before Value, so the position step uses the new velocity.
        Velocity+=force*dt;
        Value+=Velocity*dt;
    }
    internal void Snap(double value) { Value=Target=value; Velocity=0; }
}

// A hanging card: horizontal spring plus a faster vertical "drop" spring that produces the
// little drop-in and overshoot when a card arrives.
internal sealed class CardMotion
{
    internal const double CardWidth=140;
    internal const double Spacing=164;
    private readonly Random random;
    private readonly RotateTransform rotation=new();
    private readonly ScaleTransform scale=new(1,1);
    private readonly Spring x=new(0,130,17.8);
    private readonly Spring drop=new(0,224,21.5);
    private readonly Spring angle=new(0,46,2.6);
    private readonly Spring zoom=new(1,438,25);
    private double nudgeDegrees,nudgeAt=-1,smoothedVelocity,lastDragX;
    private bool placed,stopped;
    internal bool Hovered,Pressed,Target,Dragging,Absorbing;
    internal double DragX;
    internal double Span=480; // rope width, set every layout
    internal FrameworkElement Card { get; }
    internal double X => x.Value;
    internal double Angle => angle.Value;

    internal CardMotion(FrameworkElement card,FrameworkElement body,int index)
    {
        // The index is mixed into the seed so cards created in the same tick still pick different
        // nudge directions.
        Card=card; random=new Random(index*7919+Environment.TickCount);
        // The pivot sits near the top centre, so the card swings from the point where it hangs on
        // the rope.
        card.RenderTransformOrigin=new Point(.5,.035); card.RenderTransform=rotation;
        body.RenderTransformOrigin=new Point(.5,.5); body.RenderTransform=scale;
    }

    // Called on layout. The first call snaps (no sliding in from the corner).
    internal void MoveTo(double centre,double span)
    {
        Span=span;
        if(!placed) { placed=true; x.Snap(centre); Apply(); return; }
        x.Target=centre; // later layouts retarget the card smoothly
    }

    // Arriving card: drops in from above and swings through zero.
    internal void Arrive()
    {
        // The drop spring starts 46 above rest and springs back to 0. The extra 16 degrees makes
        // the card swing back through zero.
        drop.Value=-46; drop.Velocity=0; angle.Value+=16; angle.Velocity=0;
        Card.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(220)) { EasingFunction=new CubicEase { EasingMode=EasingMode.EaseOut } });
    }

    /// <summary>
    /// Adds velocity rather than setting an angle, with a random sign, so nudges add to any swing
    /// already under way.
    /// </summary>
    internal void Nudge(double degrees) => angle.Velocity+=degrees*6.8*(random.Next(2)==0?-1:1);
    /// <summary>
    /// The at value uses the same clock as the now passed to Step. The nudge fires once, and
    /// nudgeAt returns to -1, meaning none pending.
    /// </summary>
    internal void NudgeLater(double degrees,double at) { nudgeDegrees=degrees; nudgeAt=at; }
    internal void Pulse() { zoom.Value=1.16; zoom.Velocity=0; }
    internal void Highlight(bool active) => Target=active;

    // Freeze all motion: the card sits still from now on.
    internal void Stop() => stopped=true;

    internal void Step(double dt,double now)
    {
        if(stopped||!placed) { return; }
        if(nudgeAt>=0 && now>=nudgeAt) { nudgeAt=-1; Nudge(nudgeDegrees); }

        // When not dragging, lastDragX follows the card, so the first drag frame measures velocity
        // from where the card actually was.
        if(Dragging)
        {
            // A zero-length frame reports no velocity instead of dividing by zero.
            double velocity=dt>0?(DragX-lastDragX)/dt:0;
            // Exponential smoothing. At 60 fps, dt*12 is about 0.2, so each frame closes a fifth
            // of the gap.
            smoothedVelocity+=(velocity-smoothedVelocity)*Math.Min(1,dt*12);
            lastDragX=DragX; x.Snap(DragX);
            // The card tilts against the drag direction, for example -6 degrees at 500 px/s,
            // limited to ±14.
            angle.Target=Math.Clamp(-smoothedVelocity*0.012,-14,14);
        }
        else { angle.Target=0; lastDragX=x.Value; smoothedVelocity=0; }

        // The order sets priority: Absorbing over Target over Pressed over hover. Hover is ignored
        // while dragging.
        zoom.Target=Absorbing?0.25:Target?1.1:Pressed?0.95:(Hovered&&!Dragging?1.035:1.0);

        // Long frames are split into small physics steps so the integrator stays stable.
        int steps=Math.Max(1,(int)Math.Ceiling(dt*240));
        // For example, a 50 ms frame gives 12 substeps of about 4.2 ms. A zero dt still runs one
        // step.
        double deltaTime=dt/steps;
        for(int step=0;step<steps;step++) { x.Step(deltaTime); drop.Step(deltaTime); angle.Step(deltaTime); zoom.Step(deltaTime); }
        Apply();
    }

    private void Apply()
    {
        double centre=x.Value;
        // The card hangs on the rope curve at its x position, 3 lower while dragged.
        double top=RopeLayout.Y(centre,Span)+drop.Value+(Dragging?3:0);
        Canvas.SetLeft(Card,centre-CardWidth/2); Canvas.SetTop(Card,top-8);
        // A dragged card is drawn above the others.
        Panel.SetZIndex(Card,Dragging?10:0);
        rotation.Angle=angle.Value;
        scale.ScaleX=scale.ScaleY=zoom.Value;
    }
}

// A brand-new window holding the handed-over card above the screen and animating it down.
// Visual only (click-through); animated once per rendered frame; unhooks itself on close.
internal sealed class FallWindow : Window
{
    private const int GwlExStyle=-20;
    private const int ExTransparent=0x20;
    private const int ExToolWindow=0x80;
    private const int ExNoActivate=0x08000000;

    private readonly FrameworkElement card; private readonly RotateTransform turn; private readonly double startY,startAngle,endAngle;
    private readonly Canvas canvas=new() { Background=null };
    private readonly Stopwatch clock=new();

    internal FallWindow(FrameworkElement card,Point topLeftPixels,System.Windows.Forms.Screen screen,double angle)
    {
        this.card=card;
        WindowStyle=WindowStyle.None; AllowsTransparency=true; Background=Brushes.Transparent;
        ShowInTaskbar=false; ShowActivated=false; Topmost=true; ResizeMode=ResizeMode.NoResize;
        Width=1000; Height=700; Content=canvas;

        // The handle is created before Show, so the extended styles are in place before the window
        // first appears.
        var handle=new WindowInteropHelper(this).EnsureHandle();
        // Never takes focus, lets clicks pass through, and stays out of the taskbar and Alt+Tab.
        Native.SetWindowLong(handle,GwlExStyle,Native.GetWindowLong(handle,GwlExStyle)|ExNoActivate|ExTransparent|ExToolWindow);
        Show(); ScreenCapture.PlaceBounds(this,screen.Bounds);

        // Screen pixels are converted to WPF units. At 144 dpi the factor is 1.5, so 300 px
        // becomes 200.
        double dpi=Math.Max(1,Native.GetDpiForWindow(handle)/96.0);
        // Clears any running opacity animation; otherwise it would keep overriding the local
        // Opacity value.
        card.BeginAnimation(UIElement.OpacityProperty,null); card.Opacity=1; card.IsHitTestVisible=false;
        turn=new RotateTransform(angle); card.RenderTransformOrigin=new Point(.5,.035); card.RenderTransform=turn;
        // The card must already be detached from its previous parent, because WPF throws if an
        // element has two parents.
        canvas.Children.Add(card);
        Canvas.SetLeft(card,(topLeftPixels.X-screen.Bounds.Left)/dpi);
        startY=(topLeftPixels.Y-screen.Bounds.Top)/dpi; Canvas.SetTop(card,startY);
        // Adds 26 degrees in the direction the card already leans; zero counts as leaning
        // positive.
        startAngle=angle; endAngle=angle+(angle>=0?26:-26);
        clock.Start(); CompositionTarget.Rendering+=Frame;
        // Rendering is a static event, so the handler must be removed or it keeps this window
        // alive.
        Closed+=(_,_)=>CompositionTarget.Rendering-=Frame;
    }

    private void Frame(object? sender,EventArgs e)
    {
        double t=Math.Min(1,clock.Elapsed.TotalSeconds/.55);
        // At t=0.5, eased is 0.125, so the card has fallen 65 of its 520 units.
        double eased=t*t*t; // ease-in: slow start, then a quick drop
        Canvas.SetTop(card,startY+520*eased);
        turn.Angle=startAngle+(endAngle-startAngle)*eased;
        card.Opacity=1-eased;
        if(t>=1) { Close(); }
    }
}
