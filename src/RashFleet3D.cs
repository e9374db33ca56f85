using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Native 3D traffic and patrol vehicles. Generated assets preserve
/// the exact 2D silhouettes, spin wheels and colors, add a contact shadow, and
/// retain a strictly bounded lightweight representation.</summary>
public sealed class RashFleet3D : MonoBehaviour {
    [System.Serializable] public sealed class Lod { public int vertices; public int triangles; public string file; }
    [System.Serializable] public sealed class Part {
        public string name; public float[] pivot; public bool wheel, rotor, sideRotor, cleanWheel; public float radius;
        public Lod near, far;
    }
    [System.Serializable] public sealed class Lamp { public string name; public float[] position; public float[] radius; public int shape; public float auraOffset; }
    [System.Serializable] public sealed class ContactSection { public float start, end, width, height; }
    [System.Serializable] public sealed class Definition {
        public string key, sourcePaint; public ContactSection[] sections;
        public float bodyLength, bodyWidth, bodyHeight, beaconHeight; public int nearTriangles, farTriangles, wheelCount; public Part[] parts; public Lamp[] lamps;
        }
    sealed class Shared {
        public Definition data; public Texture2D texture, farTexture, wheelTexture;
        public Mesh[] near, far; public Material material;
    }
    const string Folder = "Remaster/Fleet3D/";
    static readonly List<RashFleet3D> live = new List<RashFleet3D>();
    public static int ActiveTriangleCount {
        get { int total = 0; foreach (RashFleet3D item in live) if (item && item.ActiveModel) total += item.CurrentTriangles; return total; }
    }
    static readonly Dictionary<string, Shared> cache = new Dictionary<string, Shared>();
    static Mesh quad; static Material shadow, halo;
    Shared model; Transform root, modelRoot; SpriteRenderer source;
    RashTrafficVisual civilian; RashPoliceVehicleVisual police; RashSceneShade shade;
    string key; float speed; bool braking;
    Vector3 previous; bool havePrevious; float distance;
    Transform[] pieces; MeshFilter[] filters; MeshRenderer[] renderers; MeshRenderer[] glows;
    MaterialPropertyBlock[] blocks; MaterialPropertyBlock glowBlock; MeshRenderer contact;
    float[] angles;
    Color propertyPaint; bool previousNear, previousBlend; int propertyFrame = -1; int fitFrame = -1; int propertyStyle = -1;
    float lastVisibility = -1; float opacity = 1; static readonly int[] lampIds = { Shader.PropertyToID("_Head0"), Shader.PropertyToID("_Head1"), Shader.PropertyToID("_Tail0"), Shader.PropertyToID("_Tail1"), Shader.PropertyToID("_Tail2"), Shader.PropertyToID("_Tail3") };
    static readonly int[] lampSizeIds = { Shader.PropertyToID("_Head0Size"), Shader.PropertyToID("_Head1Size"), Shader.PropertyToID("_Tail0Size"), Shader.PropertyToID("_Tail1Size"), Shader.PropertyToID("_Tail2Size"), Shader.PropertyToID("_Tail3Size") };
    static readonly int[] cavityIds = { Shader.PropertyToID("_Cavity0"), Shader.PropertyToID("_Cavity1"), Shader.PropertyToID("_Cavity2"), Shader.PropertyToID("_Cavity3") };
    /// <summary>
    /// Any opacity change forces the property blocks to be rebuilt on the next Prepare.
    /// </summary>
    public void SetOpacity(float value) { if (opacity != value) { opacity = value; propertyFrame = -1; } }
    public void InvalidatePaint() { propertyFrame = -1; }

    // Physical collision, created for every body except the helicopter.
    internal Rigidbody ContactBody { get; private set; }
    internal Collider[] ContactShapes { get; private set; }
    internal float ContactRoof { get; private set; }
    internal bool EnsureContact(string family) {
        // This is true only when the synced model is of the requested family and has a collision
        // body, so the helicopter never qualifies.
        return Sync() && this.key == family && ContactBody;
    }
    public bool ActiveModel => modelRoot && modelRoot.gameObject.activeSelf;
    public Transform ModelRoot => modelRoot;
    public string Key => key;
    public int CurrentTriangles { get; private set; }
    public float WheelDegrees(int index) { return angles == null ? 0 :
        angles[Mathf.Clamp(index, 0, angles.Length - 1)]; }
    static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }

    public static bool OwnsMaterial(Material candidate) {
        if (candidate == shadow || candidate == halo) return true;
        foreach (Shared item in cache.Values) if (candidate == item.material) return true;
        return false;
    }
    /// <summary>
    /// This runs before the first scene loads, so cached meshes, materials and live entries do not
    /// survive into a new play session when statics persist.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetCache() {
        live.Clear();
        foreach (Shared item in cache.Values) {
            foreach (Mesh near in item.near) if (near) Destroy(near);
            // Far meshes that share the near mesh (the same file) are skipped here, because the
            // near loop above has already destroyed them.
            for (int index = 0; index < item.far.Length; index++) if (item.far[index] && item.far[index] != item.near[index]) Destroy(item.far[index]);
            if (item.material) Destroy(item.material);
        }
        cache.Clear();
        if (quad) Destroy(quad); if (shadow) Destroy(shadow); if (halo) Destroy(halo);
        quad = null; halo = null; shadow = null;
    }
    static Mesh Read(string path) {
        TextAsset asset = Resources.Load<TextAsset>(path);
        if (!asset) throw new InvalidDataException("Fleet mesh missing " + path);
        using (BinaryReader reader = new BinaryReader(new MemoryStream(asset.bytes))) {
            // A file whose first integer does not match this header is rejected before any counts
            // are trusted.
            if (reader.ReadInt32() != 0x4B534D31) throw new InvalidDataException("Fleet header");
            int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
            Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            for (int vertex = 0; vertex < vertexCount; vertex++) {
                vertices[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uv[vertex] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            int[] triangles = new int[indexCount];
            for (int index = 0; index < indexCount; index++) triangles[index] = reader.ReadInt32();
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit.
            Mesh result = new Mesh { name = path, indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            result.vertices = vertices; result.normals = normals; result.uv = uv; result.triangles = triangles;
            // UploadMeshData(true) drops the CPU-side copy, so these meshes cannot be read back
            // from script afterwards.
            result.RecalculateBounds(); result.UploadMeshData(true);
            return result;
        }
    }
    static Shared Load(string key) {
        if (cache.TryGetValue(key, out Shared loaded)) return loaded;
        TextAsset manifest = Resources.Load<TextAsset>(Folder + key + "/manifest");
        if (!manifest) return null;
        Definition data = JsonUtility.FromJson<Definition>(manifest.text);
        // Pack traffic shares one paint atlas for near and far, tinted through the mask keyword.
        bool sharedTrafficAtlas = data.sourcePaint == "trafficPack";
        Shared shared = new Shared {
            data = data, texture = Resources.Load<Texture2D>(sharedTrafficAtlas ? "Remaster/Fleet3D/traffic-paint" : Folder + key + "/paint-near"),
            farTexture = Resources.Load<Texture2D>(sharedTrafficAtlas ? "Remaster/Fleet3D/traffic-paint" : Folder + key + "/paint-far"),
            near = new Mesh[data.parts.Length], far = new Mesh[data.parts.Length],
            wheelTexture = Resources.Load<Texture2D>("Remaster/Fleet3D/wheel-surface"),
            material = new Material(Resources.Load<Shader>("Remaster/Fleet3D/FleetPaint")) { name = "KICKSTAND fleet " + key }
        };
        for (int index = 0; index < data.parts.Length; index++) {
            shared.near[index] = Read(Folder + key + "/" + Path.GetFileNameWithoutExtension(data.parts[index].near.file));
            // When near and far name the same file, the near mesh is reused rather than read
            // twice, and ResetCache relies on this aliasing.
            shared.far[index] = data.parts[index].near.file == data.parts[index].far.file ? shared.near[index] :
                Read(Folder + key + "/" + Path.GetFileNameWithoutExtension(data.parts[index].far.file));
        }
        if (sharedTrafficAtlas) {
            shared.material.EnableKeyword("TRAFFIC_ATLAS");
            shared.material.SetTexture("_PaintMask", Resources.Load<Texture2D>(Folder + "traffic-mask"));
        }
        shared.material.mainTexture = shared.texture;
        cache[key] = shared;
        return shared;
    }
    /// <summary>
    /// One model loads per yielded frame to spread the cost. Keys that are already cached return
    /// from Load at once.
    /// </summary>
    public static IEnumerator Warmup() {
        foreach (string id in RashTrafficCatalog.PackKeys) {
            if (!cache.ContainsKey(id)) {
                yield return Resources.LoadAsync<TextAsset>(Folder + id + "/manifest");
                Load(id);
                yield return null;
            }
        }
        foreach (string id in new[] { "roadster", "pickup", "sedan", "suv", "sports", "truck", "police16", "police17", "helicopter" }) {
            yield return Resources.LoadAsync<TextAsset>(Folder + id + "/manifest");
            Load(id);
            yield return null;
        }
    }
    // Static parked copy that reuses the cached meshes and material.
    internal static void Park(string key, Transform parent, Vector3 offset, List<Renderer> visibility) {
        Shared shared = Load(key);
        Transform parked = new GameObject(key).transform;
        parked.SetParent(parent, false); parked.localPosition = offset;
        for (int index = 0; index < shared.data.parts.Length; index++) {
            Part part = shared.data.parts[index];
            GameObject piece = new GameObject(part.name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = 26 };
            piece.transform.SetParent(parked, false); piece.transform.localPosition = V(part.pivot);
            piece.GetComponent<MeshFilter>().sharedMesh = shared.near[index];
            MeshRenderer renderer = piece.GetComponent<MeshRenderer>(); renderer.sharedMaterial = shared.material;
            visibility.Add(renderer);
        }
    }

    public void Initialize(Transform vehicle, SpriteRenderer image, RashTrafficVisual car, RashPoliceVehicleVisual cop) {
        root = vehicle; source = image; civilian = car; police = cop;
        shade = GetComponentInParent<RashSceneShade>(); if (!live.Contains(this)) live.Add(this);
    }
    public void SetMotion(float value, bool brake) {
        if (speed != Mathf.Abs(value) || braking != brake) propertyFrame = -1;
        speed = Mathf.Abs(value); braking = brake;
    }
    void Clear() {
        ContactBody = null; ContactShapes = null;
        // Destroy is deferred to the end of the frame, so the old model is deactivated first to
        // hide it at once.
        if (modelRoot) { modelRoot.gameObject.SetActive(false); Destroy(modelRoot.gameObject); }
        modelRoot = null; model = null; glows = null; contact = null; havePrevious = false; propertyFrame = fitFrame = -1;
    }

    void Create(string wanted) {
        // Restarting the appearance timer makes every newly built model fade in.
        Clear(); appearanceStarted = Time.unscaledTime; key = wanted; model = Load(key); if (model == null) return;
        modelRoot = new GameObject("KICKSTAND fleet " + key).transform;
        modelRoot.SetParent(root, false);
        // Both police bodies are scaled by 1.1. Wheel spin, fitting and lamp widths read
        // localScale.x so they stay consistent with this.
        modelRoot.localScale = Vector3.one * (key == "police16" || key == "police17" ? 1.1f : 1);
        if (key != "helicopter") {
            GameObject hull = new GameObject(key + " traffic hull"); hull.transform.SetParent(modelRoot, false);
            ContactBody = RashVehicleContacts.AttachBody(hull, key, out Collider[] shapes, out float roof);
            ContactShapes = shapes; ContactRoof = roof; }
        int count = model.data.parts.Length;
        pieces = new Transform[count]; filters = new MeshFilter[count]; renderers = new MeshRenderer[count];
        blocks = new MaterialPropertyBlock[count]; farBlocks = new MaterialPropertyBlock[count];
        contactBlock = new MaterialPropertyBlock();
        angles = new float[count];
        for (int index = 0; index < count; index++) {
            Part part = model.data.parts[index];
            GameObject item = new GameObject(part.name, typeof(MeshFilter), typeof(MeshRenderer));
            pieces[index] = item.transform; pieces[index].SetParent(modelRoot, false);
            pieces[index].localPosition = V(part.pivot);
            filters[index] = item.GetComponent<MeshFilter>(); filters[index].sharedMesh = model.near[index];
            renderers[index] = item.GetComponent<MeshRenderer>(); renderers[index].sharedMaterial = model.material;
            // The bodies cast and receive no shadows. The soft contact quad provides grounding
            // instead.
            renderers[index].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderers[index].receiveShadows = false;
            blocks[index] = new MaterialPropertyBlock();
            farBlocks[index] = new MaterialPropertyBlock();
        }
        if (!quad) {
            quad = new Mesh { name = "Fleet soft contact" };
            quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(-.5f, .5f), new Vector3(.5f, .5f) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            quad.triangles = new[] { 0, 2, 1, 1, 2, 3 }; quad.RecalculateBounds();
            shadow = new Material(Resources.Load<Shader>("Remaster/Roadster3D/RoadsterShadow"));
            halo = new Material(Resources.Load<Shader>("Remaster/Roadster3D/RoadsterHalo"));
        }
        if (key != "helicopter") {
            GameObject soft = new GameObject("Soft contact", typeof(MeshFilter), typeof(MeshRenderer));
            // The quad is rotated to lie flat just above the road, sized 118 % of body width by
            // 110 % of length.
            soft.transform.SetParent(modelRoot, false); soft.transform.localPosition = new Vector3(.1f, .055f, 0);
            soft.transform.localRotation = Quaternion.Euler(90, 0, 0);
            soft.transform.localScale = new Vector3(model.data.bodyWidth * 1.18f, model.data.bodyLength * 1.1f, 1);
            soft.GetComponent<MeshFilter>().sharedMesh = quad;
            contact = soft.GetComponent<MeshRenderer>(); contact.sharedMaterial = shadow;
            contact.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Police cars, but not the helicopter, get two extra glow quads used as roof beacons
            // after the model's own lamps.
            glows = new MeshRenderer[model.data.lamps.Length + (police && !police.Helicopter ? 2 : 0)];
            for (int index = 0; index < glows.Length; index++) {
                GameObject aura = new GameObject("Lamp aura " + index, typeof(MeshFilter), typeof(MeshRenderer));
                aura.transform.SetParent(modelRoot, false);
                if (index >= model.data.lamps.Length) {
                    // The first beacon sits on the left (-.72) and the second on the right. Height
                    // comes from beaconHeight, or 2.46 when none is set.
                    aura.transform.localPosition = new Vector3((index == model.data.lamps.Length ? -.72f : .72f),
                        (model.data.beaconHeight > 0 ? model.data.beaconHeight : 2.46f), -.46f);
                    aura.transform.localScale = new Vector3(1.95f, 1.45f, 1);
                } else {
                float gap = model.data.lamps[index].auraOffset > 0 ? model.data.lamps[index].auraOffset : .028f;
                // Lamps 0 and 1 are treated as headlamps and pushed forward, and the rest as
                // taillamps pushed back and turned 180° to face the rear.
                aura.transform.localPosition = V(model.data.lamps[index].position) + Vector3.forward * (index < 2 ? gap : -gap);
                aura.transform.localRotation = Quaternion.Euler(0, index < 2 ? 0 : 180, 0);
                Lamp lamp = model.data.lamps[index];
                aura.transform.localScale = lamp.radius != null ? new Vector3(lamp.radius[0] * 4.2f, lamp.radius[1] * 4.2f, 1) :
                    Vector3.one * .65f;
                }
                aura.GetComponent<MeshFilter>().sharedMesh = quad; glows[index] = aura.GetComponent<MeshRenderer>();
                glows[index].sharedMaterial = halo; glows[index].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            glowBlock = new MaterialPropertyBlock();
        }
    }
    string Wanted {
        get {
            if (!civilian) return police ? police.NativeType == 16 ? "police16" : police.NativeType == 17 ? "police17" :
                    police.NativeType == 18 ? "helicopter" : null : null;
            return civilian.ModelKey;
        }
    }
    bool Sync() {
        string wanted = Wanted;
        // The 3D model replaces the sprite only when both remaster switches are on, the root is
        // active and a model key exists. Otherwise the sprite is shown again.
        bool enabled = RashRemaster.Enabled && RashRoadster3D.Enabled && root && root.gameObject.activeInHierarchy && wanted != null;
        if (enabled && (model == null || key != wanted)) Create(wanted);
        enabled = enabled && modelRoot;
        if (modelRoot) modelRoot.gameObject.SetActive(enabled);
        if (source) source.enabled = !enabled;
        return enabled;
    }
    public void Advance(float travel, bool teleport = false) {
        if (model == null) return;
        for (int index = 0; index < pieces.Length; index++) {
            if (model.data.parts[index].wheel) {
                // The rotation in degrees is travel divided by the scaled radius. One unit on a
                // 0.35 radius gives 2.857 rad ≈ 163.7°. The .01 floor guards a zero radius.
                angles[index] = teleport ? 0 : Mathf.Repeat(angles[index] + travel / Mathf.Max(.01f,
                    model.data.parts[index].radius * modelRoot.localScale.x) * Mathf.Rad2Deg, 360);
                pieces[index].localRotation = Quaternion.AngleAxis(angles[index], Vector3.right);
            }
        }
    }
    void LateUpdate() {
        if (!root) return;
        Vector3 position = root.position;
        if (havePrevious && ActiveModel) {
            Vector3 step = position - previous;
            // A jump of more than 40 units (40² = 1600) counts as a teleport. It resets wheel
            // angles and restarts the fade-in, instead of spinning the wheels through the jump.
            if (step.sqrMagnitude > 1600f) appearanceStarted = Time.unscaledTime;
            Advance(Vector3.Dot(step, root.forward), step.sqrMagnitude > 1600f);
        }
        previous = position; havePrevious = true;
        if (Sync()) {
            Fit();
            for (int index = 0; index < pieces.Length; index++)
                if (model.data.parts[index].rotor)
                    pieces[index].localRotation = Quaternion.AngleAxis(Mathf.Repeat(Time.time * (model.data.parts[index].sideRotor ? 3200f : 1600f), 360f),
                        model.data.parts[index].sideRotor ? Vector3.right : Vector3.up);
        }
    }

    // Sample the island surface at every wheel footprint and body corner,
    // fit pitch and roll from the wheels and lift the body clear of every sample.
    void FitIsle(float d) {
        Vector3 forward = Quaternion.Euler(0, RashCourse.Heading(d), 0) * Vector3.forward;
        Vector3 sideways = Vector3.Cross(Vector3.up, forward);
        float lane = Vector3.Dot(root.position - RashCourse.Point(d, 0), sideways);
        bool crossing = civilian && civilian.SideViewOnly;
        Quaternion yawRotation = Quaternion.Euler(0, root.eulerAngles.y, 0);
        float Sample(Vector3 local) {
            Vector3 offset = yawRotation * local;
            Vector3 probe = root.position + offset;
            float surface = KickstandIsleSurface.WorldHeight(probe.x, probe.z);
            if (!float.IsNaN(surface)) return surface;
            // On crossings, the along-road offset is skewed by the crossing slope before sampling.
            return crossing ? KickstandIsleDetail.CrossingPosition(d + Vector3.Dot(offset, forward) -
                KickstandIsleDetail.CrossingOffsetSlope(d, lane) * Vector3.Dot(offset, sideways),
                lane + Vector3.Dot(offset, sideways)).y
                : KickstandIsleDetail.GroundPosition(d + Vector3.Dot(offset, forward), lane + Vector3.Dot(offset, sideways)).y;
        }
        float frontSum = 0, rearSum = 0, leftSum = 0, rightSum = 0, frontZ = 0, rearZ = 0, leftX = 0, rightX = 0;
        int frontCount = 0, rearCount = 0, leftCount = 0, rightCount = 0;
        foreach (Part part in model.data.parts) {
            if (!part.wheel) continue;
            Vector3 pivot = V(part.pivot) * modelRoot.localScale.x;
            float ground = Sample(new Vector3(pivot.x, 0f, pivot.z));
            if (pivot.z > 0) { frontSum += ground; frontZ += pivot.z; frontCount++; } else { rearSum += ground; rearZ += pivot.z; rearCount++; }
            if (pivot.x > 0) { rightSum += ground; rightX += pivot.x; rightCount++; } else { leftSum += ground; leftX += pivot.x; leftCount++; }
        }
        // Pitch is the slope between the average front and rear wheel ground heights. Front 1.2 at
        // z 1.4 and rear 1.0 at z -1.3 give 0.2 / 2.7 ≈ 0.074, or about 4.2°. The .1 floor keeps
        // closely spaced wheels from dividing by nearly zero.
        float pitch = frontCount > 0 && rearCount > 0 ? (frontSum / frontCount - rearSum / rearCount) /
            Mathf.Max(.1f, frontZ / frontCount - rearZ / rearCount) : 0f;
        float roll = leftCount > 0 && rightCount > 0 ? (rightSum / rightCount - leftSum / leftCount) /
            Mathf.Max(.1f, rightX / rightCount - leftX / leftCount) : 0f;
        // Pitch is negated because a positive X rotation tips the nose down. A positive Z roll
        // raises the right side, which matches right minus left.
        Quaternion rotation = yawRotation * Quaternion.Euler(-Mathf.Atan(pitch) * Mathf.Rad2Deg, 0, Mathf.Atan(roll) * Mathf.Rad2Deg);
        float height = root.position.y;
        foreach (Part part in model.data.parts) {
            if (!part.wheel) continue;
            Vector3 pivot = V(part.pivot) * modelRoot.localScale.x, rest = pivot - Vector3.up * (part.radius * modelRoot.localScale.x);
            // Each wheel's lowest point is rotated with the body and kept on or above its ground
            // sample. Starting from root.position.y means the body is only ever raised, never
            // lowered.
            height = Mathf.Max(height, Sample(new Vector3(pivot.x, 0f, pivot.z)) - (rotation * rest).y);
        }
        // A 5 × 3 grid of body points, at ±38 % of width and 0, ±22 % or ±44 % of length, 0.42 up,
        // also lifts the shell clear of any bump between wheels.
        for (int zIndex = -2; zIndex <= 2; zIndex++)
            for (int xIndex = -1; xIndex <= 1; xIndex++) {
                Vector3 corner = new Vector3(xIndex * model.data.bodyWidth * .38f, .42f,
                    zIndex * model.data.bodyLength * .22f) * modelRoot.localScale.x;
                height = Mathf.Max(height, Sample(new Vector3(corner.x, 0f, corner.z)) - (rotation * corner).y);
            }
        Vector3 target = root.position; target.y = height + .025f;
        modelRoot.SetPositionAndRotation(target, rotation);
    }

    void Fit() {
        if (!modelRoot) return;
        float currentDistance = civilian ? civilian.GroundDistance : police ? police.GroundDistance : 0f;
        // The fit is cached per frame, root pose and ground distance, so several cameras calling
        // Prepare in one frame fit only once.
        if (fitFrame == Time.frameCount && fittedPosition == root.position && fittedRotation == root.rotation && fittedDistance == currentDistance) return;
        fitFrame = Time.frameCount; fittedPosition = root.position; fittedRotation = root.rotation; fittedDistance = currentDistance;
        if (key == "helicopter" || RashCourse.Data == null) { modelRoot.SetPositionAndRotation(root.position, root.rotation); return; }
        if (KickstandIsleOfMan.IsActive) { FitIsle(currentDistance); return; }
        distance = civilian ? civilian.GroundDistance : police ? police.GroundDistance : 0;
        Vector3 heading = Quaternion.Euler(0, RashCourse.Heading(distance), 0) * Vector3.forward;
        // Course elevation under each wheel footprint gives pitch and roll; the
        // body is planted on the plane through those samples.
        float frontSum = 0f, rearSum = 0f, leftSum = 0f, rightSum = 0f, frontZ = 0f, rearZ = 0f, leftX = 0f, rightX = 0f;
        int frontCount = 0, rearCount = 0, leftCount = 0, rightCount = 0;
        foreach (Part part in model.data.parts) {
            if (!part.wheel) continue;
            Vector3 pivot = V(part.pivot) * modelRoot.localScale.x;
            float ground = RashCourse.Elevation(distance + Vector3.Dot(root.rotation * new Vector3(pivot.x, 0, pivot.z), heading));
            if (pivot.z > 0) { frontSum += ground; frontZ += pivot.z; frontCount++; } else { rearSum += ground; rearZ += pivot.z; rearCount++; }
            if (pivot.x > 0) { rightSum += ground; rightX += pivot.x; rightCount++; } else { leftSum += ground; leftX += pivot.x; leftCount++; }
        }
        float centreHeight = RashCourse.Elevation(distance); float pitch = 0f, roll = 0f;
        // Tilt is applied only with wheels front, rear, left and right. Otherwise the body sits
        // flat at the centre elevation.
        if (frontCount > 0 && rearCount > 0 && leftCount > 0 && rightCount > 0) {
            pitch = (frontSum / frontCount - rearSum / rearCount) /
                Mathf.Max(.1f, frontZ / frontCount - rearZ / rearCount);
            roll = (rightSum / rightCount - leftSum / leftCount) /
                Mathf.Max(.1f, rightX / rightCount - leftX / leftCount);
            centreHeight = 0f; int plotted = 0;
            foreach (Part part in model.data.parts) {
                if (!part.wheel) continue;
                Vector3 pivot = V(part.pivot) * modelRoot.localScale.x;
                // Each wheel's ground height minus its pitch and roll contribution is the plane's
                // height at the body origin. Averaging these gives the centre height.
                centreHeight += RashCourse.Elevation(distance + Vector3.Dot(root.rotation * new Vector3(pivot.x, 0, pivot.z), heading)) - pitch * pivot.z - roll * pivot.x;
                plotted++;
            }
            centreHeight /= Mathf.Max(1, plotted);
        }
        Vector3 target = root.position; target.y = centreHeight + .035f;
        modelRoot.SetPositionAndRotation(target, root.rotation * Quaternion.Euler(-Mathf.Atan(pitch) * Mathf.Rad2Deg, 0, Mathf.Atan(roll) * Mathf.Rad2Deg));
    }

    /// <summary>Chooses the near or far meshes for the camera, blends wheel
    /// levels of detail, fades with distance and updates paint, lamp and
    /// police-light properties.</summary>
    public bool Prepare(Camera camera) {
        using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.Fleet)) return PrepareAuditedCore(camera);
    }
    bool PrepareAuditedCore(Camera camera) {
        if (!Sync()) return false;
        Fit();
        // Visibility is tested at mid-body height. The wide margins keep bodies that are partly on
        // screen updating. Bodies outside them return early with their last properties.
        Vector3 viewport = camera.WorldToViewportPoint(modelRoot.position + Vector3.up * model.data.bodyHeight * .5f);
        if (viewport.z < -.1f || viewport.x < -.35f || viewport.x > 1.35f || viewport.y < -.6f || viewport.y > 1.6f) return true;
        float cameraDistance = Vector3.Distance(camera.transform.position, modelRoot.position);
        // This is the body length as a fraction of the frustum height at this distance. With a 60°
        // field of view, 50 units and a 4.5 length: 4.5 / (2·50·tan 30°) ≈ 0.078, so the body is
        // near. The floor of 1 keeps very close cameras from inflating it.
        float projectedLength = model.data.bodyLength / Mathf.Max(1f, cameraDistance * 2f * Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad));
        // Between 0.042 and 0.058 the wheels are drawn with both the near and far meshes and
        // cross-faded. Above that range only near meshes are used, and below it wheels use far
        // meshes.
        float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.042f, .058f, projectedLength));
        bool blending = blend > 0 && blend < 1;
        bool near = blend >= 1;
        // Civilian traffic fades towards the camera's far or layer cull distance
        // and fades in after it appears.
        float locationFade = Mathf.Min(camera.farClipPlane, RashWorldVisibility.Mirror(camera) ? 180f : 900f);
        // A layer cull distance of zero means the far plane applies, so only positive values
        // shorten the fade.
        float cullFade = camera.layerCullDistances[gameObject.layer];
        if (cullFade > 0) locationFade = Mathf.Min(locationFade, cullFade);
        float visibility = opacity;
        if (civilian && cameraDistance > 60f) {
            // Traffic beyond 60 units fades out between 72 % and 100 % of the fade distance, for
            // example from 648 to 900.
            visibility *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(locationFade * .72f, locationFade, cameraDistance));
            // The fade-in lasts half a second of unscaled time from the appearance.
            visibility *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - appearanceStarted) / .5f));
        }
        if (visibility != lastVisibility) { lastVisibility = visibility; propertyFrame = -1; }
        CurrentTriangles = 0;
        foreach (Part part in model.data.parts)
            CurrentTriangles += (near || blending || !part.wheel ? part.near : part.far).triangles + (blending && part.wheel ? part.far.triangles : 0);
        bool night = RashHdGrade.NightStage || RashTunnelWorld.LightsAt(modelRoot.position);
        int propertyStyle = (night ? 1 : 0) + (RashNightTrafficLighting.Enabled ? 2 : 0);
        Color propertyPaint = civilian ? civilian.PaintColor : Color.white;
        // The update is skipped only when nothing changed this frame and no blend is running.
        // While blending, the far wheel must be re-issued on every call, because Graphics.DrawMesh
        // with a camera draws only once for that camera.
        if (!blending && !previousBlend && propertyFrame == Time.frameCount && previousNear == near &&
            this.propertyStyle == propertyStyle && this.propertyPaint == propertyPaint) return true;
        propertyFrame = Time.frameCount; previousBlend = blending; previousNear = near;
        this.propertyStyle = propertyStyle; this.propertyPaint = propertyPaint;
        bool emergency = police && !police.Helicopter && police.EmergencyLights;
        // The police wig-wag side flips between -1 and +1 each half of a 1/1.8 s cycle.
        float signalTime = Time.time, wigSide = emergency ? Mathf.Repeat(signalTime * 1.8f, 1f) < .5f ? -1f : 1f : 0f;
        Color lighting = shade ? shade.TintAt(modelRoot.position) : Color.white;
        for (int index = 0; index < pieces.Length; index++) {
            // Pieces follow this object's layer so camera masks and layer cull distances treat
            // them alike.
            if (pieces[index].gameObject.layer != gameObject.layer) pieces[index].gameObject.layer = gameObject.layer;
            Part part = model.data.parts[index];
            Mesh mesh = near || blending || !part.wheel ? model.near[index] : model.far[index];
            renderers[index].enabled = visibility > 0;
            if (filters[index].sharedMesh != mesh) filters[index].sharedMesh = mesh;
            MaterialPropertyBlock block = blocks[index];
            block.SetTexture("_MainTex", part.cleanWheel ? model.wheelTexture : (near || blending || !part.wheel ? model.texture : model.farTexture));
            block.SetColor("_Shade", lighting);
            block.SetColor("_Paint", civilian ? civilian.PaintColor : Color.white);
            block.SetFloat("_Recolor", civilian && !civilian.FactoryPaint ? 1 : 0);
            block.SetFloat("_Roadster", key == "roadster" ? 1 : 0);
            block.SetFloat("_Sedan", key == "sedan" ? 1 : 0);
            block.SetFloat("_SUV", key == "suv" ? 1 : 0);
            block.SetFloat("_PoliceSedan", key == "police17" ? 1 : 0);
            block.SetFloat("_EmergencyLights", police && police.EmergencyLights ? 1 : 0);
            block.SetFloat("_StagedPoliceDamage", police && police.StagedDamage ? 1 : 0);
            block.SetFloat("_Damage", police ? police.Damage : 0);
            // A DamageFlash of .15 maps to a shader value of 1.
            block.SetFloat("_DamageFlash", police ? police.DamageFlash / .15f : 0);
            block.SetFloat("_SignalTime", signalTime);
            block.SetFloat("_WigSide", wigSide);
            block.SetFloat("_Green", model.data.sourcePaint == "green" ? 1 : 0);
            block.SetFloat("_Wheel", part.wheel ? 1 : 0);
            block.SetFloat("_WheelRadius", part.radius);
            block.SetFloat("_Blur", part.wheel ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(7f, 28f, speed)) : 0f);
            block.SetFloat("_Opacity", visibility);
            block.SetFloat("_LodBlend", blend); block.SetFloat("_LodSide", blending && part.wheel ? 1 : 0);
            block.SetFloat("_Height", model.data.bodyHeight);
            block.SetFloat("_Length", model.data.bodyLength);
            block.SetFloat("_Night", night ? 1 : 0); block.SetFloat("_Brake", braking ? 1 : 0);
            block.SetFloat("_Police", police ? key == "helicopter" ? 2 : 1 : 0);
            block.SetFloat("_Lamps", night && RashNightTrafficLighting.Enabled && key != "helicopter" ? 1 : 0);
            // The shader has six lamp slots. Missing lamps send a zero vector, and lamps past the
            // sixth are ignored.
            for (int lampIndex = 0; lampIndex < 6; lampIndex++) {
                Lamp lamp = lampIndex < model.data.lamps.Length ? model.data.lamps[lampIndex] : null;
                block.SetVector(lampIds[lampIndex], lamp != null ? new Vector4(lamp.position[0], lamp.position[1], lamp.position[2], 1) : Vector4.zero);
                block.SetVector(lampSizeIds[lampIndex], lamp != null && lamp.radius != null ? new Vector4(lamp.radius[0], lamp.radius[1], lamp.radius[2], lamp.shape) : new Vector4(.3f, .2f, .22f, 0));
            }
            int cavityCount = 0;
            // Only the first four wheels are passed as cavities.
            foreach (Part wheel in model.data.parts)
                if (wheel.wheel && cavityCount < 4)
                    block.SetVector(cavityIds[cavityCount++], new Vector4(wheel.pivot[0], wheel.pivot[1], wheel.pivot[2], wheel.radius));
            renderers[index].SetPropertyBlock(block);
            if (blending && part.wheel && visibility > 0) {
                // The far wheel copies the near block just set, then overrides the LOD side and
                // texture, so both halves of the blend share every other property.
                renderers[index].GetPropertyBlock(farBlocks[index]);
                farBlocks[index].SetFloat("_LodSide", -1);
                farBlocks[index].SetTexture("_MainTex", part.cleanWheel ? model.wheelTexture : model.farTexture);
                Graphics.DrawMesh(model.far[index], pieces[index].localToWorldMatrix, model.material,
                    gameObject.layer, camera, 0, farBlocks[index], UnityEngine.Rendering.ShadowCastingMode.Off, false);
            }
        }
        if (contact) { contactBlock.SetFloat("_Opacity", visibility); contact.SetPropertyBlock(contactBlock); contact.enabled = visibility > 0; }
        if (contact && contact.gameObject.layer != gameObject.layer) contact.gameObject.layer = gameObject.layer;
        if (glows != null) {
            for (int index = 0; index < glows.Length; index++) {
                if (glows[index].gameObject.layer != gameObject.layer) glows[index].gameObject.layer = gameObject.layer;
                bool beacon = index >= model.data.lamps.Length, firstBeacon = index == model.data.lamps.Length;
                // Headlamp warnings light on the wig-wag side and taillamp warnings on the
                // opposite side.
                bool warningLamp = !beacon && emergency && Mathf.Sign(model.data.lamps[index].position[0]) == (index < 2 ? wigSide : -wigSide);
                // The beacons alternate at 2.2 Hz, with the first (red) one in the second half of
                // each cycle and the second (blue) one in the first half.
                glows[index].enabled = beacon ? emergency && Mathf.Repeat(signalTime * 2.2f, 1) >= .5f == firstBeacon
                    : warningLamp || night && RashNightTrafficLighting.Enabled;
                // Police lamps use the canonical red/blue aura colours. Normal
                // lamps retain the restrained creamy headlamp and warm red taillight.
                glowBlock.SetColor("_Color", index < 2 ? new Color(1, .94f, .8f, warningLamp ? .95f : .5f)
                    : new Color(1, .018f, .008f, warningLamp ? 1 : braking ? .9f : .5f));
                glowBlock.SetFloat("_Omni", beacon ? 1 : 0);
                Color auraColour = beacon ? firstBeacon ? new Color(1, .04f, .018f, .87f) : new Color(.045f, .18f, 1, .87f) : glowBlock.GetColor("_Color");
                // Glow alpha follows the body's fade so halos vanish with it.
                auraColour.a *= visibility; glowBlock.SetColor("_Color", auraColour);
                glows[index].SetPropertyBlock(glowBlock);
            }
        }
        return true;
    }

    /// <summary>Elevated head and tail lamp anchors of the visible bodyshell.</summary>
    public bool LampAnchors(out Vector3 front, out Vector3 rear, out float hw, out float tw) {
        front = rear = Vector3.zero; hw = tw = .8f;
        // At least four lamps are required. Lamps 0 and 1 give the front anchor, lamps 2 and 3 the
        // rear, and all lamps from index 2 on the average tail half-width.
        if (!ActiveModel || model.data.lamps.Length < 4) return false;
        front = modelRoot.TransformPoint((V(model.data.lamps[0].position) + V(model.data.lamps[1].position)) * .5f);
        rear = modelRoot.TransformPoint((V(model.data.lamps[2].position) + V(model.data.lamps[3].position)) * .5f);
        hw = Mathf.Abs(model.data.lamps[0].position[0] - model.data.lamps[1].position[0]) * .5f;
        tw = 0;
        for (int index = 2; index < model.data.lamps.Length; index++) tw += Mathf.Abs(model.data.lamps[index].position[0]);
        tw /= Mathf.Max(1, model.data.lamps.Length - 2);
        hw *= modelRoot.localScale.x; tw *= modelRoot.localScale.x;
        return true;
    }

    void OnEnable() { appearanceStarted = Time.unscaledTime; }
    float appearanceStarted;
    /// <summary>
    /// Clearing havePrevious stops the displacement across a disabled period from being read as
    /// wheel travel.
    /// </summary>
    void OnDisable() { if (modelRoot) modelRoot.gameObject.SetActive(false); if (source) source.enabled = true; havePrevious = false; }
    void OnDestroy() { live.Remove(this); Clear(); }
    MaterialPropertyBlock[] farBlocks; MaterialPropertyBlock contactBlock;
    Vector3 fittedPosition; Quaternion fittedRotation; float fittedDistance;
}
