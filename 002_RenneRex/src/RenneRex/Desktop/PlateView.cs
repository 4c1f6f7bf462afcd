/*
 * Draws one sheet and the tool paths on it from a session document, and turns mouse input into
 * pan, zoom and selection events. SetScene supplies the data, and OnRender maps sheet millimetres
 * to pixels through BaseScale times zoom, plus the centring offset and pan. Each render also
 * rebuilds the hit areas, so clicks are resolved against what was last drawn. A middle or right
 * drag moves pan, the wheel and ZoomIn/ZoomOut scale about a point, and a double-click resets the
 * view. A left click raises StartSelected for a nearby start marker in manual mode, otherwise
 * PathSelected for a path.
 */
using System.Windows;
using System.Windows.Media;
using RenneRex.Core;

namespace RenneRex.Desktop;

public sealed class PlateView : FrameworkElement
{
    /// <summary>
    /// hitAreas maps path id to its screen bounding box and startHitAreas maps start id to its
    /// screen centre; only OnRender fills them. zoom multiplies BaseScale and ScaleAt keeps it
    /// within 0.25 to 20; pan is a pixel shift added to the centring offset.
    /// </summary>
    private readonly Dictionary<string,Rect> hitAreas=new(); SessionDocument? document; SheetRecord? sheet; string? selected; Vector pan; Point dragStart; Vector dragPan; bool dragging; double zoom=1; public double Zoom=>zoom; public bool ManualMode {get;set;} private readonly Dictionary<string,Point> startHitAreas=new();
    /// <summary>
    /// Returns the themed brush, or the fallback when the key is missing or holds something other
    /// than a Brush.
    /// </summary>
    Brush ThemeBrush(string key,Brush fallback)=>TryFindResource(key) as Brush??fallback;
    public bool ShowRapids {get;set;}=true;
    public PlateView(){ClipToBounds=true;Focusable=true;}
    public void Fit(){zoom=1; pan=default; InvalidateVisual();}
    public void ZoomIn()=>ScaleAt(1.25,new(ActualWidth/2,ActualHeight/2));
    public void ZoomOut()=>ScaleAt(0.8,new(ActualWidth/2,ActualHeight/2));
    /// <summary>
    /// Pixels per millimetre that fit the whole sheet inside an 18 px margin on each side, taken
    /// from the tighter axis. For a 436×336 control and a 400×150 mm sheet, min(400/400, 300/150) =
    /// 1. A result of 0 turns off drawing and zooming.
    /// </summary>
    double BaseScale=>sheet is null?0:Math.Max(0,Math.Min((ActualWidth-36)/sheet.WidthMm,(ActualHeight-36)/sheet.HeightMm));
    /// <summary>
    /// Top-left corner that centres the sheet at this zoom level; with the numbers above at level 1
    /// it is (18, 93).
    /// </summary>
    Point Offset(double level)=>sheet is null?default:new((ActualWidth-sheet.WidthMm*BaseScale*level)/2,(ActualHeight-sheet.HeightMm*BaseScale*level)/2);
    /// <summary>
    /// Keeps the sheet point under anchor fixed. The centring offset moves with zoom, so pan is
    /// solved so that the new corner equals anchor − (anchor − old corner)·ratio. Zooming 1→1.25
    /// about the centre X 218 gives after.X = −32 and pan.X = 218 + 32 − 200·1.25 = 0. At a clamp
    /// limit the ratio is 1 and nothing moves.
    /// </summary>
    public void ScaleAt(double factor,Point anchor)
    {
        if(sheet is null || BaseScale<=0)return;
        var before=Offset(zoom)+pan;
        var next=Math.Clamp(zoom*factor,.25,20);
        var ratio=next/zoom;
        var after=Offset(next);
        pan=new Vector(anchor.X-after.X-(anchor.X-before.X)*ratio,anchor.Y-after.Y-(anchor.Y-before.Y)*ratio);
        zoom=next;
        InvalidateVisual();
    }
    public event EventHandler<string>? StartSelected; public event EventHandler<string>? PathSelected;
    public void SetScene(SessionDocument data, SheetRecord physicalSheet, string? selection)
    {
        // The view is refitted only when the sheet id or the source hash changes, so a new
        // selection keeps the current zoom and pan.
        bool changedSheet=sheet?.Id!=physicalSheet?.Id || document?.Source?.Sha256!=data?.Source?.Sha256;
        document=data; sheet=physicalSheet; selected=selection;
        if(changedSheet)Fit();
        InvalidateVisual();
    }
    protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseDown(e); Focus(); var p=e.GetPosition(this);
        if(e.ChangedButton is System.Windows.Input.MouseButton.Middle or System.Windows.Input.MouseButton.Right)
        {
            // The start point and starting pan are stored so each move sets an absolute pan;
            // capture keeps moves arriving when the cursor leaves the control.
            dragging=true;dragStart=p;dragPan=pan;CaptureMouse();Cursor=System.Windows.Input.Cursors.Hand;e.Handled=true;
            return;
        }
        if(e.ClickCount==2){Fit();e.Handled=true;return;}
        if(ManualMode)
        {
            // Picks the nearest start marker within 10 px. An empty match gives a default pair
            // whose Key is null, which the next line tests.
            var target=startHitAreas.Where(kv=>(kv.Value-p).Length<10).OrderBy(kv=>(kv.Value-p).Length).FirstOrDefault();
            if(target.Key is not null){StartSelected?.Invoke(this,target.Key);e.Handled=true;return;}
        }
        // Of all boxes containing the point, the smallest by area wins, so a contour nested inside
        // another can still be picked.
        var hit=hitAreas.Where(x=>x.Value.Contains(p)).OrderBy(x=>x.Value.Width*x.Value.Height).FirstOrDefault();
        if(hit.Key is not null) PathSelected?.Invoke(this,hit.Key);
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if(!dragging)return;
        pan=dragPan+(e.GetPosition(this)-dragStart);
        InvalidateVisual();
    }

    protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if(!dragging)return;
        dragging=false;ReleaseMouseCapture();Cursor=System.Windows.Input.Cursors.Arrow;e.Handled=true;
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Ends the drag whenever capture is lost, including the release done in OnMouseUp.
        dragging=false;Cursor=System.Windows.Input.Cursors.Arrow;
    }

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // One 120-unit notch scales by 1.2, and −120 scales by 1/1.2.
        ScaleAt(Math.Pow(1.2,e.Delta/120.0),e.GetPosition(this));
        e.Handled=true;
    }
    /// <summary>
    /// Draws the sheet, every path contour on it with the selected one marked, the rapids between
    /// consecutive paths of the selection and, in manual mode, the start options of the first path
    /// when it may be restarted; the hit areas are filled as it draws.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Cleared before the early return so clicks hit nothing when nothing is drawn.
        hitAreas.Clear(); startHitAreas.Clear();
        if(document is null || sheet is null || BaseScale<=0)return;
        var scale=BaseScale*zoom; var origin=Offset(zoom)+pan; var plate=sheet;
        // Sheet millimetres map to screen pixels with Y pointing up, as in the CAM drawing.
        Point Screen(PointMm p)=>new(origin.X+(p.X-plate.OriginX)*scale,origin.Y+(plate.HeightMm-(p.Y-plate.OriginY))*scale);
        var border=new Pen(ThemeBrush("Brush.Border",Brushes.Gray),1);
        dc.DrawRectangle(ThemeBrush("Brush.Sheet",Brushes.White),border,new Rect(origin.X,origin.Y,plate.WidthMm*scale,plate.HeightMm*scale));
        var pathPen=new Pen(ThemeBrush("Brush.Path",Brushes.SteelBlue),1.5); var selectedPen=new Pen(ThemeBrush("Brush.Selected",Brushes.OrangeRed),3);
        // ToDictionary throws if two entries share an id.
        var geometry=document.Geometry.ToDictionary(g=>g.PathId);
        var paths=document.Paths.Where(p=>p.SheetId==plate.Id).ToDictionary(p=>p.Id);
        // Uses the start chosen in the selection for this path, else its original start; First
        // throws if that id is not among its starts.
        StartOption Selected(ToolPathRecord path)=>path.Starts.First(s=>s.Id==(document.Selection.Starts.GetValueOrDefault(path.Id)??path.OriginalStartId));
        foreach(var path in paths.Values)
        {
            var points=(geometry.GetValueOrDefault(path.Id)?.Contour ?? []).Select(Screen).ToArray();
            // With no contour, the path is drawn through its start entry points instead.
            if(points.Length==0)points=path.Starts.Select(s=>Screen(s.Entry)).ToArray();
            var figure=new StreamGeometry();
            // Draws an open, unfilled polyline that is stroked only.
            using(var context=figure.Open()){context.BeginFigure(points[0],false,false);context.PolyLineTo(points.Skip(1).ToArray(),true,true);}
            figure.Freeze();
            dc.DrawGeometry(null,path.Id==selected?selectedPen:pathPen,figure);
            var bounds=new Rect(points[0],points[0]); foreach(var point in points)bounds.Union(point);
            hitAreas[path.Id]=bounds;
        }
        if(ShowRapids)
        {
            var rapid=new Pen(ThemeBrush("Brush.Rapid",Brushes.MediumPurple),1){DashStyle=DashStyles.Dash};
            ToolPathRecord? previous=null;
            // Rapids join consecutive paths of the selection order while both are on this sheet.
            foreach(var id in document.Selection.Order)
            {
                var path=paths.GetValueOrDefault(id);
                // A rapid goes from the previous path's chosen exit to this path's chosen entry.
                if(path is not null&&previous is not null)dc.DrawLine(rapid,Screen(Selected(previous).Exit),Screen(Selected(path).Entry));
                previous=path;
            }
        }
        if(ManualMode&&ManualSizing.CanChangeFirstStart(document,plate.Id)&&ManualSizing.First(document,plate.Id) is {} first)
        {
            var marker=ThemeBrush("Brush.StartOption",Brushes.Orange); var chosen=Selected(first).Id;
            foreach(var start in first.Starts)
            {
                // Marks sit at Position when set, else at Entry; the filled one is the current
                // choice.
                var point=Screen(start.Position??start.Entry);
                dc.DrawEllipse(start.Id==chosen?marker:null,new Pen(marker,2),point,5,5);
                startHitAreas[start.Id]=point;
            }
        }
    }
    /// <summary>
    /// An infinite available size falls back to 400×300, otherwise the control takes all the space
    /// offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) { var w=double.IsInfinity(availableSize.Width)?400:availableSize.Width; var h=double.IsInfinity(availableSize.Height)?300:availableSize.Height; return new(w,h); }
}
