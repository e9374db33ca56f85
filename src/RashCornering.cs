using System;
using UnityEngine;

public static class RashCornering
{
    static RashBikeCatalog.Stats stock;
    /// <summary>
    /// Picks the catalog bike (types 0–14) whose engine-derived speed is closest to the campaign
    /// top speed for this id, then swaps in the campaign front tuning.
    /// </summary>
    public static RashBikeCatalog.Stats StatsForPerformance(int id)
    {
        // Ids below 0 share slot 0 and ids above 19 share slot 19, so whichever is asked first
        // fills that slot for all of them.
        int index = Mathf.Clamp(id, 0, 19);
        if (performanceStats[index] != null)
            return performanceStats[index];
        float speed = RashCampaignRules.Top(Mathf.Max(1, id), false);
        float best = float.MaxValue;
        int bestType = 0;
        for (int i = 0; i < 15; i++)
        {
            float candidate = Mathf.Abs(RashBikeCatalog.Get(i).engine[7 + RashBikeCatalog.Get(i).engine[0]] * 58f / 12100f + RashBikeCatalog.TopSpeedBonus - speed);
            if (candidate < best) { best = candidate; bestType = i; }
        }
        RashBikeCatalog.Stats stats = RashBikeCatalog.Build(bestType, 0);
        RashCampaignRules.Engine tuning = RashCampaignRules.Performance(Mathf.Max(1, id));
        // Cloned so the cached stats never share the tuning's array.
        stats.Engine = (int[])tuning.front.Clone();
        return performanceStats[index] = stats;
    }
    static readonly RashBikeCatalog.Stats[] performanceStats = new RashBikeCatalog.Stats[20];
    public static RashBikeCatalog.Stats Stock => stock ?? (stock = RashBikeCatalog.Build(0, 0));
    /// <summary>
    /// Linear in speed: at speed 10 the base factor is 3.4 + 0.9 = 4.3, before steering, grip and
    /// roll scaling.
    /// </summary>
    public static float Authority(float speed, RashBikeCatalog.Stats stats, float grip)
    {
        return (3.4f + speed * .09f) * stats.Steering * grip * RashPrototype.SteeringRoll(speed);
    }
    /// <summary>
    /// Grows with the square of speed and keeps the sign of the curvature.
    /// </summary>
    public static float Drift(float speed, float curvature, RashBikeCatalog.Stats stats)
    {
        return curvature * speed * speed * .45f * stats.Slip;
    }
    public static float LateralStep(float dt, float speed, float input, float curvature, RashBikeCatalog.Stats stats, float grip)
    {
        return dt * (Mathf.Clamp(input, -1, 1) * Authority(speed, stats, grip) - Drift(speed, curvature, stats));
    }
    /// <summary>
    /// Positive root of slip·v² − linear·v − constant = 0, the speed where drift equals steeringUse
    /// of the steering grant. Steering 1, grip 1, Slip 1 and curvature .01 give about 32.2. Grip is
    /// floored at .1.
    /// </summary>
    public static float SafeSpeed(float curvature, RashBikeCatalog.Stats stats, float grip, float steeringUse = .74f)
    {
        float slip = Mathf.Abs(curvature) * .45f * stats.Slip;
        // Near-straight road returns the same cap that bounds the result below.
        if (slip < .00001f) return 94.7619f;
        float grant = stats.Steering * Mathf.Max(.1f, grip) * steeringUse;
        float linear = .09f * grant;
        float constant = 3.4f * grant;
        return Mathf.Min(94.7619f, (linear + Mathf.Sqrt(linear * linear + 4 * slip * constant)) / (2 * slip));
    }
    /// <summary>
    /// Samples every 4 units up to reach and keeps the lowest speed from which braking at rate look
    /// still meets each sample's safe speed; speed·braking is the distance covered before braking
    /// starts.
    /// </summary>
    public static float ApproachSpeed(float distance, float speed, Func<float, float> curvature, RashBikeCatalog.Stats stats, float grip, bool competitive = false, float lane = 0)
    {
        float look = competitive ? 40 : 24;
        float braking = competitive ? .12f : .22f;
        float result = 94.7619f;
        // Non-competitive at speed 40: 1600/48 + 24 + 30 ≈ 87 units ahead, held within 60..220.
        float reach = competitive ? Mathf.Clamp(speed * speed / 80f + speed * .35f + 24f, 60, 220) : Mathf.Clamp(speed * speed / 48f + speed * .6f + 30f, 60, 220);
        for (float a = 0; a <= reach; a += 4)
        {
            float safe = competitive ? LabCornerSpeed(distance + a, curvature(distance + a), lane, stats, grip) : SafeSpeed(curvature(distance + a), stats, grip);
            result = Mathf.Min(result, Mathf.Sqrt(safe * safe + 2 * look * Mathf.Max(0, a - speed * braking)));
        }
        return result;
    }

    /// <summary>
    /// Bisects between the normal safe speed and 18% above it for the fastest speed whose unmet
    /// drift, spread over the rest of the bend, stays within the lateral travel. Never below
    /// min(MaxSpeed, normal safe speed).
    /// </summary>
    public static float LabCornerSpeed(float distance, float curvature, float lane, RashBikeCatalog.Stats stats, float grip)
    {
        float normalSafe = SafeSpeed(curvature, stats, grip, .96f);
        if (Mathf.Abs(curvature) < .0004f) return normalSafe;

        RashCurveLab.Bend bend = RashCurveLab.Active ? RashCurveLab.Section(distance) : null;
        // Bend positions carry the same 18-unit offset as RashCourse.Distance; before a lab bend
        // starts, the normal limit applies.
        if (RashCurveLab.Active && (bend == null || distance < RashRaceState.StartDistance + bend.start)) return normalSafe;
        float core = Mathf.Clamp(6.934375f + Mathf.Sign(curvature) * lane, 0, 3);
        float remaining = bend != null ? Mathf.Max(24, RashRaceState.StartDistance + bend.end - distance) : RoadBendRemaining(distance);
        if (remaining < 0) return normalSafe;
        float lateralTravel = core * 0.55f;
        float low = Mathf.Min(stats.MaxSpeed, normalSafe), high = Mathf.Min(stats.MaxSpeed, normalSafe * 1.18f);
        // Nine halvings narrow the window to 1/512 of its width.
        for (int iteration = 0; iteration < 9; ++iteration)
        {
            float speed = (low + high) * .5f;
            float tangential = Mathf.Max(0, Mathf.Abs(Drift(speed, curvature, stats)) - Authority(speed, stats, grip));
            bool scrapes = tangential * remaining / Mathf.Max(1, speed) <= lateralTravel;
            if (scrapes) low = speed; else high = speed;
        }
        return low;
    }

    /// <summary>
    /// Returns -1 with no route features, before the first bend or past the end of the bend in
    /// force; otherwise at least 24. The binary search needs routeFeatures ordered by mile.
    /// </summary>
    static float RoadBendRemaining(float distance)
    {
        var document = KickstandGermany2Map.ActiveDocument;
        if (document?.routeFeatures == null) return -1;
        // The bend list is rebuilt only when the active document object changes.
        if (!ReferenceEquals(cachedDocument, document))
        {
            cachedDocument = document;
            var list = new System.Collections.Generic.List<KickstandMapDocument.RouteFeature>();
            foreach (var feature in document.routeFeatures)
                if (feature.radius > 0 && feature.length > 0) list.Add(feature);
            cachedBends = list.ToArray();
        }
        float mile = (distance - RashRaceState.StartDistance) / RashRaceState.UnitsPerMile;
        // Binary search for the last bend starting at or before this milepost.
        int lo = 0, hi = cachedBends.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (cachedBends[mid].mile <= mile) lo = mid + 1; else hi = mid - 1;
        }
        if (hi < 0) return -1;
        float end = RashRaceState.StartDistance + cachedBends[hi].mile * RashRaceState.UnitsPerMile + cachedBends[hi].length;
        if (end < distance) return -1;
        return Mathf.Max(24, end - distance);
    }
    static KickstandMapDocument cachedDocument;
    static KickstandMapDocument.RouteFeature[] cachedBends;

    /// <summary>
    /// Feeds forward the drift and adds 1.2 per unit of lane error; authority is floored at .05 so
    /// a near-zero value cannot blow up the ratio before clamping.
    /// </summary>
    public static float AutoSteer(float lane, float target, float speed, float curvature, RashBikeCatalog.Stats stats, float grip)
    {
        float required = Drift(speed, curvature, stats) + (target - lane) * 1.2f;
        return Mathf.Clamp(required / Mathf.Max(.05f, Authority(speed, stats, grip)), -1, 1);
    }
}
