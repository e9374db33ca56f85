using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Order 500 runs this LateUpdate after scripts with a lower order, so motion, ride and lamp inputs
/// set earlier in the frame are already applied.
/// </summary>
[DefaultExecutionOrder(500)]
public sealed class FleetBike : MonoBehaviour {
    [Serializable] public sealed class Pose { public Vector3 p, s; public Quaternion q; }
    [Serializable] public sealed class Node { public string name, channel, piece; public int parent; public Vector3 center; public Pose[] samples; }
    [Serializable] public sealed class Profile { public Vector2[] points; }
    [Serializable] public sealed class Support { public Vector3[] points; }
    /// <summary>
    /// Kind 0 is a plain mesh, 1 is skinned to the drive links, 2 carries the six cable blend
    /// shapes.
    /// </summary>
    internal sealed class Surface { public Mesh mesh; public int node, kind, material; }
    internal sealed class Library {
        public readonly Surface[][] levels = new Surface[3][];
        public Library(string key, RiderAssets.Manifest rig, float scale) {
            for (int l = 0; l < levels.Length; l++) {
                TextAsset asset = Resources.Load<TextAsset>("PurchasedRider/" + key + "-fleet-" + l);
                byte[] compressed = asset.bytes; Resources.UnloadAsset(asset);
                using (BinaryReader stream = new BinaryReader(new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))) {
                    // A stream without the expected tag is rejected before any count in it is
                    // used.
                    if (stream.ReadInt32() != 0x3246534B) throw new InvalidDataException(key);
                    var surfaces = new Surface[stream.ReadInt32()];
                    for (int i = 0; i < surfaces.Length; i++) {
                        var part = new Surface { node = stream.ReadInt32(), kind = stream.ReadInt32(), material = stream.ReadInt32() };
                        int vertices = stream.ReadInt32(), triangles = stream.ReadInt32();
                        // 16-bit indices cannot address more than 65535 vertices, so larger
                        // surfaces switch to 32-bit.
                        var mesh = new Mesh { name = key + " " + rig.nodes[part.node].name + " " + l, indexFormat = vertices > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                        RiderAssets.ReadSurfaceVertices(stream, mesh, vertices, part.material < 0, scale);
                        // Checked multiplication makes an oversized triangle count throw instead
                        // of wrapping to a small read.
                        var bytes = stream.ReadBytes(checked(triangles * 4));
                        // ReadBytes returns fewer bytes at end of stream rather than throwing, so
                        // a short read is caught here.
                        if (bytes.Length != triangles * 4) throw new EndOfStreamException(key);
                        var indices = new int[triangles]; Buffer.BlockCopy(bytes, 0, indices, 0, bytes.Length);
                        mesh.SetTriangles(indices, 0, false);
                        if (part.material >= 0 && !string.IsNullOrEmpty(rig.materials[part.material].normalMap)) mesh.RecalculateTangents();
                        if (part.kind == 1) {
                            var weights = new BoneWeight[vertices];
                            // Each vertex follows exactly one drive link at full weight.
                            for (int j = 0; j < vertices; j++) weights[j] = new BoneWeight { boneIndex0 = stream.ReadInt32(), weight0 = 1 };
                            // One identity bind pose per link, matching the bones array set in
                            // Init, so link transforms apply directly to the mesh.
                            mesh.boneWeights = weights; var bind = new Matrix4x4[rig.chainPath.Length];
                            Array.Fill(bind, Matrix4x4.identity); mesh.bindposes = bind;
                        } else if (part.kind == 2) {
                            var shapes = new Vector3[6][];
                            for (int j = 0; j < shapes.Length; j++) shapes[j] = new Vector3[vertices];
                            // The stream stores all six offsets per vertex, so they are read
                            // vertex by vertex and split into per-shape arrays.
                            for (int j = 0; j < vertices; j++) for (int k = 0; k < 6; k++)
                                shapes[k][j] = new Vector3(stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle()) * scale;
                            // Frame weight 100 means SetBlendShapeWeight takes 0..100; shapes 0-3
                            // follow steering, 4 front and 5 rear compression.
                            for (int k = 0; k < 6; k++) mesh.AddBlendShapeFrame("Cable " + k, 100, shapes[k], null, null);
                        }
                        // Passing true frees the CPU copy, so the mesh is no longer readable
                        // afterwards.
                        mesh.UploadMeshData(true); part.mesh = mesh; surfaces[i] = part;
                    }
                    levels[l] = surfaces;
                }
            }
        }
    }
    internal int Detail { get; private set; } = -1;
    RiderAssets.Manifest rig; Transform[] pivots;
    Transform[] links; Vector3[] tangents; bool rideInitialized;
    float artScale;
    float phase, pitch, frontSpin, rearSpin, counterSpin, steer, front, rear, speed, rpm;
    readonly int[] wheelNodes = new int[2];
    readonly Vector3[] axlePositions = new Vector3[2];
    Camera viewCamera; Transform playerBike;
    bool player; MaterialPropertyBlock props;
    Library library;
    internal float DamageStep;
    internal Vector3 Axle(int wheel) { return axlePositions[wheel]; }
    readonly Dictionary<(int node, int kind, int material), Renderer> renderers = new Dictionary<(int, int, int), Renderer>();
    readonly List<SkinnedMeshRenderer> cables = new List<SkinnedMeshRenderer>();
    readonly List<Renderer> lamps = new List<Renderer>();
    internal FleetBikeDamage Damage { get; private set; }
    MeshRenderer heat;
    Mesh heatMesh;
    // The exhaust heat material is shared by every bike.
    static Material heatMaterial;
    /// <summary>
    /// Counts bikes holding a heat mesh; the last one destroyed releases the shared material.
    /// </summary>
    static int heatUsers;
    bool engineRunning;

    void CreateHeat() {
        if (rig.exhaustAxes == null || rig.exhaustRadii == null) return;
        var vertices = new List<Vector3>(); var uvs = new List<Vector2>();
        var triangles = new List<int>();
        const int rings = 4, sides = 8;
        const float eps = 0.004f;
        for (int j = 0; j < rig.exhaustOutlets.Length; j++) {
            var axial = rig.exhaustAxes[j];
            var side = Vector3.Cross(axial, Vector3.up).normalized;
            var vertical = Vector3.Cross(side, axial);
            float radius = rig.exhaustRadii[j] * artScale;
            int start = vertices.Count;
            for (int ring = 0; ring < rings; ring++) {
                float along = ring / (rings - 1f);
                // Each ribbon runs 0.18 along the exhaust axis and curls up by along² × 0.045,
                // reaching 0.045 at the last ring.
                var centre = rig.exhaustOutlets[j] + axial * (eps + along * 0.18f) +
                    Vector3.up * (along * along * 0.045f);
                for (int segment = 0; segment <= sides; segment++) {
                    float angle = segment / (float)sides * 2 * Mathf.PI;
                    vertices.Add(centre + (side * Mathf.Cos(angle) + vertical * Mathf.Sin(angle)) *
                        radius * (0.68f + 0.65f * along));
                    uvs.Add(new Vector2(segment / (float)sides, along));
                    // Each ring has sides + 1 vertices so the seam gets u = 1; quads join a
                    // segment to the same segment one ring back.
                    if (ring == 0 || segment == 0) continue; int a = start + ring * (sides + 1) + segment;
                    triangles.Add(a - 1); triangles.Add(a - sides - 2); triangles.Add(a);
                    triangles.Add(a); triangles.Add(a - sides - 2); triangles.Add(a - sides - 1);
                }
            }
        }
        var shader = Resources.Load<Shader>("PurchasedRider/ExhaustHeat"); if (!shader) return;
        if (!heatMaterial) heatMaterial = new Material(shader);
        // Counted only once the shader loads, matching OnDestroy, which skips bikes without a heat
        // mesh.
        heatUsers++;
        var node = new GameObject("Exhaust heat");
        node.transform.SetParent(transform, false);
        heatMesh = new Mesh { name = "Exhaust heat ribbons" };
        heatMesh.SetVertices(vertices);
        heatMesh.SetUVs(0, uvs);
        heatMesh.SetTriangles(triangles, 0);
        node.AddComponent<MeshFilter>().sharedMesh = heatMesh;
        heat = node.AddComponent<MeshRenderer>();
        heat.sharedMaterial = heatMaterial;
        heat.shadowCastingMode = ShadowCastingMode.Off; heat.receiveShadows = false;
        heat.enabled = false;
    }

    void OnDestroy() {
        if (!heatMesh) return;
        Destroy(heatMesh);
        if (--heatUsers == 0 && heatMaterial) Destroy(heatMaterial);
    }

    internal void Init(RiderAssets assets, int id, Transform parent, bool isPlayer) {
        props = new MaterialPropertyBlock();
        transform.SetParent(parent, false); player = isPlayer;
        var visual = assets.Visual(id);
        rig = visual.Fit; artScale = RiderAssets.BikeArtScale(id);
        library = assets.LoadFleet(id);
        // Node 0 is the bike itself; each parent index must be lower than its child's, since the
        // parent pivot has to exist already.
        pivots = new Transform[rig.nodes.Length]; pivots[0] = transform;
        for (int i = 1; i < pivots.Length; i++) {
            var node = rig.nodes[i]; pivots[i] = new GameObject(node.name).transform;
            pivots[i].SetParent(pivots[node.parent], false);
        }
        wheelNodes[0] = Array.FindIndex(rig.nodes, n => n.channel == "FrontWheel");
        wheelNodes[1] = Array.FindIndex(rig.nodes, n => n.channel == "RearWheel");
        SetRide(0f, 0f, 0f);

        int segments = rig.chainPath.Length;
        links = new Transform[segments]; tangents = new Vector3[segments];
        int drive = Array.FindIndex(rig.nodes, n => n.name == "KS Chain Line");
        for (int i = 0; i < segments; i++) {
            links[i] = new GameObject("Drive link " + i).transform;
            links[i].SetParent(pivots[drive], false);
            // Central difference over both neighbours, wrapping because the chain path is a closed
            // loop.
            tangents[i] = (rig.chainPath[(i + 1) % segments] -
                rig.chainPath[(i + segments - 1) % segments]).normalized;
            // Pitch is the mean link spacing: a 1.2 m loop of 100 points gives 0.012 m.
            pitch += Vector3.Distance(rig.chainPath[i], rig.chainPath[(i + 1) % segments]) / segments;
        }
        foreach (var level in library.levels)
            foreach (var part in level) {
                var key = (part.node, part.kind, part.material);
                // Surfaces sharing node, kind and material across levels share one renderer;
                // SetDetail swaps its mesh.
                if (renderers.ContainsKey(key)) continue;
                var paint = part.material < 0 ? null : rig.materials[part.material];
                var node = new GameObject(paint?.name ?? "KICKSTAND chassis hardware");
                node.transform.SetParent(pivots[part.node], false);
                Renderer renderer;
                if (part.kind == 0) { node.AddComponent<MeshFilter>(); renderer = node.AddComponent<MeshRenderer>(); }
                else {
                    var skin = node.AddComponent<SkinnedMeshRenderer>();
                    if (part.kind == 1) { skin.bones = links; skin.rootBone = pivots[part.node]; }
                    else cables.Add(skin);
                    renderer = skin;
                }
                renderer.sharedMaterial = paint == null ? assets.Paints["KICKSTAND chassis hardware"] :
                    paint.opacity < 0.99f && paint.name.IndexOf("screen", StringComparison.OrdinalIgnoreCase) >= 0 ?
                    assets.Windscreen : assets.Paints[paint.name];
                if (renderer.sharedMaterial.HasProperty("_VisibleLamp") && renderer.sharedMaterial.GetFloat("_VisibleLamp") > 0) lamps.Add(renderer);
                renderers.Add(key, renderer);
            }
        if (isPlayer) PrepareDamage();
        CreateHeat();
        SetDetail(isPlayer ? 0 : 1);
    }

    void PrepareDamage() {
        Damage = new FleetBikeDamage();
        var seen = new HashSet<Renderer>();
        foreach (var level in library.levels)
            for (int i = 0; i < level.Length; i++) {
                var part = level[i];
                var nd = rig.nodes[part.node];
                // A bike registers every surface only as the player at level 0; otherwise only
                // Breakaway surfaces.
                if ((!player || level != library.levels[0]) && nd.channel != "Breakaway") continue;
                var renderer = renderers[(part.node, part.kind, part.material)];
                if (!seen.Add(renderer)) continue;
                string paint = part.material < 0 ? "" : rig.materials[part.material].name;
                // Only the text after " | " is passed on, so "Tank | Blue" registers as "Blue".
                int gap = paint.IndexOf(" | ", StringComparison.Ordinal);
                // Wreck supports are indexed by surface position within level 0.
                Vector3[] stowed = level == library.levels[0] && rig.wreckSupports != null ?
                    rig.wreckSupports[i].points : null;
                Damage.Register(renderer, nd, gap < 0 ? paint : paint.Substring(gap + 3),
                    part.mesh.bounds, stowed, artScale);
            }
    }

    internal void ContactDamage(int mask, Vector2 at, float roadSpeed, float dt) {
        DamageStep = dt;
        // Non-player bikes build damage data lazily on their first real contact.
        if (mask != 0 && Damage == null) PrepareDamage();
        Damage?.Contacts(mask, at, roadSpeed);
    }
    internal void SetDetail(int lod) {
        // Detail starts at -1, so the first call always applies a level.
        if (Detail == lod) return;
        foreach (var renderer in renderers.Values) renderer.enabled = false;
        foreach (var part in library.levels[lod]) {
            var renderer = renderers[(part.node, part.kind, part.material)];
            if (renderer is SkinnedMeshRenderer skin) {
                skin.sharedMesh = part.mesh;
                var bounds = part.mesh.bounds; bounds.Expand(0.35f);
                // Cable blends can place positions outside the base surface.
                skin.localBounds = bounds;
            } else renderer.GetComponent<MeshFilter>().sharedMesh = part.mesh;
            renderer.enabled = true;
        }
        Detail = lod;
    }

    internal void SetView(Camera camera, Transform racePlayer = null) {
        viewCamera = camera; playerBike = racePlayer;
    }

    internal void SetMotion(float frontAngle, float rearAngle, float metres, float mph, float rpm01, float topMph) {
        frontSpin = Mathf.Repeat(frontSpin + frontAngle, 360); rearSpin = Mathf.Repeat(rearSpin + rearAngle, 360);
        // The counter sprocket turns by the rear angle times the radius ratio: rear 0.1, front
        // 0.05 turns it twice as far.
        counterSpin = Mathf.Repeat(counterSpin + rearAngle * rig.rearPitchRadius / Mathf.Max(0.001f, rig.frontPitchRadius), 360);
        // Phase is measured in links: 0.06 m at a 0.012 m pitch advances 5 links, wrapping at the
        // link count.
        phase = Mathf.Repeat(phase + metres * rig.chainDirection / Mathf.Max(0.001f, pitch), links.Length);
        // Normalising against at least 20 mph keeps low top speeds from pinning the gauge.
        speed = Mathf.Clamp01(Mathf.Abs(mph) / Mathf.Max(20, topMph));
        rpm = Mathf.Clamp01(rpm01);
    }

    internal void SetRide(float steer01, float front01, float rear01) {
        steer01 = Mathf.Clamp(steer01, -1, 1);
        front01 = Mathf.Clamp01(front01); rear01 = Mathf.Clamp01(rear01);
        // rideInitialized forces the first call through even when all inputs are zero.
        if (rideInitialized && steer == steer01 && front == front01 && rear == rear01) return;
        steer = steer01; front = front01; rear = rear01; rideInitialized = true;
        for (int i = 1; i < pivots.Length; i++) {
            var c = rig.nodes[i].channel;
            if (c == "Steer") SamplePivot(i, .5f + .5f * steer);
            else if (c == "FrontCompression") SamplePivot(i, front);
            else if (c == "RearCompression") SamplePivot(i, rear);
        }
        for (int i = 0; i < 2; i++) {
            int n = wheelNodes[i];
            axlePositions[i] = transform.InverseTransformPoint(
                pivots[n].parent.TransformPoint(rig.nodes[n].center * artScale));
        }
    }
    /// <summary>
    /// Expects three samples at u = 0, 0.5 and 1; u = 0.75 blends samples 1 and 2 halfway, and u =
    /// 1 lands exactly on sample 2.
    /// </summary>
    void SamplePivot(int i, float u) {
        var node = rig.nodes[i]; var center = node.center * artScale;
        float f = u * 2f;
        int a = f < 1 ? 0 : 1; f -= a;
        var A = node.samples[a]; var B = node.samples[a + 1];
        var q = Quaternion.Slerp(A.q, B.q, f);
        var s = Vector3.Lerp(A.s, B.s, f);
        var c = Vector3.Lerp(A.q * Vector3.Scale(A.s, center) + A.p * artScale,
            B.q * Vector3.Scale(B.s, center) + B.p * artScale, f);
        // Offsetting by the rotated centre makes the pivot turn and scale about its centre point.
        pivots[i].SetLocalPositionAndRotation(c - q * Vector3.Scale(s, center), q);
        pivots[i].localScale = s;
    }

    void LateUpdate() {
        if (rig == null) return;
        // The player's bike keeps the detail set in Init and never switches.
        if (!player) {
            if (!viewCamera) viewCamera = Camera.main;
            if (viewCamera) {
                float roadScale = Mathf.Max(.001f, transform.lossyScale.x);
                // Entry and exit radii differ so a bike near a boundary does not flicker: level 0
                // holds to 10 m but is entered only inside 8 m.
                float full = (Detail == 0 ? 10f : 8f) * roadScale;
                float far = (Detail == 2 ? 26f : 32f) * roadScale;
                float distance = (viewCamera.transform.position - transform.position).sqrMagnitude;
                // Any bike near the race player's bike stays at full detail wherever the camera
                // is.
                bool nearRider = playerBike && (playerBike.position - transform.position).sqrMagnitude < full * full;
                SetDetail(nearRider || distance < full * full ? 0 : distance < far * far ? 1 : 2);
            }
        }
        for (int i = 1; i < pivots.Length; i++) {
            var node = rig.nodes[i]; var c = node.center * artScale;
            // Breakaway nodes are posed by the damage code.
            if (node.channel == "Breakaway") continue;
            // Nodes without samples spin about local x; any that are not a wheel turn with the
            // counter sprocket.
            if (node.samples == null || node.samples.Length == 0) {
                var rotation = Quaternion.AngleAxis(
                    node.channel == "FrontWheel" ? frontSpin :
                    node.channel == "RearWheel" ? rearSpin : counterSpin, Vector3.right);
                pivots[i].SetLocalPositionAndRotation(c - rotation * c, rotation);
            }
            else if (node.channel == "RPM") SamplePivot(i, rpm);
            else if (node.channel == "Speed") SamplePivot(i, speed);
        }
        Damage?.Step(DamageStep);
        if (heat) heat.enabled = engineRunning && (Damage == null || !Damage.Destroyed) && Detail == 0;
        // The farthest level skips cable and chain animation.
        if (Detail == 2) return;
        foreach (var skin in cables) if (skin.enabled) {
            for (int j = 0; j < 4; j++) {
                // Shape targets are -1, -0.5, 0.5 and 1 with a 0.5 half-width: steer -0.75 gives
                // shapes 0 and 1 at 50 each, and steer 0 leaves all at zero.
                float signed = j < 2 ? -1 + .5f * j : .5f * (j - 1);
                skin.SetBlendShapeWeight(j, 100 * Mathf.Clamp01(1 - 2 * Mathf.Abs(steer - signed)));
            }
            skin.SetBlendShapeWeight(4, 100 * front); skin.SetBlendShapeWeight(5, 100 * rear);
        }
        int q = (int)phase; float f = phase - q;
        int n = links.Length;
        for (int i = 0; i < n; i++) {
            // Link i takes the place of the path point q links ahead, blended by f toward the next
            // point.
            int a = (i + q) % n, b = (a + 1) % n;
            var p = Vector3.Lerp(rig.chainPath[a], rig.chainPath[b], f);
            var t = Vector3.Lerp(tangents[a], tangents[b], f);
            var rotation = Quaternion.AngleAxis(Vector3.SignedAngle(tangents[i], t, Vector3.right), Vector3.right);
            // Rotation is about local x only, so the chain path is taken to lie in a plane across
            // x; the offset puts the link's rest point on p.
            links[i].SetLocalPositionAndRotation(p - rotation * rig.chainPath[i], rotation);
        }
    }

    internal void Dress(Color coat) {
        foreach (var renderer in renderers.Values) {
            // Reading the block first keeps properties set by the other calls, since one block is
            // reused for every renderer.
            renderer.GetPropertyBlock(props);
            props.SetFloat("_BikeSurface", 1);
            props.SetVector("_RacePaint", coat);
            renderer.SetPropertyBlock(props);
        }
    }
    internal void Shade(Color shade) {
        foreach (var renderer in renderers.Values) {
            renderer.GetPropertyBlock(props);
            props.SetColor("_Shade", shade);
            renderer.SetPropertyBlock(props);
        }
    }
    internal void Lamps(Vector4 levels) {
        // The first lamp level also marks the engine as running, which shows the exhaust heat at
        // full detail.
        bool lit = levels.x > 0;
        engineRunning = lit;
        foreach (var renderer in lamps) {
            renderer.GetPropertyBlock(props);
            props.SetVector("_PerroLamps", levels);
            renderer.SetPropertyBlock(props);
        }
    }
}
