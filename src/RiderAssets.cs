using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class RiderAssets
{
    [Serializable] public sealed class Manifest
    {
        public Model[] meshes; public Paint[] materials; public Clip[] clips;
        public Vector3[] wheels; public Vector3 seatSample, gripSample, pegSample; public Vector3[] grips, gripAxes, pegs;
        public Vector3[] exhaustOutlets, exhaustAxes, chainPath; public float[] exhaustRadii;
        public FleetBike.Node[] nodes; public FleetBike.Support[] wreckSupports; public FleetBike.Profile[] profiles;
        public float steerLimit; public Vector3 head, tail, countershaft, swingarmPivot, steeringPivot, steeringAxis;
        public float frontPitchRadius, rearPitchRadius; public int chainDirection;
    }
    [Serializable] public sealed class Model
    {
        public string name, wheel, stowedWeapon, mount, meshResource;
        public string[] materials; public int[] chainLinks;
        public bool animated, tire, rotor;
    }
    [Serializable]
    internal sealed class GetUpEntry
    {
        public GetUpBone[] back;
        public GetUpBone[] front;
    }
    [Serializable]
    internal sealed class GetUpBone
    {
        public Vector3 position;
        public Quaternion rotation;
        public int parent;
    }
    [Serializable] public sealed class Paint
    {
        public string name, texture, mask, normalMap;
        public float[] color, tint;
        public float smoothness, metallic, alphaCutoff, normalStrength, opacity;
    }
    [Serializable] public sealed class Clip
    {
        public string name; public bool left; public float[] times; public float hold, strike;
        public Vector3[] endpoint, handle;
        [NonSerialized] public short[] deltas;
        [NonSerialized] internal RiderBeltClub.Take belt;
        [NonSerialized] internal int bodyStride;
        public float Duration { get { return times[times.Length - 1]; } }
        /// <summary>
        /// Times must be sorted ascending. An exact hit returns its own index; otherwise the sample
        /// just before the time is used, clamped to the ends. With times {0, .5, 1}: 0.7 gives 1,
        /// -0.2 gives 0, and 3 gives 2.
        /// </summary>
        public int Floor(float time) { var at = Array.BinarySearch(times, time); return at < 0 ? Mathf.Clamp(~at - 1, 0, times.Length - 1) : at; }
    }
    internal sealed class Geometry
    {
        public Model Info;
        public Mesh Mesh;
        public Vector3[] Rest;
        public int BikeModel;
        public bool HasLamp;
        public BoneWeight[] Weights;
        internal Vector3[] RestNormals;
        internal Vector3[] PoseNormals;
        internal Vector4[] RestTangents;
        internal Vector4[] PoseTangents;
        /// <summary>
        /// Loads the deferred mesh on first call; a resource with no vertices throws.
        /// </summary>
        internal Mesh MeshForDisplay()
        {
            if (!Mesh && !string.IsNullOrEmpty(Info.meshResource))
                using (var source = Open(Info.meshResource))
                {
                    Mesh = ReadRidingMesh(source, Info, 1f);
                    if (!Mesh) throw new InvalidDataException(Info.meshResource);
                }
            return Mesh;
        }
    }
    internal sealed class BikeVisual
    {
        internal Manifest Fit;
        internal FleetBike.Library Fleet;
        internal Geometry SeatedBody;
        internal Vector3 HeadlampPosition = new Vector3(0f, .975f, .682f);
        internal Vector3 TailPosition = new Vector3(0f, .95f, -.91f);
        internal Vector2 TailSize = new Vector2(.22f, .1f);
        internal readonly Vector2[][] TireProfiles = new Vector2[2][];
        internal readonly float[] TireRadii = new float[2];
    }

    /// <summary>
    /// The ragdoll's bones in rig order: arms at 3 (left) and 9 (right), legs at 6 (left) and 12
    /// (right), each with its lower segment at +1 and its hand or boot at +2.
    /// </summary>
    internal enum Part
    {
        Pelvis, Chest, Head, UpperArmLeft, ForearmLeft, HandLeft, ThighLeft, KneeLeft, BootLeft,
        UpperArmRight, ForearmRight, HandRight, ThighRight, KneeRight, BootRight
    }
    internal const string Directory = "PurchasedRider/";
    internal readonly RiderAssets.Manifest Data;
    internal readonly RiderRagdoll.Rig Skeleton;
    internal readonly Clip MountedRestClip;
    internal const float WorldUnitsPerMetre = 1.9215f;
    /// <summary>
    /// LegacyBike is -1 and maps to slot 0 of bikes. The loop covers 0..LineupCount, and index 15
    /// is the patrol bike.
    /// </summary>
    internal const int LegacyBike = -1, Saetta = 2, ScrapperCount = 5, LineupCount = 15, PatrolBike = 15;
    internal readonly RiderRecoveryClip Run, GetUpBack, GetUpFront;
    internal readonly RiderRecoveryTangents RecoveryTangents;
    internal readonly GetUpEntry GetUpStart;
    RiderBeltClub.Kit beltKit; Mesh beltPipe;
    internal RiderBeltClub.Kit BeltKit { get { return beltKit ?? (beltKit = JsonUtility.FromJson<RiderBeltClub.Kit>(
        Resources.Load<TextAsset>(Directory + "belt-club").text)); } }
    internal Material[] PipeMaterials { get; private set; }
    internal Mesh BeltPipe
    {
        get
        {
            // Built once from the first frame of "normal": the handle-to-endpoint direction is
            // turned to point up, and the handle sits .085 above the origin. PipeMaterials is set
            // only after the first access.
            if (beltPipe) return beltPipe;
            var model = Models.Find(g => g.Info.name == "Test weapon 0");
            var restPoint = Clips["normal"].handle[0];
            var toGrip = Clips["normal"].endpoint[0] - restPoint;
            var carry = Quaternion.FromToRotation(toGrip, Vector3.up);
            beltPipe = UnityEngine.Object.Instantiate(model.Mesh);
            beltPipe.name = "Metal pipe in belt grip";
            var points = beltPipe.vertices; var normals = beltPipe.normals;
            const float Height = .085f;
            for (var v = 0; v < points.Length; v++)
            {
                points[v] = Vector3.up * Height + carry * (points[v] - restPoint);
                normals[v] = carry * normals[v];
            }
            beltPipe.vertices = points; beltPipe.normals = normals;
            beltPipe.RecalculateBounds();
            PipeMaterials = Array.ConvertAll(model.Info.materials, name => Paints[name]);
            return beltPipe;
        }
    }
    /// <summary>
    /// The frame stride is three values per vertex of the legacy seated body.
    /// </summary>
    internal Clip BeltClip(bool left) { return (left ? BeltKit.left : BeltKit.right).Load(SeatedBody(LegacyBike).Rest.Length * 3); }
    /// <summary>
    /// Only models 5–14 are enlarged; 0–4, the patrol bike and the legacy bike stay at 1.
    /// </summary>
    internal static float BikeArtScale(int model) { return model >= ScrapperCount && model < PatrolBike ? 1.05f : 1f; }
    /// <summary>
    /// This changes the fit in place. The axis arrays, exhaustRadii, steeringAxis and seatSample.x
    /// keep their authored values; head, tail and tyre profiles are scaled in the constructor.
    /// </summary>
    static void ScaleBikeFit(Manifest fit, float scale)
    {
        if (scale == 1f) return;
        foreach (var vectors in new[] { fit.wheels, fit.pegs, fit.grips, fit.exhaustOutlets, fit.chainPath })
            for (var i = 0; i < vectors.Length; i++) vectors[i] *= scale;
        fit.gripSample *= scale; fit.pegSample *= scale; fit.seatSample.y *= scale; fit.seatSample.z *= scale;
        fit.swingarmPivot *= scale; fit.steeringPivot *= scale; fit.countershaft *= scale;
        fit.frontPitchRadius *= scale; fit.rearPitchRadius *= scale;
    }
    internal static string ModelResource(int index)
    {
        // 0–4 map to scrapper-0..4, 5–9 to striker-0..4, 10–14 to predator-0..4, and 15 to
        // patrol-p88; 12 gives predator-2.
        return index == PatrolBike ? "patrol-p88"
            : index >= ScrapperCount ? (index >= ScrapperCount * 2 ? "predator-" + (index - ScrapperCount * 2) : "striker-" + (index - ScrapperCount))
            : "scrapper-" + index;
    }
    internal FleetBike.Library LoadFleet(int model)
    {
        var visual = Visual(model);
        return visual.Fleet ?? (visual.Fleet = new FleetBike.Library(ModelResource(model), visual.Fit, BikeArtScale(model)));
    }
    /// <summary>
    /// Offset by one so LegacyBike (-1) reads slot 0.
    /// </summary>
    internal BikeVisual Visual(int model) { return bikes[model + 1]; }
    /// <summary>
    /// Cached per bike. The legacy bike uses the rider mesh unchanged. Other bikes apply a sparse
    /// offset file and then a seat reshape on a copied mesh that shares the rider's weights array.
    /// </summary>
    internal Geometry SeatedBody(int model)
    {
        var visual = Visual(model); if (visual.SeatedBody != null) return visual.SeatedBody;
        var rider = Models.Find(g => g.Info.name == "UDC rider mesh");
        if (model == LegacyBike) return visual.SeatedBody = rider;
        using (var source = Open(ModelResource(model) + "-seat"))
        {
            // The seat file starts with the rider's vertex count, then a count of (vertex index,
            // dx, dy, dz) records.
            if (source.ReadInt32() != rider.Rest.Length) throw new InvalidDataException("Rider seat profile vertex count");
            var rest = (Vector3[])rider.Rest.Clone();
            for (int count = source.ReadInt32(), i = 0; i < count; i++)
            {
                var vertex = source.ReadInt32();
                rest[vertex] += new Vector3(source.ReadSingle(), source.ReadSingle(), source.ReadSingle());
            }
            // The source body follows the old Meshy pelvis; subtract its current frame.
            var pelvis = Skeleton.bones[0].head;
            for (var i = 0; i < rest.Length; i++)
            {
                var vertex = rider.Rest[i] - pelvis;
                // Selection uses the unmodified rider rest pose relative to the pelvis. Vertices
                // count only if they lie .02 to .32 above it, behind z = -.055, and are mainly
                // weighted to bone 0 or 1.
                if (vertex.y <= .02f || vertex.y >= .32f || vertex.z >= -.055f) continue;
                var weights = rider.Weights[i];
                if (weights.boneIndex0 != 0 && weights.boneIndex0 != 1) continue;
                // At y = .17 above the pelvis, fork = sin(pi/2) = 1. At z of -.16 or further back,
                // rearness = 1, so the push is the full .047; it fades to 0 at both height limits
                // and at z = -.055.
                var fork = Mathf.Sin(Mathf.PI * (vertex.y - .02f) / .30f);
                var rearness = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.055f, .160f, -vertex.z));
                rest[i].z += .047f * fork * fork * rearness;
            }
            var mesh = UnityEngine.Object.Instantiate(rider.Mesh);
            // Positions changed, so normals, tangents and bounds are rebuilt on the copy.
            mesh.vertices = rest; mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            return visual.SeatedBody = new Geometry { Info = rider.Info, Mesh = mesh, Rest = rest, Weights = rider.Weights, BikeModel = model };
        }
    }
    internal readonly PatrolBikeLights.Clip PatrolClip;
    internal Mesh HeadlampLens { get; private set; }
    internal int FrameStride { get; private set; }
    readonly BikeVisual[] bikes = new BikeVisual[LineupCount + 2];
    internal readonly List<Geometry> Models = new List<Geometry>();
    internal readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
    internal readonly Dictionary<string, Material> Paints = new Dictionary<string, Material>();
    internal readonly Material HeadlampGlass;
    internal readonly Material Windscreen;
    internal readonly Material TailGlow;
    internal readonly Material PatrolLens;

    /// <summary>
    /// Order matters. Outfit and officer paints copy the rider paints loaded first, and bikes[0]
    /// must exist before geometry calls Visual(LegacyBike).
    /// </summary>
    internal RiderAssets()
    {
        Data = JsonUtility.FromJson<Manifest>(Resources.Load<TextAsset>(Directory + "manifest").text);
        var paint = Resources.Load<Shader>("RiderLab/RiderPaint");
        Paints.Add(HardwarePaint, new Material(Resources.Load<Shader>("RiderLab/ChassisFinish")) { name = HardwarePaint });
        LoadPaints(Data.materials, paint, false);
        AddOutfitPaints();
        AddOfficerUniform();
        bikes[0] = new BikeVisual { Fit = Data };
        // Must run before the skin and clip loading below: those index into Models and size clips
        // by FrameStride, both of which are filled here.
        LoadGeometry(Data.meshes, "geometry", paint, LegacyBike);
        for (var b = 0; b <= LineupCount; b++)
        {
            var resource = ModelResource(b);
            var fit = JsonUtility.FromJson<Manifest>(Resources.Load<TextAsset>(Directory + resource + "-fleet").text);
            var scale = BikeArtScale(b); ScaleBikeFit(fit, scale);
            bikes[b + 1] = new BikeVisual { Fit = fit };
            bikes[b + 1].HeadlampPosition *= scale; bikes[b + 1].TailPosition *= scale; bikes[b + 1].TailSize *= scale;
            LoadPaints(fit.materials, paint, true, b);
            var visual = bikes[b + 1];
            for (var p = 0; p < 2; p++)
            {
                var profile = fit.profiles[p].points;
                // Profiles are scaled in place, and each tyre radius starts as the largest profile
                // height. At least two profiles are expected.
                for (var i = 0; i < profile.Length; i++) { profile[i] *= scale; visual.TireRadii[p] = Mathf.Max(visual.TireRadii[p], profile[i].y); }
                visual.TireProfiles[p] = profile;
            }
            // A zero head or tail means none was authored, so the scaled default stays.
            if (fit.head != Vector3.zero) visual.HeadlampPosition = fit.head * scale;
            if (fit.tail != Vector3.zero) visual.TailPosition = fit.tail * scale;
        }
        Skeleton = JsonUtility.FromJson<RiderRagdoll.Rig>(Resources.Load<TextAsset>(Directory + "ragdoll-rig").text);
        using (var skin = Open("ragdoll-skin"))
            for (int meshes = skin.ReadInt32(), m = 0; m < meshes; m++)
            {
                // Skin records give a Models index and a vertex count that must match Rest, then
                // per vertex four byte bone indices and four float weights.
                var geometry = Models[skin.ReadInt32()]; var vertices = skin.ReadInt32();
                if (vertices != geometry.Rest.Length) throw new InvalidDataException(geometry.Info.name);
                geometry.Weights = new BoneWeight[vertices];
                for (var v = 0; v < vertices; v++)
                    geometry.Weights[v] = new BoneWeight
                    {
                        boneIndex0 = skin.ReadByte(), boneIndex1 = skin.ReadByte(), boneIndex2 = skin.ReadByte(), boneIndex3 = skin.ReadByte(),
                        weight0 = skin.ReadSingle(), weight1 = skin.ReadSingle(), weight2 = skin.ReadSingle(), weight3 = skin.ReadSingle()
                    };
            }
        foreach (var clip in Data.clips)
        {
            Clips.Add(clip.name, clip);
            // Each clip file holds FrameStride shorts per time sample and nothing more; a short or
            // overlong file throws. With FrameStride 30000 and 40 samples, the file is 2,400,000
            // bytes.
            var count = FrameStride * clip.times.Length;
            using (var source = Open(clip.name))
            {
                var bytes = source.ReadBytes(count * 2);
                if (bytes.Length != count * 2 || source.BaseStream.ReadByte() != -1) throw new InvalidDataException(clip.name);
                clip.deltas = new short[count]; Buffer.BlockCopy(bytes, 0, clip.deltas, 0, bytes.Length);
            }
        }
        var normal = Clips["normal"];
        // Animated models own consecutive slices of each frame in Models order, each Rest.Length *
        // 3 shorts long, matching how FrameStride was summed. The rider becomes the rest clip only
        // if "normal" starts at time 0 and its slice of the first frame is all zero deltas.
        // Otherwise MountedRestClip stays null.
        for (int offset = 0, m = 0; m < Models.Count; m++)
        {
            var model = Models[m]; if (!model.Info.animated) continue;
            var count = model.Rest.Length * 3;
            if (model.Info.name != "UDC rider mesh") { offset += count; continue; }
            if (normal.times[0] != 0 || Array.FindIndex(normal.deltas, offset, count, d => d != 0) >= 0) break;
            // Identity bindposes mean the bone matrices supplied at runtime must map rest-pose
            // mesh space directly.
            var identity = new Matrix4x4[Skeleton.bones.Length];
            for (var i = 0; i < identity.Length; i++) identity[i] = Matrix4x4.identity;
            model.Mesh.bindposes = identity; model.Mesh.boneWeights = model.Weights;
            MountedRestClip = normal; break;
        }
        PatrolClip = JsonUtility.FromJson<PatrolBikeLights.Clip>(Resources.Load<TextAsset>(Directory + "patrol-p88-lamps").text);
        var patrol = Visual(PatrolBike); var brake = Vector3.zero; var brakeCount = 0;
        // The last lamp with a positive angle becomes the headlamp. "Running." lamps are averaged
        // for the tail, so lamps at x = ±.1 give x = 0.
        foreach (var lamp in PatrolClip.lamps) { if (lamp.angle > 0) patrol.HeadlampPosition = lamp.point; if (lamp.name.StartsWith("Running.", StringComparison.Ordinal)) { brake += lamp.point; ++brakeCount; } }
        if (brakeCount > 0) patrol.TailPosition = brake / brakeCount;
        PatrolLens = new Material(Resources.Load<Shader>("PurchasedRider/PatrolLamp"));
        TailGlow = new Material(Resources.Load<Shader>("PurchasedRider/TailGlow"));
        HeadlampGlass = new Material(Resources.Load<Shader>("PurchasedRider/HeadlampGlass"));
        // Copies the headlamp glass with culling off so both faces draw.
        Windscreen = new Material(HeadlampGlass) { name = "Red Bike smoked windscreen" };
        Windscreen.SetInt("_Cull", (int)CullMode.Off);
        Windscreen.SetColor("_GlassTint", new Color(.18f, .23f, .26f, .41f));
        Run = new RiderRecoveryClip("recovery-run");
        GetUpBack = new RiderRecoveryClip("recovery-getup-back");
        GetUpFront = new RiderRecoveryClip("recovery-getup-front");
        RecoveryTangents = new RiderRecoveryTangents(SeatedBody(LegacyBike).Mesh);
        GetUpStart = JsonUtility.FromJson<GetUpEntry>(
            Resources.Load<TextAsset>(Directory + "get-up-entry").text);
    }

    static readonly string[] OutfitParts = { "Body Material", "Helmet Material", "Hands", "Shoes" };
    internal const string HardwarePaint = "KICKSTAND chassis hardware";
    static readonly (string Name, string Main, string Neutral)[] Outfits =
    {
        ("Rally blue", "2156c7", "f2e6cd"),
        ("Olive sand", "677649", "dac193"),
        ("Oxide slate", "bc5331", "b5c6ce"),
        ("Pearl plum", "e9e0dd", "865071")
    };
    internal const int OfficerOutfit = -2;
    internal static int OutfitCount { get { return Outfits.Length; } }
    internal static string OutfitName(int index) { return Outfits[index].Name; }
    static readonly Color32[] fairingCoats =
    {
        new Color32(18, 77, 64, 255),
        new Color32(233, 234, 227, 255),
        new Color32(),
        new Color32(221, 165, 44, 255),
        new Color32(206, 16, 39, 255)
    };
    internal static readonly Color32[] RacePaint =
    {
        new Color32(38,116,181,255), new Color32(205,76,43,255), new Color32(52,151,139,255),
        new Color32(216,167,55,255), new Color32(130,78,155,255), new Color32(226,219,192,255)
    };
    /// <summary>
    /// SetVector skips Unity's colour-space conversion, so sRGB swatches are linearised here when
    /// the project is linear.
    /// </summary>
    internal static Color ShaderPaint(Color32 swatch)
    {
        var sampled = (Color)swatch;
        return QualitySettings.activeColorSpace == ColorSpace.Linear ? sampled.linear : sampled;
    }
    internal static Paint FindBodyCoat(Paint[] paints)
    {
        return Array.Find(paints, p => p.name.Contains(" | Body enamel | ") || p.name.Contains(" | Paint | "));
    }
    /// <summary>
    /// The first three branches return early, so a textured branded red tank never reaches the
    /// mask-1 test, while an untextured one does.
    /// </summary>
    internal static void ConfigureBikePaint(Material material, Paint paint, Paint bodyCoat, int bikeModel)
    {
        var name = paint.name;
        if (name.EndsWith(" | branded red tank", StringComparison.Ordinal) && !string.IsNullOrEmpty(paint.texture))
        {
            material.SetVector("_FairingCoat", ShaderPaint(new Color32(214, 29, 34, 255))); material.SetFloat("_RacePaintMask", 2f); return;
        }
        // fairingCoats only covers bike models 0–4.
        if (bikeModel < fairingCoats.Length && name.Contains(" | Fairing | "))
        {
            material.SetVector("_FairingCoat", ShaderPaint(fairingCoats[bikeModel])); material.SetFloat("_RacePaintMask", 2f); return;
        }
        if (bodyCoat != null && !string.IsNullOrEmpty(paint.texture) && (name.Contains(" | Fairing paint ") || name.Contains(" | Enamel tank | ") || name.Contains(" | Fuel tank | ")))
        {
            material.SetVector("_FairingCoat", Decode(bodyCoat.color)); material.SetFloat("_RacePaintMask", 2f); return;
        }
        if (paint == bodyCoat || name.EndsWith(" | Fairing paint 1", StringComparison.Ordinal) || name.EndsWith(" | Body enamel", StringComparison.Ordinal) || name.EndsWith(" | Carmine enamel", StringComparison.Ordinal) || name.EndsWith(" | 14 enamel red", StringComparison.Ordinal) || name.EndsWith(" | branded red tank", StringComparison.Ordinal)) material.SetFloat("_RacePaintMask", 1f);
    }
    void LoadPaints(Paint[] paints, Shader shader, bool redBike, int bikeModel = LegacyBike)
    {
        var bodyCoat = FindBodyCoat(paints);
        foreach (var value in paints)
        {
            var material = new Material(shader) { name = value.name };
            material.color = Decode(value.color);
            material.SetColor("_Tint", Decode(value.tint));
            // Bike paints keep any smoothness in 0–1; rider and legacy paints are held to .15–.82.
            material.SetFloat("_Glossiness", bikeModel >= 0 ? Mathf.Clamp01(value.smoothness) : Mathf.Clamp(value.smoothness, .15f, .82f));
            material.SetFloat("_Metallic", value.metallic);
            if (!string.IsNullOrEmpty(value.texture))
                material.mainTexture = Resources.Load<Texture2D>(Directory + value.texture);
            if (!string.IsNullOrEmpty(value.mask))
                material.SetTexture("_Mask", Resources.Load<Texture2D>(Directory + value.mask));
            if (!string.IsNullOrEmpty(value.normalMap))
            {
                material.SetTexture("_RiderNormal", Resources.Load<Texture2D>(Directory + value.normalMap));
                material.SetFloat("_RiderNormalStrength", value.normalStrength);
            }
            if (bikeModel >= 0) ConfigureBikePaint(material, value, bodyCoat, bikeModel);
            if (value.name == "Material_0.002")
                material.SetFloat("_PerroChassis", 1f);
            // These fixed normal maps are set after the manifest's normalMap, so they win for
            // those three names.
            var texture = value.name == "Body Material" ? "RiderSuitNormal"
                : value.name == "Hands" ? "RiderGloveNormal"
                : value.name == "Shoes" ? "RiderBootNormal" : null;
            if (texture != null)
            {
                material.SetTexture("_RiderNormal", Resources.Load<Texture2D>(Directory + texture));
                material.SetFloat("_RiderNormalStrength", .9f);
            }
            if (value.name == "Helmet Glass")
            {
                ColorUtility.TryParseHtmlString("#151c29", out Color color);
                material.color = QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
                material.SetFloat("_Glossiness", .83f);
                material.SetFloat("_Metallic", .32f);
                material.SetFloat("_RiderVisor", 1f);
            }
            if (redBike)
            {
                // 1 marks headlamp glass and 2 tail glass; LoadGeometry reads this to place the
                // lamps.
                if (value.name.Contains("HEADLAMP clear") || value.name.Contains("| Headlight lens |") ||
                    value.name.EndsWith("| Headlight | clear glass", StringComparison.OrdinalIgnoreCase))
                    material.SetFloat("_VisibleLamp", 1);
                if (value.name.Contains("TAIL BRAKE red") || value.name.Contains("| Tail light lens |") ||
                    value.name.EndsWith("| Tail light | red acrylic plastic", StringComparison.OrdinalIgnoreCase))
                    material.SetFloat("_VisibleLamp", 2);
                material.SetFloat("_BikeSurface", 1);
            }
            // Paint names must be unique across the rider and every bike, or Add throws.
            Paints.Add(value.name, material);
        }
    }
    /// <summary>
    /// Keys look like "Hands/-2". The helmet has no officer texture, so it gets white with a dark
    /// tint. This needs the base outfit paints already loaded.
    /// </summary>
    void AddOfficerUniform()
    {
        foreach (var key in OutfitParts)
        {
            var material = new Material(Paints[key]) { name = "Patrol " + key };
            var name = key == "Body Material" ? "OfficerJacket" : key == "Hands" ? "OfficerGloves" : key == "Shoes" ? "OfficerBoots" : null;
            material.mainTexture = name == null ? Texture2D.whiteTexture : Resources.Load<Texture2D>(Directory + name);
            material.color = name == null ? Decode(new[] { .018f, .020f, .023f, 1 }) : Color.white;
            material.SetFloat("_Outfit", 0); material.SetFloat("_Glossiness", name == null ? .52f : .32f);
            Paints.Add(key + "/" + OfficerOutfit, material);
        }
    }
    /// <summary>
    /// Keys look like "Hands/1" for the second outfit. The colours go through SetVector, so they
    /// are passed already linear.
    /// </summary>
    void AddOutfitPaints()
    {
        for (int o = 0; o < Outfits.Length; o++)
        {
            var item = Outfits[o];
            ColorUtility.TryParseHtmlString("#" + item.Main, out Color main); ColorUtility.TryParseHtmlString("#" + item.Neutral, out Color neutral);
            foreach (var key in OutfitParts)
            {
                var material = new Material(Paints[key]) { name = item.Name + " " + key };
                material.SetFloat("_Outfit", 1); material.SetFloat("_Glossiness", key == "Helmet Material" ? .54f : .31f);
                material.SetVector("_OutfitMain", main.linear); material.SetVector("_OutfitNeutral", neutral.linear);
                Paints.Add(key + "/" + o, material);
            }
        }
    }
    void LoadGeometry(Model[] definitions, string resource, Shader shader, int bikeModel)
    {
        using (var riding = bikeModel >= 0 ? Open(ModelResource(bikeModel) + "-riding") : null)
        {
            var skipBuffer = riding == null ? null : new byte[16384];
            // The gzip stream cannot seek, so bytes are read and discarded in 16 KB chunks. This
            // is only called when a riding stream exists, so skipBuffer is set.
            void Skip(BinaryReader reader, int bytes)
            {
                while (bytes > 0)
                {
                    var read = reader.Read(skipBuffer, 0, Math.Min(bytes, skipBuffer.Length));
                    if (read == 0) throw new EndOfStreamException();
                    bytes -= read;
                }
            }
            using (var source = Open(resource))
                foreach (var info in definitions)
                {
                    var vertices = source.ReadInt32(); var submeshCount = source.ReadInt32();
                    // Parses as (flag != 0) != animated, so the stored animated flag must agree
                    // with the manifest and the submesh count must equal the material count.
                    if (source.ReadInt32() != 0 != info.animated || submeshCount != info.materials.Length)
                        throw new InvalidDataException(info.name);
                    // Deferred meshes must have no vertices, not be animated, have a stowed
                    // weapon, and have empty index lists. Their Mesh stays null until
                    // MeshForDisplay.
                    if (!string.IsNullOrEmpty(info.meshResource))
                    {
                        // Loaded once on first use so launch memory is unchanged.
                        if (vertices != 0 || info.animated || string.IsNullOrEmpty(info.stowedWeapon))
                            throw new InvalidDataException(info.name);
                        for (var i = 0; i < submeshCount; i++)
                            if (source.ReadInt32() != 0) throw new InvalidDataException(info.name);
                        Models.Add(new Geometry { Info = info, BikeModel = bikeModel });
                        continue;
                    }
                    var scale = BikeArtScale(bikeModel); string[] chassisMaterials = null;

                    Mesh ridingMesh;
                    // Body and steering meshes come from their own chassis files, but the riding
                    // stream still holds an entry for them. That entry is a vertex count, 20 bytes
                    // per vertex (position plus UV), then each submesh's indices, and it is
                    // skipped to keep the stream aligned. For example, 1000 vertices skip 20000
                    // bytes.
                    if (bikeModel >= 0
                        && (info.name.EndsWith(" Body", StringComparison.Ordinal) || info.mount == "Steering"))
                    {
                        var skipped = riding.ReadInt32();
                        if (skipped > 0)
                        {
                            Skip(riding, checked(skipped * 20));
                            for (var i = 0; i < submeshCount; i++) Skip(riding, checked(riding.ReadInt32() * 4));
                        }
                        ridingMesh = ReadChassis(ModelResource(bikeModel), info, out chassisMaterials, scale);
                    }
                    else ridingMesh = riding == null ? null : ReadRidingMesh(riding, info, scale);
                    // Chain link ints follow the riding mesh in the riding stream, one per vertex.
                    if (ridingMesh && info.mount == "DriveChain")
                    {
                        info.chainLinks = new int[ridingMesh.vertexCount];
                        for (var v = 0; v < info.chainLinks.Length; v++) info.chainLinks[v] = riding.ReadInt32();
                    }
                    var points = new Vector3[vertices];
                    for (var i = 0; i < vertices; i++) points[i] = new Vector3(source.ReadSingle(), source.ReadSingle(), source.ReadSingle()) * scale;
                    var mesh = ridingMesh;
                    // Source positions are still kept in points for lamp bounds, tyre profiles and
                    // rotor radius; only their UVs (8 bytes each) are skipped.
                    if (ridingMesh) Skip(source, vertices * 8);
                    else
                    {
                        var uv = new Vector2[vertices];
                        for (var i = 0; i < vertices; i++) uv[i] = new Vector2(source.ReadSingle(), source.ReadSingle());
                        mesh = new Mesh { name = info.name, indexFormat = vertices > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                        mesh.vertices = points; mesh.uv = uv; mesh.subMeshCount = submeshCount;
                    }
                    var hasLamp = info.name == "Second bike - cleaned Meshy chassis";
                    for (var submesh = 0; submesh < submeshCount; submesh++)
                    {
                        var triangles = source.ReadInt32();
                        var lamp = Paints[info.materials[submesh]].GetFloat("_VisibleLamp");
                        // With a riding mesh, only lamp submeshes' indices are read, for bounds;
                        // the rest are skipped at 4 bytes each. The indices refer to the source
                        // points, not the riding mesh.
                        if (ridingMesh && lamp <= 0) { Skip(source, triangles * 4); continue; }
                        var indices = new int[triangles];
                        for (int at = 0, count = indices.Length; at < count; at++) indices[at] = source.ReadInt32();
                        if (!ridingMesh) mesh.SetTriangles(indices, submesh);
                        if (lamp > 0 && indices.Length > 0)
                        {
                            hasLamp = true;
                            // The headlamp takes the front-most z of the lamp submesh, the tail
                            // the rear-most z plus its x/y size. Empty lamp submeshes are ignored.
                            var bounds = new Bounds(points[indices[0]], Vector3.zero);
                            foreach (var index in indices) bounds.Encapsulate(points[index]);
                            var visual = Visual(bikeModel);
                            if (lamp == 1) visual.HeadlampPosition = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
                            else { visual.TailPosition = new Vector3(bounds.center.x, bounds.center.y, bounds.min.z); visual.TailSize = new Vector2(bounds.size.x, bounds.size.y); }
                        }
                    }
                    if (!ridingMesh) mesh.RecalculateNormals();
                    if (info.name == "UDC rider mesh"
                        || bikeModel >= 0 && chassisMaterials == null
                        && Array.Exists(info.materials, key => Paints[key].GetFloat("_RiderNormalStrength") > 0))
                        mesh.RecalculateTangents();
                    // The front wheel uses axle 0 and every other value uses axle 1. width is the
                    // largest sideways distance from the axle, i.e. a half width. The profile read
                    // here replaces the manifest profile set in the constructor.
                    if (info.tire || info.name == "Front fit tire" || info.name == "Rear fit tire")
                    {
                        var axleIndex = info.wheel == "Front" ? 0 : 1;
                        var axle = Visual(bikeModel).Fit.wheels[axleIndex];
                        float width = 0;
                        foreach (var value in points) width = Mathf.Max(width, Mathf.Abs(value.x - axle.x));
                        var bike = Visual(bikeModel);
                        var cross = bike.TireProfiles; var radii = bike.TireRadii;
                        cross[axleIndex] = ReadTireProfile(points, axle, width);
                        foreach (var point in cross[axleIndex]) radii[axleIndex] = Mathf.Max(radii[axleIndex], point.y);
                        if (info.tire)
                        {
                            // The rubber gets its own copy so _Tire and _Axle do not reach other
                            // meshes sharing the paint. A repeated mesh name makes Paints.Add
                            // throw.
                            var rubber = new Material(Paints[info.materials[0]]) { name = info.name + " rubber" };
                            Paints.Add(rubber.name, rubber);
                            info.materials[0] = rubber.name;
                            rubber.SetFloat("_Tire", 1f);
                            rubber.SetVector("_Axle", new Vector4(axle.x, axle.y, axle.z, width));
                        }
                    }
                    if (info.rotor || info.name.Contains("brake rotor", StringComparison.Ordinal))
                    {
                        var axleIndex = info.wheel == "Front" ? 0 : 1;
                        var axle = Visual(bikeModel).Fit.wheels[axleIndex];
                        var radius = 0f;
                        // The rotor radius is the largest distance from the axle in the y/z plane;
                        // a vertex .12 up and .16 along gives .2.
                        foreach (var point in points) radius = Mathf.Max(radius, new Vector2(point.y - axle.y, point.z - axle.z).magnitude);
                        var rotor = new Material(shader) { name = "Drilled brushed-steel " + info.name };
                        rotor.SetFloat("_Rotor", 1f); rotor.SetVector("_RotorDimensions", new Vector4(axle.y, axle.z, radius, 0));
                        rotor.SetTexture("_RotorTex", Resources.Load<Texture2D>(Directory + "PerroRotor"));
                        if (bikeModel >= 0) rotor.SetFloat("_BikeSurface", 1f);
                        Paints.Add(rotor.name, rotor); info.materials[0] = rotor.name;
                    }
                    if (info.name == "Second bike - cleaned Meshy chassis") HeadlampLens = LensFromChassis(mesh);
                    // This runs after the tyre and rotor swaps, so for chassis-file meshes those
                    // changes to materials[0] are replaced.
                    if (chassisMaterials != null) info.materials = chassisMaterials;
                    // Rest holds the riding mesh's vertices when one was read, otherwise the
                    // scaled source points.
                    Models.Add(new Geometry { Info = info, Mesh = mesh, Rest = ridingMesh ? mesh.vertices : points,
                        BikeModel = bikeModel, HasLamp = hasLamp });
                    // Three shorts per vertex per frame; the clip reader and the rest check rely
                    // on this running total.
                    if (info.animated) FrameStride += vertices * 3;
                }
        }
    }

    /// <summary>
    /// Per-vertex float layout: position 0–2, normal 3–5, then UV at 6–7 for compact streams.
    /// Chassis streams have colour at 6–9, UV at 10–11 and second UV at 12–13. Positions are
    /// scaled; normals are not.
    /// </summary>
    internal static void ReadSurfaceVertices(BinaryReader reader, Mesh mesh, int count, bool chassis, float scale = 1)
    {
        // Decode in one block, not per-value BinaryReader calls. Compact
        // streams are positions, normals and UVs; chassis streams add vertex
        // colours and a second UV.
        var floatsPerVertex = chassis ? 14 : 8;
        var values = new float[checked(count * floatsPerVertex)];
        var bytes = reader.ReadBytes(checked(values.Length * 4));
        // An empty mesh throws here, before the first vertex seeds the bounds below.
        if (count == 0 || bytes.Length != values.Length * 4) throw new System.IO.InvalidDataException(mesh.name);
        Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
        var points = new Vector3[count]; var normals = new Vector3[count]; var uv = new Vector2[count];
        var colors = chassis ? new Color[count] : null;
        var uv2 = chassis ? new Vector2[count] : null;
        var minimum = new Vector3(values[0], values[1], values[2]) * scale; var maximum = minimum;
        for (var i = 0; i < count; i++)
        {
            var offset = i * floatsPerVertex;
            var point = new Vector3(values[offset], values[offset + 1], values[offset + 2]) * scale;
            minimum = Vector3.Min(minimum, point); maximum = Vector3.Max(maximum, point);
            points[i] = point;
            normals[i] = new Vector3(values[offset + 3], values[offset + 4], values[offset + 5]);
            var surface = offset + 6;
            if (chassis)
            {
                colors[i] = new Color(values[surface], values[surface + 1], values[surface + 2], values[surface + 3]);
                uv2[i] = new Vector2(values[surface + 6], values[surface + 7]);
                surface += 4;
            }
            uv[i] = new Vector2(values[surface], values[surface + 1]);
        }
        mesh.vertices = points; mesh.normals = normals; mesh.uv = uv;
        if (chassis) { mesh.colors = colors; mesh.uv2 = uv2; }
        // Bounds come from the scaled positions, which is why SetTriangles skips its own bounds
        // pass.
        var bounds = new Bounds(); bounds.SetMinMax(minimum, maximum); mesh.bounds = bounds;
    }

    static Mesh ReadChassis(string resource, Model info, out string[] materials, float scale)
    {
        using (var reader = Open(resource + (info.mount == "Steering" ? "-steering" : "-chassis")))
        {
            // The file must start with the expected signature int.
            if (reader.ReadInt32() != 0x3142524B) throw new InvalidDataException(resource);
            int vertices = reader.ReadInt32(), submeshes = reader.ReadInt32();
            var mesh = new Mesh { name = info.name + " (race)", indexFormat = IndexFormat.UInt32 };
            ReadSurfaceVertices(reader, mesh, vertices, true, scale);
            materials = new string[submeshes]; mesh.subMeshCount = submeshes;
            for (var m = 0; m < submeshes; m++)
            {
                var material = reader.ReadInt32();
                // Material index -1 selects the shared hardware paint, so HardwarePaint must be in
                // Paints before any chassis is read.
                materials[m] = material == -1 ? HardwarePaint : info.materials[material];
                var indices = new int[reader.ReadInt32()];
                var bytes = reader.ReadBytes(indices.Length * 4);
                if (bytes.Length != indices.Length * 4) throw new System.IO.EndOfStreamException();
                Buffer.BlockCopy(bytes, 0, indices, 0, bytes.Length);
                mesh.SetTriangles(indices, m, false);
            }
            return mesh;
        }
    }

    /// <summary>
    /// A zero vertex count returns null and reads nothing more for this model.
    /// </summary>
    static Mesh ReadRidingMesh(BinaryReader reader, Model info, float scale = 1)
    {
        var vertices = reader.ReadInt32();
        if (vertices == 0)
        {
            return null;
        }
        var points = new Vector3[vertices];
        var uv = new Vector2[vertices];
        for (var i = 0; i < vertices; i++) points[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * scale;
        for (var i = 0; i < vertices; i++) uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        var mesh = new Mesh { name = info.name + " (race)", indexFormat = vertices > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.vertices = points; mesh.uv = uv; mesh.subMeshCount = info.materials.Length;
        for (var s = 0; s < mesh.subMeshCount; s++)
        {
            var indices = new int[reader.ReadInt32()];
            for (var i = 0; i < indices.Length; i++) indices[i] = reader.ReadInt32();
            mesh.SetTriangles(indices, s, false);
        }
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
    /// <summary>
    /// Only submesh 0 is scanned. Triangles are kept if their centroid is at z ≥ .666, within .109
    /// of (0, .993) in x/y, and their normal has z ≥ .52.
    /// </summary>
    static Mesh LensFromChassis(Mesh chassis)
    {
        var points = chassis.vertices; var triangles = chassis.GetTriangles(0);
        var glass = new List<Vector3>(); var uv = new List<Vector2>();
        for (var i = 0; i < triangles.Length; i += 3)
        {
            var a = points[triangles[i]]; var b = points[triangles[i + 1]]; var c = points[triangles[i + 2]];
            var center = (a + b + c) / 3;
            var normal = Vector3.Cross(b - a, c - a).normalized;
            if (center.z < .666f || new Vector2(center.x, center.y - .993f).magnitude > .109f || normal.z < .52f) continue;
            foreach (var p in new[] { a, b, c })
            {
                // Vertices are unshared, three per triangle, and shifted .0015 forward so the lens
                // sits just in front of the chassis surface. UV is x/y relative to the lens centre
                // height.
                glass.Add(p + Vector3.forward * .0015f); uv.Add(new Vector2(p.x, p.y - .993f));
            }
        }
        var indices = new int[glass.Count];
        for (var i = 0; i < indices.Length; i++) indices[i] = i;
        var mesh = new Mesh { name = "Perro clear glass cover" };
        mesh.vertices = glass.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = indices;
        mesh.RecalculateNormals(); return mesh;
    }
    /// <summary>
    /// Thirteen bins span -halfWidth..halfWidth, bin = round((x / halfWidth + 1) * 6), so
    /// -halfWidth, 0 and halfWidth land in bins 0, 6 and 12. Each bin keeps (x, radius) of its
    /// farthest vertex; empty bins stay (0, 0).
    /// </summary>
    static Vector2[] ReadTireProfile(Vector3[] vertices, Vector3 axle, float halfWidth)
    {
        const int Bins = 13;
        var profile = new Vector2[Bins];
        foreach (var value in vertices)
        {
            var local = value - axle;
            var radius = new Vector2(local.y, local.z).magnitude;
            var bin = Mathf.Clamp(Mathf.RoundToInt((local.x / halfWidth + 1f) * (Bins - 1) / 2f), 0, Bins - 1);
            if (radius > profile[bin].y) profile[bin] = new Vector2(local.x, radius);
        }
        return profile;
    }

    /// <summary>
    /// Resources are gzip-packed TextAssets. Disposing the reader closes the whole chain, and a
    /// missing resource throws.
    /// </summary>
    internal static BinaryReader Open(string name)
    {
        return new BinaryReader(new GZipStream(new MemoryStream(
            Resources.Load<TextAsset>(Directory + name).bytes), CompressionMode.Decompress));
    }
    /// <summary>
    /// Needs at least four floats. In gamma space the value is converted with Color.gamma; in
    /// linear space it passes through.
    /// </summary>
    internal static Color Decode(float[] rgba)
    {
        var value = new Color(rgba[0], rgba[1], rgba[2], rgba[3]);
        return QualitySettings.activeColorSpace == ColorSpace.Linear ? value : value.gamma;
    }
}
