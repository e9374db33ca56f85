using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds every shelter and stop sign once in Initialize, registers each as solid road obstacles,
/// and afterwards only toggles their visibility by distance.
/// </summary>
public sealed class KickstandIsleStreetFurniture : MonoBehaviour
{
    [Serializable]
    public class Site
    {
        public float x;
        public float z;
        public float distance;
    }

    [Serializable]
    public class Sites
    {
        public Site[] shelters;
    }

    /// <summary>
    /// Each read loads and parses the asset again, so read it once per pass.
    /// </summary>
    public static Sites Data => JsonUtility.FromJson<Sites>(Resources.Load<TextAsset>("Maps/IsleOfMan/street-furniture").text);
    public int ShelterCount { get; private set; }
    public int StopSignCount { get; private set; }
    public void Initialize(RashPrototype game, List<RashRoadObstacle> obstacles)
    {
        owner = game;
        paint = new Material(Resources.Load<Shader>("Maps/IsleOfMan/Sign")); textPaint = new Material(Resources.Load<Shader>("Maps/IsleOfMan/SignText")); textPaint.mainTexture = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf").material.mainTexture;
        foreach (Site site in Data.shelters)
        {
            // The +18 offset must match the one in ShelterBase. Sites within 130 m of the finish
            // are skipped.
            float distance = site.distance + RashRaceState.StartDistance; if (distance > RashCourse.FinishDistance - 130f) continue;
            // The shelter's local axes are turned 90 degrees from the road heading.
            Vector3 p = ShelterBase(site); Quaternion q = Quaternion.Euler(0f, RashCourse.Heading(distance) - 90f, 0f);
            GameObject shelter = Root("Manx full-height bus shelter", p, q); Geometry g = new Geometry();
            Color dark = new Color(.20f, .28f, .25f), glass = new Color(.32f, .40f, .37f);
            g.Box(new Vector3(0f, -.04f, 0f), new Vector3(7.8f, .18f, 3.4f), new Color(.40f, .41f, .38f));
            foreach (float x in new[] { -3.65f, 3.65f }) foreach (float z in new[] { -1.4f, 1.4f }) g.Box(new Vector3(x, 2.65f, z), new Vector3(.18f, 5.3f, .18f), dark);
            // Full-height signed shelter: open ends, glazed back, broad roof,
            // a high name board and a bench.
            g.Box(new Vector3(0f, 2.55f, 1.48f), new Vector3(7.45f, 4.9f, .14f), glass);
            g.Box(new Vector3(0f, 5.45f, 0f), new Vector3(8.2f, .24f, 3.8f), dark);
            g.Box(new Vector3(0f, 4.98f, -1.5f), new Vector3(7.1f, .62f, .12f), dark);
            g.Box(new Vector3(0f, .95f, .8f), new Vector3(5.8f, .18f, .65f), new Color(.33f, .24f, .15f));
            foreach (float x in new[] { -2.3f, 2.3f }) g.Box(new Vector3(x, .45f, .80f), new Vector3(.16f, .9f, .45f), dark);
            Finish(shelter, g); Label(shelter, "BUS STOP", new Vector3(0f, 4.98f, -1.59f), 6.3f, .42f); ShelterCount++;
            foreach (float x in new[] { -3.65f, 3.65f }) foreach (float z in new[] { -1.4f, 1.4f }) Obstacle(obstacles, distance, p + q * new Vector3(x, 0f, z), .30f, "BUS SHELTER POST");
            // Circles 0.70 m apart with radius 0.42 overlap, so the back wall blocks with no gaps.
            for (float x = -3.5f; x <= 3.5f; x += .70f)
                Obstacle(obstacles, distance, p + q * new Vector3(x, 0f, 1.48f), .42f, "BUS SHELTER BACK");
        }
        foreach (KickstandIsleDetail.Crossing crossing in KickstandIsleDetail.Data.crossings)
        {
            // Crossings within the first 100 m or the last 130 m get no signs.
            float distance = crossing.distance + RashRaceState.StartDistance; if (distance < 100f || distance > RashCourse.FinishDistance - 130f) continue;
            foreach (int side in new[] { -1, 1 }) {
                float lane = side * (RashCourse.HalfWidth(distance) + 9f);
                // The two sides are staggered 6.5 m in opposite directions along the course.
                float along = distance + (side < 0 ? 6.5f : -6.5f);
                Vector3 p = KickstandIsleDetail.CrossingPosition(along, lane);
                // With no terrain here (NaN), the sign keeps the height given by CrossingPosition.
                float h = KickstandIsleSurface.WorldHeight(p.x, p.z); if (!float.IsNaN(h)) p.y = h;
                Quaternion q = Quaternion.Euler(0f, RashCourse.Heading(distance) + (side < 0 ? 90f : -90f), 0f);
                GameObject sign = Root("Manx side-road STOP", p, q); Geometry g = new Geometry();
                g.Box(new Vector3(0f, 1.75f, 0f), new Vector3(.10f, 3.5f, .10f), new Color(.36f, .39f, .37f));
                // The faces step towards local -z: border at -0.04, red at -0.065, text at -0.085.
                // This keeps each layer in front of the one before it.
                g.Octagon(new Vector3(0f, 3.7f, -.04f), .88f, new Color(.83f, .80f, .70f));
                g.Octagon(new Vector3(0f, 3.7f, -.065f), .77f, new Color(.60f, .055f, .035f));
                Finish(sign, g); Label(sign, "STOP", new Vector3(0f, 3.7f, -.085f), 1.3f, .43f);
                // Registered at along, not distance, because along is where the sign stands.
                Obstacle(obstacles, along, p, .28f, "SIDE ROAD STOP SIGN"); StopSignCount++;
            }
        }
    }
    /// <summary>
    /// Parented to this component and listed in roots, so Update can cull it.
    /// </summary>
    private GameObject Root(string name, Vector3 position, Quaternion rotation) { GameObject go = new GameObject(name) { layer = 26 }; go.transform.SetParent(transform, false); go.transform.SetPositionAndRotation(position, rotation); roots.Add(go); return go; }
    /// <summary>
    /// Every mesh goes into owned so OnDestroy can free it.
    /// </summary>
    private void Finish(GameObject go, Geometry g) { Mesh mesh = g.Finish(); owned.Add(mesh); go.AddComponent<MeshFilter>().sharedMesh = mesh; var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = paint; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
    /// <summary>
    /// Scales the text to fit inside width by height without stretching. For example, bounds of 2
    /// by 0.5 fitted to 6.3 by 0.42 give min(3.15, 0.84) = 0.84. The 0.01 floor avoids dividing by
    /// zero on empty bounds.
    /// </summary>
    private void Label(GameObject parent, string value, Vector3 p, float width, float height) { GameObject go = new GameObject(value, typeof(TextMesh)) { layer = 26 }; go.transform.SetParent(parent.transform, false); go.transform.localPosition = p; var t = go.GetComponent<TextMesh>(); t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); t.fontSize = 64; t.characterSize = .1f; t.anchor = TextAnchor.MiddleCenter; t.color = new Color(.93f, .89f, .78f); t.text = value; var r = go.GetComponent<MeshRenderer>(); r.sharedMaterial = textPaint; var b = r.localBounds.size; go.transform.localScale = Vector3.one * Mathf.Min(width / Mathf.Max(.01f, b.x), height / Mathf.Max(.01f, b.y)); }
    private static void Obstacle(List<RashRoadObstacle> list, float d, Vector3 p, float radius, string name)
    {
        // Projects the offset from the centreline onto the heading at d. Only that one heading is
        // used, so the result holds for points near d.
        Vector3 c = RashCourse.Point(d, 0), f = Quaternion.Euler(0f, RashCourse.Heading(d), 0f) * Vector3.forward, l = Vector3.Cross(Vector3.up, f), o = p - c;
        list.Add(new RashRoadObstacle { Distance = d + Vector3.Dot(o, f), Lane = Vector3.Dot(o, l), Radius = radius, Name = name, Effect = RashRoadObstacle.EffectKind.Solid });
    }
    /// <summary>
    /// 640000 is 800 squared, so roots show only within 800 m of the focus, and only while the
    /// scenery is enabled.
    /// </summary>
    private void Update() { if (!owner) return; Vector3 f = owner.SceneryWindowFocus; foreach (var r in roots) r.SetActive(RashBrazilScenery3D.Enabled && (r.transform.position - f).sqrMagnitude < 640000f); }
    private void OnDestroy() { foreach (var m in owned) if (m) Destroy(m); if (paint) Destroy(paint); if (textPaint) Destroy(textPaint); }
    /// <summary>
    /// Ground height is the highest of a 3 by 3 grid of samples over ±3.7 by ±1.6 m, plus 0.08 m.
    /// That keeps the whole slab above the terrain. If the centre sample is missing, the course
    /// height is the starting value.
    /// </summary>
    public static Vector3 ShelterBase(Site s) { var p = new Vector3(s.x, 0, s.z); float h = KickstandIsleSurface.WorldHeight(p.x, p.z); if (float.IsNaN(h)) h = RashCourse.Point(s.distance + RashRaceState.StartDistance, 0f).y; Quaternion q = Quaternion.Euler(0, RashCourse.Heading(s.distance + RashRaceState.StartDistance) - 90f, 0); for (int i = -1; i <= 1; i++) for (int j = -1; j <= 1; j++) { var w = p + q * new Vector3(i * 3.7f, 0, j * 1.6f); float e = KickstandIsleSurface.WorldHeight(w.x, w.z); if (!float.IsNaN(e)) h = Mathf.Max(h, e); } p.y = h + .08f; return p; }
    private RashPrototype owner; private Material paint, textPaint; private readonly List<Mesh> owned = new List<Mesh>(); private readonly List<GameObject> roots = new List<GameObject>();
    public sealed class Geometry
    {
        /// <summary>
        /// Bits 0, 1 and 2 of i pick the x, y and z sign of each corner. The eight vertices are
        /// shared, so the recalculated normals are averaged across faces.
        /// </summary>
        public void Box(Vector3 p, Vector3 s, Color color) { int b = v.Count; for (int i = 0; i < 8; i++) { v.Add(p + Vector3.Scale(new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -.5f : .5f, (i & 4) == 0 ? -.5f : .5f), s)); c.Add(color); } int[] f = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 2, 6, 7, 2, 7, 3, 0, 1, 5, 0, 5, 4 }; foreach (int i in f) ix.Add(b + i); }
        /// <summary>
        /// Starting at 22.5 degrees puts flat edges at top and bottom. Each wedge is emitted in
        /// both windings so the face shows from both sides.
        /// </summary>
        public void Octagon(Vector3 p, float radius, Color color) { const int n = 8; int b = v.Count; v.Add(p); c.Add(color); for (int i = 0; i < n; i++) { float a = (22.5f + i * 45) * Mathf.Deg2Rad; v.Add(p + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * radius); c.Add(color); } for (int i = 0; i < n; i++) { ix.AddRange(new[] { b, b + 1 + (i + 1) % n, b + 1 + i, b, b + 1 + i, b + 1 + (i + 1) % n }); } }
        /// <summary>
        /// The default 16-bit index format limits one Geometry to 65,535 vertices.
        /// </summary>
        public Mesh Finish() { Mesh m = new Mesh(); m.SetVertices(v); m.SetColors(c); m.SetTriangles(ix, 0); m.RecalculateNormals(); m.RecalculateBounds(); return m; }
        private readonly List<Vector3> v = new List<Vector3>(); private readonly List<Color> c = new List<Color>(); private readonly List<int> ix = new List<int>();
    }
}
