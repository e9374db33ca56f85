using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Brazil Country 1 test-only spatial upgrade.
///
/// Countries 2-4 use the accepted Chapter-1 East road, scenery, lighting and
/// oblique projection.  This overlay renders the road, hills, mountains and
/// horizon in the same 3D plane instead of drawing distant scenery
/// in picture-fan space.
/// </summary>
public sealed class RashBrazilTestWorld : MonoBehaviour
{
    public static bool Active;
    public int MountainCount { get; private set; }
    public int TerrainTriangles { get; private set; }
    public int DrivewayCount { get; private set; }
    public int GrandBridgeBatches { get; private set; }
    public int HillsideHouses { get; private set; }
    public int HillsideTrees { get; private set; }
    public int SpeedVergeClumps { get; private set; }
    public int BridgeCount { get; private set; }
    public int DistantTrees { get; private set; }
    public int DistantRocks { get; private set; }
    public int DistantBatches { get; private set; }

    /// <summary>
    /// Static so the static Relief can read it. Keyed by 48-unit cells of (course distance, lane).
    /// PreparePads must run before Initialize, or nothing is flattened around placed models.
    /// </summary>
    static readonly Dictionary<Vector2Int, List<Pad>> pads = new Dictionary<Vector2Int, List<Pad>>();
    readonly Dictionary<Vector2Int, List<Vector2>> roadCells = new Dictionary<Vector2Int, List<Vector2>>();
    readonly List<Mesh> owned = new List<Mesh>();
    readonly List<Renderer> renderers = new List<Renderer>();
    readonly Dictionary<Camera, CameraState> cameras = new Dictionary<Camera, CameraState>();
    Material land, mountain;
    Material drivewayPaint, hillsidePaint, vergePaint, bridgePaint, riverPaint, canyonPaint, distantPaint;
    bool? renderVisible;

    /// <summary>
    /// Runs before the first scene loads, so static state from an earlier play session is cleared
    /// even with domain reload off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset()
    {
        Active = false;
        pads.Clear();
    }

    public static void PreparePads()
    {
        pads.Clear();
        foreach (RashCourse.Placement placement in RashCourse.Data.placements)
        {
            RashCourse.Model model = RashCourse.FindModel(placement.model);
            if (model == null) continue;
            float distance = RashCourse.Distance(placement.nativeDistance);
            // Uses the same lateral scale as BuildDriveways; change both together.
            float lane = placement.side * placement.lateral * (RashRaceState.RoadWidth / 512);
            // Flattening radius is 32 for buildings and 7 or 6 for everything else. Any new value
            // has to stay at or below the 48-unit cell size, or Relief's neighbour search misses
            // it.
            float radius = model.category == "building" ? 32 :
                (model.kind >= 0 || model.id == 78 || model.id == 84 ? 7 : 6);
            Vector2Int cell = new Vector2Int(Mathf.FloorToInt(distance / 48),
                Mathf.FloorToInt(lane / 48));
            if (!pads.TryGetValue(cell, out List<Pad> list)) { list = new List<Pad>(); pads[cell] = list; }
            list.Add(new Pad { z = distance, lane = lane, radius = radius });
        }
    }

    public static float Relief(float z, float lane)
    {
        // Terrain meshes bake this value while they are built, so Active must already be true
        // before Initialize runs or every built surface comes out flat.
        if (!Active) return 0;
        float away = Mathf.Abs(lane);
        // Ground is flat within 58 of the centreline and at full relief from 115 out. The verge
        // (11.5 to 14.5 out) and the parked vehicles (43 out) therefore always get 0 here.
        float rise = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(58, 115, away));
        if (rise <= 0) return 0;
        // Sections are 9656.064 of course distance counted from 18. Lerp clamps, so the noise
        // amplitude grows from 24 to 49 over sections 0 to 4 and then stays at 49. Example: z =
        // 20000 gives section 2 and amplitude 36.5.
        float section = Mathf.Floor(Mathf.Max(0, z - 18) / RashOriginalBrazilCourse.BaseLength);
        float height = rise * (7 + Mathf.Lerp(24, 49, section / 4) *
            Mathf.PerlinNoise(z * 0.0024f + 15, lane * 0.004f + 44) +
            9 * Mathf.PerlinNoise(z * 0.009f, lane * 0.011f));
        // Each intersection forces the height to 0 within HalfJunction + 10 of it and releases it
        // fully at HalfJunction + 42.
        foreach (float intersection in RashCourse.Intersections)
            height *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(RashRoadGeometry.HalfJunction + 10,
                RashRoadGeometry.HalfJunction + 42, Mathf.Abs(z - intersection)));
        // Pads sit in 48-unit cells and the largest pad radius is 32, less than one cell, so the
        // 3×3 neighbourhood finds every pad that can reach this point.
        Vector2Int cell = new Vector2Int(Mathf.FloorToInt(z / 48), Mathf.FloorToInt(lane / 48));
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (!pads.TryGetValue(cell + new Vector2Int(dx, dy), out List<Pad> list)) continue;
                foreach (Pad pad in list)
                {
                    float gap = new Vector2(z - pad.z, lane - pad.lane).magnitude;
                    if (gap < pad.radius)
                        height *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(pad.radius * 0.7f, pad.radius, gap));
                }
            }
        }
        if (RashCourse.IsOriginalTest && RashOriginalBrazilCourse.NearBridge(z, 110)) height = 0;
        if (RashCourse.IsOriginalTest)
        {
            RashOriginalBrazilCourse.Bridge grand = RashOriginalBrazilCourse.GrandBridge;
            // beyond is the distance past either end of the grand bridge. Relief is 0 up to 110
            // past the end and full from 350 on.
            float beyond = Mathf.Abs(z - grand.distance) - grand.length * 0.5f;
            height *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(110, 350, beyond));
        }
        return height;
    }

    public void Initialize()
    {
        RashOriginalBrazilCourse.Bridge grand = RashOriginalBrazilCourse.GrandBridge;
        Vector3 canyon = RashCourse.Point(grand.distance, 0);
        Shader.SetGlobalMatrix("_BrazilCanyonWorldToLocal", Matrix4x4.TRS(canyon,
            Quaternion.Euler(0, RashCourse.Heading(grand.distance), 0), Vector3.one).inverse);
        // x is the half-gap the shader cuts: half the bridge length less 3. It must match the rim
        // edge (half - 3) in BuildGrandCanyon.
        Shader.SetGlobalVector("_BrazilCanyonCut", new Vector4(grand.length * 0.5f - 3, 5000, 1, 0));
        float[] ends = new float[4];
        // Loaded sections get the world z of their boundary at distance 18 + (n+1)·9656.064, the
        // same boundaries Relief uses. Later sections follow 9000 past the previous end; with
        // Level 2, ends[2] = ends[1] + 9000. With Level 0, ends[0] is 9000.
        for (int section = 0; section < 4; section++)
            ends[section] = section < RashCourse.Level ?
                RashCourse.Point(18 + (section + 1) * RashOriginalBrazilCourse.BaseLength, 0).z :
                section == 0 ? 9000 : ends[section - 1] + 9000;
        Shader.SetGlobalVector("_BrazilSectionEnds", new Vector4(ends[0], ends[1], ends[2], ends[3]));
        land = new Material(Resources.Load<Shader>("Remaster/BrazilTest/Terrain"))
            { name = "Brazil test sculpted grassland" };
        land.SetVector("_CountryTint", new Vector4(1, 1.32f, 1, 1));
        land.SetTexture("_MainTex", Resources.Load<Texture2D>("Remaster/Ground/brazil"));
        mountain = new Material(Resources.Load<Shader>("Remaster/BrazilTest/Mountain"))
            { name = "Brazil test granite and forest ridges" };
        for (int side = -1; side <= 1; side += 2) BuildLand(side);
        // Order matters: BuildDistantScenery fills roadCells and clears it at its end, so anything
        // that calls ClearOfRoad has to run inside it.
        BuildMountains();
        BuildDistantScenery();
        BuildRiversAndBridges();
        BuildDriveways();
        BuildSpeedVerge();
        Camera.onPreCull += Prepare;
        Camera.onPostRender += RestoreCamera;
    }

    void Prepare(Camera camera)
    {
        // Cameras that do not draw layer 0 are left untouched.
        if ((camera.cullingMask & 1) == 0) return;
        if (land)
        {
            RashPrototype project = GetComponentInParent<RashPrototype>();
            if (project) land.SetColor("_TerrainTint", project.TerrainTint);
        }
        // Renderers are only toggled when this value changes. renderVisible starts null, so the
        // first call always applies.
        bool visible = gameObject.activeInHierarchy && Active &&
                       RashRemaster.Enabled && RashCourse.CountryIndex == 0;
        if (renderVisible != visible)
        {
            foreach (Renderer item in renderers) if (item) item.enabled = visible;
            renderVisible = visible;
        }
        // Skipping a camera that is already held stops a second onPreCull before its onPostRender
        // from saving the widened values as the originals.
        if (!visible || cameras.ContainsKey(camera)) return;

        CameraState state = new CameraState
        {
            far = camera.farClipPlane,
            mask = camera.cullingMask,
            distances = camera.layerCullDistances,
            sceneryRange = Shader.GetGlobalVector("_RashSceneryRange")
        };
        cameras[camera] = state;
        // Clone so the edits do not touch the snapshot restored after rendering.
        float[] distances = (float[])state.distances.Clone();
        // A zero cull distance means "use the far plane", so zeros take the old far plane and
        // other values are capped by it. Layer 31 is set below.
        for (int layer = 0; layer < 31; layer++)
            distances[layer] = distances[layer] > 0 ? Mathf.Min(distances[layer], state.far) : state.far;
        bool mirror = RashWorldVisibility.Mirror(camera);
        // Layer 26 holds groves, verge, driveways and small bridge decks. Layer 25 holds
        // grassland, hillside cards, water, the grand bridge and the canyon. Layer 31 holds the
        // mountains. Mirror cameras get short ranges.
        distances[26] = mirror ? 300 : 800;
        distances[25] = mirror ? 360 : 4000;
        distances[31] = mirror ? 360 : 90000;
        Shader.SetGlobalVector("_RashSceneryRange", new Vector4(
            mirror ? 180 : 620,
            mirror ? 280 : 800, 1, 0));
        // The camera settings and the global _RashSceneryRange are shared state. RestoreCamera
        // undoes them once this camera has rendered.
        camera.farClipPlane = mirror ? 360 : 90000;
        camera.cullingMask |= (1 << 25) | (1 << 26) | (1 << 31);
        camera.layerCullDistances = distances;
    }

    void RestoreCamera(Camera camera)
    {
        if (!cameras.TryGetValue(camera, out CameraState state)) return;
        camera.farClipPlane = state.far;
        camera.cullingMask = state.mask;
        camera.layerCullDistances = state.distances;
        Shader.SetGlobalVector("_RashSceneryRange", state.sceneryRange);
        cameras.Remove(camera);
    }

    void Add(string name, Mesh mesh, Material material)
    {
        owned.Add(mesh);
        GameObject gameObject = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        gameObject.transform.SetParent(transform, false);
        gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = gameObject.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // Only bridge geometry casts shadows. The second operand stops a null material from
        // matching bridgePaint when no bridge paint was created.
        renderer.shadowCastingMode = material == bridgePaint && bridgePaint ?
            ShadowCastingMode.On : ShadowCastingMode.Off;
        renderer.receiveShadows = true;
        // Callers set the layer through renderers[renderers.Count - 1], so this must append
        // exactly one renderer.
        renderers.Add(renderer);
    }

    void BuildLand(int side)
    {
        // Chunks of 720 run 650 past both ends of the course; the last one is cut short at
        // FinishDistance + 650.
        for (float start = -650; start < RashCourse.FinishDistance + 650; start += 720)
        {
            float[] rows = RashRoadGeometry.Rows(start,
                Mathf.Min(start + 720, RashCourse.FinishDistance + 650));
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            for (int row = 0; row < rows.Length; row++)
            {
                for (int lane = 0; lane < 25; lane++)
                {
                    // 25 columns run from 36 to 650 out, bunched toward the road by the 1.8 power.
                    // Column 1 sits near 38 and column 12 near 212.
                    float offset = side * Mathf.Lerp(36, 650, Mathf.Pow(lane / 24f, 1.8f));
                    Vector3 point = RashCourse.Point(rows[row], offset);
                    RashOriginalBrazilCourse.Bridge grand = RashOriginalBrazilCourse.GrandBridge;
                    Vector3 local = Quaternion.Euler(0, -RashCourse.Heading(grand.distance), 0) *
                        (point - RashCourse.Point(grand.distance, 0));
                    // Inside this box around the grand bridge, ChannelCut is skipped so the ground
                    // meets the canyon rim.
                    bool approach = RashCourse.IsOriginalTest &&
                        Mathf.Abs(local.z) < grand.length * 0.5f + 350 && Mathf.Abs(local.x) < 1800;
                    point.y += Relief(rows[row], offset) - 0.008f +
                        (RashCourse.IsOriginalTest && !approach ?
                            RashOriginalBrazilCourse.ChannelCut(rows[row]) : 0);
                    vertices.Add(point);
                    uvs.Add(new Vector2(point.x, point.z) / 12);
                    if (row != rows.Length - 1 && lane != 24)
                    {
                        int a = row * 25 + lane;
                        // Winding is mirrored with the side so both strips face up.
                        if (side > 0) triangles.AddRange(new[]
                            { a, a + 25, a + 1, a + 1, a + 25, a + 26 });
                        else triangles.AddRange(new[] { a, a + 1, a + 25, a + 1, a + 26, a + 25 });
                    }
                }
            }
            // 32-bit indices so a chunk is not capped at 65,535 vertices.
            Mesh mesh = new Mesh { name = "Sculpted outer grassland " + side, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            TerrainTriangles += triangles.Count / 3;
            mesh.UploadMeshData(true);
            Add(mesh.name, mesh, land);
            renderers[renderers.Count - 1].gameObject.layer = 25;
        }
    }

    void BuildMountains()
    {
        Bounds course = new Bounds(RashCourse.Point(0, 0), Vector3.zero);
        for (float z = 0; z < RashCourse.FinishDistance; z += 100)
            course.Encapsulate(RashCourse.Point(z, 0));
        Vector3 middle = course.center;
        // Each foot is at least half-diagonal + 3000 from the centre and each massif is at most
        // 675 wide from its foot, so every massif stands outside the course's bounding box.
        float ring = new Vector2(course.extents.x, course.extents.z).magnitude + 3000;
        for (int index = 0; index < 16; index++)
        {
            float angle = index * Mathf.PI * 2 / 16 + 0.13f;
            Vector3 foot = middle + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * ring;
            float width = 900 + index % 4 * 150;
            float depth = 750 + index % 3 * 130;
            float peak = 390 + index % 5 * 105;
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Color> colors = new List<Color>();
            for (int row = 0; row <= 30; row++)
            {
                for (int column = 0; column <= 30; column++)
                {
                    float x = column / 30f * 2 - 1;
                    float y = row / 30f * 2 - 1;
                    float wobble = 1 + 0.1f * Mathf.Sin(y * 5 + index) + 0.07f * Mathf.Sin(x * 7 - index);
                    float reach = Mathf.Sqrt(x * x + y * y) * wobble;
                    // Dome height is (1 - r²)^0.66 times peak + 400, with up to 7% noise, and 0
                    // beyond r = 1. With the -435 base, index 0 (peak 390) tops out about 300 to
                    // 355 above the course centre and its rim sits 435 below.
                    float height = Mathf.Pow(Mathf.Max(0, 1 - reach * reach), 0.66f) * (peak + 400) *
                        (0.93f + 0.07f * Mathf.PerlinNoise(x * 5 + index, y * 5 + 20));
                    vertices.Add(foot + new Vector3(x * width, height - 435, y * depth));
                    colors.Add(new Color(0.72f + index % 3 * 0.04f, 0.75f, 0.68f, 1));
                    if (column != 30 && row != 30)
                    {
                        int a = row * 31 + column;
                        triangles.AddRange(new[] { a, a + 31, a + 1, a + 1, a + 31, a + 32 });
                    }
                }
            }
            Mesh mesh = new Mesh { name = "Sculpted granite massif " + index };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            Add(mesh.name, mesh, mountain);
            renderers[renderers.Count - 1].gameObject.layer = 31;
            MountainCount++;
        }
    }

    static Vector2Int Cell(Vector2 p)
    {
        return new Vector2Int(Mathf.FloorToInt(p.x / 80), Mathf.FloorToInt(p.y / 80));
    }

    /// <summary>
    /// True when no road sample lies within radius + 35 on the ground plane. Only the surrounding
    /// 3×3 cells of 80 units are checked. Always true while roadCells is empty.
    /// </summary>
    bool ClearOfRoad(Vector3 p, float radius)
    {
        Vector2 flat = new Vector2(p.x, p.z);
        Vector2Int cell = Cell(flat);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (!roadCells.TryGetValue(cell + new Vector2Int(dx, dy), out List<Vector2> list)) continue;
                foreach (Vector2 road in list)
                    if ((flat - road).sqrMagnitude < (radius + 35) * (radius + 35)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Same test as Relief's pad lookup but over 5×5 cells, with 4 extra units of margin.
    /// </summary>
    bool ClearOfLandmarks(float z, float lane, float radius)
    {
        Vector2Int cell = new Vector2Int(Mathf.FloorToInt(z / 48), Mathf.FloorToInt(lane / 48));
        for (int dx = -2; dx <= 2; dx++)
        {
            for (int dy = -2; dy <= 2; dy++)
            {
                if (!pads.TryGetValue(cell + new Vector2Int(dx, dy), out List<Pad> list)) continue;
                foreach (Pad pad in list)
                    if (new Vector2(z - pad.z, lane - pad.lane).sqrMagnitude <
                        Mathf.Pow(pad.radius + radius + 4, 2)) return false;
            }
        }
        return true;
    }

    void BuildDistantScenery()
    {
        distantPaint = new Material(Resources.Load<Shader>("Remaster/BrazilTest/DistantScenery"))
            { name = "Shared distant tree and rock paint" };
        for (float z = -100; z < RashCourse.FinishDistance + 100; z += 16)
        {
            Vector3 point = RashCourse.Point(z, 0);
            Vector2 flat = new Vector2(point.x, point.z);
            Vector2Int cell = Cell(flat);
            if (!roadCells.TryGetValue(cell, out List<Vector2> list))
            {
                list = new List<Vector2>();
                roadCells[cell] = list;
            }
            list.Add(flat);
        }

        // A fixed seed gives the same layout on every load. Adding, removing or reordering a
        // NextDouble call shifts everything after it. The lane draw comes before the intersection
        // skip, so skipped groups still consume it. A missing far model skips that slot's draws.
        System.Random random = new System.Random(927541);
        for (float start = 100; start < RashCourse.FinishDistance - 90; start += 180)
        {
            foreach (int side in new[] { -1, 1 })
            {
                float lane = side * (90 + (float)random.NextDouble() * 230);
                if (RashCourse.NearIntersection(start, 90)) continue;
                List<CombineInstance> combine = new List<CombineInstance>();
                List<Vector3> placed = new List<Vector3>();
                for (int index = 0; index < 12; index++)
                {
                    bool rock = index >= 10;
                    // Indices 10 and 11 are rocks (22, 23). Trees use 232 at indices 0, 4 and 8,
                    // 98 at 3, 6 and 9, and 96 everywhere else.
                    int id = rock ? 22 + index % 5 : index % 4 == 0 ? 232 : index % 3 == 0 ? 98 : 96;
                    Mesh source = Resources.Load<Mesh>("Remaster/BrazilHD/Models/" + id + "-far");
                    if (!source) continue;
                    float z = start + ((float)random.NextDouble() - 0.5f) * 95;
                    if (RashOriginalBrazilCourse.NearBridge(z, 35)) continue;
                    float offset = lane + side * ((float)random.NextDouble() - 0.5f) * 75;
                    float scale = rock ? 1.5f + (float)random.NextDouble() * 2.5f :
                        12 + (float)random.NextDouble() * 11;
                    float radius = Mathf.Max(source.bounds.size.x, source.bounds.size.z) * scale * 0.5f;
                    Vector3 position = RashCourse.Point(z, offset);
                    position.y += Relief(z, offset) - 0.12f;
                    if (!ClearOfRoad(position, radius) || !ClearOfLandmarks(z, offset, radius)) continue;
                    bool clear = true;
                    foreach (Vector3 other in placed)
                    {
                        // placed keeps each footprint radius in y, so this is a ground-plane
                        // overlap test with 1 unit of spacing.
                        if (new Vector2(position.x - other.x, position.z - other.z).sqrMagnitude <
                            Mathf.Pow(radius + other.y + 1, 2))
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (!clear) continue;
                    placed.Add(new Vector3(position.x, radius, position.z));
                    combine.Add(new CombineInstance
                    {
                        mesh = source,
                        transform = Matrix4x4.TRS(position,
                            Quaternion.Euler(0, (float)random.NextDouble() * 360, 0), Vector3.one * scale)
                    });
                    if (rock) DistantRocks++;
                    else DistantTrees++;
                }
                if (combine.Count == 0) continue;
                Mesh mesh = new Mesh
                {
                    name = "Distant grove and outcrop / " + Mathf.RoundToInt(start) + " / " + side,
                    indexFormat = IndexFormat.UInt32
                };
                mesh.CombineMeshes(combine.ToArray(), true, true);
                mesh.RecalculateBounds();
                mesh.UploadMeshData(true);
                Add(mesh.name, mesh, distantPaint);
                renderers[renderers.Count - 1].gameObject.layer = 26;
                DistantBatches++;
            }
        }
        // Must run before roadCells is cleared, because the hillside cards test ClearOfRoad.
        BuildHillsideCards();
        roadCells.Clear();
    }

    void DestroyDistantPaint()
    {
        if (distantPaint) Destroy(distantPaint);
        if (hillsidePaint) Destroy(hillsidePaint);
    }

    void BuildHillsideCards()
    {
        HillCard[] cards = JsonUtility.FromJson<HillCards>(
            Resources.Load<TextAsset>("Remaster/BrazilTest/hillside-cards").text).entries;
        hillsidePaint = new Material(Resources.Load<Shader>("Remaster/BrazilTest/HillsideCards"));
        hillsidePaint.mainTexture = Resources.Load<Texture2D>("Remaster/BrazilTest/hillside-cards");
        System.Random random = new System.Random(941739);
        for (float start = 100; start < RashCourse.FinishDistance - 100; start += 240)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            for (int index = 0; index < 24; index++)
            {
                // Only the first two cards of every third group are houses.
                bool house = index < 2 && (int)(start / 240) % 3 == 0;
                // Entries 0 to 2 are houses and 3 to 5 are trees, so the JSON needs at least six
                // entries.
                HillCard card = cards[house ? index % 3 : 3 + index % 3];
                float z = start + (float)random.NextDouble() * 180;
                float lane = (index % 2 == 0 ? 1 : -1) * (160 + (float)random.NextDouble() * 390);
                float height = house ? 9.75f : 13 + (float)random.NextDouble() * 12;
                if (RashOriginalBrazilCourse.NearBridge(z, 65)) continue;
                Vector3 foot = RashCourse.Point(z, lane);
                foot.y += Relief(z, lane) - 0.2f;
                if (!ClearOfRoad(foot, height * 0.5f) || !ClearOfLandmarks(z, lane, height * 0.4f)) continue;
                // The card spans the road's right axis and up, so it faces along the road. On
                // negative lanes that axis is turned 180°, which swaps the card's ends and its
                // front face.
                Vector3 across = Quaternion.Euler(0, RashCourse.Heading(z) + (lane > 0 ? 0 : 180), 0) *
                    Vector3.right;
                float width = height * card.aspect;
                int first = vertices.Count;
                vertices.Add(foot - across * width * 0.5f);
                vertices.Add(foot + across * width * 0.5f);
                vertices.Add(foot - across * width * 0.5f + Vector3.up * height);
                vertices.Add(foot + across * width * 0.5f + Vector3.up * height);
                // rect holds u, v, width and height in the atlas's UV space.
                float u = card.rect[0];
                float v = card.rect[1];
                float w = card.rect[2];
                float h = card.rect[3];
                uvs.AddRange(new[]
                {
                    new Vector2(u, v), new Vector2(u + w, v),
                    new Vector2(u, v + h), new Vector2(u + w, v + h)
                });
                triangles.AddRange(new[] { first, first + 2, first + 1, first + 1, first + 2, first + 3 });
                if (house) HillsideHouses++;
                else HillsideTrees++;
            }
            if (vertices.Count == 0) continue;
            Mesh mesh = new Mesh { name = "Painted distant hillside / " + start };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            Add(mesh.name, mesh, hillsidePaint);
            renderers[renderers.Count - 1].gameObject.layer = 25;
        }
    }

    void BuildSpeedVerge()
    {
        vergePaint = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/BrazilWorld"));
        vergePaint.SetColor("_Tint", Color.white);
        System.Random random = new System.Random(17413);
        // x is course distance and y the placement side. Clumps within 11 of a building on the
        // same side are skipped.
        List<Vector2> buildings = new List<Vector2>();
        foreach (RashCourse.Placement placement in RashCourse.Data.placements)
        {
            RashCourse.Model model = RashCourse.FindModel(placement.model);
            if (model == null) continue;
            if (model.category == "building" || model.id == 259)
                buildings.Add(new Vector2(RashCourse.Distance(placement.nativeDistance), placement.side));
        }

        for (float start = 18; start < RashCourse.FinishDistance; start += 256)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            for (float row = start; row < Mathf.Min(start + 256, RashCourse.FinishDistance); row += 18)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float z = row + (float)random.NextDouble() * 7;
                    if (RashCourse.NearIntersection(z, RashRoadGeometry.HalfJunction + 30) ||
                        RashOriginalBrazilCourse.NearBridge(z, 70)) continue;
                    bool blocked = false;
                    foreach (Vector2 building in buildings)
                    {
                        if (building.y == side && Mathf.Abs(building.x - z) < 11)
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (blocked) continue;
                    float lane = side * (11.534375f + (float)random.NextDouble() * 3);
                    Vector3 root = RashCourse.Point(z, lane);
                    root.y += Relief(z, lane) + RashOriginalBrazilCourse.ChannelCut(z) + 0.015f;
                    float height = 0.25f + (float)random.NextDouble() * 0.36f;
                    Vector3 across = Quaternion.Euler(0, RashCourse.Heading(z), 0) * Vector3.right;
                    // Three blades 0.16 apart; the outer tips lean a further 0.12 outward.
                    for (int blade = 0; blade < 3; blade++)
                    {
                        float offset = (blade - 1) * 0.16f;
                        int first = vertices.Count;
                        vertices.Add(root + across * (offset - 0.06f));
                        vertices.Add(root + across * (offset + 0.06f));
                        vertices.Add(root + across * (offset + (blade - 1) * 0.12f) + Vector3.up * height);
                        triangles.AddRange(new[] { first, first + 1, first + 2 });
                        for (int corner = 0; corner < 3; corner++)
                        {
                            uvs.Add(new Vector2(corner * 0.5f, 4));
                            colors.Add(corner == 2 ? new Color(0.35f, 0.4f, 0.1f) :
                                new Color(0.18f, 0.24f, 0.055f));
                        }
                    }
                    SpeedVergeClumps++;
                }
            }
            if (vertices.Count == 0) continue;
            Mesh mesh = new Mesh { name = "Close verge optical flow " + start, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            Add(mesh.name, mesh, vergePaint);
            renderers[renderers.Count - 1].gameObject.layer = 26;
        }
    }

    void BuildDriveways()
    {
        drivewayPaint = new Material(Resources.Load<Shader>("Remaster/BrazilTest/Driveway"));
        Dictionary<int, List<CombineInstance>> batches = new Dictionary<int, List<CombineInstance>>();
        // The 1st, 4th, 7th and every third qualifying building after that get no driveway.
        int stride = 0;

        foreach (RashCourse.Placement placement in RashCourse.Data.placements)
        {
            RashCourse.Model model = RashCourse.FindModel(placement.model);
            if (model == null || model.category != "building" &&
                model.id != 259) continue;
            if (model.id == 40 || model.id == 260 || model.id == 262 ||
                model.id == 381) continue;
            float distance = RashCourse.Distance(placement.nativeDistance);
            float lane = placement.side * placement.lateral * (RashRaceState.RoadWidth / 512);
            if (Mathf.Abs(lane) > 100 || RashOriginalBrazilCourse.NearBridge(distance, 100) ||
                RashCourse.NearIntersection(distance, 55)) continue;
            if (stride++ % 3 == 0) continue;

            // The strip runs sideways from the road edge at 6.634 out to 0.8 past the placement's
            // lane.
            float roadEdge = placement.side * 6.634375f;
            float end = lane + placement.side * 0.8f;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            for (int step = 0; step <= 12; step++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float t = step / 12f;
                    float along = Mathf.Lerp(roadEdge, end, t);
                    float drift = Mathf.Sin(t * Mathf.PI) * 2;
                    // Half-width along the course is 3.8 at the road and 2.6 at the far end. drift
                    // bows the middle by 2, and the strip is centred 4 before the placement.
                    float taper = side * (2.6f + 1.2f * (1 - t));
                    float z = distance - 4 + drift + taper;
                    Vector3 p = RashCourse.Point(z, along);
                    // Points over the road keep the road height; Relief and ChannelCut only apply
                    // beyond 7.734 out.
                    if (Mathf.Abs(along) > 7.734375f)
                        p.y += Relief(z, along) + RashOriginalBrazilCourse.ChannelCut(z);
                    p.y += 0.027f;
                    vertices.Add(p);
                    uvs.Add(new Vector2(side > 0 ? 1 : 0, t));
                    if (step < 12 && side < 0)
                    {
                        int a = step * 2;
                        // Winding is mirrored with the placement side so the strip faces up.
                        if (placement.side > 0)
                            triangles.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
                        else triangles.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
                    }
                }
            }
            Mesh mesh = new Mesh { name = "Ground-conforming property driveway" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            int cell = Mathf.FloorToInt(distance / 180);
            if (!batches.TryGetValue(cell, out List<CombineInstance> combine))
            {
                combine = new List<CombineInstance>();
                batches[cell] = combine;
            }
            combine.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.identity });
            DrivewayCount++;
        }

        foreach (KeyValuePair<int, List<CombineInstance>> batch in batches)
        {
            Mesh mesh = new Mesh
            {
                name = "Property accesses / " + batch.Key,
                indexFormat = IndexFormat.UInt32
            };
            mesh.CombineMeshes(batch.Value.ToArray(), true, true);
            mesh.UploadMeshData(true);
            Add(mesh.name, mesh, drivewayPaint);
            renderers[renderers.Count - 1].gameObject.layer = 26;
            // The per-driveway meshes are not in owned, so they are destroyed here once combined.
            foreach (CombineInstance part in batch.Value) Destroy(part.mesh);
        }
    }

    void BuildRiversAndBridges()
    {
        // Without IsOriginalTest, bridgePaint, riverPaint and canyonPaint stay null.
        if (!RashCourse.IsOriginalTest) return;
        bridgePaint = new Material(Resources.Load<Shader>("Remaster/BrazilTest/Bridge"))
            { name = "Weathered rural bridge concrete and rails" };
        riverPaint = new Material(Resources.Load<Shader>("Remaster/BrazilTest/River"))
            { name = "Slow countryside river" };
        foreach (RashOriginalBrazilCourse.Bridge bridge in RashOriginalBrazilCourse.RiverBridges)
        {
            if (bridge.distance > RashCourse.FinishDistance) continue;
            BridgeCount++;
            if (RashOriginalBrazilCourse.IsGrandBridge(bridge))
            {
                BuildGrandBridge(bridge);
                continue;
            }

            Vector3 center = RashCourse.Point(bridge.distance, 0);
            Quaternion rotation = Quaternion.Euler(0, RashCourse.Heading(bridge.distance), 0);
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();
            // Each face gets its own four vertices so RecalculateNormals gives flat, hard-edged
            // faces.
            System.Action<Vector3, Vector3, Color> box = (p, size, color) =>
            {
                Vector3[] corners =
                {
                    new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, 1, -1), new Vector3(-1, 1, -1),
                    new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, 1, 1)
                };
                int[] faces = { 0, 3, 2, 1, 4, 5, 6, 7, 0, 4, 7, 3, 1, 2, 6, 5, 3, 7, 6, 2, 0, 1, 5, 4 };
                for (int face = 0; face < 6; face++)
                {
                    int first = vertices.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        // Boxes sit in the frame of the bridge centre, so the deck is straight
                        // even where the road bends.
                        vertices.Add(center + rotation *
                            (p + Vector3.Scale(corners[faces[face * 4 + corner]], size * 0.5f)));
                        colors.Add(color);
                    }
                    triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            };
            float width = 17.66875f;
            Color concrete = new Color(0.4f, 0.39f, 0.32f);
            Color rail = new Color(0.2f, 0.22f, 0.2f);
            box(new Vector3(0, -0.4f, 0), new Vector3(width, 0.7f, bridge.length), concrete);
            foreach (int side in new[] { -1, 1 })
            {
                float x = side * width * 0.5f;
                box(new Vector3(x, 0.16f, 0), new Vector3(0.35f, 0.35f, bridge.length), concrete * 0.85f);
                for (float z = -bridge.length * 0.5f; z <= bridge.length * 0.5f; z += 5)
                    box(new Vector3(x, 0.65f, z), new Vector3(0.28f, 1.2f, 0.32f), concrete);
                box(new Vector3(x, 0.65f, 0), new Vector3(0.16f, 0.14f, bridge.length), rail);
                box(new Vector3(x, 1.15f, 0), new Vector3(0.18f, 0.16f, bridge.length), rail);
                foreach (int end in new[] { -1, 1 })
                    box(new Vector3(x, -2, end * (bridge.length * 0.5f - 1)), new Vector3(1, 4, 2),
                        concrete * 0.8f);
            }
            foreach (int end in new[] { -1, 1 })
                foreach (int pier in new[] { -1, 1 })
                    box(new Vector3(pier * 4, -3.7f, end * bridge.length * 0.23f),
                        new Vector3(1.1f, 6.7f, 1.5f), concrete * 0.72f);

            Mesh deck = new Mesh { name = bridge.name + " bridge" };
            deck.SetVertices(vertices);
            deck.SetColors(colors);
            deck.SetTriangles(triangles, 0);
            deck.RecalculateNormals();
            deck.RecalculateBounds();
            deck.UploadMeshData(true);
            Add(deck.name, deck, bridgePaint);
            renderers[renderers.Count - 1].gameObject.layer = 26;

            vertices.Clear();
            triangles.Clear();
            float bank = bridge.length * 0.5f - 3;
            for (int step = 0; step <= 80; step++)
            {
                float lane = Mathf.Lerp(-650, 650, step / 80f);
                for (int edge = 0; edge < 2; edge++)
                {
                    Vector3 point = RashCourse.Point(bridge.distance + (edge == 0 ? -bank : bank), lane);
                    point.y = center.y - 4.6f;
                    vertices.Add(point);
                }
                if (step < 80)
                {
                    int a = step * 2;
                    triangles.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
                }
            }
            Mesh water = new Mesh { name = bridge.name + " water" };
            water.SetVertices(vertices);
            water.SetTriangles(triangles, 0);
            water.RecalculateNormals();
            water.RecalculateBounds();
            water.UploadMeshData(true);
            Add(water.name, water, riverPaint);
            renderers[renderers.Count - 1].gameObject.layer = 25;
        }
    }

    void DestroyRiverPaint()
    {
        if (bridgePaint) Destroy(bridgePaint);
        if (riverPaint) Destroy(riverPaint);
        if (canyonPaint) Destroy(canyonPaint);
    }

    void BuildGrandBridge(RashOriginalBrazilCourse.Bridge bridge)
    {
        Vector3 center = RashCourse.Point(bridge.distance, 0);
        Quaternion rotation = Quaternion.Euler(0, RashCourse.Heading(bridge.distance), 0);
        float half = bridge.length * 0.5f;
        Color red = new Color(0.4f, 0.13f, 0.075f);
        Color towerRed = new Color(0.53f, 0.24f, 0.12f);
        Color masonry = new Color(0.38f, 0.39f, 0.36f);
        Color sandstone = new Color(0.43f, 0.41f, 0.34f);

        System.Action<BridgeBuilder, string, int, Material> add = (b, n, layer, paint) =>
        {
            Add(n, b.Mesh(n), paint);
            renderers[renderers.Count - 1].gameObject.layer = layer;
            GrandBridgeBatches++;
        };
        // Cable height above the deck is a parabola from 6 at mid-span to 35 at the towers (±170),
        // then a straight drop to 1.6 at the deck ends. For example, z = 85 gives 13.25. The
        // second branch only runs when half is greater than 170.
        System.Func<float, float> height = z => Mathf.Abs(z) <= 170 ?
            6 + 29 * Mathf.Pow(z / 170, 2) :
            Mathf.Lerp(35, 1.6f, (Mathf.Abs(z) - 170) / (half - 170));

        for (float start = -half; start < half; start += 82)
        {
            float end = Mathf.Min(half, start + 82);
            BridgeBuilder roadway = new BridgeBuilder(center, rotation);
            roadway.Box(new Vector3(0, -0.4f, (start + end) * .5f),
                new Vector3(18.86875f, 0.7f, end - start), sandstone);
            foreach (int side in new[] { -1, 1 })
            {
                float railAt = side * 8.734375f;
                float edge = side * (18.86875f * .5f - 0.15f);
                roadway.Box(new Vector3(railAt, 0.12f, (start + end) * .5f),
                    new Vector3(0.32f, 0.28f, end - start), sandstone);
                // These are five points of the parapet profile. Four beams run along it, and the
                // quads below fill between neighbouring points with alternating light and dark
                // courses.
                float[] fanY = { 0.46f, 0.57f, 0.7f, 0.83f, 0.94f };
                float[] fanZ = { -0.02f, -0.17f, -0.04f, -0.17f, -0.02f };
                for (int fan = 0; fan < 4; fan++)
                    roadway.Beam(new Vector3(railAt + side * fanZ[fan], fanY[fan], start),
                        new Vector3(railAt + side * fanZ[fan], fanY[fan], end), 0.07f, masonry);
                for (int course = 0; course < 4; course++)
                {
                    int a = roadway.v.Count;
                    foreach (float cross in new[] { start, end })
                    {
                        foreach (int y in new[] { course, course + 1 })
                        {
                            roadway.v.Add(center + rotation * new Vector3(
                                railAt + side * fanZ[y], fanY[y], cross));
                            roadway.c.Add(masonry * (course % 2 == 0 ? 1.18f : .8f));
                        }
                    }
                    roadway.t.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
                }
                roadway.Box(new Vector3(railAt, 1.24f, (start + end) * .5f),
                    new Vector3(0.14f, 0.12f, end - start), masonry);
                for (float z = start; z < end; z += 4.1f)
                {
                    roadway.Box(new Vector3(railAt, 0.64f, z), new Vector3(0.19f, 1.35f, 0.22f), masonry);
                    roadway.Box(new Vector3(railAt - side * 0.13f, 0.8f, z),
                        new Vector3(0.025f, 0.22f, 0.18f), new Color(.92f, .82f, .55f));
                }
                // Truss chords run at -0.8 and -4.8 under the outer edge. Each 10.25 panel gets an
                // X brace, a hanger and one cable segment, so the cable is a polyline of panel
                // chords.
                foreach (float dy in new[] { -0.8f, -4.8f })
                    roadway.Box(new Vector3(edge, dy, (start + end) * .5f),
                        new Vector3(.36f, .36f, end - start), red);
                for (float z = start; z < end; z += 10.25f)
                {
                    float next = Mathf.Min(end, z + 10.25f);
                    roadway.Beam(new Vector3(edge, -0.8f, z), new Vector3(edge, -4.8f, next),
                        .24f, towerRed);
                    roadway.Beam(new Vector3(edge, -4.8f, z), new Vector3(edge, -0.8f, next),
                        .24f, red);
                    roadway.Beam(new Vector3(edge, -4.8f, z), new Vector3(edge, height(z), z),
                        .11f, red);
                    roadway.Beam(new Vector3(edge, height(z), z), new Vector3(edge, height(next), next),
                        .34f, red);
                }
            }
            add.Invoke(roadway, "Suspension bridge / steel span / " + start, 25, bridgePaint);
        }

        foreach (int side in new[] { -1, 1 })
        {
            float z = side * 170;
            BridgeBuilder steel = new BridgeBuilder(center, rotation);
            foreach (int pier in new[] { -1, 1 })
            {
                float x = pier * 18.86875f * .5f;
                // Steel leg runs from -7 to 35, the stone footing from -62.5 to -5.5, and the cap
                // sits at 34.5. Bands repeat every 5 from 3 to 28.
                steel.Box(new Vector3(x, 14, z), new Vector3(1.1f, 42, 1.1f), red);
                steel.Box(new Vector3(x, -34, z), new Vector3(3, 57, 4), sandstone);
                steel.Box(new Vector3(x, 34.5f, z), new Vector3(1.7f, 1, 2.1f), towerRed);
                for (float y = 3f; y < 32f; y += 5f)
                    steel.Box(new Vector3(x, y, z), new Vector3(1.5f, .24f, 1.6f), towerRed);
            }
            // Crossbars sit at 7, 19 and 33; only the two lower bays get X bracing 12 high.
            foreach (int y in new[] { 7, 19, 33 })
            {
                float level = y;
                steel.Box(new Vector3(0, level, z), new Vector3(18.86875f + 1.3f, 0.8f, 1.1f), red);
                if (level < 33)
                {
                    steel.Beam(new Vector3(-18.86875f * .5f, level, z), new Vector3(18.86875f * .5f,
                        level + 12, z), .35f, red);
                    steel.Beam(new Vector3(18.86875f * .5f, level, z), new Vector3(-18.86875f * .5f,
                        level + 12, z), .35f, red);
                }
            }
            add.Invoke(steel, "Suspension bridge / lattice tower / " + side, 25, bridgePaint);

            BridgeBuilder anchors = new BridgeBuilder(center, rotation);
            foreach (int pier in new[] { -1, 1 })
                anchors.Box(new Vector3(pier * (18.86875f * .5f + 1), -25, side * half),
                    new Vector3(3, 50, 8), sandstone);
            add.Invoke(anchors, "Suspension bridge / cliff anchors / " + side, 25, bridgePaint);
        }

        BridgeBuilder water = new BridgeBuilder(center, rotation);
        // Water sits at -62, just above the footings' base at -62.5, and is 4 shorter than the
        // span.
        water.Box(new Vector3(0, -62, 0),
            new Vector3(10000, 0.2f, bridge.length - 4f),
            Color.white);
        add.Invoke(water, "Suspension canyon / water below", 25, riverPaint);

        BuildGrandCanyon(bridge, center, rotation);

        ParkBridgeVehicle(bridge.distance - half);
    }

    public static float GrandShoreOffset(float x, int end)
    {
        // This is 0 within 18 of the road axis and full from 95 out, so the rim stays straight
        // under the deck where the shader cuts at half - 3. Beyond that the rim wanders by up to
        // about 50.
        return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(18, 95, Mathf.Abs(x))) *
            (Mathf.Sin(x * 0.031f + end * 0.8f) * 27 +
             Mathf.Sin(x * 0.083f - end * 1.3f) * 9 +
             Mathf.Sin(x * 0.009f + end) * 14);
    }

    /// <summary>
    /// Returns ground height relative to center.y at a point given in the bridge frame. Twelve
    /// steps slide the course distance along the road tangent, each capped at ±100, to find the
    /// course point level with it. The lateral offset then feeds Relief.
    /// </summary>
    static float GrandBankHeight(Vector3 center, Quaternion rotation, float distance, float x, float z)
    {
        Vector3 point = center + rotation * new Vector3(x, 0, z);
        float along = distance + z;
        for (int pass = 0; pass < 12; pass++)
        {
            Vector3 offset = point - RashCourse.Point(along, 0);
            Vector3 forward = Quaternion.Euler(0, RashCourse.Heading(along), 0) * Vector3.forward;
            along += Mathf.Clamp(Vector3.Dot(offset, forward), -100, 100);
        }
        Vector3 right = Quaternion.Euler(0, RashCourse.Heading(along), 0) * Vector3.right;
        float lane = Vector3.Dot(point - RashCourse.Point(along, 0), right);
        // Uses the same -0.008 sink as the grassland so the rim meets it.
        return RashCourse.Elevation(along) + Relief(along, lane) - 0.008f - center.y;
    }

    void BuildGrandCanyon(RashOriginalBrazilCourse.Bridge bridge, Vector3 center,
        Quaternion rotation)
    {
        float half = bridge.length * 0.5f;
        // A sculpted heightfield, not extruded prisms, reads as one ancient
        // split through continuous canyon rock under a suspension bridge.
        if (!canyonPaint)
        {
            canyonPaint = new Material(Resources.Load<Shader>("Remaster/BrazilTest/Canyon"))
            { name = "Weathered rock and rooted canyon banks" };
        }
        canyonPaint.SetTexture("_RockTex",
            Resources.Load<Texture2D>("Remaster/BrazilTest/CanyonRock"));
        Shader.SetGlobalTexture("_BrazilCliffTex",
            Resources.Load<Texture2D>("Remaster/BrazilTest/CanyonRock"));
        foreach (int side in new[] { -1, 1 })
        {
            BridgeBuilder cutter = new BridgeBuilder(center, rotation);
            foreach (int end in new[] { -1, 1 })
            {
                int firstVertex = cutter.v.Count;
                for (int row = 0; row <= 24; row++)
                    for (int column = 0; column <= 240; column++)
                    {
                        // Here along is the across-road axis, 9.53 to 1500 out on the end side.
                        // side picks the bank before or after the span.
                        float along = end * Mathf.Lerp(9.534375f, 1500f, column / 240f);
                        // Bite and noise fade to 0 within 18 of the road, keeping the rim smooth
                        // under the deck.
                        float integrity = Mathf.SmoothStep(0, 1,
                            Mathf.InverseLerp(18, 75, Mathf.Abs(along)));
                        float edge = half - 3 + GrandShoreOffset(along, side);
                        float noise = Mathf.PerlinNoise(along * 0.023f + 41, side * 7.1f + row * 0.31f);
                        float terrain = GrandBankHeight(center, rotation, bridge.distance, along,
                            side * (edge + .5f));
                        // Row 0 is the rim at ground height. By row 24 the wall has moved 24 to 72
                        // toward the gap centre and reached -73, below the water at -62, so the
                        // canyon narrows with depth.
                        float across = (48 + 24 * Mathf.Sin(along * 0.013f + side)) *
                            Mathf.SmoothStep(0, 1, row / 24f);
                        float bite = (Mathf.Sin(row / 24f * 25 + along * 0.017f + side) * 2.1f +
                                     (noise - 0.5f) * 6) * Mathf.Sin(row / 24f * Mathf.PI);
                        float z = edge + .5f - across + integrity * bite;
                        float depth = Mathf.Lerp(terrain, -73, row / 24f) +
                            integrity * (noise - 0.5f) * 2.5f * Mathf.Sin(row / 24f * Mathf.PI);
                        float moss = Mathf.Pow(1 - row / 24f, 4) * 0.65f;
                        cutter.v.Add(center + rotation * new Vector3(along, depth, side * z));
                        // Vertex colour carries moss (strongest at the rim), noise and integrity
                        // to the canyon shader.
                        cutter.c.Add(new Color(moss, noise, integrity, 1));
                        if (row < 24 && column < 240)
                        {
                            int a = firstVertex + row * 241 + column;
                            // Winding flips on the mirrored quarters so all four keep a consistent
                            // facing.
                            if (side * end > 0)
                            {
                                cutter.t.AddRange(new[] { a, a + 1, a + 241, a + 1, a + 242, a + 241 });
                            }
                            else
                            {
                                cutter.t.AddRange(new[] { a, a + 241, a + 1, a + 1, a + 241, a + 242 });
                            }
                        }
                    }
            }
            Add("Suspension canyon / stone cliff edge / " + side,
                cutter.Mesh("Sculpted canyon bank"), canyonPaint);
            renderers[renderers.Count - 1].gameObject.layer = 25;
        }
    }

    void ParkBridgeVehicle(float approach)
    {
        // Unlike the other layouts, this seed changes on every load, so the vehicle's side, spot
        // and type vary between runs.
        System.Random random = new System.Random(System.Guid.NewGuid().GetHashCode());
        int side = random.Next(2) == 0 ? -1 : 1;
        // Tries spots 90 to 420 before the approach in steps of 22, the chosen side first. Stops
        // at the first spot that passes.
        for (float distance = 90; distance <= 420; distance += 22)
        {
            for (int lateral = 0; lateral < 2; lateral++)
            {
                float z = approach - distance;
                float lane = side * (lateral == 0 ? 1 : -1) * 43;
                System.Func<float, Vector3> ground = d =>
                {
                    Vector3 point = RashCourse.Point(d, lane);
                    point.y = RashCourse.Elevation(d) + Relief(d, lane);
                    return point;
                };
                // z only shrinks as distance grows, so once this breaks every remaining step
                // breaks too.
                if (z < 35) break;
                bool blocked = false;
                foreach (float intersection in RashCourse.Intersections)
                    if (Mathf.Abs(intersection - z) < 38) blocked = true;
                if (blocked) continue;
                // blocked is also set by any pad whose rectangle covers the spot: 20 along and
                // 10 across, each plus the pad radius. This scans every pad.
                foreach (List<Pad> cell in pads.Values) foreach (Pad placed in cell)
                    if (Mathf.Abs(placed.z - z) < 20 + placed.radius &&
                        Mathf.Abs(placed.lane - lane) < 10 + placed.radius) blocked = true;
                if (blocked) continue;
                Vector3 position = ground(z);
                Vector3 tangent = ground(z + 14) - ground(z - 14);
                // Rejects a 28-unit chord sloping more than about 0.12, or a midpoint more than
                // 0.18 off that chord.
                if (Mathf.Abs(tangent.normalized.y) > 0.12f ||
                    Mathf.Abs((ground(z + 14).y + ground(z - 14).y) * .5f -
                    position.y) > 0.18f) continue;
                Transform parent = new GameObject("Bridge approach parked vehicle").transform;
                parent.SetParent(transform, false);
                parent.SetPositionAndRotation(position + Vector3.up * 0.035f,
                    Quaternion.LookRotation(tangent, Vector3.up));
                int vehicle = random.Next(3);
                // Parked renderers join renderers so the visibility toggle covers them.
                if (vehicle == 0) RashFleet3D.Park("Helicopter_1A", parent, Vector3.zero, renderers);
                else if (vehicle == 1)
                {
                    RashFleet3D.Park("Truck_1A", parent, Vector3.forward * 6, renderers);
                    RashFleet3D.Park("Cistern", parent, Vector3.back * 6, renderers);
                }
                else RashFleet3D.Park("Bus_2" + (char)('A' + random.Next(3)),
                    parent, Vector3.zero, renderers);
                return;
            }
        }
    }

    void OnDestroy()
    {
        // The canyon cut is cleared only when the country is no longer active.
        if (!Active) Shader.SetGlobalVector("_BrazilCanyonCut", Vector4.zero);
        if (vergePaint) Destroy(vergePaint);
        if (drivewayPaint) Destroy(drivewayPaint);
        DestroyRiverPaint();
        DestroyDistantPaint();
        Camera.onPreCull -= Prepare;
        Camera.onPostRender -= RestoreCamera;
        // Keys are copied because RestoreCamera removes entries.
        foreach (Camera camera in new List<Camera>(cameras.Keys))
            if (camera) RestoreCamera(camera);
        foreach (Mesh mesh in owned)
            if (mesh) Destroy(mesh);
        if (land) Destroy(land);
        if (mountain) Destroy(mountain);
    }

    sealed class BridgeBuilder
    {
        readonly Vector3 origin;
        readonly Quaternion turn;
        public readonly List<Vector3> v = new List<Vector3>();
        public readonly List<Color> c = new List<Color>();
        public readonly List<int> t = new List<int>();

        public BridgeBuilder(Vector3 center, Quaternion rotation)
        {
            origin = center;
            turn = rotation;
        }

        /// <summary>
        /// rotation turns the box about its own centre before the builder's frame is applied.
        /// </summary>
        public void Box(Vector3 p, Vector3 size, Color color, Quaternion? rotation = null)
        {
            Quaternion spin = rotation ?? Quaternion.identity;
            Vector3[] corners =
            {
                new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, 1, -1), new Vector3(-1, 1, -1),
                new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, 1, 1)
            };
            int[] faces = { 0, 3, 2, 1, 4, 5, 6, 7, 0, 4, 7, 3, 1, 2, 6, 5, 3, 7, 6, 2, 0, 1, 5, 4 };
            for (int face = 0; face < 6; face++)
            {
                int first = v.Count;
                for (int corner = 0; corner < 4; corner++)
                {
                    v.Add(origin + turn * (p + spin * Vector3.Scale(corners[faces[face * 4 + corner]], size * 0.5f)));
                    c.Add(color);
                }
                t.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
        }

        /// <summary>
        /// a and b must differ. width is the square cross-section of the box stretched along the
        /// beam.
        /// </summary>
        public void Beam(Vector3 a, Vector3 b, float width, Color color)
        {
            Vector3 direction = b - a;
            Box((a + b) * 0.5f, new Vector3(width, width, direction.magnitude), color,
                Quaternion.LookRotation(direction));
        }

        public Mesh Mesh(string name)
        {
            // 32-bit indices so a batch is not capped at 65,535 vertices.
            Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(v);
            mesh.SetColors(c);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            return mesh;
        }
    }

    [System.Serializable]
    class HillCard
    {
        public int id;
        public float[] rect;
        public float aspect;
    }

    [System.Serializable]
    class HillCards
    {
        public HillCard[] entries;
    }

    /// <summary>
    /// Settings captured before widening, put back after the camera renders.
    /// </summary>
    struct CameraState
    {
        public float far;
        public int mask;
        public float[] distances;
        public Vector4 sceneryRange;
    }

    /// <summary>
    /// One flattened disc in course distance z and lateral lane.
    /// </summary>
    struct Pad
    {
        public float z;
        public float lane;
        public float radius;
    }
}
