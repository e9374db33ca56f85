using System.Collections.Generic;
using UnityEngine;

public static partial class RashRecoveryNavigation
{
    public struct Box
    {
        public readonly Vector2 center, half;
        public readonly float heading, baseY, topY;
        readonly Vector2 right, forward;
        public Box(Vector2 center, Vector2 half, float heading = 0f, float baseY = float.NegativeInfinity, float topY = float.PositiveInfinity)
        {
            this.center = center; this.half = half; this.heading = heading; this.baseY = baseY; this.topY = topY;
            // right and forward are orthonormal, so Point inverts Local. heading is in degrees.
            float a = heading * Mathf.Deg2Rad; right = new(Mathf.Cos(a), -Mathf.Sin(a)); forward = new(-right.y, right.x);
        }
        public Vector2 Local(Vector2 point) => new(Vector2.Dot(point - center, right), Vector2.Dot(point - center, forward));
        public Vector2 Point(Vector2 local) => center + right * local.x + forward * local.y;
        /// <summary>
        /// Sweeps the bike's oriented rectangle against this box. time is a fraction of delta in
        /// [0, 1], and normal points out of the box. If they already overlap at the start, the
        /// method returns true with time 0, and separation holds the penetration depth.
        /// </summary>
        public bool SweepBike(Vector2 start, Vector2 delta, Vector2 bikeForward, out float time, out Vector2 normal, out float separation)
        {
            Vector2 side = new(bikeForward.y, -bikeForward.x), size = RashVehicleContacts.BikeHalf;
            // Projects the bike's half size onto an axis. Growing the box by this lets the bike be
            // treated as a point.
            float Extent(Vector2 axis) => Mathf.Abs(Vector2.Dot(axis, side)) * size.x + Mathf.Abs(Vector2.Dot(axis, bikeForward)) * size.y;
            Vector2 p = Local(start + bikeForward * RashVehicleContacts.BikeCenter),
                v = new(Vector2.Dot(delta, right), Vector2.Dot(delta, forward)),
                expanded = half + new Vector2(Extent(right), Extent(forward));
            float enter = 0f, exit = 1f; normal = Vector2.zero; time = 0f; separation = 0f;
            // On a start overlap, push out along the axis with the smaller penetration.
            if (Mathf.Abs(p.x) < expanded.x && Mathf.Abs(p.y) < expanded.y)
            {
                int axis = expanded.x - Mathf.Abs(p.x) < expanded.y - Mathf.Abs(p.y) ? 0 : 1;
                normal = (axis == 0 ? right : forward) * Mathf.Sign(p[axis]);
                separation = expanded[axis] - Mathf.Abs(p[axis]);
                return true;
            }
            for (int axis = 0; axis < 2; axis++)
            {
                // Moving parallel to an axis is a miss unless the point is already inside that
                // slab.
                if (Mathf.Abs(v[axis]) < 0.000001f) { if (Mathf.Abs(p[axis]) >= expanded[axis]) return false; continue; }
                float a = (-expanded[axis] - p[axis]) / v[axis], b = (expanded[axis] - p[axis]) / v[axis],
                    near = Mathf.Min(a, b);
                // Keeps the latest slab entry. Entries before the start never set a normal.
                if (near >= enter)
                {
                    enter = near;
                    normal = (axis == 0 ? right : forward) * (-Mathf.Sign(v[axis]));
                }
                // Capping exit at 1 rejects hits beyond this step's delta.
                exit = Mathf.Min(exit, Mathf.Max(a, b));
                if (enter > exit) return false;
            }
            // A zero normal means no slab was entered at or after the start, so there is no hit.
            time = enter; return normal != Vector2.zero;
        }
        public bool Contains(Vector2 point) { Vector2 p = Local(point); return Mathf.Abs(p.x) < half.x && Mathf.Abs(p.y) < half.y; }
        /// <summary>
        /// Tests this box's world-axis bounds against [min, max]. e is the half size of those
        /// bounds.
        /// </summary>
        public bool Near(Vector2 min, Vector2 max)
        {
            Vector2 e = new(
                Mathf.Abs(right.x) * half.x + Mathf.Abs(forward.x) * half.y,
                Mathf.Abs(right.y) * half.x + Mathf.Abs(forward.y) * half.y);
            return center.x + e.x >= min.x && center.x - e.x <= max.x &&
                center.y + e.y >= min.y && center.y - e.y <= max.y;
        }
    }
    public static Vector2 World(Vector2 course)
    {
        // The arguments are swapped: course.y goes first to RashCourse.Point. The height of the
        // result is dropped.
        Vector3 p = RashCourse.Point(course.y, course.x);
        return new(p.x, p.z);
    }
    /// <summary>
    /// Inverts World by Newton's method, starting from estimate. It takes at most five steps and
    /// stops once within 0.001 units or when the Jacobian is near singular. The last estimate is
    /// returned either way.
    /// </summary>
    public static Vector2 Course(Vector2 world, Vector2 estimate)
    {
        for (int i = 0; i < 5; i++)
        {
            Vector2 error = world - World(estimate);
            if (error.sqrMagnitude < 0.000001f) break;
            // The Jacobian columns come from finite differences: one forward unit in x, and a
            // centred one-unit span in y.
            Vector2 x = World(estimate + Vector2.right) - World(estimate),
                y = World(estimate + Vector2.up * 0.5f) - World(estimate - Vector2.up * 0.5f);
            float det = x.x * y.y - x.y * y.x;
            if (Mathf.Abs(det) < 0.001f) break;
            // Solves the 2×2 system J·d = error by Cramer's rule.
            estimate += new Vector2(error.x * y.y - error.y * y.x, x.x * error.y - x.y * error.x) / det;
        }
        return estimate;
    }
    public static bool Free(Vector2 p, List<Box> boxes)
    { foreach (Box b in boxes) if (b.Contains(p)) return false; return true; }
    /// <summary>
    /// Finds the nearest free point. It first tries each box's edge projections 0.25 beyond the
    /// faces, then rings of radius 1 to 32 in 11.25° steps. It returns p when all fail.
    /// </summary>
    public static Vector2 Clear(Vector2 p, List<Box> boxes)
    {
        if (Free(p, boxes)) return p;
        Vector2 best = p; float cost = float.MaxValue;
        foreach (Box b in boxes)
            foreach (float s in new[] { -1f, 1f })
            {
                Vector2 local = b.Local(p);
                // A candidate may land inside another box, hence the Free check.
                foreach (Vector2 candidate in new[] { b.Point(new(s * (b.half.x + .25f), local.y)), b.Point(new(local.x, s * (b.half.y + .25f))) })
                    if (Free(candidate, boxes) && (candidate - p).sqrMagnitude < cost)
                    { best = candidate; cost = (candidate - p).sqrMagnitude; }
            }
        if (cost < float.MaxValue) return best;
        for (float r = 1; r <= 32; r++)
        for (int i = 0; i < 32; i++)
        {
            float angle = i * Mathf.PI / 16f;
            Vector2 candidate = p + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
            if (Free(candidate, boxes)) return candidate;
        }
        return p;
    }
    /// <summary>
    /// Slab test in the box's local frame: true when the segment a→b passes through the box's
    /// interior. Touching or sliding along a face is no hit, matching Contains.
    /// </summary>
    public static bool Intersects(Vector2 a, Vector2 b, Box box)
    {
        Vector2 p = box.Local(a), d = box.Local(b) - p;
        float enter = 0f, exit = 1f;
        for (int axis = 0; axis < 2; axis++)
        {
            if (Mathf.Abs(d[axis]) < 0.000001f) { if (Mathf.Abs(p[axis]) >= box.half[axis]) return false; continue; }
            float near = (-box.half[axis] - p[axis]) / d[axis], far = (box.half[axis] - p[axis]) / d[axis];
            enter = Mathf.Max(enter, Mathf.Min(near, far));
            exit = Mathf.Min(exit, Mathf.Max(near, far));
        }
        return enter < exit;
    }
    public static bool SegmentClear(Vector2 a, Vector2 b, List<Box> boxes)
    {
        foreach (Box box in boxes) if (Intersects(a, b, box)) return false;
        return true;
    }
    static Vector2 ManualMove(Vector2 from, Vector2 to, List<Box> boxes)
    {
        if (SegmentClear(from, to, boxes)) return to;
        float low = 0f, high = 1f;
        for (int i = 0; i < 10; i++)
        {
            float middle = (low + high) * .5f;
            if (SegmentClear(from, Vector2.Lerp(from, to, middle), boxes)) low = middle; else high = middle;
        }
        // Ten halvings put the contact within 1/1024 of the move, and backing off 0.003 units
        // keeps it outside. from differs from to here, since Move rejects tiny steps.
        Vector2 contact = Vector2.Lerp(from, to, Mathf.Max(0, low - .003f / Vector2.Distance(from, to))),
            best = contact;
        foreach (Box box in boxes)
            if (Intersects(contact, to, box))
            {
                Vector2 a = box.Local(contact), b = box.Local(to);
                for (int axis = 0; axis < 2; axis++)
                {
                    // Keeps one local coordinate of the contact and takes the other from the
                    // target, which slides along the face.
                    Vector2 p = a; p[axis] = b[axis];
                    Vector2 candidate = box.Point(p);
                    if ((candidate - to).sqrMagnitude < (best - to).sqrMagnitude && SegmentClear(contact, candidate, boxes))
                        best = candidate;
                }
            }
        return best;
    }
    /// <summary>
    /// Moves from toward goal by at most |to - from|. Manual moves head for to and slide on
    /// contact; otherwise the path routes around the boxes.
    /// </summary>
    public static Vector2 Move(Vector2 from, Vector2 to, Vector2 goal, List<Box> boxes, bool manual)
    {
        float step = Vector2.Distance(from, to);
        if (step < 0.00001f) return from;
        // Escaping a box comes first; otherwise every segment from here would be blocked.
        if (!Free(from, boxes)) return Vector2.MoveTowards(from, Clear(from, boxes), step);
        if (manual) return ManualMove(from, to, boxes);
        goal = Clear(goal, boxes);
        if (SegmentClear(from, goal, boxes)) return Vector2.MoveTowards(from, goal, step);
        // Visibility graph: node 0 is from and node 1 is the goal. The rest are box corners
        // inflated by 0.15 that lie in free space.
        List<Vector2> graph = new() { from, goal };
        foreach (Box box in boxes)
            foreach (float x in new[] { -1f, 1f })
                foreach (float y in new[] { -1f, 1f })
                {
                    Vector2 p = box.Point(Vector2.Scale(box.half + Vector2.one * .15f, new(x, y)));
                    if ((p - from).sqrMagnitude > .0001f && Free(p, boxes)) graph.Add(p);
                }
        int count = graph.Count; float[] distance = new float[count]; int[] previous = new int[count]; bool[] done = new bool[count];
        for (int i = 0; i < count; i++) { distance[i] = float.MaxValue; previous[i] = -1; }
        distance[0] = 0;
        for (int step_count = 0; step_count < count; step_count++)
        {
            int current = -1;
            for (int i = 0; i < count; i++) if (!done[i] && (current < 0 || distance[i] < distance[current])) current = i;
            // Dijkstra stops once the goal is settled or nothing reachable is left.
            if (current < 0 || distance[current] == float.MaxValue || current == 1) break;
            done[current] = true;
            // Starting at 1 means no edge ever leads back to from.
            for (int n = 1; n < count; n++)
                if (!done[n] && SegmentClear(graph[current], graph[n], boxes))
                {
                    float cost = distance[current] + Vector2.Distance(graph[current], graph[n]);
                    if (cost < distance[n]) { distance[n] = cost; previous[n] = current; }
                }
        }
        // If the goal is unreachable, stay put.
        if (previous[1] < 0) return from;
        int index = 1;
        while (previous[index] > 0) index = previous[index];
        return Vector2.MoveTowards(from, graph[index], step);
    }
}
