using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The weapon stowed on the rider's belt: the club, its ring and the
/// leather hanger, posed from the authored draw and return takes.</summary>

internal sealed class RiderBeltClub
{
    [Serializable]
    internal sealed class Shape
    {
        public Vector3[] vertices;
        public int[] triangles;
        /// <summary>
        /// Not serialized, so the mesh is built at most once per shape, shared by every caller and
        /// never saved with the data.
        /// </summary>
        [NonSerialized] Mesh mesh;
        internal Mesh GetMesh(string name)
        {
            // A destroyed mesh tests false here and is rebuilt.
            if (mesh) return mesh;
            mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    [Serializable]
    internal sealed class Frame
    {
        public Pose club;
        public Pose ring;
        public Pose strap;
        public float held;
    }

    [Serializable]
    internal sealed class Take
    {
        public Frame[] frames;
        public float hold;
        public float strike;
        public bool left;
        internal RiderAssets.Clip clip;
        internal int[] samples;
        /// <summary>
        /// Built once; later calls return the cached clip and ignore their stride.
        /// </summary>
        internal RiderAssets.Clip Load(int stride)
        {
            if (clip != null) return clip;
            string name = left ? "belt-club-left" : "belt-club-right";
            List<int> samples = new List<int>();
            List<float> times = new List<float>();
            for (int i = 0; i < frames.Length; i++) { samples.Add(i); times.Add(i / 30f); }
            // Append the take played backwards to its first frame; the right
            // take turns back at frame 37 and holds five frames before it does.
            int turning = left ? frames.Length - 2 : 37;
            float moment = times[times.Count - 1];
            for (int i = turning; i >= 0; i--)
            {
                moment += ((!left && i == turning ? 5 : 1) / 30f);
                samples.Add(i);
                times.Add(moment);
            }
            int deltaCount = checked(frames.Length * stride);
            using (BinaryReader reader = RiderAssets.Open(name))
            {
                byte[] bytes = reader.ReadBytes(checked(deltaCount * 2));
                // The file must hold exactly frames × stride 16-bit deltas; a short file or any
                // trailing byte throws.
                if (bytes.Length != deltaCount * 2 || reader.BaseStream.ReadByte() != -1) throw new InvalidDataException(name);
                short[] deltas = new short[deltaCount];
                // Copies the bytes in the platform's byte order.
                Buffer.BlockCopy(bytes, 0, deltas, 0, bytes.Length);
                this.samples = samples.ToArray();
                return this.clip = new RiderAssets.Clip { name = name, left = left, hold = hold,
                    strike = strike, times = times.ToArray(), deltas = deltas, belt = this,
                    bodyStride = stride };
            }
        }
    }

    [Serializable]
    internal sealed class Kit
    {
        public Shape club;
        public Shape ring;
        public Shape strap;
        public Take left;
        public Take right;
    }

    internal RiderBeltClub(RiderAssets assets, Transform parent)
    {
        this.assets = assets;
        kit = assets.BeltKit;
        int serial = 0;
        string[] names = { "Belt club", "Belt ring", "Leather hanger" };
        // This order sets parts: 0 club, 1 ring, 2 hanger. Equip and Shaft use parts[0], and names
        // must follow the same order.
        foreach (RiderBeltClub.Shape shape in new[] { kit.club, kit.ring, kit.strap })
        {
            string name = names[serial];
            GameObject part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            parts[serial++] = part.transform;
            part.transform.SetParent(parent, false);
            part.GetComponent<MeshFilter>().sharedMesh = shape.GetMesh(name);
            part.GetComponent<MeshRenderer>().sharedMaterial = assets.Paints["Stowed weapon | Black baton"];
        }
        // Set before the first Sample so a later Equip(Club) changes nothing.
        equipped = RashWeapon.Club;
        Sample(null, 0, 0, 0f, null, false);
    }

    internal void Equip(RashWeapon weapon)
    {
        if (weapon == equipped) return;
        equipped = weapon;
        Transform club = parts[0];
        bool pipe = weapon == RashWeapon.Crowbar;
        club.name = pipe ? "Belt pipe" : "Belt club";
        club.GetComponent<MeshFilter>().sharedMesh = pipe ? assets.BeltPipe : kit.club.GetMesh("Belt club");
        club.GetComponent<MeshRenderer>().sharedMaterials = pipe
            ? assets.PipeMaterials
            : new[] { assets.Paints["Stowed weapon | Black baton"] };
    }

    internal void Shaft(out Vector3 handle, out Vector3 tip)
    {
        Transform club = parts[0];
        // Handle and tip are the mesh's lowest and highest local Y, so the shaft has to run along
        // local Y.
        Bounds bounds = club.GetComponent<MeshFilter>().sharedMesh.bounds;
        handle = club.TransformPoint(Vector3.up * bounds.min.y);
        tip = club.TransformPoint(Vector3.up * bounds.max.y);
    }

    internal void Light(MaterialPropertyBlock paint, Color shade)
    {
        // Clear drops properties left in the shared block; all three parts then get the same
        // shade.
        paint.Clear();
        paint.SetColor("_Shade", new Color(shade.r * .86f, shade.g * .87f, shade.b * .88f, 1));
        foreach (Transform part in parts) part.GetComponent<MeshRenderer>().SetPropertyBlock(paint);
    }

    internal void Show(bool visible) { foreach (Transform part in parts) part.gameObject.SetActive(visible); }

    internal void Sample(Take take, int a, int b, float time, RiderMount mount, bool mirror)
    {
        // No take gives the rest pose: the left take's first frame, unblended, with held 0.
        Frame first = take == null ? kit.left.frames[0] : take.frames[a];
        Frame last = take == null ? first : take.frames[b];
        // Only the club carries the held weight; ring and hanger get 0.
        float held = take == null ? 0 : Mathf.Lerp(first.held, last.held, time);
        Set(parts[0], first.club, last.club, held);
        Set(parts[1], first.ring, last.ring, 0);
        Set(parts[2], first.strap, last.strap, 0);
        void Set(Transform node, Pose start, Pose end, float hand)
        {
            Pose pose = new Pose(Vector3.Lerp(start.position, end.position, time),
                Quaternion.Slerp(start.rotation, end.rotation, time));
            // With no mount the pose stays in authored local space.
            if (mount != null) pose = mount.FitBeltPose(pose, hand, mirror);
            node.SetLocalPositionAndRotation(pose.position, pose.rotation);
        }
    }

    private readonly RiderBeltClub.Kit kit;
    private readonly RiderAssets assets;
    private RashWeapon equipped;
    private readonly Transform[] parts = new Transform[3];
}
