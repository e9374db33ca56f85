using System;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;

internal sealed class PatrolBikeLights
{
    /// <summary>
    /// Each lamp's watts holds one level per frame. Every lamp needs at least as many entries as
    /// lamps[0], and at least three rgb values.
    /// </summary>
    [Serializable] internal sealed class Clip { public float fps; public Lamp[] lamps; }
    [Serializable] internal sealed class Lamp
    {
        public string name;
        public Vector3 point, normal, face;
        public float diameter, angle;
        public float[] rgb, watts;
    }
    private sealed class Bulb
    {
        internal Lamp source;
        internal MeshRenderer lens;
        internal Light spill;
        internal bool head, running, frontFlash, rearFlash;
        internal Color color;
        internal float lastLevel = -1;
    }
    private static readonly int ColorId = Shader.PropertyToID("_LampColor");
    private readonly Bulb[] bulbs;
    private readonly Clip clip;
    internal Vector4 RoadPoints { get; private set; }
    internal Vector4 RoadColor { get; private set; }
    private readonly MaterialPropertyBlock tint = new MaterialPropertyBlock();

    internal PatrolBikeLights(Transform bike, Clip animation, Material finish)
    {
        clip = animation;
        // Clip must have at least one lamp, because Update reads lamps[0].
        bulbs = new Bulb[clip.lamps.Length];
        Mesh quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
        for (int i = 0; i < bulbs.Length; i++)
        {
            Lamp lamp = clip.lamps[i];
            var node = new GameObject(lamp.name + " lens", typeof(MeshFilter), typeof(MeshRenderer));
            node.transform.SetParent(bike, false);
            // The built-in quad shows its -Z side, so looking along -normal faces the lens out
            // along the lamp normal.
            node.transform.SetLocalPositionAndRotation(lamp.face, Quaternion.LookRotation(-lamp.normal));
            node.transform.localScale = new Vector3(lamp.diameter, lamp.diameter, 1);
            node.GetComponent<MeshFilter>().sharedMesh = quad;
            var lens = node.GetComponent<MeshRenderer>();
            lens.sharedMaterial = finish;
            lens.shadowCastingMode = ShadowCastingMode.Off;
            lens.receiveShadows = false;

            var beam = new GameObject(lamp.name + " light");
            beam.transform.SetParent(bike, false);
            beam.transform.SetLocalPositionAndRotation(lamp.point, Quaternion.LookRotation(lamp.normal));
            var spill = beam.AddComponent<Light>();
            // A positive angle marks a headlamp spot. Other lamps are vertex-lit point lights.
            bool head = lamp.angle > 0;
            spill.type = head ? LightType.Spot : LightType.Point;
            spill.renderMode = head ? LightRenderMode.Auto : LightRenderMode.ForceVertex;
            if (head) spill.spotAngle = lamp.angle;
            // Range is about 34.6 for a spot and 6.7 for a point light.
            spill.range = RiderAssets.WorldUnitsPerMetre * (head ? 18.0f : 3.5f);
            spill.shadows = LightShadows.None;
            spill.enabled = false;
            Color exported = new Color(lamp.rgb[0], lamp.rgb[1], lamp.rgb[2]);
            spill.color = QualitySettings.activeColorSpace == ColorSpace.Linear ? exported.gamma : exported;

            bulbs[i] = new Bulb {
                source = lamp, lens = lens, spill = spill, color = exported, head = head,
                frontFlash = lamp.name.StartsWith("Pursuit.", StringComparison.Ordinal),
                rearFlash = lamp.name.StartsWith("Pannier.", StringComparison.Ordinal),
                running = lamp.name.StartsWith("Running.", StringComparison.Ordinal)
            };
        }
        // Starts powered off. lastLevel of -1 forces the first lens tint to be written.
        Update(false, 0, false, false);
    }

    internal void Update(bool powered, float brake, bool dark, bool nearby)
    {
        // Frame wraps on lamps[0].watts length. At 30 fps and t = 2.5 s, it takes frame 75 modulo
        // that length.
        int frame = Mathf.FloorToInt(Time.time * clip.fps) % clip.lamps[0].watts.Length;
        Vector4 flashPoints = Vector4.zero, flashColor = Vector4.zero;
        foreach (Bulb bulb in bulbs)
        {
            float level = powered ? bulb.source.watts[frame] : 0;
            // Braking raises running lamps up to five times.
            if (bulb.running) level *= 1 + 4 * Mathf.Clamp01(brake);
            // Lights only when nearby, and headlamps only in the dark. Lens glow is independent of
            // this.
            bool visibleLight = nearby && level > 0 && (!bulb.head || dark);
            if (bulb.spill.enabled != visibleLight) bulb.spill.enabled = visibleLight;
            // Front flash position goes into xy, rear into zw. The last bulb of each kind wins.
            // With no visible front flash, RoadColor stays zero.
            if (visibleLight && (bulb.frontFlash || bulb.rearFlash))
            {
                Vector3 target = bulb.spill.transform.position;
                if (bulb.frontFlash)
                {
                    flashPoints.x = target.x; flashPoints.y = target.z;
                    flashColor = new Vector4(bulb.color.r, bulb.color.g, bulb.color.b, dark ? .32f : .1f);
                }
                else { flashPoints.z = target.x; flashPoints.w = target.z; }
            }
            // Unchanged levels skip the light and property-block writes.
            if (level == bulb.lastLevel) continue;
            bulb.lastLevel = level;
            bulb.spill.intensity = level * (bulb.head ? .05f : .32f);
            float amplitude = level == 0 ? 0 : bulb.head ? .8f : bulb.running ?
                Mathf.Min(1.2f, level * .35f) : Mathf.Min(1.4f, level * .23f);
            // An unlit lens keeps 7.5% of its colour. A running lamp at level 4 hits the 1.2 cap.
            Color glow = bulb.color * (.075f + amplitude);
            if (QualitySettings.activeColorSpace == ColorSpace.Gamma) glow = glow.gamma;
            tint.SetVector(ColorId, new Vector4(glow.r, glow.g, glow.b, 1));
            bulb.lens.SetPropertyBlock(tint);
        }
        RoadPoints = flashPoints;
        RoadColor = flashColor;
    }
}

public static class RashActorSounds
{
    [Serializable] public sealed class Entry { public int id, callback; public int[] sequences; }
    [Serializable] private sealed class Library { public Entry[] models, props; }
    private static Library data;
    /// <summary>
    /// Loaded from Resources on first use and kept for later calls.
    /// </summary>
    private static Library Data => data ?? (data = JsonUtility.FromJson<Library>(
        Resources.Load<TextAsset>("RoadRash3/Audio/actor_sounds").text));
    /// <summary>
    /// A true road flag searches props, otherwise models. The first matching id wins. An unknown id
    /// gives null.
    /// </summary>
    public static int[] For(int id, bool road) =>
        Array.Find(road ? Data.props : Data.models, item => item.id == id)?.sequences;
}
