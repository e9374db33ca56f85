using System.Collections.Generic;
using UnityEngine;

public static class KickstandMapRuntime
{
    public static readonly KickstandMapWorld Defaults = KickstandMapWorld.Baseline();

    public static IEnumerable<Cover> Covers
    {
        get
        {
            // A format-2 or later document is the only source of covers; the yield break keeps the
            // legacy course covers from being added on top of its structures. Deleted structures
            // are skipped.
            KickstandMapDocument d = KickstandGermany2Map.ActiveDocument;
            if (d != null && d.formatVersion >= 2)
            {
                foreach (KickstandMapDocument.StructureDefinition s in d.structures)
                {
                    if (!s.deleted)
                    {
                        yield return new Cover
                        {
                            Start = s.startDistance, length = s.length, gallery = s.kind == "avalanche-gallery",
                            wallLane = s.wallLane, clearHeight = s.clearHeight
                        };
                    }
                }
                yield break;
            }
            // Legacy covers carry no wall or clearance data, so every one gets the same wall lane
            // of 9.6 and clearance of 10.5.
            foreach (RashGermanyCourse.Cover c in RashGermanyCourse.Covers) yield return new Cover
            {
                Start = c.Start, length = c.length, gallery = c.gallery, wallLane = 9.6f, clearHeight = 10.5f
            };
        }
    }
    /// <summary>
    /// The range is open and widened by margin at both ends. Start 1000, length 200, margin 20
    /// counts as covered for 980 &lt; s &lt; 1220. It is false when there are no covers. Each call
    /// re-reads the active document.
    /// </summary>
    public static bool Covered(float s, float margin)
    {
        foreach (Cover c in Covers)
            if (s > c.Start - margin && s < c.Start + c.length + margin) return true;
        return false;
    }
    public struct Cover { public float Start, length, wallLane, clearHeight; public bool gallery; }
    /// <summary>
    /// Unity's bool check also treats destroyed objects as null. Edit mode cannot use the deferred
    /// Destroy, so it destroys immediately.
    /// </summary>
    public static void Release(Object value)
    {
        if (!value) return;
        if (Application.isPlaying) Object.Destroy(value);
        else Object.DestroyImmediate(value);
    }

    /// <summary>
    /// A null document gives null, not 3, so there is no master.
    /// </summary>
    public static bool Master => KickstandGermany2Map.ActiveDocument?.formatVersion == 3;
    public static float WorldFinish => Master ? KickstandGermany2Map.ActiveDocument.worldFinishDistance : RashCourse.FinishDistance;
    /// <summary>
    /// This caps drawing at 700 m past the current race finish. With a 35-mile master world
    /// (56345.04) and a 7-mile race (11283.408), it gives 11983.408.
    /// </summary>
    public static float VisibleEnd => Mathf.Min(WorldFinish, RashCourse.FinishDistance + 700f);
    public static KickstandMapWorld World => KickstandGermany2Map.Settings ?? Defaults;
}

[System.Serializable]
public sealed class KickstandMapWorld
{
    public Terrain terrain = new Terrain();
    public Forest forest = new Forest();
    public Mountains mountains = new Mountains();
    public Environment environment = new Environment();
    public Surface surface = new Surface();
    public Feature[] features = new Feature[0];

    public static KickstandMapWorld Baseline() => new KickstandMapWorld { features = new[] {
        new Feature { id = "feature/ski-lift", kind = "ski-lift", mile = 15.1f, lane = -85, count = 6, spacing = .05f, height = 12 },
        new Feature { id = "feature/overlook", kind = "overlook", mile = 20.92f, lane = 12, count = 10, spacing = .5f, height = 1.2f }
    } };

    /// <summary>
    /// Throws InvalidOperationException on the first failed rule. The null check must stay before
    /// FiniteFields and the range checks, which read every section.
    /// </summary>
    public void Validate()
    {
        Need(surface == null || (!float.IsNaN(surface.flagGirlLane) && !float.IsInfinity(surface.flagGirlLane) && surface.flagGirlLane >= 8 && surface.flagGirlLane <= 25), "Invalid flag girl roadside offset");
        Need(terrain != null && forest != null && mountains != null && environment != null && surface != null && features != null, "Missing world settings");
        // Runs before the range checks so a NaN or infinity is reported with its field name.
        // Comparisons against NaN are false and would only give a generic message.
        FiniteFields(this);
        // Only this exact grid is accepted. Other tile sizes, steps or radii are rejected rather
        // than clamped.
        Need(terrain.tileSize == 256 && terrain.sampleStep == 16 && terrain.tileRadius == 2, "Unsupported terrain grid");
        Need(terrain.roadSampleStep == 16 && terrain.beforeStart >= 0 && terrain.beforeStart <= 1000 && terrain.afterFinish >= 0 && terrain.afterFinish <= 1000, "Invalid terrain sampling");
        Need(terrain.buildingPadRadius >= 0 && terrain.buildingPadRadius <= 150 && terrain.padBlend > 0 && terrain.padBlend <= 300 && terrain.edgeEnd > terrain.edgeStart && terrain.edgeStart >= 0, "Invalid terrain blending");
        Need(terrain.farRoad > terrain.nearRoad && terrain.farRoad <= 750 && terrain.nearRoad >= 18, "Invalid terrain coverage");
        Need(terrain.coverBlend > 0 && terrain.coverInner >= 0 && terrain.coverFar > terrain.coverNear && terrain.galleryFar > terrain.galleryNear && terrain.castleOuter > terrain.castleInner && terrain.castleRoadFar > terrain.castleRoadNear, "Invalid terrain transitions");
        Need(Mathf.Abs(terrain.rollingBase) <= 100 && Mathf.Abs(terrain.rollingLarge) <= 150 && Mathf.Abs(terrain.rollingSmall) <= 100 && terrain.largeFrequency > 0 && terrain.smallFrequency > 0, "Invalid rolling terrain");
        // Forest coverage may not reach beyond terrain coverage, since trees need ground under
        // them.
        Need(forest.attemptsPerTile >= 0 && forest.attemptsPerTile <= 40 && forest.heightMin > 0 && forest.heightRange >= 0 && forest.heightMin + forest.heightRange <= 60 && forest.nearRoad >= 22 && forest.farRoad > forest.nearRoad && forest.farRoad <= terrain.farRoad, "Invalid forest");
        Need(mountains.count >= 0 && mountains.count <= 32 && mountains.radiusPadding >= 1000 && mountains.width > 0 && mountains.height > 0, "Invalid mountains");
        Need(environment.cloudMin >= 0 && environment.cloudMax <= 1 && environment.cloudMax >= environment.cloudMin && environment.cloudDrift >= 0 && environment.cloudDrift <= 2 && environment.cloudEvolution >= 0 && environment.cloudEvolution <= 1 && environment.shadowStrength >= 0 && environment.shadowStrength <= 2, "Invalid weather");
        Need(environment.fog.x >= 0 && environment.fog.y > environment.fog.x && environment.fog.z >= 0 && environment.fog.z <= 1, "Invalid fog");
        Need(surface.iceLength > 0 && surface.iceLength <= 20 && surface.iceWidth > 0 && surface.iceWidth <= 10 && surface.iceRadius > 0 && surface.iceRadius <= 5 && surface.intersectionWarningDistance >= 20 && surface.intersectionWarningDistance <= 200, "Invalid surface settings");
        var ids = new HashSet<string>(); var kinds = new HashSet<string>();
        foreach (Feature f in features)
        {
            Need(f != null && ids.Add(f.id) && kinds.Add(f.kind) && !string.IsNullOrEmpty(f.id) && (f.kind == "ski-lift" || f.kind == "overlook"), "Invalid feature ID/type");
            // Mile runs from 0 to 36 and tier from 1 to 5. Each feature needs 2 to 16 items,
            // spacing in (0, 1] and height in (0, 30].
            Need(f.minimumTier >= 1 && f.minimumTier <= 5 && f.mile >= 0 && f.mile <= 36 && Mathf.Abs(f.lane) <= 400 && f.count >= 2 && f.count <= 16 && f.spacing > 0 && f.spacing <= 1 && f.height > 0 && f.height <= 30, "Invalid feature placement");
        }
        // Rejects null or empty paths, parent steps and drive or scheme separators, so each
        // resource path stays relative.
        foreach (string p in ResourcePaths()) Need(!string.IsNullOrEmpty(p) && !p.Contains("..") && !p.Contains(":"), "Invalid world resource path");
    }
    public System.Collections.Generic.IEnumerable<string> ResourcePaths()
    {
        yield return terrain.shader;
        yield return environment.skyShader;
        yield return environment.cloudShader;
        yield return surface.snowShader;
        yield return surface.iceShader;
        yield return surface.roadTexture;
    }
    /// <summary>
    /// Walks public fields by reflection, recursing into arrays and non-primitive, non-string
    /// values. The components of Vector2, Vector4 and Color fields such as fog are checked too.
    /// Null branches are skipped.
    /// </summary>
    static void FiniteFields(object o)
    {
        if (o == null) return;
        foreach (System.Reflection.FieldInfo f in o.GetType().GetFields())
        {
            object value = f.GetValue(o);
            if (value is float n) Need(!float.IsNaN(n) && !float.IsInfinity(n), "Non-finite world value: " + f.Name);
            else if (value is System.Array a) foreach (object item in a) FiniteFields(item);
            else if (value != null && !(value is string) && !value.GetType().IsPrimitive) FiniteFields(value);
        }
    }
    static void Need(bool ok, string text) { if (!ok) throw new System.InvalidOperationException(text); }

    [System.Serializable]
    public sealed class Terrain
    {
        public bool sealRoadApron;
        public string shader = "Remaster/GermanyTest/Terrain";
        public int tileSize = 256, sampleStep = 16, tileRadius = 2;
        public float roadSampleStep = 16, beforeStart = 600, afterFinish = 650, buildingPadRadius = 45;
        public float padBlend = 100, edgeStart = 24, edgeEnd = 150;
        public float rollingBase = 15, rollingLarge = 36, rollingSmall = 12, largeFrequency = .0017f, smallFrequency = .007f;
        public Vector2 largeOffset = new Vector2(70,17), smallOffset = new Vector2(3,0);
        public float surfaceOffset = -.1f;
        public float nearRoad = 21, farRoad = 680, tunnelRise = 52, galleryRise = 75, galleryDrop = 55;
        public float coverBlend = 100, coverInner = 30, coverNear = 10, coverFar = 55, galleryNear = 11, galleryFar = 100;
        public float castleInner = 95, castleOuter = 240, castleRoadNear = 22, castleRoadFar = 60;
    }
    [System.Serializable]
    public sealed class Forest
    {
        public int seed = 192861, attemptsPerTile = 20;
        public float nearRoad = 42, farRoad = 600, heightMin = 8, heightRange = 13, padMargin = 5;
    }
    [System.Serializable]
    public sealed class Mountains
    {
        public int count = 24;
        public float radiusPadding = 2600, baseY = -350, width = 2200, widthVariation = 380, height = 950, heightVariation = 230;
    }
    [System.Serializable]
    public sealed class Environment
    {
        public string skyShader = "Remaster/GermanyTest/Sky", cloudShader = "Remaster/BrazilTest/Cloud";
        public bool randomizeWeather = true;
        public int weatherSeed = 20261111;
        public float cloudMin = 0, cloudMax = 1, cloudDrift = .4f, cloudEvolution = .035f, shadowStrength = 1;
        public Vector4 fog = new Vector4(200, 1600, .7f, 0);
        public Color fogColor = new Color(.69f, .75f, .8f, 1);
    }
    [System.Serializable]
    public sealed class Surface
    {
        public string snowShader = "Remaster/GermanyDev/RoadSnow", iceShader = "Remaster/GermanyDev/Ice", roadTexture = "Remaster/Roads/germany";
        public float flagGirlLane = 10.125f;
        public float iceLength = 6, iceWidth = 3.6f, iceRadius = 1.6f, intersectionWarningDistance = 91.44f;
    }
    [System.Serializable]
    public sealed class Feature
    {
        public string id, kind;
        public int count;
        public float mile, lane, spacing, height;
        public bool deleted;
        public int minimumTier = 3;
    }
}
