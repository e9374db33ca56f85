using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

// The compact height field stored in Maps/IsleOfMan/grounding, addressed in
// 128-metre cells. Tiles are loaded lazily and retained in a small bounded cache.
public static class KickstandIsleSurface
{
    /// <summary>
    /// The first int of a decompressed tile must equal this value.
    /// </summary>
    private const int kMagic = 0x32475349;
    private static readonly Dictionary<Vector2Int, Tile> tiles = new Dictionary<Vector2Int, Tile>();
    private static long clock;
    /// <summary>
    /// The cache holds at most this many tiles, and the least recently used one is evicted.
    /// </summary>
    public const int TileLimit = 96;

    public static void Clear() { tiles.Clear(); clock = 0; }
    /// <summary>
    /// Clears the static cache at startup, so it stays empty even when domain reload is off between
    /// play sessions.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { Clear(); }
    public static int CachedTiles => tiles.Count;
    // Points on the carriageway stay on the course; only points beyond the road
    // edge are lifted towards the terrain.
    public static Vector3 Point(float distance, float lane)
    {
        Vector3 p = RashCourse.Point(distance, lane);
        if (!KickstandIsleOfMan.IsActive || Mathf.Abs(lane) <= RashCourse.HalfWidth(distance)) return p;
        return VergePoint(distance, lane, p);
    }
    internal static Vector3 VergePoint(float distance, float lane, Vector3 point)
    {
        float h = WorldHeight(point.x, point.z);
        if (float.IsNaN(h)) return KickstandIsleDetail.GroundPosition(distance, lane);
        // out_ is in metres beyond the road edge. The height eases onto the terrain over the first
        // 0.75 m and gains up to 0.035 m over the first metre. For example, at out_ = 0.375 the
        // point is halfway to the terrain.
        float out_ = Mathf.Abs(lane) - RashCourse.HalfWidth(distance);
        float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(out_ / .75f));
        point.y = Mathf.Lerp(point.y, h + .035f * Mathf.Clamp01(out_), t);
        return point;
    }
    /// <summary>
    /// A tile is 16 bins of 8 m each. Positions outside the tile clamp to an edge bin. For example,
    /// 200 in tile 1 gives bin 9.
    /// </summary>
    private static int Bin(float position, int tile) { return Mathf.Clamp(Mathf.FloorToInt((position - tile * 128) / 8f), 0, 15); }
    private static Tile Load(Vector2Int key)
    {
        if (tiles.TryGetValue(key, out Tile cached)) { cached.used = ++clock; return cached; }
        TextAsset asset = Resources.Load<TextAsset>("Maps/IsleOfMan/grounding/" + key.x + "_" + key.y);
        // A missing tile is not cached, so every lookup tries to load it again.
        if (!asset) return null;
        Tile t;
        using (var input = new GZipStream(new MemoryStream(asset.bytes, false), CompressionMode.Decompress))
        using (var reader = new BinaryReader(input))
        {
            // Layout: magic, count, then count records of 13 floats. Each record holds minX, minZ,
            // maxX and maxZ, then three corners as x, height, z at offsets 4, 7 and 10.
            if (reader.ReadInt32() != kMagic) throw new InvalidDataException("Isle surface tile");
            int count = reader.ReadInt32();
            // The cap bounds the allocation at 2.6 million floats.
            if (count < 0 || count > 200000) throw new InvalidDataException("Isle surface tile count");
            t = new Tile { values = new float[count * 13] };
            for (int i = 0; i < t.values.Length; i++) t.values[i] = reader.ReadSingle();
        }
        Resources.UnloadAsset(asset);
        float[] v = t.values;
        for (int i = 0; i < v.Length; i += 13)
        {
            // Each triangle joins every bin its box touches. The box is padded by the same 0.002
            // that lookups allow.
            int y0 = Bin(v[i + 1] - .002f, key.y), y1 = Bin(v[i + 3] + .002f, key.y);
            int x0 = Bin(v[i] - .002f, key.x), x1 = Bin(v[i + 2] + .002f, key.x);
            for (int iy = y0; iy <= y1; iy++) for (int ix = x0; ix <= x1; ix++)
            {
                int bin = iy * 16 + ix;
                if (t.bins[bin] == null) t.bins[bin] = new List<int>();
                t.bins[bin].Add(i);
            }
        }
        // Eviction happens before insertion, so the count never exceeds TileLimit.
        if (tiles.Count >= TileLimit)
        {
            Vector2Int oldest = default; long age = long.MaxValue;
            foreach (var pair in tiles) if (pair.Value.used < age) { age = pair.Value.used; oldest = pair.Key; }
            tiles.Remove(oldest);
        }
        t.used = ++clock;
        return tiles[key] = t;
    }
    /// <summary>
    /// Returns the weights of corners 0 and 1 in plan. Corner 2 gets 1 - a - b. Triangles nearly
    /// flat in plan are rejected.
    /// </summary>
    private static bool Bary(float[] v, int i, double x, double z, out double a, out double b)
    {
        double x0 = v[i + 4], z0 = v[i + 6];
        double x1 = v[i + 7], z1 = v[i + 9];
        double x2 = v[i + 10], z2 = v[i + 12];
        double d = (z1 - z2) * (x0 - x2) + (x2 - x1) * (z0 - z2);
        if (Math.Abs(d) < 1e-9) { a = b = 0; return false; }
        a = ((z1 - z2) * (x - x2) + (x2 - x1) * (z - z2)) / d;
        b = ((z2 - z0) * (x - x2) + (x0 - x2) * (z - z2)) / d;
        return true;
    }
    private static double Height(float[] v, int i, double a, double b) { return a * v[i + 5] + b * v[i + 8] + (1 - a - b) * v[i + 11]; }
    public static float WorldHeight(float x, float z)
    {
        // FloorToInt sends negative coordinates to negative tiles; for example, x = -1 gives tile
        // -1.
        Vector2Int key = new Vector2Int(Mathf.FloorToInt(x / 128f), Mathf.FloorToInt(z / 128f));
        Tile t = Load(key);
        if (t == null) return float.NaN;
        List<int> triangles = t.bins[Bin(z, key.y) * 16 + Bin(x, key.x)];
        if (triangles == null) return float.NaN;
        float best = float.NegativeInfinity;
        float[] values = t.values;
        foreach (int i in triangles)
        {
            // The small tolerances let points on shared edges still hit a triangle.
            if (x < values[i] - .002f || z < values[i + 1] - .002f || x > values[i + 2] + .002f || z > values[i + 3] + .002f) continue;
            if (!Bary(values, i, x, z, out double a, out double b) || a < -2e-6 || b < -2e-6 || a + b > 1.000002) continue;
            best = Mathf.Max(best, (float)Height(values, i, a, b));
        }
        // Returns NaN when no triangle covers the point. Otherwise the highest covering triangle
        // wins.
        return float.NegativeInfinity == best ? float.NaN : best;
    }
    private static bool Clip(double start, double end, ref double lo, ref double hi)
    {
        double delta = end - start;
        if (Math.Abs(delta) < 1e-12) return start >= -2e-6;
        // Narrows [lo, hi] to where a weight moving linearly from start to end stays at or above
        // -2e-6. A constant weight passes only if it already does.
        double t = (-2e-6 - start) / delta;
        if (delta > 0) lo = Math.Max(lo, t); else hi = Math.Min(hi, t);
        return lo <= hi;
    }
    private static float Edge(float[] v, int i, Vector3 p, Vector3 q)
    {
        if (!Bary(v, i, p.x, p.z, out double a0, out double b0) || !Bary(v, i, q.x, q.z, out double a1, out double b1)) return 0;
        double lo = 0, hi = 1;
        if (!Clip(a0, a1, ref lo, ref hi) || !Clip(b0, b1, ref lo, ref hi) || !Clip(1 - a0 - b0, 1 - a1 - b1, ref lo, ref hi)) return 0;
        // Both the ground height and the segment height are linear along the segment, so the
        // largest gap lies at an end of the clipped piece.
        double p0 = Height(v, i, a0 + (a1 - a0) * lo, b0 + (b1 - b0) * lo) - (p.y + (q.y - p.y) * lo);
        double p1 = Height(v, i, a0 + (a1 - a0) * hi, b0 + (b1 - b0) * hi) - (p.y + (q.y - p.y) * hi);
        // The result can be negative when the segment is above ground. Callers take the max with
        // zero.
        return (float)Math.Max(p0, p1) + .025f;
    }
    private static float Interior(Vector3 p, Vector3 horizontal, Vector3 vertical, Vector3 q)
    {
        // Finds where q sits in the parallelogram from p along horizontal and vertical. Only
        // corners a, b and d are used, so the footprint must be a parallelogram.
        double det = (double)horizontal.x * vertical.z - (double)horizontal.z * vertical.x;
        if (Math.Abs(det) < 1e-9) return 0;
        double dx = q.x - p.x, dz = q.z - p.z;
        double u = (dx * vertical.z - dz * vertical.x) / det;
        double v = (horizontal.x * dz - horizontal.z * dx) / det;
        if (u < -1e-6 || u > 1.000001 || v < -1e-6 || v > 1.000001) return 0;
        return (float)(q.y - p.y - horizontal.y * u - vertical.y * v) + .025f;
    }
    // Lift needed for the rectangle to clear the ground: each edge is clipped against
    // every nearby triangle, and triangle corners inside the rectangle are sampled too.
    public static float RectangleLift(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        float minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
        float minZ = Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z)), maxZ = Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z));
        // Starting at 0 means no ground above the footprint returns 0, never a negative lift.
        float contact = 0;
        for (int iz = Mathf.FloorToInt(minZ / 128f); iz <= Mathf.FloorToInt(maxZ / 128f); iz++)
            for (int ix = Mathf.FloorToInt(minX / 128f); ix <= Mathf.FloorToInt(maxX / 128f); ix++)
            {
                Tile t = Load(new Vector2Int(ix, iz));
                if (t == null) continue;
                float[] v = t.values;
                for (int jz = Bin(minZ, iz); jz <= Bin(maxZ, iz); jz++)
                    for (int jx = Bin(minX, ix); jx <= Bin(maxX, ix); jx++)
                    {
                        List<int> tris = t.bins[jz * 16 + jx];
                        if (tris == null) continue;
                        foreach (int i in tris)
                        {
                            // This box test has no padding, unlike WorldHeight.
                            if (maxX < v[i] || maxZ < v[i + 1] || minX > v[i + 2] || minZ > v[i + 3]) continue;
                            contact = Mathf.Max(contact, Edge(v, i, a, b));
                            contact = Mathf.Max(contact, Edge(v, i, b, c));
                            contact = Mathf.Max(contact, Edge(v, i, c, d));
                            contact = Mathf.Max(contact, Edge(v, i, d, a));
                            // k steps through offsets 4, 7 and 10, the three triangle corners.
                            for (int k = 4; k <= 10; k += 3) contact = Mathf.Max(contact, Interior(a, b - a, d - a, new Vector3(v[i + k], v[i + k + 1], v[i + k + 2])));
                        }
                    }
            }
        return contact;
    }
    /// <summary>
    /// 256 lists of record offsets, one per 8 m bin; a list is null when its bin holds no triangle.
    /// </summary>
    private sealed class Tile { public float[] values; public readonly List<int>[] bins = new List<int>[16 * 16]; public long used; }
}
