// A plain stand-in of the Unity engine's meshes: they hold their vertex data and indices; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public struct BoneWeight { public float weight0, weight1, weight2, weight3; public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; }
    /// <summary>
    /// Unlike Unity's CombineInstance, this has no lightmap scale-offset fields, and CombineMeshes
    /// ignores hasLightmapData, which Unity uses to adjust the lightmap UVs.
    /// </summary>
    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

    public class Mesh : Object
    {
        // Every setter replaces its array rather than writing into it, so a shallow copy of a mesh stays independent.
        Vector3[] v = new Vector3[0], n = new Vector3[0]; Vector4[] t = new Vector4[0]; Color[] c = new Color[0];
        Vector4[][] uvs = Enumerable.Repeat(new Vector4[0], 8).ToArray();
        (int[] idx, MeshTopology topo)[] subs = { (new int[0], MeshTopology.Triangles) };
        BoneWeight[] weights = new BoneWeight[0]; Matrix4x4[] binds = new Matrix4x4[0];
        internal (string name, (float w, Vector3[] dv, Vector3[] dn)[] frames)[] shapes = new (string, (float, Vector3[], Vector3[])[])[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => v.Length;
        public int blendShapeCount => shapes.Length;
        // A mesh made unreadable by UploadMeshData(true) returns empty arrays, as the engine does.
        T[] R<T>(T[] a) => isReadable ? (T[])a.Clone() : new T[0];
        public Vector3[] vertices { get => R(v); set => v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => R(n); set => n = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => R(t); set => t = (Vector4[])value.Clone(); }
        public Color[] colors { get => R(c); set => c = (Color[])value.Clone(); }
        public Color32[] colors32 { get => R(c).Select(x => (Color32)x).ToArray(); set => c = value.Select(x => (Color)x).ToArray(); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }
        public Vector2[] uv3 { get => UV2(2); set => SetUVs(2, value); }
        Vector2[] UV2(int ch) => R(uvs[ch]).Select(q => new Vector2(q.x, q.y)).ToArray();
        public BoneWeight[] boneWeights { get => R(weights); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value.Clone(); }
        public int[] triangles { get => isReadable ? subs.Where(s => s.topo == MeshTopology.Triangles).SelectMany(s => s.idx).ToArray() : new int[0]; set { subs = new[] { (new int[0], MeshTopology.Triangles) }; SetTriangles(value, 0); } }
        public int subMeshCount { get => subs.Length; set { var s = subs; Array.Resize(ref s, value); for (int i = 0; i < value; i++) s[i].idx ??= new int[0]; subs = s; } }

        /// <summary>
        /// keepVertexLayout is ignored here; in Unity, false also resets the vertex attribute
        /// layout to its default.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            v = n = new Vector3[0]; t = new Vector4[0]; c = new Color[0]; uvs = Enumerable.Repeat(new Vector4[0], 8).ToArray();
            subs = new[] { (new int[0], MeshTopology.Triangles) }; weights = new BoneWeight[0]; shapes = new (string, (float, Vector3[], Vector3[])[])[0]; bounds = default;
        }
        public void SetVertices(IList<Vector3> inVertices, int start = 0, int length = -1, MeshUpdateFlags flags = MeshUpdateFlags.Default) => v = inVertices.Skip(start).Take(length < 0 ? inVertices.Count : length).ToArray();
        public void SetNormals(IEnumerable<Vector3> inNormals) => n = inNormals.ToArray();
        public void SetColors(IEnumerable<Color> inColors) => c = inColors.ToArray();
        public void SetColors(IEnumerable<Color32> inColors) => c = inColors.Select(x => (Color)x).ToArray();
        public void SetUVs(int channel, IEnumerable<Vector2> uvs) => SetUV(channel, uvs.Select(q => new Vector4(q.x, q.y, 0, 0)));
        public void SetUVs(int channel, IEnumerable<Vector3> uvs) => SetUV(channel, uvs.Select(q => new Vector4(q.x, q.y, q.z, 0)));
        public void SetUVs(int channel, IEnumerable<Vector4> uvs) => SetUV(channel, uvs);
        void SetUV(int ch, IEnumerable<Vector4> q) { var a = (Vector4[][])uvs.Clone(); a[ch] = q.ToArray(); uvs = a; }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(R(v)); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(R(n)); }
        public void SetTriangles(IEnumerable<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        /// <summary>
        /// The indices are never checked against the vertex count, and the flags are ignored. Unity
        /// validates the indices unless DontValidateIndices is set, and it rejects a triangle list
        /// whose length is not a multiple of 3.
        /// </summary>
        public void SetIndices(IEnumerable<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            var s = ((int[] idx, MeshTopology topo)[])subs.Clone(); s[submesh] = (indices.Select(i => i + baseVertex).ToArray(), topology); subs = s;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => R(subs[submesh].idx);
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].idx.Length;
        /// <summary>
        /// This has an empty body. In Unity it hints that the mesh will be updated often; here it
        /// has no effect.
        /// </summary>
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void RecalculateBounds(MeshUpdateFlags flags = MeshUpdateFlags.Default) => bounds = BoundsOf(v);
        internal static Bounds BoundsOf(IList<Vector3> p)
        {
            if (p.Count == 0) return default;
            Vector3 min = p[0], max = p[0];
            foreach (var q in p) { min = Vector3.Min(min, q); max = Vector3.Max(max, q); }
            return new Bounds((min + max) * .5f, max - min);
        }
        IEnumerable<int> Tris => subs.Where(s => s.topo == MeshTopology.Triangles).SelectMany(s => s.idx);
        public void RecalculateNormals(MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            var r = new Vector3[v.Length]; var ix = Tris.ToArray();
            for (int i = 0; i + 2 < ix.Length; i += 3)
            {
                var f = Vector3.Cross(v[ix[i + 1]] - v[ix[i]], v[ix[i + 2]] - v[ix[i]]);
                r[ix[i]] += f; r[ix[i + 1]] += f; r[ix[i + 2]] += f;
            }
            for (int i = 0; i < r.Length; i++) r[i] = r[i].normalized;
            n = r;
        }
        public void RecalculateTangents(MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            var uv0 = uvs[0]; if (uv0.Length != v.Length || n.Length != v.Length) return;
            var s1 = new Vector3[v.Length]; var s2 = new Vector3[v.Length]; var ix = Tris.ToArray();
            for (int i = 0; i + 2 < ix.Length; i += 3)
            {
                int a = ix[i], b = ix[i + 1], d = ix[i + 2];
                Vector3 e1 = v[b] - v[a], e2 = v[d] - v[a];
                float u1 = uv0[b].x - uv0[a].x, v1 = uv0[b].y - uv0[a].y, u2 = uv0[d].x - uv0[a].x, v2 = uv0[d].y - uv0[a].y, det = u1 * v2 - u2 * v1;
                if (det == 0) continue;
                Vector3 sd = (e1 * v2 - e2 * v1) / det, td = (e2 * u1 - e1 * u2) / det;
                s1[a] += sd; s1[b] += sd; s1[d] += sd; s2[a] += td; s2[b] += td; s2[d] += td;
            }
            var r = new Vector4[v.Length];
            for (int i = 0; i < r.Length; i++)
            {
                var q = (s1[i] - n[i] * Vector3.Dot(n[i], s1[i])).normalized;
                r[i] = new Vector4(q.x, q.y, q.z, Vector3.Dot(Vector3.Cross(n[i], s1[i]), s2[i]) < 0 ? -1 : 1);
            }
            t = r;
        }

        /// <summary>
        /// deltaTangents is dropped, and frame weights and array lengths go unchecked. Unity keeps
        /// the tangent deltas.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var list = shapes.ToList(); int i = list.FindIndex(s => s.name == shapeName);
            var f = (frameWeight, (Vector3[])deltaVertices?.Clone(), (Vector3[])deltaNormals?.Clone());
            if (i < 0) list.Add((shapeName, new[] { f })); else list[i] = (shapeName, list[i].frames.Append(f).ToArray());
            shapes = list.ToArray();
        }

        // Appends each instance's vertices (moved by its matrix when useMatrices) and the indices of its sub-mesh.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            List<Vector3> pv = new(), pn = new(); List<Vector4> pt = new(); List<Color> pc = new(); var pu = Enumerable.Range(0, 8).Select(_ => new List<Vector4>()).ToArray();
            var ps = new List<(int[], MeshTopology)>(); var merged = new List<int>();
            void Add<T>(List<T> dst, T[] src, int before, Func<T, T> f) { if (src.Length == 0) return; while (dst.Count < before) dst.Add(default); dst.AddRange(src.Select(f)); }
            foreach (var ci in combine)
            {
                var m = ci.mesh; int before = pv.Count; var mx = useMatrices ? ci.transform : Matrix4x4.identity; var inv = mx.inverse;
                Add(pv, m.v, before, p => mx.MultiplyPoint3x4(p));
                Add(pn, m.n, before, p => new Vector3(inv.m00 * p.x + inv.m10 * p.y + inv.m20 * p.z, inv.m01 * p.x + inv.m11 * p.y + inv.m21 * p.z, inv.m02 * p.x + inv.m12 * p.y + inv.m22 * p.z).normalized);
                Add(pt, m.t, before, p => { var q = mx.MultiplyVector(new Vector3(p.x, p.y, p.z)).normalized; return new Vector4(q.x, q.y, q.z, p.w); });
                Add(pc, m.c, before, p => p);
                for (int k = 0; k < 8; k++) Add(pu[k], m.uvs[k], before, p => p);
                var ix = m.subs[ci.subMeshIndex].idx.Select(i => i + before);
                if (mergeSubMeshes) merged.AddRange(ix); else ps.Add((ix.ToArray(), m.subs[ci.subMeshIndex].topo));
            }
            int count = pv.Count;
            T[] Done<T>(List<T> l) { if (l.Count > 0) while (l.Count < count) l.Add(default); return l.ToArray(); }
            v = pv.ToArray(); n = Done(pn); t = Done(pt); c = Done(pc); uvs = pu.Select(Done).ToArray();
            subs = mergeSubMeshes ? new[] { (merged.ToArray(), MeshTopology.Triangles) } : ps.ToArray();
            weights = new BoneWeight[0];
            RecalculateBounds();
        }
        // A readable copy; the arrays are shared since they are never written into.
        internal Mesh Copy() => new Mesh { v = v, n = n, t = t, c = c, uvs = uvs, subs = subs, weights = weights, binds = binds, shapes = shapes, indexFormat = indexFormat, bounds = bounds, name = name };
        internal override Object Clone() => Copy();

        // Skins the vertices (blend shapes, then bones to world, or the renderer's own matrix without bones), then moves
        // them by toLocal; used by SkinnedMeshRenderer.BakeMesh.
        internal void Bake(Mesh into, float[] shapeWeights, Transform[] bones, Matrix4x4 toLocal, Matrix4x4 rendererToWorld)
        {
            var pv = (Vector3[])v.Clone(); var pn = (Vector3[])n.Clone();
            for (int s = 0; s < shapes.Length && s < shapeWeights.Length; s++)
            {
                float w = shapeWeights[s]; if (w == 0) continue; var fr = shapes[s].frames;
                int k = Array.FindIndex(fr, f => f.w >= w); if (k < 0) k = fr.Length - 1;
                float w0 = k > 0 ? fr[k - 1].w : 0, a = (w - w0) / (fr[k].w - w0);
                for (int i = 0; i < pv.Length; i++)
                {
                    Vector3 D(Vector3[] d) => d == null || i >= d.Length ? Vector3.zero : d[i];
                    pv[i] += (k > 0 ? D(fr[k - 1].dv) : Vector3.zero) * (1 - a) + D(fr[k].dv) * a;
                    if (i < pn.Length) pn[i] += (k > 0 ? D(fr[k - 1].dn) : Vector3.zero) * (1 - a) + D(fr[k].dn) * a;
                }
            }
            bool skin = bones != null && bones.Length > 0 && weights.Length == v.Length;
            for (int i = 0; i < pv.Length; i++)
            {
                var m = toLocal * rendererToWorld;
                if (skin)
                {
                    var b = weights[i]; var sum = new Matrix4x4();
                    void Acc(int bi, float w) { if (w == 0 || bi >= bones.Length || bones[bi] == null) return; var bm = bones[bi].localToWorldMatrix * (bi < binds.Length ? binds[bi] : Matrix4x4.identity); for (int e = 0; e < 16; e++) sum[e] += bm[e] * w; }
                    Acc(b.boneIndex0, b.weight0); Acc(b.boneIndex1, b.weight1); Acc(b.boneIndex2, b.weight2); Acc(b.boneIndex3, b.weight3);
                    m = toLocal * sum;
                }
                pv[i] = m.MultiplyPoint3x4(pv[i]);
                if (i < pn.Length) pn[i] = m.MultiplyVector(pn[i]).normalized;
            }
            into.v = pv; into.n = pn; into.t = t; into.c = c; into.uvs = uvs; into.subs = subs; into.isReadable = true;
            into.RecalculateBounds();
        }

        // Contract with Resources.Load: reads a .obj file (an empty file is a blank mesh). Like the engine's importer it
        // mirrors X (OBJ is right-handed) and so reverses the winding; each `usemtl` starts a sub-mesh.
        internal static Mesh LoadObj(string file)
        {
            List<Vector3> p = new(), pn = new(); List<Vector2> pt = new();
            List<Vector3> ov = new(), on = new(); List<Vector4> ou = new(); var key = new Dictionary<(int, int, int), int>();
            var subs = new List<List<int>> { new List<int>() };
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            int Ix(string s, int count) { if (string.IsNullOrEmpty(s)) return -1; int i = int.Parse(s, CultureInfo.InvariantCulture); return i < 0 ? count + i : i - 1; }
            foreach (var line in File.ReadLines(file))
            {
                var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                switch (w[0])
                {
                    case "v": p.Add(new Vector3(-F(w[1]), F(w[2]), F(w[3]))); break;
                    case "vn": pn.Add(new Vector3(-F(w[1]), F(w[2]), F(w[3]))); break;
                    case "vt": pt.Add(new Vector2(F(w[1]), w.Length > 2 ? F(w[2]) : 0)); break;
                    case "usemtl": if (subs[^1].Count > 0) subs.Add(new List<int>()); break;
                    case "f":
                        var face = w.Skip(1).Select(s =>
                        {
                            var q = s.Split('/'); var k = (Ix(q[0], p.Count), q.Length > 1 ? Ix(q[1], pt.Count) : -1, q.Length > 2 ? Ix(q[2], pn.Count) : -1);
                            if (!key.TryGetValue(k, out int i))
                            {
                                key[k] = i = ov.Count; ov.Add(p[k.Item1]);
                                if (k.Item2 >= 0) ou.Add(new Vector4(pt[k.Item2].x, pt[k.Item2].y, 0, 0));
                                if (k.Item3 >= 0) on.Add(pn[k.Item3]);
                            }
                            return i;
                        }).ToArray();
                        for (int i = 1; i + 1 < face.Length; i++) subs[^1].AddRange(new[] { face[0], face[i + 1], face[i] });
                        break;
                }
            }
            var m = new Mesh { name = Path.GetFileNameWithoutExtension(file), indexFormat = ov.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            m.v = ov.ToArray();
            if (on.Count == ov.Count) m.n = on.ToArray();
            if (ou.Count == ov.Count) m.SetUV(0, ou);
            m.subs = subs.Select(s => (s.ToArray(), MeshTopology.Triangles)).ToArray();
            if (on.Count != ov.Count) m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // Writable mesh data: vertex and index buffers laid out as the engine lays them out, applied to a mesh at the end.
        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray { d = Enumerable.Range(0, meshCount).Select(_ => new MeshData { w = new MeshData.Buffers() }).ToArray() };
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default) { data.d[0].ApplyTo(mesh, flags); data.Dispose(); }
        public struct MeshDataArray : IDisposable
        {
            internal MeshData[] d;
            public int Length => d.Length;
            public MeshData this[int index] => d[index];
            public void Dispose() { foreach (var m in d) m.Dispose(); }
        }
        public struct MeshData
        {
            internal sealed class Buffers { public VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0]; public int vertexCount, indexCount; public IndexFormat indexFormat; public NativeArray<byte>[] streams = new NativeArray<byte>[0]; public NativeArray<byte> index; public bool hasIndex; public SubMeshDescriptor[] subs = new SubMeshDescriptor[0]; }
            internal Buffers w;
            public int vertexCount => w.vertexCount;
            public int subMeshCount { get => w.subs.Length; set => Array.Resize(ref w.subs, value); }
            static int Size(VertexAttributeFormat f) => f switch { VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4, VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2, _ => 1 };
            int Stride(int stream) => w.layout.Where(a => a.stream == stream).Sum(a => Size(a.format) * a.dimension);
            public int GetVertexAttributeOffset(VertexAttribute attr)
            {
                var a = w.layout.FirstOrDefault(x => x.attribute == attr); if (!w.layout.Any(x => x.attribute == attr)) return -1;
                return w.layout.Where(x => x.stream == a.stream && x.attribute < attr).Sum(x => Size(x.format) * x.dimension);
            }
            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                foreach (var s in w.streams) s.Dispose();
                w.vertexCount = vertexCount; w.layout = attributes.OrderBy(a => a.attribute).ToArray();
                var b = w; w.streams = Enumerable.Range(0, attributes.Length == 0 ? 0 : attributes.Max(a => a.stream) + 1).Select(s => Bytes(vertexCount * b.layout.Where(a => a.stream == s).Sum(a => Size(a.format) * a.dimension))).ToArray();
            }
            public void SetIndexBufferParams(int indexCount, IndexFormat format)
            {
                if (w.hasIndex) w.index.Dispose();
                w.indexCount = indexCount; w.indexFormat = format; w.index = Bytes(indexCount * (format == IndexFormat.UInt16 ? 2 : 4)); w.hasIndex = true;
            }
            static NativeArray<byte> Bytes(int n) => new NativeArray<byte>(new byte[n], 0, n);
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct => w.streams[stream].Reinterpret<T>(1);
            public NativeArray<T> GetIndexData<T>() where T : struct => w.index.Reinterpret<T>(1);
            /// <summary>
            /// The descriptor is stored as given. Unity fills in bounds, firstVertex and
            /// vertexCount from the indices unless the flags tell it not to.
            /// </summary>
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => w.subs[index] = desc;
            internal void Dispose() { foreach (var s in w.streams) s.Dispose(); w.streams = new NativeArray<byte>[0]; if (w.hasIndex) w.index.Dispose(); w.hasIndex = false; }
            internal void ApplyTo(Mesh m, MeshUpdateFlags flags)
            {
                var bytes = w.streams.Select(s => s.buffer).ToArray(); int count = w.vertexCount;
                var b = w; var me = this;
                float Read(byte[] d, int o, VertexAttributeFormat f) => f switch
                {
                    VertexAttributeFormat.Float32 => BitConverter.ToSingle(d, o), VertexAttributeFormat.Float16 => (float)BitConverter.ToHalf(d, o),
                    VertexAttributeFormat.UNorm8 => d[o] / 255f, VertexAttributeFormat.SNorm8 => Math.Max((sbyte)d[o] / 127f, -1), VertexAttributeFormat.UInt8 => d[o], VertexAttributeFormat.SInt8 => (sbyte)d[o],
                    VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(d, o) / 65535f, VertexAttributeFormat.SNorm16 => Math.Max(BitConverter.ToInt16(d, o) / 32767f, -1),
                    VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(d, o), VertexAttributeFormat.SInt16 => BitConverter.ToInt16(d, o),
                    VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(d, o), _ => BitConverter.ToInt32(d, o)
                };
                Vector4 At(VertexAttributeDescriptor a, int i)
                {
                    var d = bytes[a.stream]; int o = i * me.Stride(a.stream) + me.GetVertexAttributeOffset(a.attribute), s = Size(a.format); var r = new float[] { 0, 0, 0, 1 };
                    for (int k = 0; k < a.dimension; k++) r[k] = Read(d, o + k * s, a.format);
                    return new Vector4(r[0], r[1], r[2], r[3]);
                }
                m.Clear();
                foreach (var a in w.layout)
                {
                    var vals = Enumerable.Range(0, count).Select(i => At(a, i)).ToArray();
                    if (a.attribute == VertexAttribute.Position) m.v = vals.Select(q => new Vector3(q.x, q.y, q.z)).ToArray();
                    else if (a.attribute == VertexAttribute.Normal) m.n = vals.Select(q => new Vector3(q.x, q.y, q.z)).ToArray();
                    else if (a.attribute == VertexAttribute.Tangent) m.t = vals;
                    else if (a.attribute == VertexAttribute.Color) m.c = vals.Select(q => new Color(q.x, q.y, q.z, q.w)).ToArray();
                    else if (a.attribute >= VertexAttribute.TexCoord0 && a.attribute <= VertexAttribute.TexCoord7) m.SetUV(a.attribute - VertexAttribute.TexCoord0, vals);
                }
                var ib = w.hasIndex ? w.index.buffer : new byte[0];
                int Index(int i) => b.indexFormat == IndexFormat.UInt16 ? BitConverter.ToUInt16(ib, i * 2) : BitConverter.ToInt32(ib, i * 4);
                m.indexFormat = w.indexFormat;
                m.subs = w.subs.Select(s => (Enumerable.Range(s.indexStart, s.indexCount).Select(i => Index(i) + s.baseVertex).ToArray(), s.topology)).ToArray();
                if (m.subs.Length == 0) m.subs = new[] { (new int[0], MeshTopology.Triangles) };
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) m.RecalculateBounds();
            }
        }
    }

    public class MeshFilter : Component
    {
        Mesh shared; bool own;
        public Mesh sharedMesh { get => shared; set { shared = value; own = false; } }
        // The first read of mesh replaces the shared mesh with this filter's own copy.
        public Mesh mesh { get { if (!own && shared != null) { var m = shared.Copy(); m.name = shared.name + " Instance"; shared = m; own = true; } return shared; } set => sharedMesh = value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0) { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = firstVertex = vertexCount = 0; bounds = default; }
    }
}
