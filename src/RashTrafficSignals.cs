using System;
using UnityEngine;

public sealed class RashTrafficSignals : MonoBehaviour
{
    private static Mesh mesh;
    private static Material material;
    public static bool OwnsMaterial(Material m) { return m == material; }

    /// <summary>
    /// Clears shared objects that survive between play sessions when statics are not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        if (mesh) UnityEngine.Object.Destroy(mesh);
        if (material) UnityEngine.Object.Destroy(material);
        mesh = null; material = null;
    }
    /// <summary>
    /// 18 s cycle: 2 for the first 8 s, 1 for the next second, 0 for the remaining 9.
    /// </summary>
    public static int State(float seconds, float phase = 0f)
    {
        float cycle = Mathf.Repeat(seconds + phase, 18f);
        return cycle < 8f ? 2 : cycle < 9f ? 1 : 0;
    }
    /// <summary>
    /// Snaps z to the nearest intersection so every light there shares one phase; with no
    /// intersections z is used as is. Example: a center of 100 gives 7 × 1.73 = 12.11.
    /// </summary>
    public static float Phase(float z)
    {
        float center = z, best = float.MaxValue;
        foreach (float value in RashCourse.Intersections)
        {
            float distance = Mathf.Abs(z - value);
            if (distance < best) { best = distance; center = value; }
        }
        return Mathf.Repeat(Mathf.Floor(center * .071f) * 1.73f, 18f);
    }

    public void Initialize(float phase)
    {
        if (!mesh || !material)
        {
            Vector3[] vertices = new Vector3[12];
            Vector2[] uvs = new Vector2[12];
            Color[] colors = new Color[12]; int[] triangles = new int[18];
            for (int lamp = 0; lamp < 3; lamp++)
            {
                // Three .148 m quads stacked .105 apart; the red vertex channel carries the lamp
                // index 0..2.
                float centerY = .945f - lamp * .105f; int start = lamp * 4;
                vertices[start] = new Vector3(-.074f, centerY - .074f, .105f);
                vertices[start + 1] = new Vector3(.074f, centerY - .074f, .105f);
                vertices[start + 2] = new Vector3(.074f, centerY + .074f, .105f);
                vertices[start + 3] = new Vector3(-.074f, centerY + .074f, .105f);
                uvs[start] = Vector2.zero; uvs[start + 1] = Vector2.right; uvs[start + 2] = Vector2.one; uvs[start + 3] = Vector2.up;
                for (int channel = 0; channel < 4; channel++) colors[start + channel] = new Color(lamp, 0f, 0f, 1f);
                int t = lamp * 6;
                triangles[t] = start; triangles[t + 1] = start + 1; triangles[t + 2] = start + 2;
                triangles[t + 3] = start; triangles[t + 4] = start + 2; triangles[t + 5] = start + 3;
            }
            mesh = new Mesh { name = "Shared signal halos", vertices = vertices, uv = uvs, colors = colors, triangles = triangles };
            mesh.RecalculateBounds();
            material = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/SignalGlow"));
        }
        GameObject glow = new GameObject("Traffic light glow", typeof(MeshFilter), typeof(MeshRenderer));
        glow.transform.SetParent(transform, false);
        glow.layer = gameObject.layer;
        glow.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = glow.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The per-light phase goes in a property block so the shared material is left unchanged.
        MaterialPropertyBlock properties = new MaterialPropertyBlock();
        properties.SetFloat("_SignalPhase", phase);
        renderer.SetPropertyBlock(properties);
    }
}
