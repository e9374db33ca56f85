using System;
using System.Collections.Generic; using Unity.Collections; using UnityEngine; using UnityEngine.Rendering; using UnityEngine.UI;

public sealed partial class RashBrazilScenery3D : MonoBehaviour
{
    /// <summary>
    /// Serialized record for one art entry; the field names must match the source data's keys for
    /// JsonUtility-style loading to fill them.
    /// </summary>
    [Serializable] private sealed class Art { public int id, country, shape; public string path, category; public float[] rect; public float boardBottom, foliageBottom; public bool highResolution; public float sourceWidth, sourceHeight; }
    [Serializable] private sealed class ArtLibrary { public Art[] entries; }
    /// <summary>
    /// Accumulates flat-shaded geometry. Every triangle owns its three vertices, so normals stay
    /// per face and no vertex is shared.
    /// </summary>
    private sealed class Builder
    {
        public bool PreserveUnitHeight;
        private readonly System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector3> n = new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>();
        private readonly System.Collections.Generic.List<Color> c = new System.Collections.Generic.List<Color>();
        private readonly System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>();
        private readonly UnityEngine.Random.State previous;
        /// <summary>
        /// Reseeds the global Random so the same seed always yields the same jitter; Finish puts
        /// the caller's state back, so a Builder that is never finished leaves the stream reseeded.
        /// </summary>
        public Builder(int seed) { previous = UnityEngine.Random.state; UnityEngine.Random.InitState(seed * 7919 + 41); }
        public void Tri(Vector3 a, Vector3 b, Vector3 d, Color color, float kind = 0)
        {
            // Drops near-zero-area triangles, which also removes the collapsed quads at sphere
            // poles and every face of a zero-length beam.
            Vector3 m = Vector3.Cross(b - a, d - a); if (m.sqrMagnitude < 1E-16f) return; int i = v.Count; Vector3 nn = m.normalized;
            // The uv.y channel carries the material kind for the shader; uv.x is always zero.
            foreach (Vector3 p in new[] { a, b, d }) { v.Add(p); n.Add(nn); c.Add(color); uv.Add(new Vector2(0, kind)); }
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
        }
        /// <summary>
        /// Split along the a-d diagonal, so corners must be given in order around the face for both
        /// halves to share one winding.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Color color, float kind = 0) { Tri(a, b, d, color, kind); Tri(a, d, e, color, kind); }
        public void Box(Vector3 p, Vector3 size, Color color, float kind = 0)
        {
            Vector3 h = size * .5f;
            Vector3 a = p + new Vector3(-h.x, -h.y, -h.z), b = p + new Vector3(h.x, -h.y, -h.z), d = p + new Vector3(h.x, h.y, -h.z), e = p + new Vector3(-h.x, h.y, -h.z);
            Vector3 f = p + new Vector3(-h.x, -h.y, h.z), g = p + new Vector3(h.x, -h.y, h.z), i = p + new Vector3(h.x, h.y, h.z), j = p + new Vector3(-h.x, h.y, h.z);
            Quad(a, e, d, b, color, kind); Quad(f, g, i, j, color, kind); Quad(a, f, j, e, color, kind); Quad(b, d, i, g, color, kind); Quad(e, j, i, d, color, kind); Quad(a, b, g, f, color, kind);
        }
        public void Roof(float w, float depth, float eave, float ridge, Color color)
        {
            float x = w * .5f, z = depth * .5f;
            Quad(new Vector3(-x, eave, -z), new Vector3(-x, eave, z), new Vector3(0, ridge, z), new Vector3(0, ridge, -z), color, 1);
            Quad(new Vector3(0, ridge, -z), new Vector3(0, ridge, z), new Vector3(x, eave, z), new Vector3(x, eave, -z), color, 1);
            Tri(new Vector3(-x, eave, z), new Vector3(x, eave, z), new Vector3(0, ridge, z), new Color(.72f, .67f, .48f));
            Tri(new Vector3(x, eave, -z), new Vector3(-x, eave, -z), new Vector3(0, ridge, -z), new Color(.72f, .67f, .48f));
            // Ten rafters per slope; dividing by 9 puts the first and last exactly on the gable
            // ends.
            for (int i = 0; i < 10; i++) { float ix = -z + depth * i / 9f; Beam(new Vector3(-x, eave, ix), new Vector3(0, ridge, ix), .009f, color * .8f, 1, 4); Beam(new Vector3(0, ridge, ix), new Vector3(x, eave, ix), .009f, color * .8f, 1, 4); }
        }
        public void Beam(Vector3 a, Vector3 b, float radius, Color color, float kind = 0, int sides = 6)
        {
            // Falls back to the right axis when the beam is nearly vertical, since crossing with
            // up would give a zero side vector.
            Vector3 w = (b - a).normalized, axis = w, side = Vector3.Cross(axis, Mathf.Abs(axis.y) < .9f ? Vector3.up : Vector3.right).normalized * radius, up = Vector3.Cross(w, side).normalized * radius;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 s0 = side * Mathf.Cos(a0) + up * Mathf.Sin(a0), s1 = side * Mathf.Cos(a1) + up * Mathf.Sin(a1);
                // Each segment gets a side quad plus one triangle in each end cap.
                Quad(a + s0, a + s1, b + s1, b + s0, color, kind); Tri(a, a + s1, a + s0, color, kind); Tri(b, b + s0, b + s1, color, kind);
            }
        }
        public void Cylinder(Vector3 center, float radius, float height, Color color, int sides = 8, Quaternion rotation = default, float kind = 2) { if (rotation == default) rotation = Quaternion.identity; Beam(center + rotation * Vector3.down * height * .5f, center + rotation * Vector3.up * height * .5f, radius, color, kind, sides); }
        public void Cone(Vector3 p, float radius, float height, float tip, Color color, int sides)
        {
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2 / sides, b = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 d0 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), d1 = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b));
                // Open frustum: radius at the bottom, tip at the top, no caps, always kind 1.
                Quad(p + d0 * radius - Vector3.up * height * .5f, p + d1 * radius - Vector3.up * height * .5f, p + d1 * tip + Vector3.up * height * .5f, p + d0 * tip + Vector3.up * height * .5f, color, 1);
            }
        }
        public void Sphere(Vector3 p, Vector3 size, Color color, int rows = 4, int sides = 7, float kind = 3)
        {
            for (int r = 0; r < rows; r++) for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides, e0 = -Mathf.PI / 2 + r * Mathf.PI / rows, e1 = e0 + Mathf.PI / rows;
                    System.Func<float, float, Vector3> point = (az, el) => p + Vector3.Scale(new Vector3(Mathf.Cos(az) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Sin(az) * Mathf.Cos(el)), size);
                    Quad(point(a0, e0), point(a1, e0), point(a1, e1), point(a0, e1), color, kind);
                }
        }
        public void Stretch(Vector3 scale)
        {
            // Normals are divided by the scale, not multiplied, to stay perpendicular under uneven
            // scaling. Every component must be nonzero.
            for (int i = 0; i < v.Count; i++) { v[i] = Vector3.Scale(v[i], scale); n[i] = new Vector3(n[i].x / scale.x, n[i].y / scale.y, n[i].z / scale.z).normalized; }
        }
        public Mesh Finish(string name)
        {
            float minimum = float.MaxValue, maximum = float.MinValue;
            foreach (Vector3 p in v) { minimum = Mathf.Min(minimum, p.y); maximum = Mathf.Max(maximum, p.y); }
            // Unless PreserveUnitHeight is set, the mesh is rescaled to unit height with its base
            // at y = 0. A span from -0.2 to 1.8 divides by 2, so the top lands at 1. The 0.01
            // floor keeps flat or empty meshes from dividing by zero.
            float height = PreserveUnitHeight ? 1 : Mathf.Max(.01f, maximum - minimum);
            if (PreserveUnitHeight) minimum = 0;
            // x and z are divided too, so proportions survive and the normals stay valid.
            for (int i = 0; i < v.Count; i++) v[i] = (v[i] - Vector3.up * minimum) / height;
            // Beyond 65535 vertices 16-bit indices would wrap, so 32-bit indices are used.
            Mesh m = new Mesh { name = name, indexFormat = v.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            // When BakeReadable is false the CPU copy is dropped after upload, and the mesh data
            // can no longer be read back.
            m.SetVertices(v); m.SetNormals(n); m.SetColors(c); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateBounds(); m.UploadMeshData(!BakeReadable); UnityEngine.Random.state = previous; return m;
        }
        public int Count { get { return v.Count; } }
        /// <summary>
        /// Pass a Count taken earlier to move only the vertices added since then.
        /// </summary>
        public void Move(int start, Vector3 delta) { for (int i = start; i < v.Count; i++) v[i] += delta; }
        public void StretchRange(int start, Vector3 scale) { for (int i = start; i < v.Count; i++) { v[i] = Vector3.Scale(v[i], scale); n[i] = new Vector3(n[i].x / scale.x, n[i].y / scale.y, n[i].z / scale.z).normalized; } }
        /// <summary>
        /// Points are jittered once per grid corner and shared by neighbouring quads, so faces stay
        /// joined. Jitter and tint both draw from the seeded stream.
        /// </summary>
        public void Rock(Vector3 p, Vector3 size, Color color, int rows, int sides)
        { Vector3[,] q = new Vector3[rows + 1, sides]; for (int r = 0; r <= rows; r++) for (int i = 0; i < sides; i++) { float a = i * Mathf.PI * 2 / sides, e = -Mathf.PI / 2 + r * Mathf.PI / rows; float fracture = UnityEngine.Random.Range(.87f, 1.13f); q[r, i] = p + Vector3.Scale(new Vector3(Mathf.Cos(a) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Sin(a) * Mathf.Cos(e)), size) * fracture; } for (int r = 0; r < rows; r++) for (int i = 0; i < sides; i++) Quad(q[r, i], q[r, (i + 1) % sides], q[r + 1, (i + 1) % sides], q[r + 1, i], color * UnityEngine.Random.Range(.91f, 1.07f), 3); }
    }

    private static partial class Kit
    {
        static Color wall = new Color(.72f, .67f, .48f), roof = new Color(.55f, .24f, .10f), wood = new Color(.25f, .17f, .08f), green = new Color(.19f, .33f, .08f), trim = new Color(.16f, .28f, .18f), dark = new Color(.045f, .07f, .065f), stone = new Color(.44f, .42f, .32f);
        static void Lamp(Builder b, int id)
        {
            // Lamps keep their authored height of about one unit instead of being stretched to
            // unit height.
            b.PreserveUnitHeight = true;
            Color lens = new Color(1f, .66f, .25f);
            if (id == 453 || id == 454)
            {
                b.Cylinder(Vector3.up * .31f, .06f, .62f, stone, 10, default, 2);
                for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2) b.Box(new Vector3(sx * .13f, .72f, sz * .12f), new Vector3(.025f, .22f, .025f), wood);
                b.Box(new Vector3(0, .61f, 0), new Vector3(.30f, .04f, .28f), stone);
                // Lantern 453 sits its lens 0.06 lower than 454.
                b.Sphere(new Vector3(0, id == 453 ? .73f : .79f, .02f), new Vector3(.085f, .09f, .085f), lens, 4, 8, 8);
                PagodaRoof(b, .42f, .40f, .82f, .13f); b.Box(Vector3.up * .04f, new Vector3(.30f, .08f, .28f), stone); return;
            }
            b.Cylinder(Vector3.up * .46f, .016f, .92f, id == 455 ? wood : stone, 10, default, 7); b.Cylinder(Vector3.up * .035f, .045f, .07f, stone, 10, default, 2);
            if (id == 123) { b.Cylinder(Vector3.up * .83f, .032f, .13f, dark, 10, default, 7); b.Sphere(Vector3.up * .92f, new Vector3(.045f, .07f, .045f), lens, 5, 10, 8); return; }
            float dir = id == 455 ? -.34f : -.22f;
            // Five segments trace a sine arc that rises 0.08 at mid-span and returns to 0.91 at
            // the lamp head.
            for (int i = 0; i < 5; i++)
            {
                float u = i / 5f, v = (i + 1) / 5f;
                b.Beam(new Vector3(dir * u, .91f + Mathf.Sin(u * Mathf.PI) * .08f, 0), new Vector3(dir * v, .91f + Mathf.Sin(v * Mathf.PI) * .08f, 0), .014f, wood, 7, 6);
            }
            b.Box(new Vector3(dir, .925f, 0), new Vector3(.115f, .035f, .07f), dark, 7); b.Sphere(new Vector3(dir, .89f, 0), new Vector3(.05f, .022f, .033f), lens, 4, 8, 8);
        }
        static void Phone(Builder b, bool red)
        {
            Color timber = red ? new Color(.46f, .035f, .025f) : wood; b.Box(Vector3.up * .03f, new Vector3(.40f, .06f, .36f), stone);
            for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2) b.Box(new Vector3(sx * .17f, .49f, sz * .15f), new Vector3(.035f, .9f, .035f), timber);
            b.Box(Vector3.up * .94f, new Vector3(.42f, .09f, .38f), timber);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(new Vector3(side * .17f, .54f, 0), new Vector3(.02f, .7f, .26f), dark, 5);
                for (int i = 0; i < 5; i++) b.Box(new Vector3(side * .19f, .25f + i * .13f, 0), new Vector3(.025f, .012f, .3f), timber);
            }
            b.Box(new Vector3(0, .54f, -.15f), new Vector3(.32f, .73f, .03f), timber);
        }
        static void Fence(Builder b, int id)
        {
            float width = 1.8f;
            // Ids from 142 up get wood posts; lower ids get trim-coloured posts with pickets and
            // two rails.
            for (int side = -1; side <= 1; side += 2) b.Cylinder(new Vector3(side * width * .48f, .45f, 0), .025f, .9f, id >= 142 ? wood : trim, 8, default, 2);
            if (id <= 141) { for (int i = -5; i <= 5; i++) b.Cylinder(new Vector3(i * width / 12, .47f, 0), .012f, .74f, trim, 6, default, 2); for (int i = 0; i < 2; i++) b.Box(new Vector3(0, .13f + i * .72f, 0), new Vector3(width, .035f, .035f), trim); return; }
            b.Box(new Vector3(0, .73f, 0), new Vector3(width, .25f, .1f), wall); if (id == 143 || id == 144) b.Box(new Vector3(0, .2f, 0), new Vector3(width, .09f, .08f), wood);
        }
        static void StoneWall(Builder b, bool broken)
        {
            // Odd rows shift 0.09 for a running bond. The broken wall leaves out only the top
            // middle stone.
            for (int row = 0; row < 4; row++) for (int col = 0; col < 5; col++) { if (broken && row == 3 && col == 2) continue; b.Box(new Vector3((col - 2) * .35f + row % 2 * .09f, .12f + row * .22f, 0), new Vector3(.34f, .21f, .35f), stone * UnityEngine.Random.Range(.82f, 1.1f)); }
        }
        static void Rocks(Builder b, bool snow)
        {
            // Integer division puts rocks 0-2 in a lower row and 3-4 one row higher.
            for (int i = 0; i < 5; i++) b.Sphere(new Vector3((i % 3 - 1) * .25f, .12f + i / 3 * .2f, Mathf.Sin(i) * .12f), new Vector3(.28f, .18f, .22f), snow ? new Color(.78f, .80f, .78f) : stone, 4, 7);
        }
        static void Snowman(Builder b)
        {
            Color c = new Color(.82f, .83f, .79f); b.Sphere(Vector3.up * .25f, new Vector3(.28f, .27f, .24f), c); b.Sphere(Vector3.up * .6f, new Vector3(.21f, .22f, .2f), c); b.Sphere(Vector3.up * .89f, new Vector3(.16f, .16f, .15f), c);
            for (int s = -1; s <= 1; s += 2) { b.Beam(new Vector3(s * .15f, .66f, 0), new Vector3(s * .42f, .81f, 0), .018f, wood, 0, 6); b.Sphere(new Vector3(s * .065f, .92f, .14f), Vector3.one * .025f, dark, 3, 5); }
            b.Cylinder(Vector3.up * .74f, .22f, .05f, roof, 14, default, 0); b.Box(new Vector3(.1f, .58f, .2f), new Vector3(.06f, .28f, .025f), roof);
        }
        static void VineFence(Builder b)
        {
            for (int i = -3; i <= 3; i++) b.Cylinder(new Vector3(i * .18f, .47f, 0), .018f, .94f, wood, 7, default, 2);
            for (int j = 0; j < 2; j++) b.Beam(new Vector3(-.60f, .28f + j * .37f, 0), new Vector3(.60f, .28f + j * .37f, 0), .013f, wood, 0, 6);
            for (int i = 0; i < 5; i++) Leaves(b, new Vector3((i - 2) * .22f, .44f, 0), .18f, 18);
        }
        static void Statue(Builder b, int id)
        {
            // The local stone shadows Kit.stone. The pedestal names Kit.stone explicitly, and the
            // figure uses the darker local colour.
            Color stone = new Color(.44f, .40f, .29f); b.Box(Vector3.up * .13f, new Vector3(.48f, .26f, .40f), Kit.stone);
            if (id == 368) { b.Sphere(new Vector3(0, .50f, 0), new Vector3(.20f, .26f, .27f), stone, 4, 7); b.Sphere(new Vector3(0, .80f, .14f), new Vector3(.22f, .23f, .20f), stone, 4, 7); for (int s = -1; s <= 1; s += 2) b.Beam(new Vector3(s * .13f, .28f, .27f), new Vector3(s * .13f, .58f, .20f), .06f, stone, 0, 6); return; }
            // No early return here, so 367 also gets the robed body below with the wider cone.
            if (id == 367) { b.Sphere(new Vector3(0, .51f, 0), new Vector3(.30f, .16f, .15f), stone, 4, 7); for (int side = -1; side <= 1; side += 2) for (int z = -1; z <= 1; z += 2) b.Beam(new Vector3(side * .22f, .28f, z * .12f), new Vector3(side * .22f, .50f, z * .12f), .026f, stone, 0, 6); b.Beam(new Vector3(.23f, .53f, 0), new Vector3(.27f, .75f, 0), .065f, stone, 0, 6); b.Sphere(new Vector3(.29f, .76f, .02f), new Vector3(.10f, .08f, .07f), stone, 4, 7); }
            bool head = id == 445 || id == 367; float y = head ? .64f : .73f; b.Cone(new Vector3(0, .48f, 0), head ? .22f : .13f, .40f, .09f, stone, 12); b.Sphere(new Vector3(0, y, 0), new Vector3(.13f, .18f, .10f), stone, 4, 7); b.Sphere(new Vector3(0, y + .23f, 0), new Vector3(.085f, .11f, .08f), stone, 4, 7);
            for (int i = -1; i <= 1; i += 2) { b.Beam(new Vector3(i * .12f, y + .08f, 0), new Vector3(i * .17f, y - .14f, .06f), .035f, stone, 0, 6); if (head) b.Beam(new Vector3(i * .18f, .35f, .04f), new Vector3(0, .41f, .15f), .065f, stone, 0, 6); }
        }
        static void Torii(Builder b)
        {
            for (int s = -1; s <= 1; s += 2) { b.Cylinder(new Vector3(s * .32f, .46f, 0), .042f, .92f, roof, 10, default, 0); b.Box(new Vector3(s * .32f, .05f, 0), new Vector3(.14f, .10f, .15f), stone); }
            b.Box(new Vector3(0, .70f, 0), new Vector3(.88f, .075f, .09f), wood); b.Box(new Vector3(0, .91f, 0), new Vector3(1.02f, .07f, .16f), roof);
            for (int s = -1; s <= 1; s += 2) b.Beam(new Vector3(s * .35f, .94f, 0), new Vector3(s * .59f, .99f, 0), .04f, wood, 0, 6);
        }
    }
}
