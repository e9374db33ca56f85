using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public sealed class KickstandIsleArchitecture : MonoBehaviour
{
    [Serializable] public class Cell { public string id; public float x; public float z; public float radius; public int triangles; }
    [Serializable] public class Sign { public string text; public string kind; public float x; public float y; public float z; public float yaw; public float width; public float height; public float ground; public bool posts; public float[] postGround; public float distance; public float lane; }
    [Serializable] public class Document { public int version; public int buildings; public Cell[] cells; public Sign[] signs; }
    private sealed class Loaded { public GameObject root; public Mesh mesh; public int triangles; }
    private static Document data;
    private const float SignFadeStart = 440f;
    private const float SignFadeEnd = 620f;
    private const float SignDraw = 670f;
    private const float SignPreload = 790f;
    private const float SignRelease = 920f;
    public static Document Data
    {
        get
        {
            // Loaded once and shared by all instances. The text asset is released once parsed.
            if (data == null) { var asset = Resources.Load<TextAsset>("Maps/IsleOfMan/architecture"); data = JsonUtility.FromJson<Document>(asset.text); Resources.UnloadAsset(asset); if (data.version != 1) throw new InvalidDataException("Architecture version"); }
            return data;
        }
    }
    /// <summary>
    /// Clears the cache when play starts, so nothing stale survives if domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void Reset() { data = null; }
    private readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>();
    private readonly Dictionary<int, Loaded> signs = new Dictionary<int, Loaded>();
    private readonly List<string> remove = new List<string>();
    private readonly List<int> removeSigns = new List<int>();
    private readonly List<Cell> pending = new List<Cell>();
    private Material material, signMaterial, textMaterial;
    private RashPrototype owner;
    private float timer;
    private readonly Dictionary<Sign, RashRoadObstacle[]> impacts = new Dictionary<Sign, RashRoadObstacle[]>();
    private readonly List<int> pendingSigns = new List<int>();
    private Vector3 focus;
    private float SignDistanceSquared(int id) { var sign = Data.signs[id]; return ((new Vector3(sign.x, sign.y, sign.z)) - focus).sqrMagnitude; }
    public int ResidentCells { get { return loaded.Count; } }
    public int ResidentSigns { get { return signs.Count; } }
    public int ResidentTriangles { get; private set; }
    public int PendingCells { get { return pending.Count; } }
    public int PendingOpeningItems { get { return pending.Count + pendingSigns.Count; } }
    public void Initialize(RashPrototype game, List<RashRoadObstacle> obstacles)
    {
        owner = game;
        material = new Material(Resources.Load<Shader>("Maps/IsleOfMan/Facade"));
        material.SetTexture("_StoneTex", Resources.Load<Texture2D>("Maps/IsleOfMan/Fieldstone"));
        signMaterial = new Material(Resources.Load<Shader>("Maps/IsleOfMan/Sign"));
        var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        textMaterial = new Material(Resources.Load<Shader>("Maps/IsleOfMan/SignText")); textMaterial.mainTexture = font.material.mainTexture;
        var fade = new Vector4(SignFadeStart, SignFadeEnd, 0f, 0f);
        signMaterial.SetVector("_SignFade", fade);
        textMaterial.SetVector("_SignFade", fade);
        foreach (var s in Data.signs)
        {
            var controls = new List<RashRoadObstacle>();
            // Spreads controls evenly across the width, at most about .7 apart and never closer
            // than .3. For width 2.1, ceil(3) gives a step of .7, so controls sit at -1.05, -.35,
            // .35 and 1.05. The +.01 lets the last end survive float drift.
            for (float z = -s.width / 2f; z <= s.width / 2f + .01f; z += Mathf.Max(.3f, s.width / Mathf.Ceil(s.width / .7f)))
            {
                var local = Quaternion.Euler(0, s.yaw, 0) * Vector3.right * z;
                // Samples the heading at the same +18 offset that is added to Distance, so the
                // tangent matches where the obstacle is placed.
                var tangent = Quaternion.Euler(0, RashCourse.Heading(s.distance + 18f), 0) * Vector3.forward;
                var right = Vector3.Cross(Vector3.up, tangent);
                // Projects the sign-local offset onto the course tangent and its right vector,
                // turning a point across the sign face into a course distance and a lane offset.
                var obstacle = new RashRoadObstacle { Distance = 18f + s.distance + Vector3.Dot(local, tangent), Lane = s.lane + Vector3.Dot(local, right), Radius = .35f, Breakable = true, Effect = RashRoadObstacle.EffectKind.Solid, Name = "MANX SIGN " + s.text };
                controls.Add(obstacle); obstacles.Add(obstacle);
            }
            impacts.Add(s, controls.ToArray());
        }
        Refresh(RashCourse.Point(18f, 0));
        while (pendingSigns.Count > 0 && SignDistanceSquared(pendingSigns[pendingSigns.Count - 1]) < SignFadeEnd * SignFadeEnd) BuildNextSign();
    }
    void Update()
    {
        if (!owner) return;
        // Keeps each sign falling as one piece. The control that fell most recently supplies its
        // impact speed, side and fall time to every control of that sign, so one hit knocks the
        // whole sign down. This runs every frame, so controls already broken are broken again with
        // the same values.
        foreach (var controls in impacts.Values) { RashRoadObstacle e = null; foreach (var o in controls) if (o.Broken) if (e == null || o.FallTime > e.FallTime) e = o; if (e != null) foreach (var o in controls) { o.Break(e.ImpactSpeed, e.ImpactSide); o.FallTime = e.FallTime; } }
        // Uses unscaled time, so streaming continues while the game is paused or slowed.
        timer -= Time.unscaledDeltaTime; if (timer <= 0) { timer = .25f; Refresh(owner.SceneryWindowFocus); }
        Pump();
    }
    public void Refresh(Vector3 at)
    {
        focus = at;
        pending.Clear(); remove.Clear(); bool enabled = RashBrazilScenery3D.Enabled;
        foreach (var cell in Data.cells)
        {
            float distance = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(cell.x, cell.z));
            // The load and unload radii differ, 300 against 345 plus the cell radius, so a cell
            // near the edge does not load and unload on alternate refreshes. Resident cells are
            // shown or hidden with the scenery toggle instead of being destroyed.
            if (loaded.TryGetValue(cell.id, out Loaded instance)) { instance.root.SetActive(enabled); if (distance > 345f + cell.radius) remove.Add(cell.id); }
            else if (enabled && distance < 300f + cell.radius) pending.Add(cell);
        }
        // Hidden first because Destroy is deferred to the end of the frame. The mesh is destroyed
        // separately because the renderer does not own it.
        foreach (var id in remove) { var r = loaded[id]; r.root.SetActive(false); Destroy(r.root); Destroy(r.mesh); ResidentTriangles -= r.triangles; loaded.Remove(id); }
        pending.Sort((a, b) => ((new Vector2(a.x - at.x, a.z - at.z))).sqrMagnitude.CompareTo(new Vector2(b.x - at.x, b.z - at.z).sqrMagnitude));
        removeSigns.Clear();
        // Signs use 3D distance against draw 670 and release 920. Between those the sign stays
        // built but hidden. The active flag is only written when it changes.
        foreach (var pair in signs) { var sign = Data.signs[pair.Key]; var d2 = (new Vector3(sign.x, sign.y, sign.z) - at).sqrMagnitude; var active = enabled && d2 < SignDraw * SignDraw; if (pair.Value.root.activeSelf != active) pair.Value.root.SetActive(active); if (d2 > SignRelease * SignRelease) removeSigns.Add(pair.Key); }
        foreach (var id in removeSigns) { var r = signs[id]; r.root.SetActive(false); Destroy(r.root); Destroy(r.mesh); signs.Remove(id); }
        pendingSigns.Clear();
        // Sorted farthest first, so the nearest sign sits at the end and BuildNextSign can pop it
        // cheaply.
        if (enabled) { for (int i = 0; i < Data.signs.Length; i++) if (!signs.ContainsKey(i) && SignDistanceSquared(i) < SignPreload * SignPreload) pendingSigns.Add(i); pendingSigns.Sort((a, b) => SignDistanceSquared(b).CompareTo(SignDistanceSquared(a))); }
    }
    void BuildNextSign()
    {
        int last = pendingSigns.Count - 1; int id = pendingSigns[last]; pendingSigns.RemoveAt(last);
        // Signs are preloaded out to 790 but only shown inside the draw distance.
        var instance = BuildImpactSign(Data.signs[id]); instance.root.SetActive(SignDistanceSquared(id) < SignDraw * SignDraw); signs.Add(id, instance);
    }
    public void Pump()
    {
        if (!RashBrazilScenery3D.Enabled) return;
        // At most one sign and one cell are built per frame, which spreads the loading cost.
        if (pendingSigns.Count > 0) BuildNextSign();
        if (pending.Count == 0) return;
        // Pending is rebuilt on each refresh, so the cell may already be resident. This check
        // prevents a duplicate key in loaded.
        var cell = pending[0]; pending.RemoveAt(0); if (loaded.ContainsKey(cell.id)) return;
        var asset = Resources.Load<TextAsset>("Maps/IsleOfMan/facades/" + cell.id); var mesh = Decode(asset.bytes); Resources.UnloadAsset(asset);
        var root = new GameObject("Manx near architecture " + cell.id, typeof(MeshFilter), typeof(MeshRenderer)); root.transform.SetParent(transform, false);
        root.GetComponent<MeshFilter>().sharedMesh = mesh; var renderer = root.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = true;
        loaded.Add(cell.id, new Loaded { root = root, mesh = mesh, triangles = cell.triangles }); ResidentTriangles += cell.triangles;
    }
    public static Mesh Decode(byte[] compressed)
    {
        using (var gz = new GZipStream(new MemoryStream(compressed, false), CompressionMode.Decompress))
        using (var bytes = new MemoryStream()) { gz.CopyTo(bytes); bytes.Position = 0; return DecodeRaw(bytes); }
    }
    static Mesh DecodeRaw(Stream buffer)
    {
        using (var r = new BinaryReader(buffer))
        {
            if (r.ReadInt32() != 826361417) throw new InvalidDataException("Facade mesh signature");
            int vertexCount = r.ReadInt32(), indexCount = r.ReadInt32();
            if (vertexCount < 0 || vertexCount > 500000 || indexCount < 0 || indexCount > 1500000) throw new InvalidDataException("Facade dimensions");
            var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uv = new Vector2[vertexCount]; var uv2 = new Vector2[vertexCount]; var uv3 = new Vector2[vertexCount]; var colors = new Color32[vertexCount];
            // Each vertex holds 14 floats and 4 color bytes, 60 bytes in all, in this fixed order.
            for (int i = 0; i < vertexCount; i++) { vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); uv2[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); uv3[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); colors[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte()); }
            var indices = new int[indexCount]; for (int i = 0; i < indexCount; i++) { indices[i] = r.ReadInt32(); if (indices[i] < 0 || indices[i] >= vertexCount) throw new InvalidDataException("Facade index"); }
            // Any byte left after the indices means the layout did not match, so the file is
            // rejected.
            if (r.Read() != -1) throw new InvalidDataException("Trailing facade bytes");
            // Uses 32-bit indices because vertex counts up to 500000 exceed the 16-bit limit.
            var mesh = new Mesh { name = "Batched near Manx architecture", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, normals = normals, uv = uv, uv2 = uv2, uv3 = uv3, colors32 = colors, triangles = indices };
            // Frees the CPU copy after upload. The mesh cannot be read from script afterwards.
            mesh.RecalculateBounds(); mesh.UploadMeshData(true); return mesh;
        }
    }
    private sealed class SignGeometry
    {
        readonly List<Vector3> vertices = new List<Vector3>(); readonly List<Color> colors = new List<Color>(); readonly List<int> indices = new List<int>();
        /// <summary>
        /// Each triangle is emitted in both windings so it shows from either side.
        /// </summary>
        public void Triangle(Vector3 a, Vector3 b, Vector3 d, Color c) { int i = vertices.Count; vertices.AddRange(new[] { a, b, d }); colors.AddRange(new[] { c, c, c }); indices.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 1, i }); }
        public void Box(Vector3 p, Vector3 size, Color c) { var h = size / 2f; var v = new[] { p + new Vector3(-h.x, -h.y, -h.z), p + new Vector3(h.x, -h.y, -h.z), p + new Vector3(h.x, h.y, -h.z), p + new Vector3(-h.x, h.y, -h.z), p + new Vector3(-h.x, -h.y, h.z), p + new Vector3(h.x, -h.y, h.z), p + new Vector3(h.x, h.y, h.z), p + new Vector3(-h.x, h.y, h.z) }; int o = vertices.Count; vertices.AddRange(v); for (int i = 0; i < 8; i++) colors.Add(c); foreach (int f in new[] { 0, 3, 2, 0, 2, 1, 4, 5, 6, 4, 6, 7, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5, 3, 7, 6, 3, 6, 2, 0, 1, 5, 0, 5, 4 }) indices.Add(o + f); }
        public Mesh Finish() { var mesh = new Mesh { name = "Manx physical sign" }; mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds(); return mesh; }
    }
    /// <summary>
    /// Returns the post bottom relative to the sign centre. For example, a post ground of .5 with y
    /// 3 gives .44 - 3 = -2.56. The result is clamped to at least .1 below the centre. The fallback
    /// is passed in world height, the same as postGround.
    /// </summary>
    private static float PostBottom(Sign s, int post, float fallback) { float actual = s.postGround != null && post < s.postGround.Length ? s.postGround[post] - .06f : fallback; return Mathf.Min(-.1f, actual - s.y); }
    private Loaded BuildImpactSign(Sign s)
    {
        var instance = BuildSign(s);
        // The visual follows only the first control. This works because Update breaks all of a
        // sign's controls together.
        instance.root.AddComponent<RashRoadSignVisual>().Initialize(impacts[s][0], new Vector3(s.x, s.ground, s.z), false);
        return instance;
    }
    Loaded BuildSign(Sign s)
    {
        // Warning signs have fixed geometry about 2 units wide, and width and height are ignored.
        if (s.kind.StartsWith("warning-")) return BuildWarning(s);
        var root = new GameObject("Fitted Manx " + s.kind + ": " + s.text);
        root.transform.SetParent(transform, false);
        root.transform.position = new Vector3(s.x, s.y, s.z);
        root.transform.rotation = Quaternion.Euler(0, s.yaw, 0);
        var geometry = new SignGeometry();
        // Locality signs swap face and text colours.
        bool inverted = s.kind == "locality", course = s.kind == "course"; var borderColor = new Color(.12f, .14f, .14f); var background = new Color(.83f, .82f, .73f); var color = inverted ? background : course ? new Color(.53f, .29f, .12f) : new Color(.16f, .25f, .22f); var textColor = inverted ? borderColor : background;
        geometry.Box(Vector3.zero, new Vector3(s.width + .1f, s.height + .1f, .12f), borderColor); geometry.Box(new Vector3(0, 0, -.075f), new Vector3(s.width, s.height, .04f), color);
        if (s.posts) for (int i = 0; i < 2; i++) { float x = s.width * (i == 0 ? -.34f : .34f), top = s.height * .225f, bottom = PostBottom(s, i, s.ground - s.height * .225f); geometry.Box(new Vector3(x, (bottom + top) * .5f, .06f), new Vector3(.075f, top - bottom, .085f), new Color(.38f, .4f, .39f)); }
        if (course) for (int i = 0; i < 8; i++) geometry.Box(new Vector3(-s.width / 2 + .1f + i * .12f, s.height / 2 - .1f, -.105f), new Vector3(.11f, .11f, .012f), i % 2 == 0 ? borderColor : background);
        var mesh = geometry.Finish(); root.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = signMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        var textObject = new GameObject("Fitted lettering", typeof(TextMesh)); textObject.transform.SetParent(root.transform, false); textObject.transform.localPosition = new Vector3(0, course ? -.035f : 0, -.108f);
        var text = textObject.GetComponent<TextMesh>(); text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); text.fontSize = 64; text.characterSize = .1f; text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.color = textColor; text.text = Wrap(s.text, s.width / s.height);
        textObject.GetComponent<MeshRenderer>().sharedMaterial = textMaterial;
        // Read after the text is set and before any scale is applied, so the bounds are the
        // unscaled text size.
        var letteredBounds = textObject.GetComponent<MeshRenderer>().localBounds.size;
        // Scales the lettering to the face minus margins. For width 2, height .6 and text bounds 4
        // by .8, the widths give (2 - .24) / 4 = .44 and the heights give (.6 - .108) / .8 = .615,
        // so the scale is .44. Course signs reserve .3 of height for the checker row. The .01
        // floor avoids dividing by zero on empty text.
        float fit = Mathf.Min((s.width - Mathf.Min(.28f, s.width * .12f)) / Mathf.Max(.01f, letteredBounds.x), (s.height - (course ? .3f : Mathf.Min(.2f, s.height * .18f)))/ Mathf.Max(.01f, letteredBounds.y)); textObject.transform.localScale = Vector3.one * fit;
        return new Loaded { root = root, mesh = mesh };
    }
    Loaded BuildWarning(Sign s)
    {
        var root = new GameObject("Fitted Manx " + s.kind + ": " + s.text); root.transform.SetParent(transform, false); root.transform.position = new Vector3(s.x, s.y, s.z); root.transform.rotation = Quaternion.Euler(0, s.yaw, 0);
        var g = new SignGeometry(); var red = new Color(.65f, .08f, .055f); var white = new Color(.9f, .86f, .72f); var black = new Color(.09f, .11f, .11f);
        g.Triangle(new Vector3(-1, -.56f, 0), new Vector3(1, -.56f, 0), new Vector3(0, 1.16f, 0), red); g.Triangle(new Vector3(-.74f, -.42f, -.025f), new Vector3(.74f, -.42f, -.025f), new Vector3(0, .87f, -.025f), white);
        g.Box(new Vector3(0, -1.05f, -.02f), new Vector3(2.58f, .48f, .1f), white);
        float postBottom = PostBottom(s, 0, s.ground - .1f); g.Box(new Vector3(0, (postBottom + .1f) * .5f, .1f), new Vector3(.09f, .1f - postBottom, .1f), new Color(.36f, .39f, .37f));
        if (s.kind == "warning-junction") { g.Box(new Vector3(0, .1f, -.06f), new Vector3(.13f, .62f, .035f), black); g.Box(new Vector3(0, .1f, -.065f), new Vector3(.62f, .13f, .035f), black); }
        else if (s.kind == "warning-left" || s.kind == "warning-right") { float sign = s.kind == "warning-left" ? -1 : 1; g.Box(new Vector3(sign * .12f, .13f, -.06f), new Vector3(.48f, .12f, .035f), black); g.Box(new Vector3(-sign * .1f, -.07f, -.06f), new Vector3(.12f, .4f, .035f), black); g.Triangle(new Vector3(sign * .41f, .13f, -.09f), new Vector3(sign * .12f, .36f, -.09f), new Vector3(sign * .12f, -.1f, -.09f), black); }
        else if (s.kind == "warning-sheep") { g.Box(new Vector3(0, .06f, -.06f), new Vector3(.48f, .25f, .035f), black); g.Box(new Vector3(.25f, .18f, -.06f), new Vector3(.18f, .18f, .035f), black); foreach (float x in new[] { -.15f, .15f }) g.Box(new Vector3(x, -.13f, -.06f), new Vector3(.065f, .25f, .035f), black); }
        else if (s.kind == "warning-bridge") { foreach (float x in new[] { -.23f, .23f }) g.Box(new Vector3(x, .05f, -.06f), new Vector3(.1f, .62f, .035f), black); g.Box(new Vector3(0, .1f, -.06f), new Vector3(.52f, .1f, .035f), black); }
        else g.Triangle(new Vector3(-.34f, -.24f, -.06f), new Vector3(.34f, -.24f, -.06f), new Vector3(.34f, .35f, -.06f), black);
        var mesh = g.Finish(); root.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = signMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var textObject = new GameObject("Fitted lettering", typeof(TextMesh)); textObject.transform.SetParent(root.transform, false); textObject.transform.localPosition = new Vector3(0, -1.05f, -.085f);
        var text = textObject.GetComponent<TextMesh>(); text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); text.fontSize = 64; text.characterSize = .1f; text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.color = black; text.text = s.text;
        textObject.GetComponent<MeshRenderer>().sharedMaterial = textMaterial;
        var letteredBounds = textObject.GetComponent<MeshRenderer>().localBounds.size;
        textObject.transform.localScale = Vector3.one * Mathf.Min(2.3f / Mathf.Max(.01f, letteredBounds.x), .3f / Mathf.Max(.01f, letteredBounds.y));
        return new Loaded { root = root, mesh = mesh };
    }
    public static string Wrap(string value, float aspect)
    {
        // Only long text on a sign no wider than 5:1 is wrapped.
        if (value.Length < 19 || aspect > 5f || !value.Contains(" ")) return value;
        int split = -1, distance = int.MaxValue;
        // Picks the space nearest the middle, and ties keep the earlier space. For "PORT ERIN
        // HARBOUR ROAD", with length 22 and spaces at 4, 9 and 17, it splits at 9. A space in the
        // first or last position is never used.
        for (int index = 1; index < value.Length - 1; index++) if (value[index] == ' ' && Math.Abs(value.Length - 2 * index) < distance) { split = index; distance = Math.Abs(value.Length - 2 * index); }
        return split < 0 ? value : value.Substring(0, split) + "\n" + value.Substring(split + 1);
    }
    /// <summary>
    /// Meshes and materials made at runtime are destroyed here. The roots are child objects and go
    /// with this object.
    /// </summary>
    void OnDestroy() { foreach (var item in loaded.Values) if (item.mesh) Destroy(item.mesh); foreach (var item in signs.Values) if (item.mesh) Destroy(item.mesh); loaded.Clear(); signs.Clear(); if (material) Destroy(material); if (signMaterial) Destroy(signMaterial); if (textMaterial) Destroy(textMaterial); }
}
