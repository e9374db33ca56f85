using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Pool of ragdoll riders prepared ahead of time and handed out for crashes.</summary>
internal sealed class RiderCrashPool
{
    internal sealed class Parts
    {
        internal readonly GameObject Root = new GameObject("Prepared crash rider");
        internal readonly Rigidbody[] Bodies;
        internal readonly CapsuleCollider[] Capsules;
        internal readonly ConfigurableJoint[] Joints;
        internal readonly SkinnedMeshRenderer[] Skins;
        internal readonly Mesh[] Meshes;

        internal Parts(RiderAssets assets)
        {
            // Deactivated before bodies are added, so a pooled rider takes no part in physics.
            Root.SetActive(false);
            RiderRagdoll.Bone[] bones = assets.Skeleton.bones;
            Bodies = new Rigidbody[bones.Length];
            Capsules = new CapsuleCollider[bones.Length];
            Joints = new ConfigurableJoint[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                GameObject joint = new GameObject(bones[i].name);
                joint.transform.SetParent(Root.transform, false);
                Bodies[i] = joint.AddComponent<Rigidbody>();
                Capsules[i] = joint.AddComponent<CapsuleCollider>();
                // Root bones get no joint; their Joints entry stays null.
                if (bones[i].parent >= 0) Joints[i] = joint.AddComponent<ConfigurableJoint>();
            }

            Skins = new SkinnedMeshRenderer[assets.Models.Count];
            Meshes = new Mesh[Skins.Length];
            for (int i = 0; i < Skins.Length; i++)
            {
                RiderAssets.Geometry geometry = assets.Models[i];
                // Unskinned models leave null slots, so Skins and Meshes keep the indices of
                // assets.Models.
                if (geometry.Weights == null) continue;
                GameObject part = new GameObject(geometry.Info.name);
                part.transform.SetParent(Root.transform, false);
                Skins[i] = part.AddComponent<SkinnedMeshRenderer>();
                // Each rider owns a mesh copy, freed in Dispose, so deforming it leaves the shared
                // asset alone.
                Meshes[i] = UnityEngine.Object.Instantiate(geometry.Mesh);
                Skins[i].sharedMesh = Meshes[i];
            }
        }

        internal void Dispose()
        {
            foreach (Mesh mesh in Meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
            if (Root) UnityEngine.Object.Destroy(Root);
        }
    }

    private readonly RiderAssets assets;
    private readonly Stack<Parts> ready = new Stack<Parts>();
    private bool closed;
    internal int Capacity { get; }
    internal int Ready => ready.Count;
    internal int Uses { get; private set; }
    private int allocated;
    internal RiderCrashPool(RiderAssets assets, int capacity)
    {
        this.assets = assets;
        Capacity = capacity;
    }

    /// <summary>
    /// Counts riders ever built; Take and Return don't change it, so preparation stops at Capacity.
    /// </summary>
    internal bool NeedsPreparation => allocated < Capacity;
    internal void PrepareOne()
    {
        ready.Push(new Parts(assets));
        allocated++;
    }

    internal Parts Take()
    {
        // An empty pool returns null instead of building a rider during the crash.
        if (ready.Count == 0) return null;
        Uses++;
        return ready.Pop();
    }

    internal void Return(Parts parts, SkinnedMeshRenderer alteredSkin)
    {
        // After Dispose, or with the root already destroyed, parts are destroyed instead of
        // pooled.
        if (closed || !parts.Root) { parts.Dispose(); return; }
        // Joints removed during the crash are added back bare; this class sets none of their
        // settings.
        for (int i = 0; i < parts.Joints.Length; i++)
            if (assets.Skeleton.bones[i].parent >= 0 && !parts.Joints[i])
                parts.Joints[i] = parts.Bodies[i].gameObject.AddComponent<ConfigurableJoint>();
        if (alteredSkin)
        {
            int model = Array.IndexOf(parts.Skins, alteredSkin);
            UnityEngine.Object.Destroy(parts.Meshes[model]);
            parts.Meshes[model] = UnityEngine.Object.Instantiate(assets.Models[model].Mesh);
            alteredSkin.sharedMesh = parts.Meshes[model];
        }
        ready.Push(parts);
    }

    internal void Dispose()
    {
        // Set first so later Returns destroy their parts; riders still handed out are not touched
        // here.
        closed = true;
        while (ready.Count > 0) ready.Pop().Dispose();
    }
}
