using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Event dressing for the Brazil start and finish areas: steel barrier runs on
// both sides of the road, flag poles, a banner gantry across the road, and
// spectators placed wherever the shared population policy leaves room. The
// finish area also gains paddock stalls and stepped camera platforms.
public sealed class KickstandBrazilRaceEvents : MonoBehaviour
{
    static readonly Color Green = new Color(0.08f, 0.3f, 0.13f), Yellow = new Color(0.76f, 0.61f, 0.13f), Cream = new Color(0.82f, 0.81f, 0.69f), Dark = new Color(0.07f, 0.1f, 0.11f), Steel = new Color(0.32f, 0.35f, 0.35f);
    readonly List<Mesh> meshes = new List<Mesh>();
    readonly List<Material> materials = new List<Material>();
    readonly List<Vector3> vertices = new List<Vector3>();
    readonly List<int> triangles = new List<int>();
    readonly List<Color> colors = new List<Color>();
    public int Spectators { get; private set; }
    public int Zones { get; private set; }
    /// <summary>
    /// Turns course distance d and lateral lane into a ground point, lifted h above it.
    /// </summary>
    static Vector3 P(float d, float lane, float h = 0)
    { return RashSharedPopulationPolicy.Ground(new Vector2(lane, d)) + Vector3.up * h; }
    void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
    {
        int i = vertices.Count;
        vertices.AddRange(new[] { a, b, c, d });
        for (int n = 0; n < 4; n++) colors.Add(color);
        // Each quad is emitted twice with opposite winding, so it shows from both sides.
        triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3, i + 2, i + 1, i, i + 3, i + 2, i });
    }
    void Box(float d, float lane, float y, float width, float height, float depth, Color color, bool level = false)
    {
        Vector3[] p = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // i/4 selects the back or front end along d, i%4 of 0 or 3 the negative-lane side, and
            // i%4 below 2 the bottom. Each corner takes its own ground height, so the box follows
            // the slope.
            p[i] = P(d + (i / 4 == 0 ? -1 : 1) * depth * .5f, lane + (i % 4 == 0 || i % 4 == 3 ? -1 : 1) * width * .5f, y + (i % 4 < 2 ? -1 : 1) * height * .5f);
            // Level boxes take heights from the course centre at d, so the gantry stays flat
            // across the road.
            if (level) p[i].y = RashCourse.Point(d).y + y + (i % 4 < 2 ? -1 : 1) * height * .5f;
        }
        int[][] faces = { new[] { 0, 1, 2, 3 }, new[] { 5, 4, 7, 6 }, new[] { 4, 0, 3, 7 }, new[] { 1, 5, 6, 2 }, new[] { 3, 2, 6, 7 }, new[] { 4, 5, 1, 0 } };
        foreach (int[] f in faces) Face(p[f[0]], p[f[1]], p[f[2]], p[f[3]], color);
    }
    public void Build(List<RashRoadObstacle> obstacles, RashSharedPopulationPolicy policy, Action<float, float, int> spectator)
    {
        int index = 0;
        foreach (bool finish in new[] { false, true })
        {
            // The buffers are shared between zones, so each mesh must start empty.
            vertices.Clear(); triangles.Clear(); colors.Clear();
            // The start zone spans 3..130; the finish zone spans 110 before its anchor to 80 after
            // it.
            float anchor = finish ? RashCourse.FinishDistance : 42;
            // The road half-width at the anchor is used across the whole zone.
            float min = finish ? anchor - 110 : 3, max = finish ? anchor + 80 : 130, half = RashCourse.HalfWidth(anchor);
            for (int side = -1; side <= 1; side += 2)
            {
                float g = side * (half + 2.4f);
                // Posts every 4 m: the start zone gets 32 per side, at 3, 7, … 127. Rails are
                // centred 1.9 ahead of each post.
                for (float d = min; d < max; d += 4)
                {
                    Box(d, g, .9f, .14f, 1.8f, .14f, Steel);
                    Box(d + 1.9f, g, 1.15f, .12f, .14f, 3.9f, Cream);
                    Box(d + 1.9f, g, .58f, .12f, .12f, 3.9f, Green);
                    obstacles.Add(new RashRoadObstacle { Distance = d + 1.9f, Lane = g, Radius = 2.0f, Name = "BRAZIL EVENT BARRIER", Effect = RashRoadObstacle.EffectKind.Solid });
                }
                // deckY runs from the ground at the post up to 8.7 above the course centre, so a
                // box centred at half that height reaches the gantry.
                float postLane = side * (half + 2), deckY = RashCourse.Point(anchor).y + 8.7f - P(anchor, postLane).y;
                Box(anchor, postLane, deckY * .5f, .48f, deckY, .65f, Green);
                if (finish)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        float d = min + 22 + i * 30, lane = side * (half + 12);
                        if (!policy.ClearEvent(new Vector2(lane, d))) continue;
                        Box(d, lane, .7f, 4.8f, 1.4f, 3.2f, Green);
                        for (int s = 0; s < 8; s++) Box(d - 1.8f + s * .5f, lane, 3.4f, 5.4f, .2f, .48f, s % 2 == 0 ? Yellow : Cream);
                        foreach (int sy in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
                                Box(d + sy * 1.7f, lane + sz * 2.3f, 2, .11f, 3.8f, .11f, Steel);
                        obstacles.Add(new RashRoadObstacle { Distance = d, Lane = lane, Radius = 3.7f, Name = "BRAZIL PADDOCK STALL", Effect = RashRoadObstacle.EffectKind.Solid });
                    }
                }
                for (int i = 0; i < 4; i++)
                {
                    float d = min + 15 + i * 30, lane = side * (half + 4);
                    if (!policy.ClearEvent(new Vector2(lane, d))) continue;
                    Box(d, lane, 3.4f, .1f, 6.8f, .1f, Steel);
                    Flag(d, lane, 5.5f);
                }
                if (finish) for (int i = 0; i < 3; i++)
                    {
                        float d = anchor - 18, lane = side * (half + 7.5f + i * 1.6f);
                        if (policy.ClearEvent(new Vector2(lane, d))) Box(d, lane, .3f + i * .4f, 1.4f, .45f + i * .6f, 16, Steel);
                    }
                for (int i = 0; i < 14; i++)
                {
                    // Start zone spacing is (127 − 20) / 14 ≈ 7.6 m, from 12 to about 111. Lanes
                    // stagger by 0, 0.8 and 1.6.
                    float d = min + 9 + i * (max - min - 20) / 14, lane = side * (half + 4.8f + i % 3 * .8f);
                    if (!policy.ClearEvent(new Vector2(lane, d))) continue;
                    // index runs on across sides and zones, so every placed spectator gets a
                    // distinct number. Skipped spots are neither counted nor given an index.
                    spectator(d, lane, index++);
                    Spectators++;
                }
            }
            // The beam spans the road plus 2.3 on each side.
            Box(anchor, 0, 8.2f, half * 2 + 4.6f, 1.4f, .48f, Dark, true);
            // A 2-row, 28-cell checker is set 0.27 in front of the beam, each cell (road width +
            // 3.4) / 28 wide.
            for (int i = 0; i < 28; i++) for (int j = 0; j < 2; j++)
                    Box(anchor - .27f, -half - 1.7f + i * (half * 2 + 3.4f) / 28, 7.72f + j * .25f, (half * 2 + 3.4f) / 28, .25f, .04f, (i + j) % 2 == 0 ? Cream : Dark, true);
            // 32-bit indices allow more than 65,535 vertices in one mesh.
            Mesh mesh = new Mesh { name = finish ? "Brazil finish gathering" : "Brazil start gathering", indexFormat = IndexFormat.UInt32 };
            // UploadMeshData(true) drops the CPU copy, so the mesh cannot be read or edited
            // afterwards.
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
            meshes.Add(mesh);
            Material m = new Material(Resources.Load<Shader>("Maps/IsleOfMan/Sign"));
            materials.Add(m);
            GameObject o = new GameObject(finish ? "Brazil finish paddock" : "Brazil start paddock", typeof(MeshFilter), typeof(MeshRenderer)) { layer = 26 };
            o.transform.SetParent(transform, false);
            o.GetComponent<MeshFilter>().sharedMesh = mesh;
            o.GetComponent<MeshRenderer>().sharedMaterial = m;
            o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            Label(anchor, half, finish ? "KICKSTAND  /  CHEGADA" : "KICKSTAND  /  BRASIL");
            Zones++;
        }
    }
    void Label(float d, float half, string caption)
    {
        GameObject o = new GameObject(caption, typeof(TextMesh)) { layer = 26 };
        o.transform.SetParent(transform, false);
        o.transform.position = RashCourse.Point(d) + Vector3.up * 8.45f - Quaternion.Euler(0, RashCourse.Heading(d), 0) * Vector3.forward * .27f;
        o.transform.rotation = Quaternion.Euler(0, RashCourse.Heading(d), 0);
        TextMesh t = o.GetComponent<TextMesh>();
        t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.fontSize = 80;
        t.characterSize = .22f;
        t.anchor = TextAnchor.MiddleCenter;
        t.color = Cream;
        t.text = caption;
        MeshRenderer r = o.GetComponent<MeshRenderer>();
        Material m = new Material(t.font.material);
        materials.Add(m);
        r.sharedMaterial = m;
        // Shrinks the caption to fit within the road width plus 1.5, and never enlarges it.
        float w = r.localBounds.size.x;
        if (w > 0) o.transform.localScale = Vector3.one * Mathf.Min(1, (half * 2 + 1.5f) / w);
    }
    void Flag(float d, float lane, float up)
    {
        Vector3 origin = P(d, lane, up), across = Quaternion.Euler(0, RashCourse.Heading(d), 0) * Vector3.right, forward = Quaternion.Euler(0, RashCourse.Heading(d), 0) * Vector3.forward;
        Mesh flag = new Mesh { name = "Brazil event flag" };
        var fv = new Vector3[18]; var fu = new Vector2[18]; var ft = new List<int>();
        for (int i = 0; i <= 8; i++) for (int j = 0; j <= 1; j++)
            {
                // 9 columns by 2 rows make a 2.4 by 1.35 cloth, rippled up to 0.1 along the road
                // by a sine.
                fv[i * 2 + j] = origin + across * (i * .3f) + Vector3.up * ((j - .5f) * 1.35f) + forward * (Mathf.Sin(i * .8f) * .1f);
                fu[i * 2 + j] = new Vector2(i / 8f, j);
            }
        for (int i = 0; i < 8; i++)
        {
            int b = i * 2;
            // Double-sided, like Face.
            ft.AddRange(new[] { b, b + 2, b + 3, b, b + 3, b + 1, b + 3, b + 2, b, b + 1, b + 3, b });
        }
        flag.vertices = fv; flag.uv = fu; flag.SetTriangles(ft, 0); flag.RecalculateBounds();
        meshes.Add(flag);
        Material m = new Material(Resources.Load<Shader>("Remaster/KickstandBrand/EventFlag")) { mainTexture = RashMenuFlags.Get(0, false) };
        materials.Add(m);
        GameObject o = new GameObject("Brazil country cloth", typeof(MeshFilter), typeof(MeshRenderer)) { layer = 26 };
        o.transform.SetParent(transform, false);
        o.GetComponent<MeshFilter>().sharedMesh = flag;
        o.GetComponent<MeshRenderer>().sharedMaterial = m;
        o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
    }
    void OnDestroy()
    {
        // Meshes and materials are created at runtime, so they are not freed with their
        // GameObjects.
        foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
        foreach (Material material in materials) if (material) Destroy(material);
    }
}
