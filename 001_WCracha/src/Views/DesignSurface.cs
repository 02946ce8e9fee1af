/*
 * Draws the editing overlay for one side of a badge template and turns left-button drags into
 * moves and resizes of the selected element, with all geometry in millimetres converted to pixels
 * through Scale. A press tests the handles of an unlocked selection on the side shown first, then
 * picks the topmost visible element. Begin stores the element's starting box, and each pointer
 * move recomputes the box from that start plus the total pointer offset, so rounding never builds
 * up. Beginning, Changing and Committed fire in that order around each drag. Render draws only
 * the safe margin, the snap guides and the selection frame, not the elements themselves.
 */
using Avalonia;using Avalonia.Controls;using Avalonia.Input;using Avalonia.Media;using WCracha.Models;
namespace WCracha.Views;

public class DesignSurface:Control
{
    public BadgeTemplate? Template{get;set;}
    public bool BackSide{get;set;}
    /// <summary>
    /// Every hit test, drag offset and drawing call goes through this factor, so at 6 a 10 mm
    /// element spans 60 px.
    /// </summary>
    public double Scale{get;set;}=6; // px per mm
    public bool ShowSafeArea{get;set;}=true;
    public bool SnapEnabled{get;set;}=true;
    public BadgeElement? Selected{get;private set;}
    public event System.Action? SelectionChanged;
    public event System.Action? Changing;
    public event System.Action? Beginning;
    public event System.Action? Committed;

    public BadgeSide? Side=>Template?.Side(BackSide);

    /// <summary>
    /// Picking the element that is already selected only repaints and does not raise
    /// SelectionChanged.
    /// </summary>
    public void Select(BadgeElement? e){if(ReferenceEquals(Selected,e)){InvalidateVisual();return;}Selected=e;SelectionChanged?.Invoke();InvalidateVisual();}

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);Focus();
        // Other buttons, or a template with no side, are ignored, but focus is still taken.
        if(Side==null||!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)return;
        var pt=e.GetPosition(this);
        // Handles are tested before elements, so a handle that overlaps a neighbour still resizes
        // the selection. Locked elements can be selected but never dragged, and a selection that
        // is not on the side being shown has no handles to press.
        if(Selected!=null&&!Selected.Locked&&Side.Elements.Contains(Selected))
        {
            var h=HitHandle(Selected,pt);
            if(h>=0){Begin(Mode.Resize,h,pt);e.Pointer.Capture(this);return;}
        }
        var hit=HitElement(pt);Select(hit);
        if(hit!=null&&!hit.Locked){Begin(Mode.Move,-1,pt);e.Pointer.Capture(this);}
    }
    enum Mode{None,Move,Resize}
    /// <summary>
    /// _sx, _sy, _sw and _sh hold the box at drag start. _handle is 0 for top-left, then clockwise
    /// to 7 for left-middle, or -1 for a move.
    /// </summary>
    Mode _mode;int _handle;Point _startPt;double _sx,_sy,_sw,_sh;
    void Begin(Mode m,int handle,Point pt){Beginning?.Invoke();_mode=m;_handle=handle;_startPt=pt;_sx=Selected!.X;_sy=Selected.Y;_sw=Selected.W;_sh=Selected.H;}

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);var pt=e.GetPosition(this);
        if(_mode==Mode.None||Selected==null){SetCursor(pt);return;}
        // Pixels divided by Scale give millimetres, so 30 px at Scale 6 is dx = 5.
        double dx=(pt.X-_startPt.X)/Scale,dy=(pt.Y-_startPt.Y)/Scale;
        _guides.Clear();var s=Selected;
        if(_mode==Mode.Move)
        {
            double nx=_sx+dx,ny=_sy+dy;
            // Holding Alt turns off snapping for the current move only.
            if(SnapEnabled&&!e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                nx=SnapX(nx,s.W,out var gx);ny=SnapY(ny,s.H,out var gy);
                if(gx.HasValue||gy.HasValue)_guides.Add((gx,gy));
            }
            s.X=System.Math.Round(nx,2);s.Y=System.Math.Round(ny,2);
        }
        else Resize(s,dx,dy,e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        Changing?.Invoke();InvalidateVisual();
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);if(_mode!=Mode.None){_mode=Mode.None;_guides.Clear();e.Pointer.Capture(null);Committed?.Invoke();InvalidateVisual();}
    }
    void SetCursor(Point pt)
    {
        Cursor=new(StandardCursorType.Arrow);
        if(Selected!=null&&!Selected.Locked&&Side?.Elements.Contains(Selected)==true)
        {
            int h=HitHandle(Selected,pt);
            if(h>=0)
            {
                // 0 and 4 share one diagonal cursor and 2 and 6 the other. The side handles 3 and
                // 7 fall through to the horizontal cursor.
                var t=h switch{0 or 4=>StandardCursorType.TopLeftCorner,2 or 6=>StandardCursorType.TopRightCorner,1 or 5=>StandardCursorType.SizeNorthSouth,_=>StandardCursorType.SizeWestEast};
                Cursor=new(t);return;
            }
        }
        var hit=HitElement(pt);if(hit!=null&&!hit.Locked)Cursor=new(StandardCursorType.SizeAll);
    }

    // ---------- Snapping ----------
    readonly System.Collections.Generic.List<(double?x,double?y)> _guides=new();
    double SnapX(double x,double w,out double? guide)
    {
        // The first target within 1.2 mm wins, not the nearest. On a 54 mm badge, x = 2.5 and w =
        // 20 miss 0, 27 and 54, then the left edge is 0.5 from the 3 mm target, so x becomes 3 and
        // the guide is 3.
        guide=null;double tol=1.2;
        foreach(var target in Targets(true))
            foreach(var edge in new[]{0d,w/2,w})
                if(System.Math.Abs(x+edge-target)<tol){guide=target;return target-edge;}
        return x;
    }
    double SnapY(double y,double h,out double? guide)
    {
        guide=null;double tol=1.2;
        foreach(var target in Targets(false))
            foreach(var edge in new[]{0d,h/2,h})
                if(System.Math.Abs(y+edge-target)<tol){guide=target;return target-edge;}
        return y;
    }
    System.Collections.Generic.IEnumerable<double> Targets(bool horizontal)
    {
        var t=Template!;
        // The outer edges and centre come first, then the 3 mm lines that match the safe area,
        // then the edges and centres of other visible elements. The selection is skipped so it
        // cannot snap to itself.
        yield return 0;yield return(horizontal?t.WidthMm:t.HeightMm)/2;yield return horizontal?t.WidthMm:t.HeightMm;
        yield return 3;
        yield return(horizontal?t.WidthMm:t.HeightMm)-3;
        foreach(var o in Side!.Elements)
        {
            if(ReferenceEquals(o,Selected)||!o.Visible)continue;
            if(horizontal){yield return o.X;yield return o.X+o.W/2;yield return o.X+o.W;}
            else{yield return o.Y;yield return o.Y+o.H/2;yield return o.Y+o.H;}
        }
    }

    // ---------- Resize ----------
    void Resize(BadgeElement s,double dx,double dy,bool keepRatio)
    {
        double x=_sx,y=_sy,w=_sw,h=_sh;
        // Handles 0, 6 and 7 move the left edge and 2, 3 and 4 the right. Handles 0, 1 and 2 move
        // the top and 4, 5 and 6 the bottom.
        if(_handle==0||_handle==6||_handle==7){x=_sx+dx;w=_sw-dx;}
        if(_handle==2||_handle==3||_handle==4)w=_sw+dx;
        if(_handle==0||_handle==1||_handle==2){y=_sy+dy;h=_sh-dy;}
        if(_handle==4||_handle==5||_handle==6)h=_sh+dy;
        bool circle=(s.Kind==ElementKind.Photo&&s.Shape==PhotoShape.Circle)||s.Kind==ElementKind.QrCode;
        // Only corners keep the ratio, and the height is derived from the width. From 20×10,
        // handle 4 with dx = 4 and Shift gives w = 24, ratio 2, h = 12. Circles and QR codes are
        // forced square. For top or left corners, y or x is moved so the opposite edge stays put.
        if((keepRatio||circle)&&_handle is 0 or 2 or 4 or 6)
        {
            double ratio=circle?1:_sw/System.Math.Max(_sh,0.01);double nh=w/ratio;
            if(_handle==0||_handle==2)y=_sy+_sh-nh;h=nh;
            if(_handle==0||_handle==6)x=_sx+_sw-w;
        }
        // The 1 mm minimum keeps the opposite edge fixed by recomputing the origin.
        if(w<1){if(_handle==0||_handle==6||_handle==7)x=_sx+_sw-1;w=1;}
        if(h<1){if(_handle==0||_handle==1||_handle==2)y=_sy+_sh-1;h=1;}
        // Only a moving right or bottom edge snaps, passed with size 0 so the edge itself is
        // compared. The later Max(1, …) restores the floor if snapping shrank it. A corner that
        // keeps the ratio does not snap, as snapping each side alone would break the ratio.
        bool snap=SnapEnabled&&!((keepRatio||circle)&&_handle is 0 or 2 or 4 or 6);
        if(snap&&_handle is 2 or 3 or 4)w=SnapX(x+w,0,out _)-x;
        if(snap&&_handle is 4 or 5 or 6)h=SnapY(y+h,0,out _)-y;
        s.X=System.Math.Round(x,2);s.Y=System.Math.Round(y,2);
        s.W=System.Math.Round(System.Math.Max(1,w),2);s.H=System.Math.Round(System.Math.Max(1,h),2);
    }

    // ---------- Hit testing ----------
    Point ToLocal(BadgeElement e,Point p)
    {
        // Rotates the pointer back about the element's centre, so the unrotated rectangle tests
        // still work on rotated elements.
        if(System.Math.Abs(e.Rotation)<0.01)return p;
        var c=new Point((e.X+e.W/2)*Scale,(e.Y+e.H/2)*Scale);
        var m=Matrix.CreateTranslation(-c.X,-c.Y)*Matrix.CreateRotation(-e.Rotation*System.Math.PI/180)*Matrix.CreateTranslation(c.X,c.Y);
        return m.Transform(p);
    }
    Rect ElRect(BadgeElement e)=>new(e.X*Scale,e.Y*Scale,e.W*Scale,e.H*Scale);
    BadgeElement? HitElement(Point pt)
    {
        if(Side==null)return null;
        // Walks from the end of the list, so later elements win where they overlap.
        for(int i=Side.Elements.Count-1;i>=0;i--)
        {
            var el=Side.Elements[i];if(!el.Visible)continue;
            // Line elements get 4 px of slack so a thin line can still be grabbed.
            var r=ElRect(el).Inflate(el.Kind==ElementKind.Line?4:0);
            if(r.Contains(ToLocal(el,pt)))return el;
        }
        return null;
    }
    const double HandleSize=9;
    System.Collections.Generic.IEnumerable<Point> HandlePoints(Rect r)
    {
        yield return r.TopLeft;yield return new(r.Center.X,r.Top);yield return r.TopRight;
        yield return new(r.Right,r.Center.Y);yield return r.BottomRight;yield return new(r.Center.X,r.Bottom);
        yield return r.BottomLeft;yield return new(r.Left,r.Center.Y);
    }
    int HitHandle(BadgeElement e,Point pt)
    {
        var p=ToLocal(e,pt);
        int i=0;
        foreach(var h in HandlePoints(ElRect(e)))
        {
            // Each handle accepts presses up to 9 px away, twice the drawn square. Where zones
            // overlap on small elements, the lowest index wins.
            if(new Rect(h.X-HandleSize,h.Y-HandleSize,HandleSize*2,HandleSize*2).Contains(p))return i;
            i++;
        }
        return -1;
    }

    // ---------- Render ----------
    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        if(Template==null)return;
        // background
        ctx.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,Template.WidthMm*Scale,Template.HeightMm*Scale));

        if(ShowSafeArea)
        {
            var safe=new Rect(3*Scale,3*Scale,(Template.WidthMm-6)*Scale,(Template.HeightMm-6)*Scale);
            ctx.DrawRectangle(null,new Pen(new SolidColorBrush(Color.Parse("#80F97316")),1,DashStyle.Dash),safe);
        }

        var guidePen=new Pen(new SolidColorBrush(Color.Parse("#E11D48")),1);
        foreach(var (vx,vy) in _guides)
        {
            if(vx.HasValue)ctx.DrawLine(guidePen,new Point(vx.Value*Scale,0),new Point(vx.Value*Scale,Template.HeightMm*Scale));
            if(vy.HasValue)ctx.DrawLine(guidePen,new Point(0,vy.Value*Scale),new Point(Template.WidthMm*Scale,vy.Value*Scale));
        }

        // Nothing is framed when the selection is not on the side being shown, for example after
        // BackSide changes.
        if(Selected==null||Side==null||!Side.Elements.Contains(Selected))return;
        var r=ElRect(Selected);var acc=new SolidColorBrush(UiKit.Accent);
        var m=Matrix.Identity;
        // This uses the element's positive rotation, the inverse of ToLocal, so the frame and
        // handles sit where hits are tested.
        if(System.Math.Abs(Selected.Rotation)>0.01)
            m=Matrix.CreateTranslation(-r.Center.X,-r.Center.Y)*Matrix.CreateRotation(Selected.Rotation*System.Math.PI/180)*Matrix.CreateTranslation(r.Center.X,r.Center.Y);
        using(ctx.PushTransform(m))
        {
            ctx.DrawRectangle(null,new Pen(acc,1.5),r);
            if(!Selected.Locked)
                foreach(var h in HandlePoints(r))
                    ctx.DrawRectangle(Brushes.White,new Pen(acc,1.5),new Rect(h.X-4.5,h.Y-4.5,9,9),2,2);
        }
    }
}
