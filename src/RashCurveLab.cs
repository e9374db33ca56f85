using System;
using System.Collections.Generic;
using UnityEngine;
// A private Line 25 test: a descent into two traffic-side rights, a
// straight, then Line 25's right/left/left/right sequence. Keep geometry here.
public static class RashCurveLab
{
    public static bool Active;
    static Definition definition;
    /// <summary>
    /// Loaded once on first use. Reset clears it at subsystem registration so a play session
    /// without domain reload reads the asset again.
    /// </summary>
    public static Definition Data => definition ??
        (definition = JsonUtility.FromJson<Definition>(Resources.Load<TextAsset>("DevMaps/CurveRadius/sections").text));
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { Active = false; definition = null; }
    public static RashCourse.Course Load(RashCourse.Course source)
    {
        TextAsset road = Resources.Load<TextAsset>("DevMaps/CurveRadius/course");
        if (!road) throw new InvalidOperationException("Curve radius lab road missing");
        RashCourse.Course course = JsonUtility.FromJson<RashCourse.Course>(road.text);
        // Road geometry comes from the lab file. Models, asset root and music are carried over
        // from the source course, overwriting anything the lab file holds.
        course.models = source.models; course.assetRoot = source.assetRoot; course.musicSequence = source.musicSequence;
        return course;
    }
    public static Bend Section(float distance)
    {
        // Lab distances start 18 behind course distance. This returns the first bend whose end is
        // past the position, so bends must be ordered by end; beyond the last bend it returns
        // null.
        float labDistance = distance - RashRaceState.StartDistance;
        foreach (Bend bend in Data.bends) if (labDistance < bend.end) return bend;
        return null;
    }
    [Serializable] public sealed class Bend { public string name; public float start, end, radius, angle, sign, grade; }
    [Serializable] public sealed class Definition { public string name; public float length; public Bend[] bends; }
}
public sealed class RashCurveLabWorld : MonoBehaviour
{
    Material material;
    public void Build()
    {
        material = new Material(Resources.Load<Shader>("Remaster/GermanyTest/Terrain"));
        material.SetFloat("_Forest", 1f);
        // Samples the centreline every 20 from 18 to the finish. Bounds.Expand adds to the total
        // size, so 2400 widens each side by 1200.
        Bounds bounds = new Bounds(RashCourse.Point(18f, 0f), Vector3.zero);
        for (float distance = 18f; distance < RashCourse.FinishDistance; distance += 20f)
            bounds.Encapsulate(RashCourse.Point(distance, 0f));
        bounds.Expand(new Vector3(2400f, 0f, 2400f));
        // The floor sits 12 below the lowest sample, so it stays under the graded ground and the
        // verges.
        float floor = bounds.min.y - 12f;
        Mesh mesh = new Mesh { name = "Curve lab continuous floor" };
        mesh.vertices = new[] { new Vector3(bounds.min.x, floor, bounds.min.z), new Vector3(bounds.min.x, floor, bounds.max.z),
            new Vector3(bounds.max.x, floor, bounds.max.z), new Vector3(bounds.max.x, floor, bounds.min.z) };
        mesh.colors = new[] { new Color(.33f, .38f, .29f), new Color(.33f, .38f, .29f),
            new Color(.33f, .38f, .29f), new Color(.33f, .38f, .29f) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateNormals();
        meshes.Add(mesh);
        GameObject continuousGround = new GameObject("Continuous lab ground", typeof(MeshFilter), typeof(MeshRenderer));
        continuousGround.transform.SetParent(transform, false);
        continuousGround.GetComponent<MeshFilter>().sharedMesh = mesh;
        continuousGround.GetComponent<MeshRenderer>().sharedMaterial = material;
        BuildGradedGround();

        // Keep the supplied line readable without creating culvert openings.
        for (float start = -100f; start < RashCourse.FinishDistance + 150f; start += 128f)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Color> colors = new List<Color>();
            for (int side = -1; side <= 1; side += 2)
            {
                int first = vertices.Count;
                for (int i = 0; i <= 32; i++)
                {
                    float distance = start + i * 4f;
                    for (int edge = 0; edge < 2; edge++)
                    {
                        // Strip runs from 8 to 35 out on each side, lowered .15 below the course
                        // point.
                        vertices.Add(RashCourse.Point(distance, side * (edge == 0 ? 8f : 35f)) - Vector3.up * .15f);
                        colors.Add(new Color(.33f, .38f, .29f));
                    }
                    if (i < 32)
                    {
                        int quad = first + i * 2;
                        // The left side's vertices mirror the right, so the index order is
                        // reversed to keep both faces pointing up.
                        if (side > 0) triangles.AddRange(new[] { quad, quad + 2, quad + 1, quad + 1, quad + 2, quad + 3 });
                        else triangles.AddRange(new[] { quad + 1, quad + 2, quad, quad + 3, quad + 2, quad + 1 });
                    }
                }
            }
            Mesh chunk = new Mesh { name = "Curve lab verge" };
            chunk.SetVertices(vertices); chunk.SetColors(colors); chunk.SetTriangles(triangles, 0);
            chunk.RecalculateNormals(); chunk.RecalculateBounds(); meshes.Add(chunk);
            GameObject ground = new GameObject("Curve lab ground " + start, typeof(MeshFilter), typeof(MeshRenderer));
            ground.transform.SetParent(transform, false);
            ground.GetComponent<MeshFilter>().sharedMesh = chunk;
            MeshRenderer renderer = ground.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
    // A cheap, closed profile-to-ground sweep. It only fills the depression;
    // the original mm13 crown, kerb or wall is never graded to match it.
    void BuildGradedGround()
    {
        const float spacing = 20f;
        List<Vector3> center = new List<Vector3>();
        Bounds bounds = new Bounds(RashCourse.Point(18f, 0f), Vector3.zero);
        for (float d = -100f; d < RashCourse.FinishDistance + 200f; d += spacing)
        {
            Vector3 point = RashCourse.Point(d, 0f);
            center.Add(point); bounds.Encapsulate(point);
        }
        bounds.Expand(new Vector3(500f, 0f, 500f));
        // 24-unit grid; the +1 makes the last row and column reach the bounds' maximum.
        // Expand(500) adds 250 per side.
        int width = Mathf.CeilToInt(bounds.size.x / 24f) + 1, depth = Mathf.CeilToInt(bounds.size.z / 24f) + 1;
        Vector3[] vertices = new Vector3[width * depth]; Color[] colors = new Color[vertices.Length];
        float[] distances = new float[vertices.Length];
        var triangles = new List<int>();
        for (int z = 0; z < depth; z++) for (int x = 0; x < width; x++)
        {
            int index = z * width + x;
            Vector2 p = new Vector2(bounds.min.x + x * 24f, bounds.min.z + z * 24f);
            float close = float.MaxValue, ground = 0f;
            // Nearest centreline segment for every grid vertex by brute force: cost is vertices
            // times segments.
            for (int i = 1; i < center.Count; i++)
            {
                Vector3 a = center[i - 1], b = center[i];
                Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
                // The .001 floor avoids dividing by zero when two samples coincide.
                float t = Mathf.Clamp01(Vector2.Dot(p - new Vector2(a.x, a.z), ab) / Mathf.Max(.001f, ab.sqrMagnitude));
                Vector3 best = Vector3.Lerp(a, b, t);
                float distanceSq = (p - new Vector2(best.x, best.z)).sqrMagnitude;
                if (distanceSq < close) { close = distanceSq; ground = best.y; }
            }
            float radial = Mathf.Sqrt(close);
            distances[index] = radial;
            // 3.5 below the nearest road height, sinking another .025 per unit beyond 40, capped
            // at 10. Example: radial 240 gives 3.5 + 5 = 8.5 below.
            vertices[index] = new Vector3(p.x, ground - 3.5f - Mathf.Min(10f, Mathf.Max(0f, radial - 40f) * .025f), p.y);
            colors[index] = new Color(.33f, .38f, .29f);
        }
        for (int z = 0; z < depth - 1; z++) for (int x = 0; x < width - 1; x++)
        {
            int a = z * width + x, b = a + width;
            triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
        }
        // UInt32 indices because the grid can pass 65535 vertices.
        Mesh mesh = new Mesh { name = "Curve lab graded surroundings", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.vertices = vertices; mesh.colors = colors; mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
        meshes.Add(mesh);
        GameObject graded = new GameObject("Graded lab hillside", typeof(MeshFilter), typeof(MeshRenderer));
        graded.transform.SetParent(transform, false);
        graded.GetComponent<MeshFilter>().sharedMesh = mesh; graded.GetComponent<MeshRenderer>().sharedMaterial = material;
    }
    void OnDestroy()
    {
        // Every mesh and the material were created in Build and are released here through
        // KickstandMapRuntime.
        foreach (Mesh mesh in meshes) if (mesh) KickstandMapRuntime.Release(mesh);
        if (material) KickstandMapRuntime.Release(material);
    }
    readonly System.Collections.Generic.List<Mesh> meshes = new System.Collections.Generic.List<Mesh>();
}
