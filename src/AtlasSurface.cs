/*
 * Draws a pannable, zoomable map of 16×16-block tiles, user markers and player heads from JSON
 * passed to Load. The view centre (cx, cz) in world blocks and scale in pixels per block drive At,
 * Bounds and every drawing step. Dragging pans, the wheel zooms, and a click without movement
 * picks a block. Changed fires after view changes so callers can query Bounds. Fly animates the
 * centre on a 16 ms timer, heads load asynchronously into a cache, and Stop halts both.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ixvonor.Launcher;

public sealed class AtlasSurface : FrameworkElement
{
    /// <summary>
    /// Each entry is one chunk at chunk coordinates, drawn as a 16×16 bitmap with one pixel per
    /// block.
    /// </summary>
    readonly List<(int cx,int cz,BitmapSource bitmap)> tiles=[];
    JsonElement players; public List<AtlasMarker> Markers=[];
    /// <summary>
    /// drag holds the mouse-down point, startx/startz hold the centre at that moment, and moved
    /// records travel over 5 px, which cancels picking.
    /// </summary>
    double cx,cz,scale=2.0; Point? drag; double startx,startz; bool moved;
    public int PickedX,PickedZ;
    public event Action? Changed; readonly DispatcherTimer motion=new(){Interval=TimeSpan.FromMilliseconds(16)};
    readonly Dictionary<string,BitmapSource?> heads=[];
    readonly HashSet<string> pendingHeads=[];
    bool stopped; EventHandler? motionHandler;
    async Task LoadHead(string key)
    {
        // Add returns false while a fetch for the key is still running, so a key is requested once
        // at a time.
        if(heads.ContainsKey(key) || !pendingHeads.Add(key)) return;
        var head=await AtlasHeads.Get(key);pendingHeads.Remove(key);
        // After Stop, late results are dropped without touching the cache or redrawing.
        if(stopped) return;
        // The whole cache is cleared at 256 entries to bound memory.
        if(heads.Count>=256) heads.Clear();
        heads[key]=head;InvalidateVisual();
    }
    public AtlasSurface() {
        RenderOptions.SetBitmapScalingMode(this,BitmapScalingMode.NearestNeighbor);ClipToBounds=true;Cursor=Cursors.Hand;
        MouseWheel+=(_,e)=>Zoom(e.Delta>0?1.25:.8);
        MouseLeftButtonDown+=(_,e)=>{motion.Stop();drag=e.GetPosition(this);startx=cx;startz=cz;moved=false;CaptureMouse();};
        // The pixel offset is divided by scale, so at scale 2 a 40 px drag right moves the centre
        // 20 blocks left. Without a drag, the tooltip shows the first marker within 12 px.
        MouseMove+=(_,e)=>{var p=e.GetPosition(this);if(drag is {}s){double dx=p.X-s.X,dy=p.Y-s.Y;moved|=Math.Abs(dx)+Math.Abs(dy)>5;cx=startx-dx/scale;cz=startz-dy/scale;InvalidateVisual();}else{var m=Markers.FirstOrDefault(m=>(At(m.X,m.Z)-p).Length<12);ToolTip=m is null?null:$"{m.Name}\n{m.Description}\nДобавил: {m.Author}";}};
        // With width 800, scale 2 and cx 0, a click at x=410 picks floor(0+10/2)=5.
        MouseLeftButtonUp+=(_,e)=>{if(!moved){var p=e.GetPosition(this);PickedX=(int)Math.Floor(cx+(p.X-ActualWidth/2)/scale);PickedZ=(int)Math.Floor(cz+(p.Y-ActualHeight/2)/scale);}drag=null;ReleaseMouseCapture();InvalidateVisual();Changed?.Invoke();};
        SizeChanged+=(_,_)=>{InvalidateVisual();Changed?.Invoke();};
    }
    Point At(double x,double z)=>new((x-cx)*scale+ActualWidth/2,(z-cz)*scale+ActualHeight/2);
    /// <summary>
    /// Floor and ceiling include partly visible chunks: width 800, scale 2, cx 0 gives
    /// x1=floor(-200/16)=-13, x2=ceil(12.5)=13.
    /// </summary>
    public (int x1,int x2,int z1,int z2) Bounds()=>(
        (int)Math.Floor((cx-ActualWidth/2/scale)/16),
        (int)Math.Ceiling((cx+ActualWidth/2/scale)/16),
        (int)Math.Floor((cz-ActualHeight/2/scale)/16),
        (int)Math.Ceiling((cz+ActualHeight/2/scale)/16));
    /// <summary>
    /// The minimum scale grows with width, so at most 1950 blocks fit across.
    /// </summary>
    public void Zoom(double factor){scale=Math.Clamp(scale*factor,Math.Max(.75,ActualWidth/1950),12);InvalidateVisual();Changed?.Invoke();}
    public void Reset(){motion.Stop();cx=cz=0;tiles.Clear();Markers.Clear();players=default;InvalidateVisual();}
    public void Fly(double x,double z) {
        // The previous handler is removed so only one animation moves the centre.
        motion.Stop(); if(motionHandler is not null)
            motion.Tick -=motionHandler;
        var start=(cx,cz);
        var startedAt=DateTime.UtcNow;
        motionHandler=(_,_)=>{
            // When system client-area animation is off, progress is 1 at once and the view jumps.
            double progress=SystemParameters.ClientAreaAnimation?Math.Min(1,(DateTime.UtcNow-startedAt).TotalMilliseconds/350):1;
            // Cubic ease-out: at half the 350 ms, eased is 1-0.5^3 = 0.875.
            double eased=1-Math.Pow(1-progress,3);
            cx=start.cx+(x-start.cx)*eased;
            cz=start.cz+(z-start.cz)*eased;
            InvalidateVisual();
            if(progress>=1)
            {
                motion.Stop();
                motion.Tick-=motionHandler;
                motionHandler=null;
                Changed?.Invoke();
            }
        };
        motion.Tick+=motionHandler;
        motion.Start();
    }
    public void ToSelf(string nick){
        if(players.ValueKind is not JsonValueKind.Array)return;
        // Only the first matching nick is flown to.
        foreach(var p in players.EnumerateArray())if(p.GetProperty("nick").GetString()==nick){Fly(p.GetProperty("x").GetInt32(),p.GetProperty("z").GetInt32());return;}
    }
    public void Load(JsonElement data){tiles.Clear();foreach(var t in data.GetProperty("tiles").EnumerateArray()){
        // Each colour is six hex digits; the last two land in the blue byte, then green, then red,
        // with opaque alpha. Strings shorter than 1536 characters throw.
        string hex=t.GetProperty("colors").GetString()!;byte[] pixels=new byte[1024]; for(int i=0;i<256;i++){int v=Convert.ToInt32(hex.Substring(i*6,6),16);pixels[i*4]=(byte)v;pixels[i*4+1]=(byte)(v>>8);pixels[i*4+2]=(byte)(v>>16);pixels[i*4+3]=255;}
        // The stride of 64 is 16 pixels × 4 bytes.
        var image=BitmapSource.Create(16,16,96,96,PixelFormats.Bgra32,null,pixels,64);image.Freeze();tiles.Add((t.GetProperty("cx").GetInt32(),t.GetProperty("cz").GetInt32(),image));}
        // Clone keeps the players array valid after the source document is disposed.
        players=data.GetProperty("players").Clone();
        foreach(var player in players.EnumerateArray())_=LoadHead(AtlasHeads.Key(player));
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc){
        base.OnRender(dc);dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(18,29,22)),null,new Rect(RenderSize));
        // Each tile is widened by 0.2 px so neighbours overlap.
        foreach(var t in tiles){var p=At(t.cx*16,t.cz*16);dc.DrawImage(t.bitmap,new Rect(p.X,p.Y,16*scale+.2,16*scale+.2));}
        // Names longer than 20 characters are cut to 19 plus an ellipsis.
        foreach(var m in Markers){var p=At(m.X,m.Z);dc.DrawEllipse(m.Audience=="private"?Brushes.LightSteelBlue:Brushes.YellowGreen,new Pen(Brushes.Black,1),p,5,5);Label(dc,m.Name.Length>20?m.Name[..19]+"…":m.Name,new Point(p.X+10,p.Y-8));}
        // Heads not yet cached fall back to AtlasHeads.Default.
        if(players.ValueKind==JsonValueKind.Array)foreach(var player in players.EnumerateArray()){var p=At(player.GetProperty("x").GetInt32(),player.GetProperty("z").GetInt32());var key=AtlasHeads.Key(player);var head=heads.GetValueOrDefault(key,AtlasHeads.Default);var r=new Rect(Math.Round(p.X-12),Math.Round(p.Y-12),24,24);dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(16,23,19)),new Pen(Brushes.YellowGreen,1),new Rect(r.X-2,r.Y-2,28,28));dc.DrawImage(head,r);Label(dc,player.GetProperty("nick").GetString()!,new Point(r.Right+10,r.Y+4));}
        Label(dc,$"X {(int)cx} · Z {(int)cz}  · Неизвестное скрыто туманом",new Point(12,ActualHeight-26));
        var picked=At(PickedX,PickedZ);dc.DrawLine(new Pen(Brushes.YellowGreen,1),new Point(picked.X-6,picked.Y),new Point(picked.X+6,picked.Y));dc.DrawLine(new Pen(Brushes.YellowGreen,1),new Point(picked.X,picked.Y-6),new Point(picked.X,picked.Y+6));
    }
    void Label(DrawingContext dc,string text,Point point){var f=new FormattedText(text,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),12,Brushes.White,VisualTreeHelper.GetDpi(this).PixelsPerDip);dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(210,16,23,18)),null,new Rect(point.X-3,point.Y-2,f.Width+6,f.Height+4));dc.DrawText(f,point);}
    public void Stop(){stopped=true;motion.Stop();}
}
