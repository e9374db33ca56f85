using System.IO;
using UnityEngine;

/// <summary>
/// Holds per-frame chest poses, hip positions and vertex positions read from a binary resource.
/// Loading rejects fewer than 2 frames, fewer than 1 point, or a Measure of zero or less.
/// </summary>
internal sealed class RiderRecoveryClip {
    private readonly Pose[] chest;
    private readonly Vector3[][] vertices;
    private readonly Vector3[] hips;
    internal float Measure { get; }
    internal Vector3 LastHip => hips[hips.Length - 1];
    internal int VertexCount => vertices[0].Length;

    internal RiderRecoveryClip(string resource) {
        using (var reader = RiderAssets.Open(resource)) {
            var frames = reader.ReadInt32();
            var points = reader.ReadInt32();
            Measure = reader.ReadSingle();
            // Two frames are the minimum so Frame always has a distinct frame to blend toward.
            if (frames < 2 || points < 1 || Measure <= 0f)
                throw new InvalidDataException("Invalid recovery run data");
            chest = new Pose[frames];
            hips = new Vector3[frames];
            vertices = new Vector3[frames][];
            for (int f = 0; f < frames; f++) {
                var pos = ReadPoint(reader);
                var rot = new Quaternion(reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle(), reader.ReadSingle());
                chest[f] = new Pose(pos, rot);
                hips[f] = ReadPoint(reader);
                var row = new Vector3[points];
                for (int i = 0; i < points; i++) row[i] = ReadPoint(reader);
                vertices[f] = row;
            }
        }
    }

    private static Vector3 ReadPoint(BinaryReader reader) =>
        new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    internal void Frame(float progress, bool loop, out int sample, out int next, out float t) {
        // Looping spreads progress over all N frames so the last frame blends back into frame 0.
        // Clamped playback spreads it over N-1 intervals. With 4 frames and progress 0.9, looping
        // gives p 3.6, sample 3, next 0, t 0.6. Clamped gives p 2.7, sample 2, next 3, t 0.7.
        float p = loop ? Mathf.Repeat(progress, 1f) * vertices.Length
            : Mathf.Clamp01(progress) * (vertices.Length - 1);
        // Min keeps sample a valid index if p lands exactly on the frame count.
        sample = Mathf.Min(Mathf.FloorToInt(p), vertices.Length - 1);
        next = loop ? (sample + 1) % vertices.Length : Mathf.Min(sample + 1, vertices.Length - 1);
        t = p - sample;
    }

    internal Vector3 Hip(int sample, int next, float t) =>
        Vector3.Lerp(hips[sample], hips[next], t);

    /// <summary>
    /// The seated offset is carried through each frame's chest pose before blending. The blended
    /// chest rotation is applied before the seated rotation, so the seated rotation acts in chest
    /// space.
    /// </summary>
    internal Pose Chest(int sample, int next, float t, Pose seated) {
        var a = chest[sample].rotation * seated.position + chest[sample].position;
        var b = chest[next].rotation * seated.position + chest[next].position;
        return new Pose(Vector3.Lerp(a, b, t),
            Quaternion.Slerp(chest[sample].rotation, chest[next].rotation, t) * seated.rotation);
    }

    /// <summary>
    /// Returns the stored array itself, so writes by the caller change the clip.
    /// </summary>
    internal Vector3[] Vertices(int frame) => vertices[frame];
}

/// <summary>
/// For each vertex, stores one triangle corner plus weights that rebuild the mesh's original
/// tangent from that corner's two edges. Tangents can then be recomputed from deformed positions.
/// </summary>
internal sealed class RiderRecoveryTangents {
    private readonly Basis[] basis;
    private readonly System.Collections.Generic.List<Vector3> normals;
    private readonly Vector4[] output;

    internal RiderRecoveryTangents(Mesh mesh) {
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        var tangents = mesh.tangents;
        var triangles = mesh.triangles;
        basis = new Basis[vertices.Length];
        this.normals = new System.Collections.Generic.List<Vector3>(vertices.Length);
        output = new Vector4[vertices.Length];
        var bestConditioning = new float[vertices.Length];
        // Handedness is kept from the original tangents, so the mesh must have one tangent per
        // vertex.
        for (int i = 0; i < basis.Length; i++) basis[i].handedness = tangents[i].w;
        for (int t = 0; t < triangles.Length; t += 3)
            for (int c = 0; c < 3; c++) {
                int i = triangles[t + c];
                int b = triangles[t + (c + 1) % 3];
                int d = triangles[t + (c + 2) % 3];
                var ab = Vector3.ProjectOnPlane(vertices[b] - vertices[i], normals[i]);
                var ad = Vector3.ProjectOnPlane(vertices[d] - vertices[i], normals[i]);
                float aa = ab.sqrMagnitude, dd = ad.sqrMagnitude, ad2 = Vector3.Dot(ab, ad);
                // This is the Gram determinant of the two projected edges. It is zero or negative
                // when they are parallel or degenerate.
                float denominator = aa * dd - ad2 * ad2;
                float baseline = aa + dd;
                if (denominator <= 0f || baseline < 1e-15f) continue;
                // The ratio is scale-free and peaks at 0.25 for equal, perpendicular edges (aa 1,
                // dd 1, ad2 0 gives 1/4). The best-conditioned corner among all triangles sharing
                // the vertex wins.
                float conditioning = denominator / (baseline * baseline);
                if (conditioning <= bestConditioning[i]) continue;
                bestConditioning[i] = conditioning;
                var tangent = (Vector3)tangents[i];
                float ax = Vector3.Dot(ab, tangent), ay = Vector3.Dot(ad, tangent);
                basis[i].b = b;
                basis[i].c = d;
                // These solve the 2x2 Gram system, so alongB*ab + alongC*ad is the original
                // tangent projected into the edges' plane.
                basis[i].alongB = (ax * dd - ay * ad2) / denominator;
                basis[i].alongC = (ay * aa - ax * ad2) / denominator;
            }
    }

    /// <summary>
    /// points must be indexed like the mesh vertices. A vertex that never got a corner keeps zero
    /// weights, gives a zero vector, and takes the fallback below.
    /// </summary>
    internal void Apply(Mesh mesh, Vector3[] points) {
        // Normals are read from the mesh at call time, so they must already match points.
        mesh.GetNormals(normals);
        for (int i = 0; i < points.Length; i++) {
            var source = basis[i];
            ref var p = ref points[i];
            ref var b = ref points[source.b];
            ref var c = ref points[source.c];
            var n = normals[i];
            float x = (b.x - p.x) * source.alongB + (c.x - p.x) * source.alongC;
            float y = (b.y - p.y) * source.alongB + (c.y - p.y) * source.alongC;
            float z = (b.z - p.z) * source.alongB + (c.z - p.z) * source.alongC;
            // Removes the normal component so the tangent stays perpendicular to the current
            // normal.
            float d = x * n.x + y * n.y + z * n.z;
            x -= d * n.x;
            y -= d * n.y;
            z -= d * n.z;
            float length = x * x + y * y + z * z;
            if (length < 1e-12f) {
                var fallback = Vector3.Cross(n,
                    Mathf.Abs(n.y) < .9f ? Vector3.up : Vector3.right);
                x = fallback.x;
                y = fallback.y;
                z = fallback.z;
                length = Mathf.Max(fallback.sqrMagnitude, 1e-12f);
            }
            float inverse = 1f / Mathf.Sqrt(length);
            output[i] = new Vector4(x * inverse, y * inverse, z * inverse,
                source.handedness);
        }
        // The same output array is reused on every call.
        mesh.tangents = output;
    }

    private struct Basis {
        public int b, c;
        public float alongB, alongC, handedness;
    }
}
