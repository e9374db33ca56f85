using UnityEngine;
using System.Collections.Generic;

// A spatial grid of solid obstacles that decides where pedestrians, animals and events may stand.
public sealed class RashSharedPopulationPolicy
{
    readonly Dictionary<Vector2Int, List<RashRoadObstacle>> solids = new Dictionary<Vector2Int, List<RashRoadObstacle>>();
    /// <summary>
    /// The axes swap here: cell x comes from distance and cell y from lane. Lane 3 at distance 40
    /// gives cell (2, 0).
    /// </summary>
    static Vector2Int Key(Vector2 p) { return new Vector2Int(Mathf.FloorToInt(p.y / 16f), Mathf.FloorToInt(p.x / 16f)); }
    public RashSharedPopulationPolicy(List<RashRoadObstacle> obstacles)
    {
        foreach (var o in obstacles)
            if (o.Effect == RashRoadObstacle.EffectKind.Solid)
            {
                var key = Key(new Vector2(o.Lane, o.Distance));
                List<RashRoadObstacle> cell;
                // Only Solid obstacles are indexed. Active and Broken are checked on each query,
                // so later state changes still count.
                if (!solids.TryGetValue(key, out cell)) solids[key] = cell = new List<RashRoadObstacle>();
                cell.Add(o);
            }
    }
    public static Vector3 Ground(Vector2 p)
    {
        var point = RashCourse.Point(p.y, p.x);
        // The Isle of Man surface replaces the course point outright and skips the 0.06 lift.
        if (KickstandIsleOfMan.IsActive) return KickstandIsleSurface.Point(p.y, p.x);
        // Off the Original Brazil road, the ground follows the test world's relief and channel.
        if (RashCourse.IsOriginalTest && Mathf.Abs(p.x) > 10.534375f) point.y += RashBrazilTestWorld.Relief(p.y, p.x) + RashOriginalBrazilCourse.ChannelCut(p.y);
        // The roadside terrace, so AI/peds spawned on the shoulder stand on it instead of
        // hanging over the walls.
        if (RashCourse.IsGermanyTest && Mathf.Abs(p.x) > 24f && RashGermanyWorld.Current) point.y = Mathf.Max(point.y, RashGermanyWorld.Current.SurfaceHeight(point));
        return point + Vector3.up * 0.06f;
    }
    bool Clear(Vector2 p, bool pedestrian)
    {
        // Nothing may stand in the first 145 units or the last 130 before the finish.
        if (p.y < 145f || p.y > RashCourse.FinishDistance - 130f) return false;
        // Only pedestrians must stay within 5 units of the road edge and at least 30 from an
        // intersection.
        if (pedestrian && (Mathf.Abs(p.x) > RashCourse.HalfWidth(p.y) + 5f || RashCourse.NearIntersection(p.y, 30f))) return false;
        if (RashCourse.IsGermanyTest && KickstandMapRuntime.Covered(p.y, 65f)) return false;
        if (RashCourse.IsOriginalTest && RashOriginalBrazilCourse.NearBridge(p.y, 110f)) return false;
        var key = Key(p);
        // A 9×9 cell search reaches at least 64 units in every direction, which is enough while
        // Radius + 1.05 stays under 64.
        for (int x = -4; x <= 4; x++) for (int y = -4; y <= 4; y++)
        {
            List<RashRoadObstacle> cell;
            if (!solids.TryGetValue(key + new Vector2Int(x, y), out cell)) continue;
            foreach (var o in cell)
                if (o.Active && !o.Broken && (new Vector2(o.Lane, o.Distance) - p).sqrMagnitude < Mathf.Pow(o.Radius + 1.05f, 2f)) return false;
        }
        return true;
    }
    // Events only have to keep clear of intact solid obstacles, with a slightly wider margin.
    public bool ClearEvent(Vector2 p)
    {
        var key = Key(p);
        for (int x = -4; x <= 4; x++) for (int y = -4; y <= 4; y++)
        {
            List<RashRoadObstacle> cell;
            if (!solids.TryGetValue(key + new Vector2Int(x, y), out cell)) continue;
            foreach (var o in cell)
                if (o.Active && !o.Broken && (new Vector2(o.Lane, o.Distance) - p).sqrMagnitude < Mathf.Pow(o.Radius + 1.2f, 2f)) return false;
        }
        return true;
    }
    public bool ClearPedestrian(Vector2 p) { return Clear(p, true); }
    bool Move(Vector2 a, Vector2 b, bool pedestrian)
    {
        if (!Clear(b, pedestrian)) return false;
        // The height change must be under 0.3 + 0.7 × step length, so a 2-unit step may climb up
        // to 1.7.
        return Mathf.Abs(Ground(a).y - Ground(b).y) < .3f + (b - a).magnitude * .7f;
    }
    public bool MoveAnimal(Vector2 a, Vector2 b) { return Move(a, b, false); }
    public bool MovePedestrian(Vector2 a, Vector2 b) { return Move(a, b, true); }
    public bool TryOrigin(float distance, float lane, out Vector2 p)
    {
        float side = lane < 0 ? -1 : 1;
        for (int i = 0; i < 12; i++)
        {
            // Tries distance, +8, −8, +16, −16 and so on, ending at ±40, for 12 attempts in all.
            float d = distance + (i % 2 == 0 ? 1 : -1) * (i / 2) * 8;
            // 1.6 units outside the road edge on the lane's side. Lane 0 counts as the positive
            // side.
            p = new Vector2(side * (RashCourse.HalfWidth(d) + 1.6f), d);
            if (ClearPedestrian(p)) return true;
        }
        p = Vector2.zero; return false;
    }
}
