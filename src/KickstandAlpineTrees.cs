using System.Collections.Generic;
using UnityEngine;

/// <summary>Procedural Alpine conifer geometry appended into shared vertex, index and colour lists.</summary>
public static class KickstandAlpineTrees
{
    /// <summary>
    /// Appends only, offsetting indices by the current vertex count. Colours must stay one per
    /// vertex, because indices and colours rely on v and colors growing together.
    /// </summary>
    public static void Append(List<Vector3> v, List<int> t, List<Color> colors, Vector3 p, float height,
                              int seed = 0, bool roadsideDetail = false)
    {
        // The same seed turns the crown and the boughs by the same .73 rad per step.
        float layoutPhase = seed * .73f;
        for (int i = 0; i < 10; i++)
        {
            float a = i * Mathf.PI * 2 / 10, b = (i + 1) * Mathf.PI * 2 / 10;
            // With height 10, the trunk radius is .26, narrowing to .169 at 7.4.
            int ring = v.Count; float radius = height * .026f;
            v.Add(p + new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius));
            v.Add(p + new Vector3(Mathf.Cos(b) * radius, 0, Mathf.Sin(b) * radius));
            v.Add(p + new Vector3(Mathf.Cos(a) * radius * .65f, height * .74f, Mathf.Sin(a) * radius * .65f));
            v.Add(p + new Vector3(Mathf.Cos(b) * radius * .65f, height * .74f, Mathf.Sin(b) * radius * .65f));
            colors.AddRange(new[]
            {
                new Color(0.22f, 0.16f, 0.11f), new Color(0.27f, 0.2f, 0.13f),
                new Color(0.28f, 0.21f, 0.14f), new Color(0.24f, 0.17f, 0.12f)
            });
            t.AddRange(new[] { ring, ring + 2, ring + 1, ring + 1, ring + 2, ring + 3 });
        }
        for (int tier = 0; tier < 7; tier++)
        {
            for (int side = 0; side < 10; side++)
            {
                float a = side * Mathf.PI * 2 / 10 + layoutPhase,
                      b = (side + 1) * Mathf.PI * 2 / 10 + layoutPhase;
                // Tier rims run from .18 to .81 of the height. Ridges rise from .51, and the top
                // tier's 1.002 is capped at 1.
                float y = height * (.18f + tier * .105f), ridge = height * Mathf.Min(1f, .51f + tier * .082f);
                // Roadside trees shrink the crown by 28%, because the boughs fill out the shape.
                float baseRadius = height * (.245f - tier * .029f) * (roadsideDetail ? .72f : 1f);
                // The rim radius varies between .71 and 1.01 of the base radius.
                float ra = baseRadius * (.86f + .15f * Mathf.Sin(side * 2.7f + tier * 1.9f + layoutPhase)),
                      rb = baseRadius * (.86f + .15f * Mathf.Sin((side + 1) * 2.7f + tier * 1.9f + layoutPhase));
                int vi = v.Count;
                // Each sector is its own triangle with unshared vertices, so recalculated normals
                // are faceted.
                v.Add(p + new Vector3(Mathf.Cos(a) * ra, y + height * .018f * Mathf.Sin(side * 3 + tier), Mathf.Sin(a) * ra));
                v.Add(p + Vector3.up * ridge);
                v.Add(p + new Vector3(Mathf.Cos(b) * rb, y + height * .018f * Mathf.Sin((side + 1) * 3 + tier), Mathf.Sin(b) * rb));
                Color shade = new Color(0.23f, 0.3f, 0.27f), snow = new Color(0.78f, .83f, .83f);
                // Every third rim point is darker (40% snow instead of 72%).
                colors.Add(Color.Lerp(shade, snow, side % 3 == 0 ? .4f : .72f));
                colors.Add(snow);
                colors.Add(Color.Lerp(shade, snow, (side + 1) % 3 == 0 ? .4f : .72f));
                t.AddRange(new[] { vi, vi + 1, vi + 2 });
            }
        }
        if (roadsideDetail) AppendBoughs(v, t, colors, p, height, seed);
    }

    /// <summary>
    /// Vertex 4 sits above the bough's mid-point and vertex 5 below it.
    /// </summary>
    private static readonly int[] boughFaces =
    {
        0,4,1, 1,4,2, 2,4,3, 3,4,0, // snow-covered tops
        0,1,5, 1,2,5, 2,3,5, 3,0,5  // exposed under-boughs
    };

    private static void AppendBoughs(List<Vector3> vertices, List<int> triangles, List<Color> colors,
                                     Vector3 origin, float height, int seed)
    {
        Color bark = new Color(.16f, .24f, .2f), snow = new Color(.83f, .88f, .87f);
        for (int tier = 0; tier < 7; tier++)
        {
            // Gives 9, 9, 8, 8, 7, 7 and 6 branches per tier, 54 in all, each adding 6 vertices.
            int branches = 9 - tier / 2;
            for (int branch = 0; branch < branches; branch++)
            {
                float angle = seed * .73f + tier * 2.4f + branch * Mathf.PI * 2 / branches;
                float ripple = Mathf.Sin(angle * 3.7f + branch);
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                Vector3 across = new Vector3(-direction.z, 0, direction.x);
                // Match the conifer crown envelope.
                float length = height * (.245f - tier * .029f) * (1 + .11f * ripple);
                Vector3 root = origin + Vector3.up * (height * (.3f + tier * .103f + .012f * ripple));
                Vector3 outer = root + direction * (length * .64f) - Vector3.up * (length * .28f);
                Vector3 fold = across * (length * .24f);
                int vi = vertices.Count;
                vertices.Add(root);
                vertices.Add(outer - fold);
                vertices.Add(root + direction * length - Vector3.up * (length * .49f) + across * (length * .06f * ripple));
                vertices.Add(outer + fold);
                vertices.Add(outer + Vector3.up * (length * .22f));
                vertices.Add(outer - Vector3.up * (length * .13f));
                Color snowShade = Color.Lerp(bark, snow, .35f + .16f * ripple);
                colors.Add(bark); colors.Add(snowShade); colors.Add(bark); colors.Add(snowShade);
                colors.Add(snow); colors.Add(bark);
                foreach (int face in boughFaces) triangles.Add(vi + face);
            }
        }
    }

    /// <summary>Builds a single conifer mesh of unit height at the origin.</summary>
    public static Mesh Build(int seed, bool roadsideDetail = false)
    {
        var v = new List<Vector3>(); var t = new List<int>(); var colors = new List<Color>();
        Append(v, t, colors, Vector3.zero, 1, seed, roadsideDetail);
        var mesh = new Mesh { name = roadsideDetail
            ? "Alpine conifer with snow-covered boughs"
            : "Shared Alpine conifer with bark trunk" };
        mesh.SetVertices(v); mesh.SetTriangles(t, 0); mesh.SetColors(colors);
        mesh.uv = new Vector2[v.Count]; mesh.uv2 = new Vector2[v.Count];
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
    }
}
