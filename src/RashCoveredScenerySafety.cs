using System.Collections.Generic;
using UnityEngine;

public static class RashCoveredScenerySafety
{
    struct Span { public Vector3 a, b; public float width, height; }
    readonly static List<Span> spans = new();
    static RashCourse.Course cached;
    static KickstandMapDocument document;

    /// <summary>
    /// Only these model ids are ever kept out of covered sections.
    /// </summary>
    public static bool IsRock(int id)
    {
        return id is (>= 17 and <= 19) or (>= 22 and <= 28) or 307 or 316 or 324;
    }

    /// <summary>
    /// Applies only on Germany or switchback routes; spans are rebuilt when the course data or
    /// document object changes. Blocks within width + 4 + radius (radius clamped 1..8) of the span
    /// axis, from 3 below it to 1 above its clear height.
    /// </summary>
    public static bool Blocks(int id, Vector3 origin, float radius = 2)
    {
        if (!IsRock(id) || (!RashCourse.IsGermanyTest && !RashCourse.IsSwitchback)) return false;
        if (cached != RashCourse.Data || document != KickstandGermany2Map.ActiveDocument)
        {
            cached = RashCourse.Data; document = KickstandGermany2Map.ActiveDocument; spans.Clear();
            if (RashCourse.IsGermanyTest)
            {
                foreach (var cover in KickstandMapRuntime.Covers)
                    Add(cover.Start, cover.length, cover.wallLane, cover.clearHeight);
            }
            else
            {
                // 600 / 62.5 gives a wall width of 9.6.
                Add(RashTunnelWorld.TunnelBegin, 500, 600 / 62.5f, 10.5f);
                Add(RashTunnelWorld.GalleryBegin, 185, 600 / 62.5f, 10.5f);
            }
        }
        foreach (var span in spans)
        {
            Vector3 delta = span.b - span.a, local = origin - span.a;
            float denominator = delta.x * delta.x + delta.z * delta.z;
            // The floor on the denominator keeps a zero-length span from dividing by zero.
            float u = Mathf.Clamp01((local.x * delta.x + local.z * delta.z) / Mathf.Max(.01f, denominator));
            Vector3 axis = Vector3.Lerp(span.a, span.b, u);
            float limit = span.width + 4 + Mathf.Clamp(radius, 1, 8);
            if (new Vector2(origin.x - axis.x, origin.z - axis.z).sqrMagnitude < limit * limit && origin.y > axis.y - 3 && origin.y < axis.y + span.height + 1) return true;
        }
        return false;
    }

    static void Add(float start, float length, float width, float height)
    {
        // Chords are 8 units long; the last is cut at the span end, and a non-positive length adds
        // none.
        for (float a = start; a < start + length; a += 8) spans.Add(new Span { a = RashCourse.Point(a), b = RashCourse.Point(Mathf.Min(a + 8, start + length)), width = width, height = height });
    }
}
