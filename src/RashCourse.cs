using System;
using System.Collections.Generic;
using UnityEngine;

// Course centerline built from turn and height data; heading accumulates turn * 0.09 degrees.
public static class RashCourse
{
    [Serializable] public class Junction { public int start, end; }
    [Serializable] public class Placement { public int nativeDistance, model, side, lateral; public float scale;
        public bool flip; public float yawOffset; public float editorScale = 1f; }
    [Serializable] public class Model { public int id, width, height, pivotX, pivotY, kind, nativeProp, sound, hitProp;
        public string category; public bool hitMatched; }
    [Serializable] public class Prop { public int nativeDistance, type, lateral; public bool person; }
    [Serializable] public class Course { public string country, romSha256, assetRoot; public int countryIndex, musicSequence; public float miles; public int[] skyColor; public int level, nativeStart, nativeFinish;
        public int[] turn, height, rawTurn; public Junction[] junctions; public Placement[] placements; public Model[] models; public Prop[] roadProps; public Prop[] roadActors; }
    public static Course Data { get; private set; }
    public static int CountryIndex { get; private set; } = -1;
    public static int Level { get; private set; } = 1;
    public static float UnitsPerNative { get; private set; }
    public static bool IsOriginalTest { get; private set; }
    public static bool IsSwitchback { get; private set; }
    public static bool IsGermanyTest { get; private set; }
    public static bool GeographicRoute => IsSwitchback || KickstandIsleOfMan.IsActive;
    public static float HalfWidth(float distance) { return KickstandIsleOfMan.IsActive ? KickstandIsleOfMan.HalfWidth(distance) : RashRaceState.RoadWidth * .5f; }
    public static string AssetRoot => string.IsNullOrEmpty(Data.assetRoot) ? "Course" : Data.assetRoot;
    /// <summary>
    /// Isle of Man end distances come first, then a format-3 document's own finish, else the
    /// level's miles. Level 1 at 6 miles gives 18 + 6 × 1609.344 ≈ 9674.
    /// </summary>
    public static float FinishDistance
    {
        get
        {
            if (KickstandIsleOfMan.IsActive) return RashRaceState.StartDistance + KickstandIsleOfMan.Data.ends[Level - 1];
            if (KickstandGermany2Map.ActiveDocument?.formatVersion == 3) return KickstandGermany2Map.ActiveDocument.race.finishDistance;
            return RashRaceState.StartDistance + (IsOriginalTest || IsSwitchback ? Data.miles : RashCountryCatalog.Get(CountryIndex).miles[Level - 1]) * RashRaceState.UnitsPerMile;
        }
    }
    public static void Initialize() { if (Data == null) Select(0, 1); }
    /// <summary>
    /// Returns false when every input shaping the course matches the last build, true after a
    /// rebuild. Level is clamped to 1..5, and the mode flags set before the check change even on an
    /// early return.
    /// </summary>
    public static bool Select(int countryIndex, int level = 1)
    {
        level = Mathf.Clamp(level, 1, 5);
        KickstandIsleOfMan.Active = countryIndex == 1;
        bool isle = KickstandIsleOfMan.Active;
        if (countryIndex == 2 && !RashCurveLab.Active)
        {
            if (KickstandGermany2Map.PendingDocument == null && !KickstandGermany2Map.ForceGeneratorComparison)
                KickstandGermany2Map.SelectAlpine(true);
            RashSwitchbackCourse.Active = RashGermanyCourse.Active = true; RashGermanyCourse.Variant = 2; RashGermanyCourse.Tier = level; KickstandGermany2Map.SavedDataRequested = true;
        }
        else if (countryIndex != 2 && !RashCurveLab.Active)
        {
            RashSwitchbackCourse.Active = RashGermanyCourse.Active = false;
            KickstandGermany2Map.SelectAlpine(false);
        }
        bool switchback = RashSwitchbackCourse.Active && countryIndex == 2;
        bool germanyRoute = switchback && RashGermanyCourse.Variant == 2;
        bool germanyMapData = germanyRoute && KickstandGermany2Map.SavedDataRequested && RashGermanyCourse.Active && RashGermanyCourse.Variant == 2;
        bool germanyTest = switchback && RashGermanyCourse.Active;
        bool originalTest = countryIndex == 0;
        RashBrazilTestWorld.Active = originalTest;
        // Map revision is compared only for Germany variant 2, and the variant only when
        // germanyTest.
        if (Data != null && selectedIsle == isle && selectedCurveLab == RashCurveLab.Active && CountryIndex == countryIndex && Level == level && IsOriginalTest == originalTest && IsSwitchback == switchback && IsGermanyTest == germanyTest && selectedMapData == germanyMapData
            && (!switchback || RashGermanyCourse.Variant != 2 || selectedMapRevision == KickstandGermany2Map.LoadRevision)
            && (!germanyTest || selectedGermanyVariant == RashGermanyCourse.Variant)) return false;

        var entry = RashCountryCatalog.Get(countryIndex);
        string key = level == 1 ? countryIndex == 0 ? "Course/brazil_level1" : "Countries/" + entry.key + "/level1" : (countryIndex == 0 ? "Course" : "Countries/" + entry.key) + "/level" + level;
        // Country 0 always starts from the level 1 asset; the level reaches
        // RashOriginalBrazilCourse.Build instead.
        if (originalTest) key = "Course/brazil_level1";
        var json = Resources.Load<TextAsset>("RoadRash3/" + key);
        if (!json) throw new InvalidOperationException("Original country Level 1 course asset missing");
        Data = JsonUtility.FromJson<Course>(json.text);
        if (originalTest) Data = RashOriginalBrazilCourse.Build(Data, level);
        KickstandGermany2Map.ClearActive();
        if (switchback) Data = KickstandGermany2Map.Resolve(Data, level);
        if (isle) Data = KickstandIsleOfMan.Build(Data, level);
        // Keep a single placement of model 327, adding one if the course has the model but none placed.
        if (countryIndex == 4)
        {
            var kept = new List<Placement>();
            bool marker = false;
            foreach (var placement in Data.placements)
            {
                if (placement.model == 327) { if (marker) continue; marker = true; }
                kept.Add(placement);
            }
            if (!marker && Array.Exists(Data.models, m => m.id == 327))
                kept.Add(new Placement { nativeDistance = Data.nativeStart + (Data.nativeFinish - Data.nativeStart) * 3 / 5, model = 327, side = -1, lateral = 850, scale = 1 });
            Data.placements = kept.ToArray();
        }
        // Recorded only after a successful build, so if loading throws these still differ and the
        // next Select reloads instead of returning early.
        IsOriginalTest = originalTest; IsSwitchback = switchback; IsGermanyTest = germanyTest;
        selectedGermanyVariant = RashGermanyCourse.Variant;
        selectedMapData = germanyMapData;
        selectedMapRevision = KickstandGermany2Map.LoadRevision;
        RashBrazilTestWorld.Active = originalTest; CountryIndex = countryIndex; Level = level;
        selectedIsle = isle; selectedCurveLab = RashCurveLab.Active;
        // FinishDistance reads CountryIndex and Level, so this must follow their assignment. Six
        // miles over 2000 native steps gives about 4.83 units per step. The Master branch needs an
        // active document.
        UnitsPerNative = isle ? KickstandIsleOfMan.Data.step : (KickstandMapRuntime.Master ? KickstandGermany2Map.ActiveDocument.road.unitsPerNative : (FinishDistance - RashRaceState.StartDistance) / (Data.nativeFinish - Data.nativeStart));

        centers = new Vector3[Data.turn.Length];
        angles = new float[centers.Length];
        // Heading integrates the averaged turn of neighbouring stations (turn 10 and 10 adds 0.9
        // degrees), and each step moves along the mid-step heading, with 0 as +z. Station
        // nativeStart stays at the origin, which is distance 18.
        for (int i = Data.nativeStart + 1; i < centers.Length; i++)
        {
            float radians = (Data.turn[i - 1] + Data.turn[i]) * .5f * DegreesPerTurn * Mathf.Deg2Rad;
            angles[i] = angles[i - 1] + radians;
            float heading = (angles[i - 1] + angles[i]) * .5f;
            centers[i] = centers[i - 1] + new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading)) * UnitsPerNative;
            // Each height unit is a grade of .002, so height 50 rises .1 per unit travelled.
            centers[i].y = centers[i - 1].y + (Data.height[i - 1] + Data.height[i]) * .5f * GradePerHill * UnitsPerNative;
        }
        // Stations before the start run straight back along −z with zero heading.
        for (int i = Data.nativeStart - 1; i >= 0; i--)
        {
            angles[i] = 0;
            centers[i] = centers[i + 1] - Vector3.forward * UnitsPerNative;
            centers[i].y = centers[i + 1].y - (Data.height[i + 1] + Data.height[i]) * .5f * GradePerHill * UnitsPerNative;
        }
        if (isle) KickstandIsleOfMan.Project(centers, angles);
        // Each junction is marked at the distance of its native midpoint.
        Intersections = new float[Data.junctions.Length];
        for (int i = 0; i < Intersections.Length; i++)
            Intersections[i] = Distance((Data.junctions[i].start + Data.junctions[i].end) * .5f);
        return true;
    }
    /// <summary>
    /// Native nativeStart maps to distance 18; Index is the inverse.
    /// </summary>
    public static float Distance(float native) { return RashRaceState.StartDistance + (native - Data.nativeStart) * UnitsPerNative; }
    static float Index(float distance) { return Data.nativeStart + (distance - RashRaceState.StartDistance) / UnitsPerNative; }
    public static Model FindModel(int id) { return Array.Find(Data.models, m => m.id == id); }
    public static float Heading(float distance)
    {
        if (Data == null) return 0;
        // Clamped to the stored stations, so past either end the end heading holds.
        float p = Mathf.Clamp(Index(distance), 0, angles.Length - 1); int i = Mathf.FloorToInt(p);
        return Mathf.Lerp(angles[i], angles[Mathf.Min(i + 1, angles.Length - 1)], p - i) * Mathf.Rad2Deg;
    }
    public static Vector3 Point(float distance, float lane = 0)
    {
        CrossSection(distance, out Vector3 center, out Vector3 right);
        return center + right * lane;
    }
    /// <summary>
    /// Right is the heading turned 90 degrees clockwise seen from above: heading 0 gives +x.
    /// Without data the road is a straight line along z.
    /// </summary>
    internal static void CrossSection(float distance, out Vector3 center, out Vector3 right)
    {
        if (Data == null) { center = new Vector3(0, 0, distance); right = Vector3.right; return; }
        float p = Index(distance), b = Mathf.Clamp(p, 0, centers.Length - 1); int i = Mathf.FloorToInt(b);
        center = Vector3.Lerp(centers[i], centers[Mathf.Min(i + 1, centers.Length - 1)], b - i);
        // Beyond the stored stations, extrapolate along the heading.
        float heading = Heading(distance) * Mathf.Deg2Rad, s = Mathf.Sin(heading), c = Mathf.Cos(heading);
        if (p != b) center += new Vector3(s, 0, c) * (p - b) * UnitsPerNative;
        right = new Vector3(c, 0, -s);
    }
    public static float Center(float distance) { return Point(distance).x; }
    public static float Elevation(float distance) { return Point(distance).y; }
    public static float Curvature(float distance)
    {
        if (KickstandIsleOfMan.IsActive) return KickstandIsleOfMan.Curvature(distance);
        if (Data == null) return 0;
        // Radians per unit distance: turn 100 is 9 degrees per station, divided by UnitsPerNative.
        float p = Mathf.Clamp(Index(distance), 0, Data.turn.Length - 1); int i = Mathf.FloorToInt(p);
        return Mathf.Lerp(Data.turn[i], Data.turn[Mathf.Min(i + 1, Data.turn.Length - 1)], p - i) * DegreesPerTurn * Mathf.Deg2Rad / UnitsPerNative;
    }
    /// <summary>
    /// Strict comparison: a point exactly margin away is not near.
    /// </summary>
    public static bool NearIntersection(float z, float margin = 14)
    {
        foreach (float distance in Intersections)
            if (Mathf.Abs(z - distance) < margin) return true;
        return false;
    }
    public static float[] Intersections = new float[0];

    const float DegreesPerTurn = .09f;
    const float GradePerHill = .002f;
    static Vector3[] centers;
    static float[] angles;
    static int selectedGermanyVariant;
    static bool selectedCurveLab, selectedIsle;
    static bool selectedMapData;
    static int selectedMapRevision;
}
