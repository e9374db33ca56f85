using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// One native landmark belonging only to the scene that uses it. Two distance
/// levels stay cheap up the climb; a third supplied card carries it into the distance.
/// </summary>
public sealed class RashGermanyLandmark : MonoBehaviour
{
    private const string Folder = "Remaster/GermanyTest/Landmarks/";
    private Mesh near, far;
    private Material paint;
    private Material cardPaint;
    private MeshFilter filter;
    private MeshRenderer image, card;
    private Transform cardRoot;

    private bool castle;
    private RashPrototype owner;
    private float revealMile = -1f;

    public void Build(string key, float height, float reveal = -1f)
    {
        revealMile = reveal;
        castle = key == "castle";
        owner = GetComponentInParent<RashPrototype>();
        near = Read(key + "-near"); far = Read(key + "-far");
        paint = new Material(Resources.Load<Shader>("Remaster/GermanyTest/Landmark"));
        paint.mainTexture = Resources.Load<Texture2D>(Folder + key);
        GameObject shape = new GameObject("Optimized textured " + key, typeof(MeshFilter), typeof(MeshRenderer));
        shape.transform.SetParent(transform, false);
        shape.transform.localScale = Vector3.one * (height / (castle ? 68f : 29f));
        filter = shape.GetComponent<MeshFilter>();
        filter.sharedMesh = near;
        image = shape.GetComponent<MeshRenderer>();
        image.sharedMaterial = paint;
        image.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        shape.layer = 31;

        Texture2D art = Resources.Load<Texture2D>(Folder + key + "-sprite");
        GameObject billboard = GameObject.CreatePrimitive(PrimitiveType.Quad);
        billboard.name = "Distant supplied landmark sprite";
        billboard.layer = 31;
        billboard.transform.SetParent(transform, false);
        KickstandMapRuntime.Release(billboard.GetComponent<Collider>());
        cardRoot = billboard.transform;
        // The quad primitive is centred, so raising it by half its height puts its bottom edge at
        // the landmark origin.
        cardRoot.localPosition = Vector3.up * height * .5f;
        // Width keeps the sprite's aspect ratio; a 256x128 sprite at height 40 gives a card 80
        // wide.
        cardRoot.localScale = new Vector3(height * art.width / art.height, height, 1f);
        card = billboard.GetComponent<MeshRenderer>();
        cardPaint = new Material(Resources.Load<Shader>("Remaster/GermanyTest/LandmarkCard"));
        cardPaint.mainTexture = art;
        card.sharedMaterial = cardPaint;
        card.enabled = false;
        card.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private static Mesh Read(string key)
    {
        using (BinaryReader reader = new BinaryReader(new MemoryStream(Resources.Load<TextAsset>(Folder + key).bytes)))
        {
            // The stream layout is a header tag, the vertex count and the index count. Each vertex
            // follows as eight floats (position, normal, uv), then the indices.
            if (reader.ReadInt32() != 0x4B534D31)
                throw new InvalidDataException(key);
            int vertices = reader.ReadInt32();
            int indices = reader.ReadInt32();
            Vector3[] position = new Vector3[vertices], normal = new Vector3[vertices];
            Vector2[] uv = new Vector2[vertices];
            for (int i = 0; i < vertices; i++)
            {
                position[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normal[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            int[] triangle = new int[indices];
            for (int i = 0; i < indices; i++) triangle[i] = reader.ReadInt32();
            Mesh result = new Mesh();
            result.name = key;
            // 32-bit indices allow meshes with more than 65535 vertices.
            result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            result.vertices = position;
            result.normals = normal;
            result.uv = uv;
            result.triangles = triangle;
            result.RecalculateBounds();
            // This frees the CPU-side copy, so the mesh can no longer be read from script.
            result.UploadMeshData(true);
            return result;
        }
    }

    private void OnEnable()
    {
        // onPreCull runs once per camera per frame, so each camera gets its own level and card
        // facing.
        Camera.onPreCull += Prepare;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= Prepare;
    }

    private void Prepare(Camera camera)
    {
        // Prepare can run before Build has created the renderers.
        if (!image) return;
        float distance = Vector3.Distance(transform.position, camera.transform.position);
        // Non-castle landmarks are always revealed. A castle stays hidden until
        // PresentationDistance passes 18 plus its reveal mile times Mile. With no reveal given,
        // the mile is 28 on variant 2 and 31 otherwise.
        bool revealed = !castle || owner && owner.PresentationDistance >= 18f + (revealMile >= 0 ? revealMile : (RashGermanyCourse.Variant == 2 ? 28f : 31f)) * RashGermanyCourse.Mile;
        // The bands are: full model under 1800, card from 1800 up to 7000, and nothing at or
        // beyond 7000.
        image.enabled = revealed && RashCourse.IsGermanyTest && distance < 1800f;
        card.enabled = revealed && RashCourse.IsGermanyTest && distance >= 1800f && distance < 7000f;
        // The near mesh is used under 800 and the far mesh from 800 up to 1800.
        if (image.enabled) filter.sharedMesh = distance < 800f ? near : far;
        if (card.enabled)
        {
            Vector3 face = cardRoot.position - camera.transform.position;
            // Flattening the direction keeps the card upright, turning it only about the vertical
            // axis.
            face.y = 0f;
            // Within one unit horizontally the direction is too short for LookRotation, so the
            // previous facing is kept.
            if (face.sqrMagnitude > 1f)
                cardRoot.rotation = Quaternion.LookRotation(face, Vector3.up);
        }
    }

    /// <summary>
    /// Only the meshes and materials created in Build are released; loaded shaders and textures are
    /// not.
    /// </summary>
    private void OnDestroy()
    {
        if (near) KickstandMapRuntime.Release(near);
        if (far) KickstandMapRuntime.Release(far);
        if (paint) KickstandMapRuntime.Release(paint);
        if (cardPaint) KickstandMapRuntime.Release(cardPaint);
    }
}

/// <summary>
/// Scene-owned slab instead of the completed race road. Its gesture, surface
/// and obstacle boundary are the game data; the minimum topology gives the
/// renderer enough triangles to belong to the viewer's own camera.
/// </summary>
public sealed class RashGermanyRoad : MonoBehaviour
{
    private readonly List<Mesh> meshes = new List<Mesh>();
    private readonly List<Material> materials = new List<Material>();

    public const float RiderRailLimit = 9.55f;

    public static float RailLimit(float distance)
    {
        // When editor settings exist, the document's barriers alone decide. The first non-deleted
        // area containing the distance wins, with both ends inclusive.
        if (KickstandGermany2Map.Settings != null) {
            foreach (KickstandMapDocument.BarrierDefinition area in KickstandGermany2Map.ActiveDocument.barriers)
                if (!area.deleted && distance >= area.startDistance && distance <= area.endDistance)
                    return area.riderLimit;
            return RiderRailLimit;
        }
        foreach (KickstandMapRuntime.Cover roof in KickstandMapRuntime.Covers)
            if (roof.gallery && distance >= roof.Start && distance <= roof.Start + roof.length) return 8.85f;
        return RiderRailLimit;
    }

    public static int RailSide(float distance, float lane)
    {
        if (!RashCourse.IsGermanyTest) return 0;
        if (KickstandGermany2Map.Settings != null) {
            foreach (KickstandMapDocument.BarrierDefinition area in KickstandGermany2Map.ActiveDocument.barriers) {
                if (area.deleted || distance < area.startDistance || distance > area.endDistance) continue;
                // Open-side gallery rails allow 0.1 beyond the rider limit before reporting
                // contact.
                if (lane * Mathf.Sign(area.lane) > area.riderLimit + (area.kind == "gallery-open-side-rail" ? .1f : 0f))
                    return area.lane > 0 ? 1 : -1;
            }
            return 0;
        }
        foreach (RashGermanyCourse.Hairpin pass in RashGermanyCourse.Hairpins)
            if (distance >= 18f+pass.Start-35 && distance <= 18f+pass.Start+pass.Length+35 && lane * -pass.sign > RiderRailLimit)
                return pass.sign > 0 ? -1 : 1;
        foreach (KickstandMapRuntime.Cover roof in KickstandMapRuntime.Covers)
            if (roof.gallery && distance >= roof.Start && distance <= roof.Start + roof.length && lane > 8.95f) return 1;
        return 0;
    }

    public void Build(List<RashRoadObstacle> obstacles)
    {
        Material snow = new Material(Resources.Load<Shader>(KickstandMapRuntime.World.surface.snowShader));
        materials.Add(snow);
        snow.mainTexture = Resources.Load<Texture2D>(KickstandMapRuntime.World.surface.roadTexture);
        // Split by distance so the slab is not one giant polygon.
        for (float start = -100f; start < RashCourse.FinishDistance + 120f; start += 240f) {
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>(), mask = new List<Vector2>();
        List<int> triangles = new List<int>();
        for (int i = 0; i <= 60; i++) {
            float d = start + i * 4;
            // This half width equals innerEdge below, so the road edge meets the inner junction
            // lanes.
            float half = RashRaceState.RoadWidth * 0.5f;
            for (int s = 0; s < 2; s++) {
                float x = (s == 0 ? -1 : 1) * half;
                // The road sits 0.025 up, above the junction arms at 0.018 and below ice at 0.045.
                vertices.Add(RashCourse.Point(d, x) + Vector3.up * .025f);
                uv.Add(new Vector2(x, d));
                // The second UV channel is 0 within HalfJunction + 2 of an intersection and 1
                // elsewhere.
                mask.Add(new Vector2(RashCourse.NearIntersection(d, RashRoadGeometry.HalfJunction + 2f)?0f:1f, 0f));
            }
            if (i < 60) { int n=i*2; triangles.AddRange(new[] { n, n+2, n+1, n+1, n+2, n+3 }); }
        }
        Add("Snow-covered asphalt " + start, vertices, uv, triangles, snow, 26, mask);
        }
        // Pave each cross-street: its arms and junction are one mesh,
        // with the centre span left open.
        foreach (float distance in RashCourse.Intersections) {
            Mesh junction = RashRoadGeometry.Intersection(distance);
            List<Vector3> vertices = new List<Vector3>(junction.vertices);
            List<Vector2> uv = new List<Vector2>(), mask = new List<Vector2>();
            List<int> triangles = new List<int>();
            float[] rows = RashRoadGeometry.Rows(distance - RashRoadGeometry.HalfJunction - .75f, distance + RashRoadGeometry.HalfJunction + .75f);
            float innerEdge = RashRaceState.RoadWidth * 0.5f;
            float[] lanes = { -170f, -innerEdge-2.8f, -innerEdge, innerEdge, innerEdge+2.8f, 170f };
            for (int row = 0; row < rows.Length; row++) for (int lane = 0; lane < 6; lane++) {
                // This assumes the junction mesh stores six vertices per row, row-major, matching
                // the rows returned by Rows.
                int index = row * 6 + lane;
                vertices[index] += Vector3.up * .018f;
                // Max keeps a small or zero HalfJunction from blowing up the scale.
                uv.Add(new Vector2((rows[row]-distance)/Mathf.Max(1f,RashRoadGeometry.HalfJunction)*innerEdge,lanes[lane]));
                mask.Add(Vector2.zero);
                // Skipping lane 2 leaves the span between the inner edges open where the main road
                // already lies.
                if (row < rows.Length-1 && lane < 5 && lane != 2) triangles.AddRange(new[]{index,index+6,index+1,index+1,index+6,index+7});
            }
            Add("Textured cross-street arms " + distance, vertices, uv, triangles, snow, 26, mask);
            KickstandMapRuntime.Release(junction);
        }

        // Ice is another road patch, not a standalone quad: it follows the
        // cambered surface and is directly centered on the hazard that the
        // controller applies there. This keeps art and lateral risk together.
        foreach (RashCourse.Prop prop in RashCourse.Data.roadProps) {
            // Only prop types 11 to 13 become ice patches.
            if (prop.type < 11 || prop.type > 13) continue;
            float d = RashCourse.Distance(prop.nativeDistance);
            // Patch center, measured in the course's lateral road metres.
            float x = prop.lateral * RashRaceState.RoadWidth / 512f;
            if (RashGermanyCourse.Variant == 2 && KickstandMapRuntime.Covered(d, 25)) continue;

            Material ice = new Material(Resources.Load<Shader>(KickstandMapRuntime.World.surface.iceShader));
            ice.mainTexture = Resources.Load<Texture2D>("RoadRash3/" + RashCourse.AssetRoot + "/Scenery/prop_" + prop.type);
            materials.Add(ice);
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            for (int u = 0; u <= 4; u++) for (int v = 0; v <= 4; v++) {
                vertices.Add(RashCourse.Point(d + (u / 4f - .5f) * KickstandMapRuntime.World.surface.iceLength,
                    x + (v / 4f - .5f) * KickstandMapRuntime.World.surface.iceWidth) + Vector3.up * .045f);
                uv.Add(new Vector2(v / 4f, u / 4f));
                if (v < 4 && u < 4) {
                    // The grid is 5 by 5 with index u*5+v, so the next u row is +5.
                    int a = u * 5 + v;
                    triangles.AddRange(new[] { a, a + 5, a + 1, a + 1, a + 5, a + 6 });
                }
            }
            Add("Road ice patch " + prop.type, vertices, uv, triangles, ice, 26);
            // Obstacles of the same type within 0.1 of the patch take the ice radius, so the
            // hazard matches the drawn size.
            foreach (RashRoadObstacle obstacle in obstacles)
                if (obstacle.NativeType == prop.type && Mathf.Abs(obstacle.Distance - d) < .1f)
                    obstacle.Radius = KickstandMapRuntime.World.surface.iceRadius;
        }
    }

    private void Add(string label, List<Vector3> v, List<Vector2> uv, List<int> t, Material material, int layer, List<Vector2> masks = null)
    {
        Mesh mesh = new Mesh { name = label };
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        // The mask channel is optional; ice patches have none.
        if (masks != null) mesh.SetUVs(1, masks);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.UploadMeshData(true);
        meshes.Add(mesh);
        GameObject go = new GameObject(label, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(transform, false);
        go.layer = layer;
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private void OnDestroy()
    {
        foreach (Mesh mesh in meshes) if (mesh) KickstandMapRuntime.Release(mesh);
        foreach (Material material in materials) if (material) KickstandMapRuntime.Release(material);
    }
}
