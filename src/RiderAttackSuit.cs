using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Frame-by-frame vertex offsets sculpting the authored strike.</summary>
internal sealed class RiderAttackSuit
{
    private sealed class Take
    {
        internal ushort[] vertices;
        internal byte[] offsets;
    }

    private static RiderAttackSuit shared;
    internal static RiderAttackSuit Shared => shared ?? (shared = Load());
    private readonly Dictionary<string, Take> takes = new Dictionary<string, Take>();
    private readonly int vertexCount;
    private RiderAttackSuit(BinaryReader reader)
    {
        if (reader.ReadInt32() != 1) throw new InvalidDataException("Attack suit version");
        vertexCount = reader.ReadInt32();
        for (int count = reader.ReadInt32(), index = 0; index < count; index++)
        {
            string name = reader.ReadString();
            int frames = reader.ReadInt32();
            int vertices = reader.ReadInt32();
            Take take = new Take { vertices = new ushort[vertices] };
            for (int vertex = 0; vertex < vertices; vertex++) take.vertices[vertex] = reader.ReadUInt16();
            // Three signed bytes per vertex per frame; checked makes an oversized header throw
            // instead of wrapping to a small length.
            int length = checked(frames * vertices * 3);
            take.offsets = reader.ReadBytes(length);
            // ReadBytes returns a short array at end of stream rather than throwing, so a
            // truncated take is caught here.
            if (take.offsets.Length != length) throw new EndOfStreamException(name);
            takes.Add(name, take);
        }
    }

    private static RiderAttackSuit Load()
    {
        using (BinaryReader reader = RiderAssets.Open("attack-suit")) return new RiderAttackSuit(reader);
    }

    internal void Apply(string clip, Vector3[] points, int first, int second, float t)
    {
        // A mesh with another vertex count or an unknown clip is left untouched.
        if (points.Length != vertexCount || !takes.TryGetValue(clip, out Take take)) return;
        int stride = take.vertices.Length * 3;
        // Frames are stored back to back: with 100 vertices the stride is 300 and frame 2 starts
        // at byte 600.
        int source = first * stride;
        int lastSource = second * stride;
        byte[] offsets = take.offsets;
        for (int vertex = 0; vertex < take.vertices.Length; vertex++, source += 3, lastSource += 3)
        {
            Vector3 offset = new Vector3(Mathf.LerpUnclamped((sbyte)offsets[source], (sbyte)offsets[lastSource], t),
                Mathf.LerpUnclamped((sbyte)offsets[source + 1], (sbyte)offsets[lastSource + 1], t),
                Mathf.LerpUnclamped((sbyte)offsets[source + 2], (sbyte)offsets[lastSource + 2], t));
            // Each byte counts as -128..127 and is scaled by 1/8000, so 127 moves a vertex about
            // 0.0159; repeated calls on the same array add up.
            points[take.vertices[vertex]] += offset * (0.5f / 4000f);
        }
    }
}
