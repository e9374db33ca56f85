using System.Collections.Generic;
using UnityEngine;

public static class RashSwitchbackCourse
{
    public struct Bend
    {
        public float start, length, radius, sign;
        /// <summary>
        /// The 12 extra units are Curvature's entry and exit ramps, which add 12/r of turn, so
        /// every bend totals 180 degrees. Radius 100 gives a length of about 326.2.
        /// </summary>
        public Bend(float s, float r, float direction) { start = s; radius = r; sign = direction; length = Mathf.PI * r + 12f; }
    }

    public static bool Active;
    public static readonly Bend[] Bends = MakeBends();
    public const float TunnelLength = 500f, GalleryLength = 185f;
    public static float HairpinLength => Bends[Bends.Length - 1].start + Bends[Bends.Length - 1].length + 260f;
    public static float TunnelStart => HairpinLength + 60f;
    public static float GalleryStart => TunnelStart + TunnelLength + 40f;
    public static float Length => GalleryStart + GalleryLength + 160f;

    static Bend[] MakeBends()
    {
        float cursor = 240f;
        List<Bend> bends = new List<Bend>();
        int index = 0;
        foreach (float radius in new float[] { 100f, 70f, 45f, 30f, 45f, 70f })
        {
            // Directions alternate, so consecutive hairpins turn opposite ways.
            Bend bend = new Bend(cursor, radius, index++ % 2 == 0 ? 1f : -1f);
            bends.Add(bend);
            // Bends are separated by 230 straight units, so they never overlap. The second bend
            // starts near 240 + 326.2 + 230 = 796.2.
            cursor += bend.length + 230f;
        }
        return bends.ToArray();
    }

    /// <summary>
    /// Clears the flag at play start, even when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() => Active = false;

    public static float Curvature(float s)
    {
        foreach (Bend bend in Bends)
            if (s >= bend.start && s <= bend.start + bend.length)
            {
                float into = s - bend.start;
                // Curvature rises linearly from zero over the first 12 units of a bend and falls
                // back over the last 12.
                return bend.sign / bend.radius * Mathf.Min(1f, Mathf.Min(into / 12f, (bend.length - into) / 12f));
            }

        if (s >= TunnelStart && s <= TunnelStart + TunnelLength) return 0.00065f;
        if (s >= GalleryStart && s <= GalleryStart + GalleryLength) return -0.0011f;
        return 0;
    }

    public static float Elevation(float s)
    {
        if (s > HairpinLength)
            return 18f + Mathf.SmoothStep(0, 1, Mathf.Clamp01((s - HairpinLength) / (Length - HairpinLength))) * 9f;
        float t = Mathf.Clamp01(s / HairpinLength);
        // Both branches give 18 at HairpinLength. The ripple is scaled by sin(πt), so it vanishes
        // at both ends.
        return 18f + 90f * Mathf.Pow(Mathf.Sin(Mathf.PI * t), 2) + 5f * Mathf.Sin(s * 0.008f) * Mathf.Sin(Mathf.PI * t);
    }

    public static RashCourse.Course Build(RashCourse.Course source)
    {
        if (RashCurveLab.Active) return RashCurveLab.Load(source);
        if (RashGermanyCourse.Active) return RashGermanyCourse.Build(source);
        // Rounding up keeps step at 2 units per row or less. Rows before 64 lie at negative s,
        // which gives a flat, straight lead-in.
        int content = 64 + Mathf.CeilToInt(Length / 2);
        float step = Length / (content - 64);
        RashCourse.Course course = new RashCourse.Course
        {
            country = "SWITCHBACK BRAKE TEST", countryIndex = 2, level = 1,
            assetRoot = source.assetRoot, models = source.models, musicSequence = source.musicSequence,
            skyColor = source.skyColor, miles = Length / RashRaceState.UnitsPerMile,
            nativeStart = 64, nativeFinish = content, romSha256 = "kickstand-switchback-tunnel-lab-v2"
        };
        int rows = content + 320; course.turn = new int[rows]; course.rawTurn = new int[rows]; course.height = new int[rows];
        float carry = 0;
        for (int row = 0; row < rows; row++)
        {
            float s = (row - 64) * step;
            // Converts radians per row into 0.09-degree units. Carry holds the rounding remainder
            // so no heading is lost in total. Radius 100 with step 2 gives 12.73, which is stored
            // as 13 with a carry of -0.27.
            float desired = Curvature(s) * step * Mathf.Rad2Deg / 0.09f + carry;
            course.rawTurn[row] = course.turn[row] = Mathf.RoundToInt(desired);
            carry = desired - course.turn[row];
            // Central difference over a 2-unit window, expressed in steps of 0.004.
            course.height[row] = Mathf.RoundToInt((Elevation(s + 1f) - Elevation(s - 1f)) / 0.004f);
        }
        course.junctions = new RashCourse.Junction[0];
        course.roadProps = new RashCourse.Prop[0];
        course.roadActors = new RashCourse.Prop[0];
        List<RashCourse.Placement> places = new List<RashCourse.Placement>();
        System.Action<int, float, float, bool> add = (id, s, lane, flip) =>
        {
            // Placements whose model id is not in source.models are dropped silently.
            if (System.Array.Find(course.models, m => m.id == id) == null) return;
            places.Add(new RashCourse.Placement
            {
                model = id, nativeDistance = 64 + Mathf.RoundToInt(s / step),
                side = lane < 0 ? -1 : 1, lateral = Mathf.RoundToInt(Mathf.Abs(lane) * 512f / 15.46875f),
                scale = 1.2f, flip = flip
            });
        };
        foreach (Bend bend in Bends)
        {
            add(171, bend.start - 95f, -11f, bend.sign < 0);
            add(181, bend.start - 45f, 11f, false);
            for (float s = bend.start; s < bend.start + bend.length; s += 22f) { add(117, s, -11f, false); add(117, s, 11f, false); }
            for (int i = 0; i < 6; i++) add(308 + i % 4, bend.start + i * bend.length / 6f, -bend.sign * 15f, false);
        }
        course.placements = places.ToArray();
        return course;
    }
}
