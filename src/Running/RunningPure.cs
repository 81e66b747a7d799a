/*
 * Game-independent calculations for the running scene. They cover a budget for diagnostic records,
 * axis-aligned boxes with y growing upward, and an overlap test for quadrilaterals. The lane
 * helpers number lanes 0 upper, 1 middle and 2 lower, and use them to place objects, find the
 * nearest target ahead and pick audio pitch and pan. The last helper turns game state into a
 * win/lose/undecided result.
 */
namespace BelbeMex.Running;


internal sealed class RunningDiagnosticBudget
{
    internal int Records { get; private set; }
    /// <summary>
    /// int.MinValue means no band has been recorded yet, so the first finite position always counts
    /// as a change.
    /// </summary>
    private int _progressBand = int.MinValue, _gapBand = int.MinValue;
    /// <summary>
    /// True when progress enters a new 256-unit band or gap enters a new 64-unit band. Example:
    /// progress 300 and then 500 both fall in band 1, while 520 is band 2. Non-finite input or a
    /// spent budget returns false without updating anything.
    /// </summary>
    internal bool PositionChanged(float progress, float gap)
    {
        if (!float.IsFinite(progress) || !float.IsFinite(gap) ||
            Records >= 512) return false;
        var progressBand=(int)MathF.Floor(progress/256f);
        var gapBand=(int)MathF.Floor(gap/64f);
        if (progressBand==_progressBand && gapBand==_gapBand) return false;
        _progressBand=progressBand;
        _gapBand=gapBand;
        return true;
    }
    /// <summary>
    /// Consumes one of the 512 record slots shared with PositionChanged's cut-off.
    /// </summary>
    internal bool Take()
    {
        if (Records>=512) return false;
        Records++;
        return true;
    }
    internal void Reset()
    {
        Records = 0;
        _progressBand = _gapBand = int.MinValue;
    }

    internal static bool ShouldIgnore(
        bool diagnostics,bool debug,bool invincible,bool ourPlayer,
        bool boundObstacleLayer,int type)
        =>diagnostics && debug && invincible && ourPlayer &&
          boundObstacleLayer &&
          type==1;
}
internal readonly record struct RunningBox(float Left,float Bottom,float Right,float Top)
{
    /// <summary>
    /// Requires finite coordinates and strictly positive width and height.
    /// </summary>
    internal bool Valid=>float.IsFinite(Left) && float.IsFinite(Bottom) &&
        float.IsFinite(Right) && float.IsFinite(Top) && Right>Left && Top>Bottom;
    internal float Width=>Right-Left;
    /// <summary>
    /// The comparisons are strict, so boxes that share only an edge do not overlap. Invalid boxes
    /// never overlap.
    /// </summary>
    internal bool Overlaps(RunningBox other)=>Valid && other.Valid &&
        Right>other.Left && Left<other.Right && Top>other.Bottom && Bottom<other.Top;
}
internal static class RunningContactGeometry
{
    /// <summary>
    /// Separating-axis test on two quadrilaterals, each given as four corners in order. Anything
    /// but four finite points per shape returns false. The edge normals of both shapes are tried as
    /// axes.
    /// </summary>
    internal static bool Overlaps(
        System.Collections.Generic.IReadOnlyList<WarningPoint> a,
        System.Collections.Generic.IReadOnlyList<WarningPoint> b)
    {
        if (a.Count!=4 || b.Count!=4 ||
            a.Concat(b).Any(p=>!float.IsFinite(p.X) || !float.IsFinite(p.Y))) return false;
        return Axes(a,a,b) && Axes(b,a,b);
    }

    private static bool Axes(
        System.Collections.Generic.IReadOnlyList<WarningPoint> polygon,
        System.Collections.Generic.IReadOnlyList<WarningPoint> a,
        System.Collections.Generic.IReadOnlyList<WarningPoint> b)
    {
        double area=0;
        for (var j=0;j<4;j++)
        {
            var p=polygon[j];
            var q=polygon[(j+1)%4];
            // Shoelace sum (twice the signed area). If it is zero, the polygon is degenerate and
            // the final check rejects it.
            area+=(double)p.X*q.Y-(double)q.X*p.Y;
            // (nx,ny) is perpendicular to edge p→q. A repeated corner gives a zero normal and
            // rejects the test.
            var nx=(double)q.Y-p.Y;
            var ny=(double)p.X-q.X;
            if (nx==0 && ny==0) return false;
            var aMin=double.PositiveInfinity;var aMax=double.NegativeInfinity;
            var bMin=double.PositiveInfinity;var bMax=double.NegativeInfinity;
            foreach (var point in a)
            {
                var value=point.X*nx+point.Y*ny;
                aMin=System.Math.Min(aMin,value);aMax=System.Math.Max(aMax,value);
            }
            foreach (var point in b)
            {
                var value=point.X*nx+point.Y*ny;
                bMin=System.Math.Min(bMin,value);bMax=System.Math.Max(bMax,value);
            }
            // A gap on any axis separates the shapes. Touching projections still count as overlap.
            if (aMax<bMin || bMax<aMin) return false;
        }
        return area!=0;
    }
}
internal sealed record RunningTarget(nint Id,int Lane,string Key,RunningBox Bounds);
internal static class RunningGeometry
{
    internal const int AudioIntervalMs = 200;
    /// <summary>
    /// Binary search that returns how many of the ascending edges are &lt;= value. Example with
    /// edges {10,20,30}: value 5 gives 0, value 20 gives 2 and value 35 gives 3.
    /// </summary>
    internal static int Band(float[] edges,float value)
    {
        int low=0,high=edges.Length;
        while (low<high)
        {
            var mid=low+(high-low)/2;
            if (value>=edges[mid]) low=mid+1;else high=mid;
        }
        return low;
    }
    internal static bool Ahead(RunningBox box,RunningBox viewport,float playerX)
        =>float.IsFinite(playerX) && box.Overlaps(viewport) && box.Right>playerX;


    /// <summary>
    /// Also requires the box to start within a quarter of the viewport width ahead. Example: width
    /// 800 and playerX 100 accept Left &lt;= 300.
    /// </summary>
    internal static bool Near(RunningBox box,RunningBox viewport,float playerX)
        =>Ahead(box,viewport,playerX) && box.Left<=playerX+viewport.Width/4f;
    /// <summary>
    /// Returns the leftmost target in the lane that is ahead of bodyLeft, or null if there is none.
    /// </summary>
    internal static RunningTarget? Closest(
        System.Collections.Generic.IEnumerable<RunningTarget> targets,RunningBox viewport,
        float bodyLeft,int lane)
        => targets.Where(t=>t.Lane==lane && Ahead(t.Bounds,viewport,bodyLeft))
            .OrderBy(t=>t.Bounds.Left).FirstOrDefault();
    /// <summary>
    /// 0 means the box has reached the body's right edge, 1 means it is within a quarter viewport
    /// width of it, and 2 means it is farther away.
    /// </summary>
    internal static int DistanceBand(RunningBox box,RunningBox viewport,float bodyRight)
        =>box.Left<=bodyRight?0:
            box.Left<=bodyRight+viewport.Width/4f?1:2;
    internal static int FocusLane(int current,int target)=>target is >=0 and <=2?target:current;
    /// <summary>
    /// Exact float equality. Any other y gives -1.
    /// </summary>
    internal static int CenterLane(float y,float upper,float middle,float lower)
        =>y==upper?0:y==middle?1:y==lower?2:-1;
    internal static bool CanChangeLane(int phase,int target,int status,bool ownerCanOperate)
        =>phase==3 && target==3 && status==1 &&
          ownerCanOperate;

    internal static int FootLane(float bottom,float upper,float middle,float lower)
    {
        if (!float.IsFinite(bottom) || !float.IsFinite(upper) ||
            !float.IsFinite(middle) || !float.IsFinite(lower) ||
            !(upper>middle) || !(middle>lower)) return -1;
        var distances=new[]{
            Math.Abs(bottom-upper),Math.Abs(bottom-middle),Math.Abs(bottom-lower)};
        return Array.IndexOf(distances,distances.Min());
    }
    internal static System.Collections.Generic.IEnumerable<int> GroundLanes(RunningBox box,
        float upper,float middle,float lower,bool spansGround)
    {
        if (!box.Valid) return Array.Empty<int>();
        var footLane=FootLane(box.Bottom,upper,middle,lower);
        if (footLane<0) return Array.Empty<int>();
        var ground=new[]{upper,middle,lower};
        // The foot lane is always included. When spansGround is set, any lane whose ground line
        // lies within the box's vertical span is added.
        return Enumerable.Range(0,3).Where(l=>l==footLane ||
            spansGround && ground[l]>=box.Bottom && ground[l]<=box.Top);
    }
    /// <summary>
    /// A y exactly on a boundary falls into the lower lane.
    /// </summary>
    internal static int LaneBand(float y,float upperBoundary,float middleBoundary)
        =>y>upperBoundary?0:y>middleBoundary?1:2;
    internal static System.Collections.Generic.IEnumerable<int> StructureLanes(RunningBox box,
        float upper,float middle,float lower)
    {
        if (!box.Valid || !float.IsFinite(upper) || !float.IsFinite(middle) ||
            !float.IsFinite(lower) || !(upper>middle) || !(middle>lower))
            return Array.Empty<int>();
        // Unlike GroundLanes there is no foot lane, only ground lines inside Bottom..Top
        // inclusive.
        return new[]{upper,middle,lower}.Select((y,l)=>(y,l))
            .Where(p=>p.y>=box.Bottom && p.y<=box.Top).Select(p=>p.l);
    }
    /// <summary>
    /// Gives 0, -1200 and -2400 for lanes 0, 1 and 2.
    /// </summary>
    internal static float AudioPitch(int lane)=>lane is <0 or >2
        ?throw new ArgumentOutOfRangeException(nameof(lane)):-1200f*lane;
    internal static float AudioPan(RunningBox box,RunningBox viewport,float bodyRight)
    {
        if (!box.Valid || !viewport.Valid || !float.IsFinite(bodyRight) ||
            !(viewport.Right>bodyRight)) return 0f;
        // Runs from 0 at the body's right edge to 1 at the viewport's right edge. Example:
        // bodyRight 100, viewport right 500 and box left 300 give 200/400 = 0.5.
        return Math.Clamp((box.Left-bodyRight)/(viewport.Right-bodyRight),0f,1f);
    }
    internal static (float Left,float Right) AudioGains(float pan)
    {
        // With pan clamped to 0..1, the angle spans π/4..π/2. The gains therefore go from equal
        // (about 0.354 each) at pan 0 to right only (0, 0.5) at pan 1.
        var angle=(Math.Clamp(pan,0f,1f)+1f)*MathF.PI/4f;
        return (MathF.Cos(angle)*0.5f,MathF.Sin(angle)*0.5f);
    }
    /// <summary>
    /// Native success outranks native failure, and both outrank gameState. State 6 yields the
    /// observed decision only when it is 1 or -1, and every other case gives 0.
    /// </summary>
    internal static int Result(int gameState,bool nativeSuccess,bool nativeFail,
        int observedDecision)
        => nativeSuccess?1:nativeFail?-1:gameState switch
        {
            5=>1,4=>-1,
            6 when observedDecision==1 || observedDecision==-1=>observedDecision,
            _=>0
        };
}
