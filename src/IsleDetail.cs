using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class KickstandIsleDetail : MonoBehaviour
{
    [Serializable]
    public class Crossing
    {
        public float distance;
        public float minLane;
        public float laneStep;
        public int rows;
        public float[] heights;
        public float[] offsets;
        public float negativeEnd;
        public float positiveEnd;
    }

    private static float[] heights;
    private static float groundStep;
    private static float minLane;
    private static float laneStep;
    private static int rows;
    private static int lanes;

    public static UnityEngine.Vector3 GroundPosition(float distance, float lane)
    {
        UnityEngine.Vector3 point = RashCourse.Point(distance, lane);
        // Points on the road surface keep the course height. The ground grid applies only beyond
        // the road's half-width.
        if (!KickstandIsleOfMan.IsActive || Mathf.Abs(lane) <= RashCourse.HalfWidth(distance)) return point;
        LoadGround();
        // Course distance runs 18 m ahead of route distance; route 0 is course 18. Every lookup
        // into isle data subtracts 18, and every data distance placed on the course adds it.
        float local = distance - 18f;
        if (local < 0f || local > KickstandIsleOfMan.Data.length)
            local = Mathf.Repeat(local, KickstandIsleOfMan.Data.length);
        float row = Mathf.Clamp(local / groundStep, 0f, rows - 1);
        float column = Mathf.Clamp((lane - minLane) / laneStep, 0, lanes - 1);
        int row0 = Mathf.FloorToInt(row), row1 = Mathf.Min(row0 + 1, rows - 1);
        int column0 = Mathf.FloorToInt(column), column1 = Mathf.Min(column0 + 1, lanes - 1);
        // Bilinear blend over a row-major grid of rows × lanes.
        float lowerRow = Mathf.Lerp(heights[row0 * lanes + column0], heights[row0 * lanes + column1], column - column0);
        float upperRow = Mathf.Lerp(heights[row1 * lanes + column0], heights[row1 * lanes + column1], column - column0);
        // The point sits 0.1 m above the sampled ground.
        point.y += Mathf.Lerp(lowerRow, upperRow, row - row0) + 0.1f;
        point.y = KickstandIsleVillage.WalkHeight(distance, lane, point.y);
        return point;
    }

    public static UnityEngine.Vector3 CrossingPosition(float distance, float lane)
    {
        UnityEngine.Vector3 point = RashCourse.Point(distance, lane);
        if (!KickstandIsleOfMan.IsActive || Mathf.Abs(lane) <= RashCourse.HalfWidth(distance)) return point;
        // Only crossings within 10 m of route distance count, and the closest one wins.
        Crossing nearest = null; float best = 10f;
        foreach (var crossing in Data.crossings)
        {
            float delta = Mathf.Abs(distance - 18f - crossing.distance);
            if (delta < best) { best = delta; nearest = crossing; }
        }
        if (nearest == null) return point;
        // The per-lane offset moves each lane along the course, letting a crossing meet the road
        // at an angle.
        point = RashCourse.Point(distance + Offset(nearest, lane), lane);
        int rowCount = Mathf.Max(2, nearest.rows);
        // Rows span 14.4 m centred on the crossing. With 5 rows the step is 3.6 m, so 7.2 m before
        // the crossing is row 0 and 7.2 m after is row 4. The Max(2, …) above keeps the divisor
        // from being zero.
        float row = Mathf.Clamp((distance - 18f - nearest.distance + 7.2f) / (14.4f / (rowCount - 1)), 0, rowCount - 1);
        // The column count comes from the array length divided by rowCount, so heights must hold a
        // whole number of rows.
        float column = Mathf.Clamp((lane - nearest.minLane) / nearest.laneStep, 0, nearest.heights.Length / rowCount - 1);
        int row0 = Mathf.FloorToInt(row), row1 = Mathf.Min(row0 + 1, rowCount - 1);
        int column0 = Mathf.FloorToInt(column), column1 = Mathf.Min(column0 + 1, nearest.heights.Length / rowCount - 1);
        // Crossing heights are column-major (column * rowCount + row), unlike the row-major ground
        // grid.
        point.y = Mathf.Lerp(Mathf.Lerp(nearest.heights[column0 * rowCount + row0], nearest.heights[column1 * rowCount + row0], column - column0),
            Mathf.Lerp(nearest.heights[column0 * rowCount + row1], nearest.heights[column1 * rowCount + row1], column - column0), row - row0);
        return point;
    }

    private static float Offset(Crossing crossing, float lane)
    {
        if (crossing.offsets == null || crossing.offsets.Length < 2) return 0f;
        float column = Mathf.Clamp((lane - crossing.minLane) / crossing.laneStep, 0, crossing.offsets.Length - 1);
        int column0 = Mathf.FloorToInt(column);
        return Mathf.Lerp(crossing.offsets[column0], crossing.offsets[Mathf.Min(column0 + 1, crossing.offsets.Length - 1)], column - column0);
    }

    public static float CrossingOffsetSlope(float distance, float lane)
    {
        if (!KickstandIsleOfMan.IsActive) return 0f;
        // This takes the first crossing in list order within 10 m, not the nearest one. The slope
        // is a central difference of the offset across 0.5 m of lane.
        foreach (var crossing in Data.crossings)
            if (Mathf.Abs(distance - 18f - crossing.distance) < 10f)
                return (Offset(crossing, lane + 0.25f) - Offset(crossing, lane - 0.25f)) / 0.5f;
        return 0f;
    }

    public static float CrossingLimit(float distance, float side)
    {
        if (!KickstandIsleOfMan.IsActive) return 48f;
        Crossing nearest = null; float best = 10f;
        foreach (var crossing in Data.crossings)
        {
            float delta = Mathf.Abs(distance - 18f - crossing.distance);
            if (delta < best) { best = delta; nearest = crossing; }
        }
        if (nearest == null) return 48f;
        float end = side < 0f ? nearest.negativeEnd : nearest.positiveEnd;
        // An end of zero or less means none is recorded and counts as 64. The result is the end
        // minus 4, clamped to 0..48: an end of 30 gives 26, and 60 gives 48.
        return Mathf.Clamp((end > 0f ? end : 64f) - 4f, 0f, 48f);
    }

    public static UnityEngine.Quaternion CrossingRotation(float distance, float lane, float direction)
    {
        // The facing runs across the lanes, from the -1 lane side to the +1 lane side. A negative
        // direction reverses it.
        return Quaternion.LookRotation((CrossingPosition(distance, lane + 1f) - CrossingPosition(distance, lane - 1f)) * direction, Vector3.up);
    }

    [Serializable] public class Ramp
    {
        public float distance;
        public float lane;
        public int model;
    }

    [Serializable] public class Document
    {
        public int version;
        public KickstandIslePopulation.Cell[] cells;
        public KickstandIslePopulation.Label[] labels;
        public KickstandIslePopulation.Collision[] collisions;
        public Crossing[] crossings;
        public Ramp[] ramps;
    }

    private sealed class Loaded
    {
        public GameObject root;
        public Mesh mesh;
        public int triangles;
    }

    private static void LoadGround()
    {
        if (heights != null) return;
        var text = Resources.Load<TextAsset>("Maps/IsleOfMan/detail_ground");
        using (var reader = new BinaryReader(new MemoryStream(text.bytes, false)))
        {
            if (reader.ReadInt32() != 0x31474449) throw new InvalidDataException("Isle grounding signature");
            groundStep = reader.ReadSingle(); minLane = reader.ReadSingle(); laneStep = reader.ReadSingle();
            rows = reader.ReadInt32(); lanes = reader.ReadInt32();
            // The header is 24 bytes: signature, three floats and two ints. With 1000 rows and 53
            // lanes the file must be 24 + 1000·53·4 = 212024 bytes.
            if (rows < 2 || rows > 50000 || (lanes != 53 && lanes != 161) ||
                text.bytes.Length != 24 + rows * lanes * 4)
                throw new InvalidDataException("Isle grounding dimensions");
            // heights is the loaded marker and is set only after the checks pass, so a failed load
            // is tried again on the next call.
            heights = new float[rows * lanes];
            for (int i = 0; i < heights.Length; i++) heights[i] = reader.ReadSingle();
        }
        Resources.UnloadAsset(text);
    }

    private static Document data;
    public static Document Data
    {
        get
        {
            if (data == null)
            {
                var text = Resources.Load<TextAsset>("Maps/IsleOfMan/detail");
                data = JsonUtility.FromJson<Document>(text.text);
                Resources.UnloadAsset(text);
                if (data.version != 1) throw new InvalidDataException("Isle detail version");
            }
            return data;
        }
    }

    private readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>();
    private readonly List<string> remove = new List<string>();
    private readonly List<GameObject> ramps = new List<GameObject>();
    private readonly List<float> rampDistances = new List<float>();
    private Material material, rampMaterial;
    private RashPrototype owner;
    private float clock;
    public int ResidentCells { get { return loaded.Count; } }
    public int ResidentTriangles { get; private set; }

    /// <summary>
    /// Clears cached statics at play start, so they reset even when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { data = null; heights = null; }

    public void Initialize(RashPrototype prototype, List<RashRoadObstacle> obstacles)
    {
        owner = prototype;
        material = new Material(Resources.Load<Shader>("Maps/IsleOfMan/Detail"));
        material.name = "Manx roadside detail";
        material.mainTexture = Resources.Load<Texture2D>("Remaster/Roads/uk");
        material.SetTexture("_StoneTex", Resources.Load<Texture2D>("Maps/IsleOfMan/Fieldstone"));
        foreach (var item in Data.collisions)
        {
            float distance = 18f + item.distance;
            if (distance > RashCourse.FinishDistance + 80f) continue;
            obstacles.Add(new RashRoadObstacle { Distance = distance, Lane = item.lane, Radius = item.radius, Name = item.name, Effect = RashRoadObstacle.EffectKind.Solid });
        }
        rampMaterial = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/BrazilWorld"));
        rampMaterial.name = "Isle owned reused-ramp material";
        foreach (var item in Data.ramps)
        {
            float distance = 18f + item.distance;
            // Ramps within 120 m of the finish are not placed. Collisions are accepted up to 80 m
            // past it.
            if (distance > RashCourse.FinishDistance - 120f) continue;
            GameObject ramp = new GameObject("Isle reused ramp " + item.model);
            ramp.transform.SetParent(transform, false);
            ramp.transform.position = RashCourse.Point(distance, item.lane);
            // The pitch is the climb over the 4 m around the ramp. A 0.4 m rise gives about 5.7°,
            // negated because a positive X rotation tips the nose down.
            ramp.transform.rotation = Quaternion.Euler(-Mathf.Atan2(RashCourse.Elevation(distance + 2f) - RashCourse.Elevation(distance - 2f), 4f) * Mathf.Rad2Deg,
                RashCourse.Heading(distance), 0f);
            ramp.layer = 26;
            RashWorldRampDetail.Attach(ramp.transform, item.model);
            foreach (var renderer in ramp.GetComponentsInChildren<MeshRenderer>())
                renderer.sharedMaterial = rampMaterial;
            ramps.Add(ramp);
            rampDistances.Add(distance);
            obstacles.Add(new RashRoadObstacle { Distance = distance, Lane = item.lane, Radius = 1.45f, Name = "ISLE TIMBER RAMP", Effect = RashRoadObstacle.EffectKind.Ramp, NativeType = 10, NativeModel = item.model });
        }
        Refresh(RashCourse.Point(18f, 0f));
    }

    private void Update()
    {
        // Unscaled time keeps streaming going when time scale is zero or slowed.
        clock -= Time.unscaledDeltaTime;
        if (clock <= 0f) { clock = 0.25f; Refresh(owner.SceneryWindowFocus); }
    }

    public void Refresh(Vector3 focus)
    {
        remove.Clear();
        foreach (var cell in Data.cells)
        {
            float distance2 = new Vector2(cell.x - focus.x, cell.z - focus.z).sqrMagnitude;
            if (loaded.TryGetValue(cell.id, out Loaded resident))
            {
                // Cells load within 1050 m of their centre and are released beyond 1150 m. The 100
                // m gap keeps cells near the boundary from churning.
                if (distance2 > 1150f * 1150f) remove.Add(cell.id);
                else resident.root.SetActive(RashBrazilScenery3D.Enabled);
                continue;
            }
            if (distance2 > 1050f * 1050f) continue;
            var mesh = KickstandIsleRoad.DecodeAndUnload(Resources.Load<TextAsset>("Maps/IsleOfMan/detail/" + cell.id));
            var component = new GameObject("Isle detail " + cell.id, typeof(MeshFilter), typeof(MeshRenderer));
            component.transform.SetParent(transform, false);
            component.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = component.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = true;
            int triangles = (int)mesh.GetIndexCount(0) / 3;
            loaded.Add(cell.id, new Loaded { root = component, mesh = mesh, triangles = triangles });
            ResidentTriangles += triangles;
            component.SetActive(RashBrazilScenery3D.Enabled);
        }
        foreach (string id in remove)
        {
            Loaded resident = loaded[id];
            // Destroy takes effect at the end of the frame. Deactivating first hides the cell at
            // once.
            resident.root.SetActive(false);
            Destroy(resident.root);
            // A mesh built at runtime is not freed with its GameObject, so it is destroyed here.
            Destroy(resident.mesh);
            ResidentTriangles -= resident.triangles;
            loaded.Remove(id);
        }
        for (int i = 0; i < ramps.Count; i++)
            ramps[i].SetActive(RashBrazilScenery3D.Enabled && Mathf.Abs(owner.PresentationDistance - rampDistances[i]) < 800f);
    }

    private void OnDestroy()
    {
        // Cell roots are children and go with this object. Their meshes and the owned materials do
        // not.
        foreach (var resident in loaded.Values)
            if (resident.mesh) Destroy(resident.mesh);
        loaded.Clear();
        if (material) Destroy(material);
        if (rampMaterial) Destroy(rampMaterial);
    }
}

public sealed class KickstandIsleFoliage : MonoBehaviour
{
    [Serializable] public class Cell { public string id; public float x, z; public int triangles; }
    [Serializable] public class Document { public int version; public Cell[] cells; }

    private static Document data;
    public static Document Data
    {
        get
        {
            if (data == null)
            {
                var text = Resources.Load<TextAsset>("Maps/IsleOfMan/foliage");
                data = JsonUtility.FromJson<Document>(text.text);
                Resources.UnloadAsset(text);
            }
            return data;
        }
    }

    private sealed class Loaded
    {
        public GameObject root;
        public Mesh mesh;
        public int triangles;
    }

    private readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>();
    private readonly List<Cell> pending = new List<Cell>();
    private readonly List<string> remove = new List<string>();
    private Material material;
    private RashPrototype owner;
    private float clock;
    private const float CellHalfWidth = 64f;
    /// <summary>
    /// Draw 700 &lt; preload 750 &lt; release 850. Cells are built before they come into view, and
    /// the gap to release keeps them from being loaded and dropped repeatedly at the boundary.
    /// </summary>
    private const float DrawRadius = 700f;
    private const float PreloadRadius = 750f;
    private const float ReleaseRadius = 850f;
    private Vector3 lastFocus;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { data = null; }
    public int ResidentCells { get { return loaded.Count; } }
    public int ResidentTriangles { get; private set; }
    public int PendingCells { get { return pending.Count; } }

    public void Initialize(RashPrototype game)
    {
        owner = game;
        material = new Material(Resources.Load<Shader>("Maps/IsleOfMan/Foliage"));
        material.mainTexture = Resources.Load<Texture2D>("Maps/IsleOfMan/LeafCluster");
        Refresh(RashCourse.Point(18f, 0f));
    }

    private void Update()
    {
        if (!owner) return;
        clock -= Time.unscaledDeltaTime;
        if (clock <= 0f) { clock = 0.25f; Refresh(owner.SceneryWindowFocus); }
        Pump();
    }

    private static float EdgeDistanceSquared(Cell cell, Vector3 focus)
    {
        // This is the distance from the focus to the nearest edge of a 128 m square cell, so it is
        // zero inside the cell. A focus 100 m from the centre in x gives 36² = 1296.
        float dx = Mathf.Max(0f, Mathf.Abs(cell.x - focus.x) - CellHalfWidth);
        float dz = Mathf.Max(0f, Mathf.Abs(cell.z - focus.z) - CellHalfWidth);
        return dx * dx + dz * dz;
    }

    public void Refresh(Vector3 focus)
    {
        lastFocus = focus;
        // The pending queue is rebuilt on every refresh and sorted nearest first below, so Pump
        // always builds the closest missing cell.
        pending.Clear(); remove.Clear();
        foreach (var cell in Data.cells)
        {
            float d2 = EdgeDistanceSquared(cell, focus);
            if (loaded.TryGetValue(cell.id, out Loaded resident))
            {
                bool visible = RashBrazilScenery3D.Enabled && d2 < DrawRadius * DrawRadius;
                if (resident.root.activeSelf != visible) resident.root.SetActive(visible);
                if (d2 > ReleaseRadius * ReleaseRadius) remove.Add(cell.id);
            }
            else if (RashBrazilScenery3D.Enabled && d2 < PreloadRadius * PreloadRadius)
            {
                pending.Add(cell);
            }
        }
        foreach (string id in remove)
        {
            Loaded resident = loaded[id];
            Destroy(resident.root);
            Destroy(resident.mesh);
            ResidentTriangles -= resident.triangles;
            loaded.Remove(id);
        }
        pending.Sort((a, b) => EdgeDistanceSquared(a, focus).CompareTo(EdgeDistanceSquared(b, focus)));
    }

    /// <summary>Constructs one pending foliage mesh per frame.</summary>
    public void Pump()
    {
        if (!RashBrazilScenery3D.Enabled || pending.Count == 0) return;
        Cell cell = pending[0]; pending.RemoveAt(0);
        if (loaded.ContainsKey(cell.id)) return;
        Mesh mesh = KickstandIsleRoad.DecodeAndUnload(Resources.Load<TextAsset>("Maps/IsleOfMan/foliage/" + cell.id));
        var rendererObject = new GameObject("Manx textured foliage " + cell.id, typeof(MeshFilter), typeof(MeshRenderer));
        rendererObject.transform.SetParent(transform, false);
        rendererObject.GetComponent<MeshFilter>().sharedMesh = mesh;
        var meshRenderer = rendererObject.GetComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = this.material;
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        rendererObject.SetActive(EdgeDistanceSquared(cell, lastFocus) < DrawRadius * DrawRadius);
        // The triangle count comes from the cell record, not from the mesh.
        loaded.Add(cell.id, new Loaded { root = rendererObject, mesh = mesh, triangles = cell.triangles });
        ResidentTriangles += cell.triangles;
    }

    private void OnDestroy()
    {
        foreach (var resident in loaded.Values)
            if (resident.mesh) Destroy(resident.mesh);
        loaded.Clear();
        if (material) Destroy(material);
    }
}

public static class KickstandIsleOfMan
{
    public static bool Active;
    /// <summary>
    /// This holds only while the course's country index is 1.
    /// </summary>
    public static bool IsActive { get { return Active && RashCourse.CountryIndex == 1; } }
    public static int Tier = 1;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { Active = false; Tier = 1; }

    [Serializable] public class Sample
    {
        public float x, y, z;
        public float width;
        public int lanes;
    }

    [Serializable] public class Feature
    {
        public string name, source, kind;
        public float distance, length;
    }

    [Serializable] public class Route
    {
        public string name;
        public float length;
        public float step;
        public float startElevation;
        public float[] ends;
        public string[] sections;
        public Sample[] points;
        public Feature[] landmarks;
        public Feature[] bridges;
    }

    private static Route route;

    public static Route Data { get { Load(); return route; } }

    [Serializable] public class Cell
    {
        public string id;
        public float x, z, radius;
        public string[] types;
    }
    [Serializable] public class World
    {
        public Cell[] chunks;
        public float[] junctions;
    }
    private static World world;
    private static float[] headings;
    public static World Geometry { get { Load(); return world; } }

    private static void Load()
    {
        if (route != null) return;
        TextAsset text = Resources.Load<TextAsset>("Maps/IsleOfMan/route");
        if (!text) throw new InvalidOperationException("Isle of Man route missing");
        route = JsonUtility.FromJson<Route>(text.text);
        Resources.UnloadAsset(text);
        // Build indexes ends with tiers 1..5, so exactly five ends are required.
        if (route.points == null || route.points.Length < 100 || route.ends.Length != 5 || route.step <= 0f)
            throw new InvalidOperationException("Invalid Isle of Man route");
        TextAsset worldText = Resources.Load<TextAsset>("Maps/IsleOfMan/world");
        world = JsonUtility.FromJson<World>(worldText.text);
        Resources.UnloadAsset(worldText);
        headings = new float[route.points.Length];
        for (int i = 0; i < headings.Length; i++)
        {
            int a = Mathf.Max(0, i - 1), b = Mathf.Min(headings.Length - 1, i + 1);
            float direct = Mathf.Atan2(route.points[b].x - route.points[a].x, route.points[b].z - route.points[a].z) * Mathf.Rad2Deg;
            // Unwrap headings: each step adds only the signed change, so 179° followed by a direct
            // -179° becomes 181°, not a 358° jump.
            headings[i] = i == 0 ? direct : headings[i - 1] + Mathf.DeltaAngle(headings[i - 1], direct);
        }
        // Snap the last heading to the first plus a whole number of turns, so a closed lap gains
        // exactly k·360° and Heading can add that gain when it wraps.
        headings[headings.Length - 1] = headings[0] + Mathf.Round((headings[headings.Length - 1] - headings[0]) / 360f) * 360f;
    }

    public static RashCourse.Course Build(RashCourse.Course source, int tier)
    {
        Load();
        Tier = Mathf.Clamp(tier, 1, 5);
        source.country = "Isle of Man";
        source.level = Tier;
        source.miles = route.ends[Tier - 1] / RashRaceState.UnitsPerMile;
        source.nativeStart = 160;
        // With a 16093.44 m tier end and a 4 m step, the finish is 160 + 4023 = 4183.
        source.nativeFinish = source.nativeStart + Mathf.RoundToInt(route.ends[Tier - 1] / route.step);
        // 160 padding samples sit before the start and 160 after the last route point. Index wraps
        // distances outside the lap.
        int samples = route.points.Length + 320;
        source.turn = new int[samples]; source.rawTurn = new int[samples]; source.height = new int[samples];
        source.placements = Array.Empty<RashCourse.Placement>();
        source.roadProps = Array.Empty<RashCourse.Prop>(); source.roadActors = Array.Empty<RashCourse.Prop>();
        var junctions = new List<RashCourse.Junction>();
        foreach (float junction in world.junctions)
            if (junction > 80f && junction < route.ends[Tier - 1] - 80f)
            {
                int index = source.nativeStart + Mathf.RoundToInt(junction / route.step);
                junctions.Add(new RashCourse.Junction { start = index - 2, end = index + 2 });
            }
        source.junctions = junctions.ToArray();
        for (int i = 0; i < samples; i++)
        {
            float distance = (i - source.nativeStart) * route.step;
            // Turn is stored in units of 0.09° per sample. A curvature of 0.01 rad/m with a 4 m
            // step is 0.04 rad ≈ 2.29°, which stores as 25.
            source.turn[i] = source.rawTurn[i] = Mathf.RoundToInt(Curvature(distance + 18f) * route.step * Mathf.Rad2Deg / 0.09f);
            // Height is the slope over 4 m in units of 0.002. A 0.2 m rise gives 0.05, which
            // stores as 25.
            source.height[i] = Mathf.RoundToInt((Center(distance + 2f).y - Center(distance - 2f).y) /
                4f / 0.002f);
        }
        return source;
    }

    private static float Index(float s)
    {
        // Wraps at most one lap in either direction. Anything further out is clamped to the first
        // or last point.
        if (s < 0f) s = route.length + s;
        else if (s > route.length) s -= route.length;
        return Mathf.Clamp(s / route.step, 0, route.points.Length - 1);
    }
    public static Vector3 Center(float s)
    {
        Load();
        float f = Index(s); int a = Mathf.FloorToInt(f), b = Mathf.Min(a + 1, route.points.Length - 1);
        var pa = route.points[a];
        var pb = route.points[b];
        return Vector3.Lerp(new Vector3(pa.x, pa.y, pa.z), new Vector3(pb.x, pb.y, pb.z), f - a);
    }
    public static float Heading(float s)
    {
        Load();
        float f = Index(s); int a = Mathf.FloorToInt(f), b = Mathf.Min(a + 1, headings.Length - 1);
        float result = Mathf.Lerp(headings[a], headings[b], f - a);
        // Past either end of the lap, add or remove one lap's heading gain so the heading keeps
        // turning the same way instead of jumping back.
        if (s < 0f) result -= (headings[headings.Length - 1] - headings[0]);
        else if (s > route.length) result += (headings[headings.Length - 1] - headings[0]);
        return result;
    }
    public static void Project(UnityEngine.Vector3[] centers, float[] angles)
    {
        for (int i = 0; i < centers.Length; i++)
        {
            float s = (i - RashCourse.Data.nativeStart) * route.step;
            centers[i] = Center(s);
            angles[i] = Heading(s) * Mathf.Deg2Rad;
        }
    }
    public static float HalfWidth(float distance)
    {
        Load();
        float f = Index(distance - 18f);
        int a = Mathf.FloorToInt(f), b = Mathf.Min(a + 1, route.points.Length - 1);
        return Mathf.Lerp(route.points[a].width, route.points[b].width, f - a) * 0.5f;
    }
    public static int Lanes(float distance)
    {
        Load();
        // Rounds to the nearest sample, so the lane count changes at the midpoint between samples.
        return route.points[Mathf.RoundToInt(Index(distance - 18f))].lanes;
    }
    public static float Curvature(float distance)
    {
        // The heading change across 4 m, divided by 4, gives radians per metre. DeltaAngle keeps a
        // change across ±180° small.
        return Mathf.DeltaAngle(Heading(distance - 18f - 2f),
            Heading(distance - 18f + 2f)) *
            Mathf.Deg2Rad / 4f;
    }
    public static string Location(float distance)
    {
        string old = "DOUGLAS";
        foreach (var mark in Data.landmarks)
        {
            // Landmarks must be sorted by distance. This returns the last "location" at or before
            // the point, and DOUGLAS before the first one.
            if (mark.distance > distance - 18f) break;
            if (mark.kind == "location") old = mark.name;
        }
        return old;
    }
}
