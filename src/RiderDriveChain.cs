using UnityEngine;

/// <summary>Drive chain whose links travel along the sprocket path as the bike
/// moves, with the rear run following the swingarm.</summary>
internal sealed class RiderDriveChain
{
    internal readonly Mesh Mesh;
    private readonly RiderAssets.Manifest fit;
    private readonly int[] links;
    private readonly Vector3[] restOffsets;
    private readonly Vector3[] restNormals;
    private readonly Vector3[] vertices;
    private readonly Vector3[] normals;
    private readonly Vector3[] path;
    private readonly Vector3[] centers;
    private readonly Vector3[] tangents;
    private readonly Vector3[] restTangents;
    private readonly float rearZ;
    private readonly float pitch;
    private float phase;
    private float renderedPhase;
    private Quaternion lastSwingarm = Quaternion.identity;

    internal RiderDriveChain(RiderAssets.Geometry geometry, RiderAssets.Manifest fit)
    {
        this.fit = fit;
        links = geometry.Info.chainLinks;
        Mesh = UnityEngine.Object.Instantiate(geometry.Mesh);
        Mesh.MarkDynamic();
        Bounds bounds = Mesh.bounds;
        // Expand grows the size, so this adds 0.13 per side; bounds are never recomputed, so the
        // margin has to cover swingarm travel.
        bounds.Expand(.26f);
        Mesh.bounds = bounds;
        int steps = fit.chainPath.Length;
        // Working copy rewritten as the swingarm moves; fit.chainPath stays the rest shape.
        path = (Vector3[])fit.chainPath.Clone();
        centers = new Vector3[steps];
        tangents = new Vector3[steps];
        restTangents = new Vector3[steps];
        float length = 0;
        rearZ = path[0].z;
        for (int i = 0; i < steps; i++)
        {
            length += Vector3.Distance(path[i], path[(i + 1) % steps]);
            rearZ = Mathf.Min(rearZ, path[i].z);
            // The path is a closed loop, so neighbours wrap with modulo.
            restTangents[i] = (path[(i + 1) % steps] - path[(i + steps - 1) % steps]).normalized;
        }
        rearZ += fit.rearPitchRadius;
        // Mean spacing of path points: 1.2 m over 120 points gives 0.01, so 0.05 m of travel moves
        // phase by 5.
        pitch = length / steps;
        vertices = new Vector3[links.Length];
        normals = new Vector3[links.Length];
        restOffsets = new Vector3[links.Length];
        restNormals = Mesh.normals;
        // One entry per mesh vertex: links[i] is the path point vertex i rides on.
        for (int i = 0; i < links.Length; i++) restOffsets[i] = geometry.Rest[i] - fit.chainPath[links[i]];
    }

    internal void Advance(float metres, Vector3 swingarmPivot, Quaternion swingarmRotation, bool visible)
    {
        int steps = path.Length;
        phase = Mathf.Repeat(phase + metres / pitch * fit.chainDirection, steps);
        // Phase keeps advancing while hidden, so the chain is in the right place when seen again.
        if (!visible || phase == renderedPhase && swingarmRotation == lastSwingarm) return;
        using (RashPerformanceAudit.Scope scope = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.DriveChain))
        {
            renderedPhase = phase;
            // Only a rotation change rebuilds the path; a moved pivot alone does not.
            if (swingarmRotation != lastSwingarm)
            {
                for (int step = 0; step < steps; step++)
                {
                    Vector3 rest = fit.chainPath[step];
                    // Weight is 0 at the front edge of the front sprocket and 1 at the rear;
                    // InverseLerp clamps, and points between stretch linearly.
                    float carried = Mathf.InverseLerp(fit.countershaft.z - fit.frontPitchRadius,
                        rearZ + fit.rearPitchRadius, rest.z);
                    path[step] = Vector3.Lerp(rest, swingarmPivot + swingarmRotation * (rest - swingarmPivot), carried);
                }
                lastSwingarm = swingarmRotation;
            }
            int whole = Mathf.FloorToInt(phase);
            float fraction = phase - whole;
            for (int i = 0; i < steps; i++)
            {
                int step = (i + whole) % steps;
                int next = (step + 1) % steps;
                Vector3 current = path[step], ahead = path[next];
                Vector3 m0 = .5f * (ahead - path[(step + steps - 1) % steps]);
                Vector3 m1 = .5f * (path[(next + 1) % steps] - current);
                float t2 = fraction * fraction, t3 = t2 * fraction;
                // Cubic Hermite with Catmull-Rom tangents; the added term is the m0 and m1 basis
                // parts written out.
                centers[i] = Vector3.LerpUnclamped(current, ahead, 3 * t2 - 2 * t3) +
                    fraction * (1 - fraction) * ((1 - fraction) * m0 - fraction * m1);
                Vector3 tangent = (6 * fraction * (1 - fraction) * (ahead - current) +
                    (1 - fraction) * (1 - 3 * fraction) * m0 + fraction * (3 * fraction - 2) * m1).normalized;
                Vector3 rest = restTangents[i];
                // Keeps only the turn about X from slot i's rest tangent, stored as (0, cosine,
                // sine).
                tangents[i] = new Vector3(0, Vector3.Dot(rest, tangent), Vector3.Cross(rest, tangent).x);
            }
            for (int i = 0; i < links.Length; i++)
            {
                int index = links[i];
                Vector3 tangent = tangents[index];
                vertices[i] = centers[index] + Rotate(restOffsets[i], tangent);
                normals[i] = Rotate(restNormals[i], tangent);
            }
            // Keeps the expanded bounds set in the constructor.
            Mesh.SetVertices(vertices, 0, vertices.Length, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            Mesh.SetNormals(normals);
        }
    }

    /// <summary>
    /// Turns about X by the angle with cosine rotation.y and sine rotation.z; (0,1,0) leaves a
    /// value unchanged.
    /// </summary>
    private static Vector3 Rotate(Vector3 value, Vector3 rotation) =>
        new Vector3(value.x, value.y * rotation.y - value.z * rotation.z,
            value.y * rotation.z + value.z * rotation.y);
}
