using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Roadside ramps built from plank meshes. Each mesh is generated from the ramp
/// identity, cached and shared by every course.
/// </summary>
public static class RashWorldRampDetail
{
    private static Material paint;
    private static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();

    /// <summary>
    /// Null never matches.
    /// </summary>
    public static bool OwnsMaterial(Material material) => material && material == paint;

    /// <summary>
    /// Meshes are cached per id and rebuilt if the cached one was destroyed. The material is shared
    /// by all ramps. Each call adds another child and only disables the root renderer.
    /// </summary>
    public static void Attach(Transform root, int id)
    {
        if (!meshes.TryGetValue(id, out Mesh mesh) || !mesh)
        {
            mesh = RashBrazilScenery3D.WorldRampMesh(id);
            meshes[id] = mesh;
        }
        if (!paint)
        {
            var shader = Resources.Load<Shader>("Remaster/KickstandBrand/RampTimber");
            paint = new Material(shader) { name = "Weathered roadside ramp" };
        }
        var oldRenderer = root.GetComponent<Renderer>();
        if (oldRenderer) oldRenderer.enabled = false;
        var child = new GameObject("Reference ramp planks and supports", typeof(MeshFilter), typeof(MeshRenderer));
        child.transform.SetParent(root, false);
        child.layer = root.gameObject.layer;
        child.transform.localScale = new Vector3(1.4f, 1.2f, 1.5f);
        child.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = paint;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
    }
}
