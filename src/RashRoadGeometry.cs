using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the road, verge and cross-street meshes and gives the riding height at a course position.
/// </summary>
public static class RashRoadGeometry {
    public const float Step = 6f;
    public static float HalfJunction { get {
        return RashCourse.UnitsPerNative * 2f; } }
    public const float Landscape = 170f, IntersectionLift = .045f, JunctionApron = .75f;

    public static Vector3 RidingSurface(float z, float lane) {
        if (KickstandIsleOfMan.IsActive)
            return KickstandIsleSurface.Point(z, lane);
        Vector3 p = RashCourse.Point(z, lane);
        float x = Mathf.Abs(lane);
        // Within 7.734375 of the centre line the course point is used unchanged.
        if (x <= 7.734375f) return p;
        if (RashCourse.NearIntersection(z, HalfJunction)) {
            // Junction verges sit at the cross-street lift, and the Germany course slopes .01 per
            // lane unit to match CrossPoint.
            p.y += IntersectionLift - (RashCourse.IsGermanyTest ? x * .01f : 0f);
            return p;
        }
        p.y -= .02f;
        if (x > 10.534375f) {
            if (RashCourse.IsOriginalTest) {
                p.y += RashOriginalBrazilCourse.ChannelCut(z)
                    + RashBrazilTestWorld.Relief(z, lane);
            }
            if (RashCourse.IsGermanyTest && x > 24f
                && RashGermanyWorld.Current) {
                // Far verge points never sink below the world terrain.
                p.y = Mathf.Max(p.y, RashGermanyWorld.Current.SurfaceHeight(p));
            }
        }
        return p;
    }
    public static bool Junction(float z) {
        foreach (float junction in RashCourse.Intersections)
            if (Mathf.Abs(z - junction) < HalfJunction - 1e-4f) return true;
        return false;
    }
    public static float[] Rows(float from, float to) {
        // The sorted set removes duplicates and keeps rows ordered; the ends are always included.
        SortedSet<float> points = new SortedSet<float> { from, to };
        // Rows lie on multiples of Step, for example -600, -594, and so on.
        for (float z = Mathf.Ceil(from / Step) * Step;
            z < to; z += Step)
            points.Add(z);
        // Adds junction and apron edges so mesh rows line up with every cross street.
        foreach (float junction in RashCourse.Intersections)
            foreach (float z in new[] {
                junction - HalfJunction - JunctionApron, junction - HalfJunction,
                junction + HalfJunction, junction + HalfJunction + JunctionApron })
                if (z > from && z < to)
                    points.Add(z);
        float[] result = new float[points.Count];
        points.CopyTo(result);
        return result;
    }
    public static Mesh Strip(string name, float length, float left, float right,
        float lift, bool verge = false, bool dashed = false, bool edge = false) {
        if (RashCourse.IsSwitchback && name.Contains("landscape")) {
            left = Mathf.Clamp(left, -38f, 38f);
            right = Mathf.Clamp(right, -38f, 38f);
        }
        // The strip runs 600 units past both ends of the course.
        float[] rows = Rows(-600f, length + 600f);
        Vector3[] vertices = new Vector3[rows.Length * 2];
        Vector2[] uv = new Vector2[vertices.Length];
        List<int> triangles = new List<int>();
        for (int j = 0; j < rows.Length; j++) {
            vertices[j * 2] = RashCourse.Point(rows[j], left) + Vector3.up * lift;
            vertices[j * 2 + 1] = RashCourse.Point(rows[j], right) + Vector3.up * lift;
            if (verge && RashCourse.IsOriginalTest) {
                vertices[j * 2].y += RashOriginalBrazilCourse.ChannelCut(rows[j]);
                vertices[j * 2 + 1].y += RashOriginalBrazilCourse.ChannelCut(rows[j]);
            }
            uv[j * 2] = new Vector2(0f, rows[j] / Step);
            uv[j * 2 + 1] = new Vector2(1f, rows[j] / Step);
            if (j != rows.Length - 1) {
                float mid = (rows[j] + rows[j + 1]) * .5f;
                // Verges and markings leave a gap over each junction and its apron, wider on the
                // Germany course.
                if ((verge || edge || dashed) && RashCourse.NearIntersection(
                    mid, HalfJunction + JunctionApron
                        + (RashCourse.IsGermanyTest ? 1.5f : 0f)))
                    continue;
                // Dashes skip every 6-unit cell whose index is odd.
                if (dashed && Mathf.FloorToInt(mid / Step) % 2 == 1)
                    continue;
                int k = j * 2;
                triangles.AddRange(new[] { k, k + 2, k + 1, k + 1, k + 2, k + 3 });
            }
        }
        return Mesh(name, vertices, uv, triangles);
    }
    private static Vector3 CrossPoint(float distance, float lane) {
        Vector3 point = RashCourse.Point(distance, lane);
        if (RashCourse.IsGermanyTest) point.y -= Mathf.Abs(lane) * .01f;
        return point;
    }
    public static Mesh Intersection(float distance) {
        float[] rows = Rows(distance - HalfJunction - JunctionApron,
            distance + HalfJunction + JunctionApron);
        float shoulder = 7.734375f;
        // The far landscape edge, a 2.8-unit band beyond the shoulder, and the road itself.
        float[] lanes = {
            -Landscape, -shoulder - 2.8f, -shoulder, shoulder,
            shoulder + 2.8f, Landscape
        };
        Vector3[] vertices = new Vector3[rows.Length * lanes.Length];
        Vector2[] uv = new Vector2[vertices.Length];
        List<int> triangles = new List<int>();
        for (int row = 0; row < rows.Length; row++)
            for (int lane = 0; lane < lanes.Length; lane++) {
                int vertex = row * lanes.Length + lane;
                vertices[vertex] = CrossPoint(rows[row], lanes[lane])
                    + Vector3.up * IntersectionLift;
                uv[vertex] = new Vector2(lanes[lane] / 12f, rows[row] / Step);
                if (row < rows.Length - 1 && lane < lanes.Length - 1)
                    triangles.AddRange(new[] {
                        vertex, vertex + lanes.Length, vertex + 1,
                        vertex + 1, vertex + lanes.Length, vertex + lanes.Length + 1 });
            }
        return Mesh("Conforming cross street", vertices, uv, triangles);
    }
    public static Mesh IntersectionSkirt(float distance) {
        float[] rows = Rows(distance - HalfJunction - JunctionApron,
            distance + HalfJunction + JunctionApron);
        float shoulder = 7.734375f;
        float[] lanes = { -Landscape, -shoulder - 2.8f, -shoulder,
            shoulder, shoulder + 2.8f, Landscape };
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> triangles = new List<int>();
        // Each strip is a quad hanging .4 below the lifted edge, wound both ways so it shows from
        // either side.
        System.Action<Vector3, Vector3> AddStrip = (a, b) => {
            int v = vertices.Count;
            a += Vector3.up * IntersectionLift; b += Vector3.up * IntersectionLift;
            vertices.Add(a); vertices.Add(b);
            vertices.Add(a - Vector3.up * .4f); vertices.Add(b - Vector3.up * .4f);
            uv.Add(Vector2.zero); uv.Add(Vector2.right);
            uv.Add(Vector2.up); uv.Add(Vector2.one);
            triangles.AddRange(new[] { v, v+1, v+2, v+1, v+3, v+2,
                                       v+2, v+1, v, v+2, v+3, v+1 });
        };
        // Caps across the first and last rows, then walls along the two outer edges.
        for (int lane = 0; lane < lanes.Length - 1; lane++)
            foreach (float row in new[] { rows[0], rows[rows.Length - 1] })
                AddStrip(CrossPoint(row, lanes[lane]), CrossPoint(row, lanes[lane + 1]));
        for (int row = 0; row < rows.Length - 1; row++)
            foreach (float lane in new[] { -Landscape, Landscape })
                AddStrip(CrossPoint(rows[row], lane), CrossPoint(rows[row + 1], lane));
        return Mesh("Sealed cross-street rim", vertices.ToArray(), uv.ToArray(), triangles);
    }
    /// <summary>
    /// Height from the first triangle that contains the point in XZ, found with barycentric weights
    /// and 1e-4 tolerance.
    /// </summary>
    public static float SurfaceHeight(Mesh surface, Vector3 point) {
        Vector3[] vertices = surface.vertices;
        int[] triangles = surface.triangles;
        for (int i = 0; i < triangles.Length; i += 3) {
            Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]];
            Vector3 c = vertices[triangles[i + 2]];
            float denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            // Triangles that collapse to a line in XZ are skipped.
            if (Mathf.Abs(denominator) < 1e-6f) continue;
            float first = ((b.z - c.z) * (point.x - c.x) + (c.x - b.x)
                * (point.z - c.z)) / denominator;
            float second = ((c.z - a.z) * (point.x - c.x) + (a.x - c.x)
                * (point.z - c.z)) / denominator;
            if (first >= -1e-4f && second >= -1e-4f && first + second <= 1.0001f)
                return first * a.y + second * b.y + (1f - first - second) * c.y;
        }
        throw new System.InvalidOperationException("Cross-street marking outside asphalt mesh");
    }
    public static Mesh CrossDash(Mesh surface, float distance, float lane) {
        float[] rows = { distance - .06f, distance + .06f };
        float[] lanes = { lane - 1.5f, lane + 1.5f };
        Vector3[] vertices = new Vector3[4];
        int index = 0;
        foreach (float row in rows)
            foreach (float dashLane in lanes) {
                Vector3 point = RashCourse.Point(row, dashLane);
                // Lifted .03 so the dash is drawn above the asphalt.
                point.y = SurfaceHeight(surface, point) + .03f;
                vertices[index++] = point;
            }
        return Mesh("Cross street center dash", vertices,
            new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one },
            new List<int> { 0, 2, 1, 1, 2, 3 });
    }
    private static Mesh Mesh(string name, Vector3[] vertices, Vector2[] uv, List<int> triangles) {
        Mesh mesh = new Mesh { name = name };
        // 32-bit indices allow meshes with more than 65535 vertices.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = vertices; mesh.uv = uv; mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
    }
}
