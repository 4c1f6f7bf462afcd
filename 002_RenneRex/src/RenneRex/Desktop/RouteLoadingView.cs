/*
 * Animated placeholder that draws a panel of five rounded boxes, a dashed route through them and a
 * dot running along it. A timer invalidates every 33 ms, only while the element is loaded and
 * visible. Each render derives its positions from the stopwatch, so the animation tracks elapsed
 * time rather than the number of ticks.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace RenneRex.Desktop;

public sealed class RouteLoadingView : FrameworkElement
{
    private readonly Stopwatch clock=Stopwatch.StartNew();
    private readonly System.Windows.Threading.DispatcherTimer timer=new() { Interval=TimeSpan.FromMilliseconds(33) };
    public RouteLoadingView()
    {
        timer.Tick += (_,_)=>InvalidateVisual();
        // Starts only if already visible; IsVisibleChanged handles later toggles and Unloaded
        // stops the timer.
        Loaded += (_,_)=>{ if(IsVisible)timer.Start(); };
        Unloaded += (_,_)=>timer.Stop();
        IsVisibleChanged += (_,_)=>{ if(IsVisible)timer.Start(); else timer.Stop(); };
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var success=(Brush?)TryFindResource("Brush.Success") ?? Brushes.Teal;
        var muted=(Brush?)TryFindResource("Brush.TextMuted") ?? Brushes.Gray;
        var surface=(Brush?)TryFindResource("Brush.Surface") ?? Brushes.White;
        dc.DrawRoundedRectangle(surface,new Pen(muted,1),new Rect(12,8,296,154),10,10);
        var boxes=new[] { new Rect(30,25,75,58), new Rect(119,25,72,58), new Rect(205,25,82,118), new Rect(30,96,75,47), new Rect(119,96,72,47) };
        foreach(var box in boxes)dc.DrawRoundedRectangle(null,new Pen(muted,2),box,4,4);
        var t=(clock.Elapsed.TotalSeconds/2.4)%1;
        Point[] stops={new(37,32),new(212,136),new(126,32),new(37,135),new(280,32)};
        Point[] holding={new(37,32),new(98,76),new(126,32),new(184,76),new(212,32)};
        // Cosine easing over a 2.4 s cycle: blend is 0 at t = 0, 1 at t = 0.5 and back to 0,
        // morphing the route between the two vertex sets.
        var blend=0.5-0.5*Math.Cos(t*Math.PI*2);
        var routePoints=stops.Zip(holding,(a,b)=>new Point(a.X+(b.X-a.X)*blend,a.Y+(b.Y-a.Y)*blend)).ToArray();
        var routePen=new Pen(success,2){DashStyle=DashStyles.Dash};
        for(var i=1;i<routePoints.Length;i++)dc.DrawLine(routePen,routePoints[i-1],routePoints[i]);
        var phase=(clock.Elapsed.TotalSeconds/1.4)%1;
        // The dot crosses the four segments once every 1.4 s; at phase 0.6, edge is 2.4, so it is
        // 40% along segment 2.
        var edge=(routePoints.Length-1)*phase; int edgeIndex=Math.Min((int)edge,routePoints.Length-2); var marker=routePoints[edgeIndex]+(routePoints[edgeIndex+1]-routePoints[edgeIndex])*(edge-edgeIndex);
        dc.DrawEllipse(success,null,marker,5,5);
    }
}
