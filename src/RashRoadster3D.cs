using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Replaces a traffic car's flat sprite with a shared 3D roadster. The sprite is hidden while the
/// model is active and shown again whenever it isn't.
/// </summary>
public sealed class RashRoadster3D : MonoBehaviour
{
    public static bool Enabled = true;
    [Serializable] public sealed class Lod { public int vertices; public int triangles; public string file; }
    [Serializable] public sealed class Part { public string name; public float[] pivot; public bool wheel; public float radius; public Lod near; public Lod far; }
    [Serializable] public sealed class Lamp { public string name; public float[] position; }
    [Serializable] public sealed class Model { public int format; public int nearTriangles; public int farTriangles; public float bodyLength; public float bodyWidth; public float bodyHeight; public Part[] parts; public Lamp[] lamps; }
    private const string Folder = "Remaster/Roadster3D/";
    private static Texture2D nearTexture, farTexture;
    private static Model data;
    private static Mesh[] nearMeshes, farMeshes;
    private static Mesh quad;
    private static Material bodyMaterial, wheelMaterial, haloMaterial, shadowMaterial;
    private RashTrafficVisual owner;
    private SpriteRenderer sprite;
    private Transform modelRoot;
    private Transform[] pieces, lamps;
    private MeshFilter[] filters;
    private MeshRenderer[] renderers, glows;
    private MaterialPropertyBlock[] blocks;
    private MaterialPropertyBlock glowBlock;
    private MeshRenderer contactShadow;
    private RashSceneShade shade;
    private Vector3 lastPosition;
    private bool haveLast;
    private bool near = true;
    private readonly float[] degrees = new float[4];
    public bool ActiveModel => modelRoot && modelRoot.gameObject.activeSelf;
    public float MotionSpeed { get; private set; }
    public bool Braking { get; private set; }
    public float BlurAmount => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(7, 28, MotionSpeed));
    public int CurrentTriangles => data == null ? 0 : (near ? data.nearTriangles : data.farTriangles);
    public float WheelDegrees(int index) => degrees[Mathf.Clamp(index, 0, 3)];
    public Transform ModelRoot => modelRoot;
    /// <summary>
    /// Loads on first access. Stays null if the manifest resource is absent.
    /// </summary>
    public static Model Definition { get { Load(); return data; } }
    private static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);

    /// <summary>
    /// Runs at the start of each play session. It destroys the cached meshes and materials and
    /// clears the statics, so the next Load builds them again from scratch.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetCache()
    {
        foreach (var meshes in new[] { nearMeshes, farMeshes })
            if (meshes != null) foreach (var mesh in meshes) if (mesh) Destroy(mesh);
        if (quad) Destroy(quad);
        foreach (var material in new[] { bodyMaterial, wheelMaterial, haloMaterial, shadowMaterial })
            if (material) Destroy(material);
        data = null; farMeshes = null; nearMeshes = null; quad = null; shadowMaterial = haloMaterial = wheelMaterial = bodyMaterial = null;
        Enabled = true;
    }

    /// <summary>
    /// Layout: int32 header, int32 vertex count, int32 index count, then 8 floats per vertex
    /// (position, normal, uv), then the int32 indices. Throws if the asset is missing or the header
    /// differs.
    /// </summary>
    private static Mesh ReadMesh(string filename)
    {
        TextAsset asset = Resources.Load<TextAsset>(Folder + System.IO.Path.GetFileNameWithoutExtension(filename));
        if (asset == null) throw new InvalidDataException("Missing Roadster mesh: " + filename);
        using BinaryReader r = new BinaryReader(new MemoryStream(asset.bytes));
        if (r.ReadInt32() != 0x4B534D31) throw new InvalidDataException("Roadster mesh header");
        int vertexCount = r.ReadInt32(), indexCount = r.ReadInt32();
        var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uv = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
        }
        var triangles = new int[indexCount]; for (int i = 0; i < indexCount; i++) triangles[i] = r.ReadInt32();
        // 16-bit indices cover vertex indices up to 65535, so any larger mesh switches to 32-bit.
        Mesh value = new Mesh { name = filename, indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
        value.vertices = vertices; value.normals = normals; value.uv = uv; value.triangles = triangles;
        // Passing true releases the CPU-side copy, so these meshes can't be read back or edited
        // afterwards.
        value.RecalculateBounds(); value.UploadMeshData(true);
        return value;
    }

    /// <summary>
    /// True only for the four shared static materials built in Load.
    /// </summary>
    public static bool OwnsMaterial(Material value) =>
        value && (value == bodyMaterial || value == wheelMaterial || value == haloMaterial || value == shadowMaterial);

    private static void Load()
    {
        if (data != null) return;
        TextAsset definition = Resources.Load<TextAsset>(Folder + "manifest");
        if (definition == null) return;
        data = JsonUtility.FromJson<Model>(definition.text);
        // Exactly five parts are required. Part 0 is the body and parts 1..4 are the wheels, in
        // the front-left, front-right, rear-left, rear-right order that FitGround relies on. There
        // are four lamps: 0-1 are the heads and 2-3 are the tails.
        if (data.format != 1 || data.parts.Length != 5) throw new InvalidDataException("Roadster model definition");
        nearMeshes = new Mesh[5]; farMeshes = new Mesh[5];
        for (int i = 0; i < 5; i++) { nearMeshes[i] = ReadMesh(data.parts[i].near.file); farMeshes[i] = ReadMesh(data.parts[i].far.file); }
        bodyMaterial = new Material(Resources.Load<Shader>(Folder + "RoadsterPaint")) { name = "Painted 3D Roadster", enableInstancing = true };
        nearTexture = Resources.Load<Texture2D>(Folder + "roadster-clean-near"); farTexture = Resources.Load<Texture2D>(Folder + "roadster-clean-far");
        bodyMaterial.mainTexture = nearTexture;
        // Copies the body material so the wheels share its shader and texture and differ only by
        // the _Wheel flag.
        wheelMaterial = new Material(bodyMaterial) { name = "Painted Roadster wheels" }; wheelMaterial.SetFloat("_Wheel", 1);
        haloMaterial = new Material(Resources.Load<Shader>(Folder + "RoadsterHalo"));
        shadowMaterial = new Material(Resources.Load<Shader>(Folder + "RoadsterShadow"));
        quad = new Mesh { name = "Roadster aura quad" };
        // Unit quad in the XY plane, shared by the lamp auras and the ground contact shadow.
        quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(-.5f, .5f), new Vector3(.5f, .5f) };
        quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one }; quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        quad.RecalculateBounds();
    }

    public void Initialize(RashTrafficVisual visual, SpriteRenderer image) { owner = visual; sprite = image; haveLast = false; }
    public void SetMotion(float speed, bool braking) { MotionSpeed = Mathf.Abs(speed); Braking = braking; }

    private void Create()
    {
        // Built lazily on the first active Sync. Nothing is created when the manifest is absent.
        Load(); if (data == null) return;
        modelRoot = new GameObject("KICKSTAND 3D Roadster").transform;
        modelRoot.SetParent(owner.VehicleRoot, false);
        pieces = new Transform[5]; filters = new MeshFilter[5]; renderers = new MeshRenderer[5]; blocks = new MaterialPropertyBlock[5];
        for (int i = 0; i < 5; i++)
        {
            GameObject part = new GameObject(data.parts[i].name, typeof(MeshFilter), typeof(MeshRenderer));
            pieces[i] = part.transform; pieces[i].SetParent(modelRoot, false);
            // Only wheels sit at their pivot, so rotating them spins them about their axle. The
            // body stays at the root origin.
            pieces[i].localPosition = data.parts[i].wheel ? V(data.parts[i].pivot) : Vector3.zero;
            filters[i] = part.GetComponent<MeshFilter>(); filters[i].sharedMesh = nearMeshes[i];
            renderers[i] = part.GetComponent<MeshRenderer>(); renderers[i].sharedMaterial = i == 0 ? bodyMaterial : wheelMaterial;
            renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderers[i].receiveShadows = false;
            blocks[i] = new MaterialPropertyBlock();
        }
        lamps = new Transform[4]; glows = new MeshRenderer[4]; glowBlock = new MaterialPropertyBlock();
        for (int i = 0; i < 4; i++)
        {
            GameObject glow = new GameObject(data.lamps[i].name + " soft aura", typeof(MeshFilter), typeof(MeshRenderer));
            lamps[i] = glow.transform; lamps[i].SetParent(modelRoot, false);
            // Moves each aura 0.055 outward: forward for the two head lamps, backward for the
            // tails. Tail quads are turned 180 degrees to face rearward.
            lamps[i].localPosition = V(data.lamps[i].position) + Vector3.forward * (i < 2 ? 0.055f : -0.055f);
            lamps[i].localRotation = Quaternion.Euler(0, i < 2 ? 0 : 180, 0);
            lamps[i].localScale = Vector3.one * (i < 2 ? 0.88f : 0.95f);
            glow.GetComponent<MeshFilter>().sharedMesh = quad;
            glows[i] = glow.GetComponent<MeshRenderer>();
            glows[i].sharedMaterial = haloMaterial; glows[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; glows[i].receiveShadows = false;
        }
        GameObject shadow = new GameObject("Roadster soft ground contact", typeof(MeshFilter), typeof(MeshRenderer));
        shadow.transform.SetParent(modelRoot, false);
        // Lays the quad flat and lifts it 0.045 so it sits just above the road surface.
        shadow.transform.localPosition = new Vector3(0, 0.045f, 0); shadow.transform.localRotation = Quaternion.Euler(90, 0, 0); shadow.transform.localScale = new Vector3(3.8f, 7.9f, 1);
        shadow.GetComponent<MeshFilter>().sharedMesh = quad; contactShadow = shadow.GetComponent<MeshRenderer>();
        contactShadow.sharedMaterial = shadowMaterial; shadow.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        RashPrototype prototype = owner.GetComponentInParent<RashPrototype>();
        if (prototype) shade = prototype.GetComponent<RashSceneShade>();
        ApplyWheelAngles();
    }

    private bool Sync()
    {
        // Shown only for the "roadster" family with both enable switches on. Create can leave
        // modelRoot null, so active is checked again after it.
        bool active = Enabled && RashRemaster.Enabled && owner && owner.VehicleRoot && owner.Family == "roadster" && owner.gameObject.activeInHierarchy;
        if (active && !modelRoot) Create(); active = active && modelRoot;
        if (modelRoot && modelRoot.gameObject.activeSelf != active) modelRoot.gameObject.SetActive(active);
        if (sprite) sprite.enabled = !active;
        return active;
    }

    public void AdvanceDistance(float distance, bool teleport = false)
    {
        Load(); if (data == null) return;
        // Spin in degrees = distance / radius * Rad2Deg. For example, 1 unit at radius 0.35 gives
        // about 163.7 degrees. The radius floor of 0.01 avoids dividing by zero. A negative
        // distance spins the wheels backward, and a teleport resets them to 0.
        for (int i = 0; i < 4; i++) degrees[i] = teleport ? 0 : Mathf.Repeat(degrees[i] + distance / Mathf.Max(0.01f, data.parts[i + 1].radius) * Mathf.Rad2Deg, 360);
        ApplyWheelAngles();
    }
    private void ApplyWheelAngles()
    {
        if (pieces == null) return;
        for (int i = 0; i < 4; i++) pieces[i + 1].localRotation = Quaternion.AngleAxis(degrees[i], Vector3.right);
    }

    private void LateUpdate()
    {
        if (!owner || !owner.VehicleRoot) return;
        Vector3 position = owner.VehicleRoot.position;
        if (haveLast)
        {
            Vector3 delta = position - lastPosition;
            // Moving more than 40 units in one frame (squared 1600) is treated as a jump rather
            // than driving.
            bool wrapped = delta.sqrMagnitude > 1600f;
            // Uses signed distance along the car's heading, so reversing turns the wheels
            // backward.
            if (ActiveModel) AdvanceDistance(Vector3.Dot(delta, owner.VehicleRoot.forward), wrapped);
        }
        lastPosition = position; haveLast = true;
        if (Sync()) FitGround();
    }

    private void FitGround()
    {
        Transform body = owner.VehicleRoot;
        if (RashCourse.Data == null) { modelRoot.SetPositionAndRotation(body.position, body.rotation); return; }
        // Samples the course elevation under each wheel by projecting its flat offset onto the
        // track heading at the car's course distance.
        Vector3 trackForward = Quaternion.Euler(0, RashCourse.Heading(owner.GroundDistance), 0) * Vector3.forward;
        float fl = 0, fr = 0, rl = 0, rr = 0;
        for (int i = 0; i < 4; i++)
        {
            Vector3 p = V(data.parts[i + 1].pivot); p.y = 0;
            float height = RashCourse.Elevation(owner.GroundDistance + Vector3.Dot(body.rotation * p, trackForward));
            if (i == 0) fl = height; else if (i == 1) fr = height; else if (i == 2) rl = height; else rr = height;
        }
        // Slope = height difference over wheelbase (4.588) or track (2.987), halved because each
        // side sums two wheels. For example, fronts at 1.0 and rears at 0.5 give (2 - 1) * 0.5 /
        // 4.588 ≈ 0.109, which is about 6.2 degrees of pitch.
        float pitch = ((fl + fr) - (rl + rr)) * 0.5f / 4.588f;
        float roll = ((fr + rr) - (fl + rl)) * 0.5f / 2.987f;
        // Averages the four heights after removing each wheel's slope share, giving the plane's
        // height at the model origin.
        float plane = 0;
        for (int i = 0; i < 4; i++)
        {
            Vector3 p = V(data.parts[i + 1].pivot);
            plane += (i == 0 ? fl : i == 1 ? fr : i == 2 ? rl : rr) - pitch * p.z - roll * p.x;
        }
        Vector3 position = body.position; position.y = plane * 0.25f + 0.025f;
        // Pitch is negated because a positive X rotation lowers the nose. A positive Z rotation
        // raises the right side, matching a positive roll.
        modelRoot.SetPositionAndRotation(position, body.rotation * Quaternion.Euler(-Mathf.Atan(pitch) * Mathf.Rad2Deg, 0, Mathf.Atan(roll) * Mathf.Rad2Deg));
    }

    /// <summary>
    /// Returns false when the sprite should be drawn instead of the model.
    /// </summary>
    public bool Prepare(Camera camera)
    {
        if (!Sync()) return false;
        FitGround();
        float distance = Vector3.Distance(camera.transform.position, modelRoot.position);
        // Uses the near meshes and near texture within 65 units of the camera, and the far ones
        // beyond that.
        near = distance < 65;
        bool night = RashHdGrade.NightStage || RashTunnelWorld.LightsAt(modelRoot.position); bool lamps = night && RashNightTrafficLighting.Enabled;
        Color tint = shade ? shade.TintAt(modelRoot.position) : Color.white;
        for (int i = 0; i < 5; i++)
        {
            // Layers are copied every frame so the camera's culling treats the model the same way
            // as this car.
            pieces[i].gameObject.layer = gameObject.layer;
            Mesh selected = near ? nearMeshes[i] : farMeshes[i];
            if (filters[i].sharedMesh != selected) filters[i].sharedMesh = selected;
            MaterialPropertyBlock b = blocks[i];
            b.SetTexture("_MainTex", near ? nearTexture : farTexture);
            b.SetFloat("_Night", night ? 1 : 0); b.SetFloat("_Lamps", lamps ? 1 : 0); b.SetFloat("_Brake", Braking ? 1 : 0);
            // Motion blur applies only to wheels. The body always gets 0.
            b.SetFloat("_Blur", i > 0 ? BlurAmount : 0); b.SetFloat("_WheelRadius", data.parts[i].radius); b.SetColor("_Shade", tint);
            if (i == 0) { b.SetVector("_Head0", V(data.lamps[0].position)); b.SetVector("_Head1", V(data.lamps[1].position)); b.SetVector("_Tail0", V(data.lamps[2].position)); b.SetVector("_Tail1", V(data.lamps[3].position)); }
            renderers[i].SetPropertyBlock(b);
        }
        if (contactShadow) contactShadow.gameObject.layer = gameObject.layer;
        for (int i = 0; i < 4; i++)
        {
            glows[i].gameObject.layer = gameObject.layer; glows[i].enabled = lamps;
            // Head lamp auras are warm white. Tail auras are red and grow stronger while braking.
            glowBlock.SetColor("_Color", i < 2 ? new Color(1, .94f, .73f, .7f) : new Color(1, .018f, .008f, Braking ? .95f : .55f));
            glows[i].SetPropertyBlock(glowBlock);
        }
        return true;
    }

    public bool LampAnchors(out Vector3 front, out Vector3 rear, out float headWidth, out float tailWidth)
    {
        // These defaults are returned with false whenever the model is inactive.
        front = rear = Vector3.zero; headWidth = .72f; tailWidth = .8f;
        if (!ActiveModel || data == null) return false;
        front = modelRoot.TransformPoint((V(data.lamps[0].position) + V(data.lamps[1].position)) * .5f);
        rear = modelRoot.TransformPoint((V(data.lamps[2].position) + V(data.lamps[3].position)) * .5f);
        // Widths are half the spacing between each lamp pair, in model space.
        headWidth = Vector3.Distance(V(data.lamps[0].position), V(data.lamps[1].position)) * .5f;
        tailWidth = Vector3.Distance(V(data.lamps[2].position), V(data.lamps[3].position)) * .5f;
        return true;
    }
    /// <summary>
    /// Shows the sprite again so the car stays visible. Clearing haveLast stops the position jump
    /// on re-enable from counting as distance.
    /// </summary>
    private void OnDisable()
    {
        if (modelRoot) modelRoot.gameObject.SetActive(false);
        if (sprite) sprite.enabled = true;
        haveLast = false;
    }
    /// <summary>
    /// Destroys only this car's hierarchy. The shared meshes and materials live until ResetCache.
    /// </summary>
    private void OnDestroy() { if (modelRoot) Destroy(modelRoot.gameObject); }
}
