using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

internal sealed class RiderRagdoll
{
    internal const float RiderMassKg = 74.84274f;
    [Serializable] internal sealed class Rig { public Bone[] bones; public Vector3 neckPivot; }
    [Serializable] internal sealed class Bone { public string name; public int parent; public Vector3 head, tail; public float radius, mass; public bool hinge; }
    private struct SuitOffset { public int vertex, a, b, c; public Vector3 local; }

    private readonly RiderCrashPool pool;
    private readonly RiderCrashPool.Parts prepared;
    private bool disposed;
    private readonly GameObject root;
    private readonly Rigidbody[] bodies;
    private readonly Collider[] colliders;
    private readonly Pose[] seated;
    private readonly Vector3[] directions;
    private readonly float[] lengths;
    private readonly List<Mesh> meshes;
    internal void SetRemountSuit(float weight)
    {
        // The blend shape is built once per mesh on first nonzero weight. Its index is the shape
        // count before adding. A vertex count mismatch returns without adding it, so later calls
        // try again.
        if (remountSuitShape < 0)
        {
            if (weight <= 0f) return;
            Mesh mesh = bodySkin.sharedMesh;
            // Offsets are static and read from the asset once, then shared by every ragdoll.
            if (remountSuitOffsets == null)
            {
                using (BinaryReader reader = RiderAssets.Open("remount-suit"))
                {
                    remountSuitVertexCount = reader.ReadInt32();
                    SuitOffset[] offsets = new SuitOffset[reader.ReadInt32()];
                    for (int i = 0; i < offsets.Length; i++)
                        offsets[i] = new SuitOffset
                        {
                            vertex = reader.ReadUInt16(), a = reader.ReadUInt16(), b = reader.ReadUInt16(), c = reader.ReadUInt16(),
                            local = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
                        };
                    remountSuitOffsets = offsets;
                }
            }
            if (mesh.vertexCount != remountSuitVertexCount) return;
            Vector3[] points = mesh.vertices;
            Vector3[] delta = new Vector3[points.Length];
            foreach (SuitOffset item in remountSuitOffsets)
            {
                // Local frame from triangle a, b, c: x along a→b, z normal to the triangle, y
                // completing it. A collinear triangle leaves that vertex's offset at zero.
                Vector3 edge = (points[item.b] - points[item.a]).normalized;
                Vector3 normal = Vector3.Cross(edge, points[item.c] - points[item.a]).normalized;
                if (normal != Vector3.zero)
                    delta[item.vertex] = edge * item.local.x + Vector3.Cross(normal, edge) * item.local.y + normal * item.local.z;
            }
            remountSuitShape = mesh.blendShapeCount;
            // Full frame weight is 100, so weights of 0..1 map onto 0..100.
            mesh.AddBlendShapeFrame("Remount leathers", 100f, delta, null, null);
        }
        bodySkin.SetBlendShapeWeight(remountSuitShape, weight * 100f);
    }
    internal bool IsFaceUp(Quaternion chestRotation)
    {
        // Seated chest rotation is removed first, so the test uses the chest's own seated forward.
        // Exactly sideways counts as face up.
        return Vector3.Dot(chestRotation * Quaternion.Inverse(seated[(int)RiderAssets.Part.Chest].rotation) * Vector3.forward, Vector3.up) >= 0f;
    }
    private SkinnedMeshRenderer bodySkin;
    private int remountSuitShape = -1;
    private static SuitOffset[] remountSuitOffsets;
    private static int remountSuitVertexCount;
    private readonly Transform carriedProp;
    private readonly int carriedBone;
    private readonly int[] backAnchors;
    private readonly Pose restedBack;
    private MeshRenderer runRenderer;
    private Mesh runMesh;
    private Mesh transitionMesh;
    private Vector3[] runPoints;
    private readonly RiderRecoveryTangents recoveryTangents;
    private BoneWeight[] landingWeights;
    private Pose[] clipStart, landed;
    private Matrix4x4[] landingCorrection;
    private Vector3[] landingResidual;
    private readonly List<Vector3> transitionPoints = new List<Vector3>();
    private Vector3[] pickupFrom;
    private Vector3[] motionTransition;
    private Quaternion pickupHeading;
    private Vector3 pickupCenterWorld;
    private readonly BoneWeight[] bodyWeights;
    private readonly List<Renderer> trackRenderers = new List<Renderer>();
    private readonly MaterialPropertyBlock trackLighting = new MaterialPropertyBlock();
    private readonly List<Vector3>[] bootSoles;
    private readonly Vector3 neckPivot;

    /// <summary>
    /// Turns the view's rider into a ragdoll in the view's crash pose. A prepared rig is taken from
    /// pool and handed back by Destroy; without one the rig is built here. Chain flights (long,
    /// fast throws) get continuous collision. fallingPose, in world space, carries on an earlier
    /// fall instead of starting from the bike.
    /// </summary>
    internal RiderRagdoll(RiderAssets assets, RiderView view, Vector3 velocity, Vector3 shoulderImpulse,
        Vector3 angularVelocity, Collider[] vehicleContact, float scale, bool chain, Pose[] fallingPose = null,
        RiderCrashPool pool = null)
    {
        using RashPerformanceAudit.Scope audit = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RagdollSetup);
        this.pool = pool;
        prepared = pool?.Take();
        root = prepared != null ? prepared.Root : new GameObject("Crash rider");
        // The rig stands where the view stands, so its local space is the view's bike space.
        root.transform.SetPositionAndRotation(view.Root.position, view.Root.rotation);
        root.transform.localScale = Vector3.one * scale;
        Bone[] bones = assets.Skeleton.bones;
        int count = bones.Length;
        meshes = new List<Mesh>();
        bodies = new Rigidbody[count];
        colliders = new Collider[count];
        seated = new Pose[count];
        directions = new Vector3[count];
        lengths = new float[count];
        recoveryTangents = assets.RecoveryTangents;
        neckPivot = view.CrashPoint((int)RiderAssets.Part.Head, assets.Skeleton.neckPivot);
        float rigMass = 0f;
        foreach (Bone bone in bones) rigMass += bone.mass;
        for (int i = 0; i < count; i++)
        {
            Bone bone = bones[i];
            // Each body has its origin at its bone's head and its local y along the bone.
            Vector3 head = view.CrashPoint(i, bone.head), tail = view.CrashPoint(i, bone.tail);
            Vector3 rest = (bone.tail - bone.head).normalized;
            Vector3 across = Vector3.Cross(rest, Mathf.Abs(rest.x) < 0.9f ? Vector3.right : Vector3.forward).normalized;
            lengths[i] = Vector3.Distance(head, tail);
            directions[i] = lengths[i] > 1e-5f ? (tail - head) / lengths[i] : Vector3.up;
            Vector3 facing = Vector3.ProjectOnPlane(view.CrashPoint(i, bone.head + across * 0.05f) - head, directions[i]);
            seated[i] = new Pose(head, Quaternion.LookRotation(facing, directions[i]));
            Rigidbody body = prepared != null ? prepared.Bodies[i] : new GameObject(bone.name).AddComponent<Rigidbody>();
            CapsuleCollider capsule = prepared != null ? prepared.Capsules[i] : body.gameObject.AddComponent<CapsuleCollider>();
            body.transform.SetParent(root.transform, false);
            body.transform.SetLocalPositionAndRotation(seated[i].position, seated[i].rotation);
            // The rider's mass is shared out in the rig's proportions. A reused rig is reset from
            // the last crash's kinematic, settled state.
            body.mass = rigMass > 0f ? RiderMassKg * bone.mass / rigMass : 1f;
            body.isKinematic = false;
            body.linearDamping = 0f;
            body.angularDamping = 0.05f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = chain ? CollisionDetectionMode.ContinuousDynamic : CollisionDetectionMode.Continuous;
            capsule.direction = 1;
            capsule.radius = bone.radius;
            capsule.height = lengths[i] + 2f * bone.radius;
            capsule.center = new Vector3(0f, lengths[i] * 0.5f, 0f);
            capsule.enabled = true;
            bodies[i] = body;
            colliders[i] = capsule;
        }
        for (int i = 0; i < count; i++)
            if (bones[i].parent >= 0) Connect(i, bones[i], Vector3.Angle(directions[bones[i].parent], directions[i]));

        // The skinned meshes start from the view's crash vertices, bound to the seated bodies.
        Matrix4x4[] bind = new Matrix4x4[count];
        Transform[] skeleton = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            bind[i] = Matrix4x4.TRS(seated[i].position, seated[i].rotation, Vector3.one).inverse;
            skeleton[i] = bodies[i].transform;
        }
        for (int m = 0; m < assets.Models.Count; m++)
        {
            RiderAssets.Geometry geometry = assets.Models[m];
            if (geometry.Weights == null) continue;
            SkinnedMeshRenderer skin = prepared?.Skins[m];
            if (!skin)
            {
                GameObject part = new GameObject(geometry.Info.name);
                part.transform.SetParent(root.transform, false);
                skin = part.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = UnityEngine.Object.Instantiate(geometry.Mesh);
                meshes.Add(skin.sharedMesh);
            }
            Mesh mesh = skin.sharedMesh;
            Vector3[] points = view.CrashVertices(m);
            mesh.vertices = points;
            mesh.boneWeights = geometry.Weights;
            mesh.bindposes = bind;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            skin.bones = skeleton;
            skin.rootBone = bodies[(int)RiderAssets.Part.Pelvis].transform;
            skin.sharedMaterials = view.RiderMaterials(m);
            view.CopyPaint(m, skin);
            skin.enabled = true;
            trackRenderers.Add(skin);
            if (geometry.Info.name != "UDC rider mesh") continue;
            recoveryTangents.Apply(mesh, points);
            bodySkin = skin;
            bodyWeights = geometry.Weights;
        }

        Vector3[] seatedPoints = bodySkin.sharedMesh.vertices;
        bootSoles = new List<Vector3>[count];
        foreach (int boot in new[] { (int)RiderAssets.Part.BootLeft, (int)RiderAssets.Part.BootRight })
        {
            // Boot vertices in the boot body's own frame, as RiderMount keeps its soles.
            bootSoles[boot] = new List<Vector3>();
            Quaternion inverse = Quaternion.Inverse(seated[boot].rotation);
            for (int v = 0; v < seatedPoints.Length; v++)
                if (bodyWeights[v].boneIndex0 == boot && bodyWeights[v].weight0 > 0.95f)
                    bootSoles[boot].Add(inverse * (seatedPoints[v] - seated[boot].position));
        }
        // The back frame runs up from the lower back to between the shoulder blades.
        Vector3 behind = Vector3.back * 0.1f;
        backAnchors = new[]
        {
            BackVertex(seatedPoints, seated[(int)RiderAssets.Part.UpperArmLeft].position + behind),
            BackVertex(seatedPoints, seated[(int)RiderAssets.Part.UpperArmRight].position + behind),
            BackVertex(seatedPoints, seated[(int)RiderAssets.Part.Pelvis].position + behind)
        };
        restedBack = BackPose(seatedPoints);
        if (RashCombat.UsesBeltHolder(view.CarriedWeapon))
        {
            // The belt club stays on the rider, stowed as the view wears it and carried by the
            // pelvis.
            GameObject prop = new GameObject("Carried belt club");
            prop.transform.SetParent(root.transform, false);
            RiderBeltClub club = new RiderBeltClub(assets, prop.transform);
            club.Equip(view.CarriedWeapon);
            view.PlaceStowedClub(club);
            trackRenderers.AddRange(prop.GetComponentsInChildren<Renderer>());
            carriedProp = prop.transform;
            carriedBone = (int)RiderAssets.Part.Pelvis;
            RestoreCarriedProp();
        }

        if (fallingPose != null)
            for (int i = 0; i < count; i++) bodies[i].transform.SetPositionAndRotation(fallingPose[i].position, fallingPose[i].rotation);
        if (vehicleContact != null) ClearVehicle(colliders, vehicleContact, 0.5f * scale);
        root.SetActive(true);
        foreach (Rigidbody body in bodies)
        {
            body.linearVelocity = velocity;
            body.angularVelocity = angularVelocity;
        }
        // The shoulder push lands across the top of the chest, so it turns the body as it throws it.
        Vector3 shoulders = (bodies[(int)RiderAssets.Part.UpperArmLeft].position + bodies[(int)RiderAssets.Part.UpperArmRight].position) * 0.5f;
        bodies[(int)RiderAssets.Part.Chest].AddForceAtPosition(shoulderImpulse, shoulders, ForceMode.VelocityChange);
    }

    /// <summary>
    /// How far the boot's lowest sole point lies along roadNormal from the boot's joint, with the
    /// boot turned to bootRotation. Zero without sole points.
    /// </summary>
    internal float SoleOffset(int bootBone, Quaternion bootRotation, Vector3 roadNormal)
    {
        float lowest = float.PositiveInfinity;
        foreach (Vector3 point in bootSoles[bootBone]) lowest = Mathf.Min(lowest, Vector3.Dot(roadNormal, bootRotation * point));
        return lowest < float.PositiveInfinity ? lowest : 0f;
    }
    /// <summary>
    /// Rigidbody position. PosedPelvis below reads the transform instead, which reflects poses set
    /// directly.
    /// </summary>
    internal Vector3 Position => bodies[(int)RiderAssets.Part.Pelvis].position;
    internal Vector3 PosedPelvis => bodies[(int)RiderAssets.Part.Pelvis].transform.position;
    internal bool Settled
    {
        get
        {
            foreach (Rigidbody body in bodies)
                if (body.linearVelocity.sqrMagnitude > 0.12f || body.angularVelocity.sqrMagnitude > 0.8f) return false;
            return true;
        }
    }
    internal Pose[] Seated => seated;
    internal Vector3 Direction(int index) => directions[index];
    internal float Length(int index) => lengths[index];
    private void ClearVehicle(Collider[] bodyColliders, Collider[] vehicle, float maxCorrection)
    {
        Vector3 best = Vector3.zero;
        foreach (Collider body in bodyColliders)
            foreach (Collider bike in vehicle)
                if (Physics.ComputePenetration(body, body.transform.position, body.transform.rotation,
                    bike, bike.transform.position, bike.transform.rotation, out Vector3 direction, out float distance)
                    && distance > best.magnitude)
                    best = direction * distance;
        // Only the single deepest penetration is resolved, capped at maxCorrection, as one move of
        // the root.
        root.transform.position += Vector3.ClampMagnitude(best, maxCorrection);
    }

    internal void LiftAboveGround(float surfaceY)
    {
        float lowest = float.PositiveInfinity;
        foreach (Collider collider in colliders) lowest = Mathf.Min(lowest, collider.bounds.min.y);
        // Keeps 0.015 clearance. With surfaceY 2.0 and lowest 1.99, every body rises 0.025.
        float shortfall = Mathf.Max(0f, surfaceY + 0.015f - lowest);
        foreach (Rigidbody body in bodies)
        {
            body.position += Vector3.up * shortfall;
            Vector3 velocity = body.linearVelocity;
            // Downward speed is dropped so the lift is not undone next step. Upward speed is kept.
            if (velocity.y < 0f) { velocity.y = 0f; body.linearVelocity = velocity; }
        }
    }
    internal bool Grounded(Collider ground)
    {
        if (!ground) return false;
        // While the pelvis or chest is still moving vertically this fast, the rider is treated as
        // bouncing, not grounded, whatever the rays hit.
        if (Mathf.Abs(bodies[(int)RiderAssets.Part.Pelvis].linearVelocity.y) >= 1.2f ||
            Mathf.Abs(bodies[(int)RiderAssets.Part.Chest].linearVelocity.y) >= 1.5f) return false;
        int limbsTouching = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            Bounds volume = colliders[i].bounds;
            bool touches = ground.Raycast(new Ray(volume.center, Vector3.down), out _, volume.extents.y + 0.055f);
            // The first two colliders count as ground contact on their own. Any later collider
            // counts only once a second one also touches: the first touching limb is skipped, and
            // the second returns true.
            if (i >= 2 && touches && ++limbsTouching < 2) continue;
            if (touches) return true;
        }
        return false;
    }
    internal bool StableForRecovery => bodies[(int)RiderAssets.Part.Pelvis].linearVelocity.sqrMagnitude < 1.5f * 1.5f &&
                                      bodies[(int)RiderAssets.Part.Chest].linearVelocity.sqrMagnitude < 1.5f * 1.5f &&
        bodies[(int)RiderAssets.Part.Chest].angularVelocity.sqrMagnitude < 8f;
    internal void BlendTrackRecovery(Pose[] start, float weight)
    {
        for (int i = 0; i < bodies.Length; i++)
        {
            Transform body = bodies[i].transform;
            // Weight 0 gives start, weight 1 keeps the current transform.
            body.SetPositionAndRotation(Vector3.Lerp(start[i].position, body.position, weight),
                                        Quaternion.Slerp(start[i].rotation, body.rotation, weight));
        }
    }
    internal void CarryLaunchMomentum(Vector3 direction, float speed, float maxChange)
    {
        float along = Vector3.Dot(bodies[(int)RiderAssets.Part.Pelvis].linearVelocity, direction);
        // Only tops up speed along direction, never slows. With speed 10, 7 already along it and
        // maxChange 2, it adds 2.
        float add = Mathf.Clamp(speed - along, 0f, maxChange);
        foreach (Rigidbody body in bodies) body.linearVelocity += direction * add;
    }
    internal void DampCrash(float horizontalLimit, float upwardLimit, bool settling)
    {
        foreach (Rigidbody body in bodies)
        {
            Vector3 velocity = body.linearVelocity;
            Vector3 horizontal = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(velocity, Vector3.up), horizontalLimit);
            // Horizontal speed is capped in size. Vertical speed is capped only upwards, so
            // falling is untouched.
            body.linearVelocity = horizontal + Vector3.up * Mathf.Min(velocity.y, upwardLimit);
            // Damping is raised here and never lowered in this class.
            if (settling) { body.linearDamping = 3.5f; body.angularDamping = 5.5f; }
        }
    }
    internal Pose[] CurrentWorldPose()
    {
        Pose[] pose = new Pose[bodies.Length];
        for (int i = 0; i < pose.Length; i++)
            pose[i] = new Pose(bodies[i].transform.position, bodies[i].transform.rotation);
        if (!runRenderer || !runRenderer.enabled) return pose;

        // The vertices copy and the per-bone scans cost bones × vertices on every call while the
        // recovery mesh is shown.
        Vector3[] source = bodySkin.sharedMesh.vertices;
        for (int bone = 0; bone < pose.Length; bone++)
        {
            int start = -1, end = -1, spread = -1;
            float chord = 0f, area = 0f;
            // For each bone, use only vertices it dominates (weight0 >= 0.65). Start is the first
            // such vertex, end the farthest one from start, and spread the one farthest off that
            // axis. Bones with no such vertices, or with a degenerate triangle, keep the physics
            // pose.
            for (int v = 0; v < source.Length; v++)
            {
                if (bodyWeights[v].boneIndex0 != bone || bodyWeights[v].weight0 < 0.65f) continue;
                if (start < 0) start = v;
                float distance = (source[v] - source[start]).sqrMagnitude;
                if (distance <= chord) continue;
                chord = distance;
                end = v;
            }
            if (end < 0) continue;
            Vector3 sourceAxis = source[end] - source[start];
            for (int v = 0; v < source.Length; v++)
            {
                if (bodyWeights[v].boneIndex0 != bone || bodyWeights[v].weight0 < 0.65f) continue;
                float width = Vector3.Cross(sourceAxis, source[v] - source[start]).sqrMagnitude;
                if (width <= area) continue;
                area = width;
                spread = v;
            }
            if (spread < 0 || area < 1e-12f) continue;
            Vector3 current = runPoints[end] - runPoints[start];
            Vector3 currentPlane = Vector3.Cross(current, runPoints[spread] - runPoints[start]);
            if (currentPlane.sqrMagnitude < 1e-12f) continue;
            // Rotation carrying the rest triangle (start, end, spread) onto the same triangle in
            // the recovery mesh. It is then applied to the seated bone pose about the start
            // vertex.
            Quaternion deformation = Quaternion.LookRotation(current, currentPlane)
                * Quaternion.Inverse(Quaternion.LookRotation(sourceAxis, Vector3.Cross(sourceAxis, source[spread] - source[start])));
            pose[bone] = new Pose(
                root.transform.TransformPoint(runPoints[start] + deformation * (seated[bone].position - source[start])),
                root.transform.rotation * deformation * seated[bone].rotation);
        }
        return pose;
    }
    internal Pose[] TakeControl()
    {
        Pose[] pose = new Pose[bodies.Length];
        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody body = bodies[i];
            pose[i] = new Pose(body.transform.position, body.transform.rotation);
            // Interpolation is turned off before going kinematic, and the captured pose is written
            // back, so the transform keeps the pose just read and no interpolated one.
            body.interpolation = RigidbodyInterpolation.None;
            body.isKinematic = true;
            body.transform.SetPositionAndRotation(pose[i].position, pose[i].rotation);
            body.GetComponent<Collider>().enabled = false;
            ConfigurableJoint joint = body.GetComponent<ConfigurableJoint>();
            // The pooled slot is cleared so Connect adds a new joint. The destroyed one is not
            // reused.
            if (joint) { UnityEngine.Object.Destroy(joint); if (prepared != null) prepared.Joints[i] = null; }
        }
        return pose;
    }
    internal void Apply(Pose[] pose)
    {
        for (int i = 0; i < bodies.Length; i++) bodies[i].transform.SetPositionAndRotation(pose[i].position, pose[i].rotation);
    }
    internal void PlaceTrackPose(Pose[] pose, Vector3 origin, Quaternion rotation, float scale)
    {
        root.transform.SetPositionAndRotation(origin, rotation);
        root.transform.localScale = Vector3.one * scale;
        for (int i = 0; i < pose.Length; i++)
            bodies[i].transform.SetLocalPositionAndRotation(pose[i].position, pose[i].rotation);
    }
    internal void ShowTrackPose(bool visible) => root.SetActive(visible);
    internal void LightTrackPose(Color shade)
    {
        using (RashPerformanceAudit.Scope _ = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RecoveryTint))
        {
            foreach (Renderer renderer in trackRenderers)
            {
                renderer.GetPropertyBlock(trackLighting);
                trackLighting.SetColor("_Shade", shade);
                renderer.SetPropertyBlock(trackLighting);
            }
        }
    }
    private static Vector3 RecoveryLean(float stride)
    {
        if (stride <= 0f || stride >= 1f) return Vector3.zero;
        bool rightLead = stride < 0.5f;
        // Each half of the stride is rescaled to 0..1. The envelope is a parabola peaking at 1
        // mid-half and is squared. At stride 0.25 the full (8, 0, 7) degrees apply. At 0.125 the
        // factor is 0.75² = 0.5625, giving about (4.5, 0, 3.9).
        float amount = rightLead ? stride * 2f : stride * 2f - 1f;
        float envelope = 4f * amount * (1f - amount);
        Vector3 bias = rightLead ? new Vector3(8f, 0f, 7f) : new Vector3(3f, 0f, -4f);
        return bias * (envelope * envelope);
    }
    internal void ShowMotion(RiderRecoveryClip clip, int sample, int next, float t, Vector3 origin, Quaternion heading,
                             float weight, bool blendFromLanding = false, float jogBlend = 1f, float recoveryStride = -1f)
    {
        if (weight <= 0f)
        {
            if (runRenderer) { runRenderer.enabled = false; bodySkin.enabled = true; }
            RestoreCarriedProp();
            return;
        }
        EnsureMotionMesh(clip.VertexCount);
        Matrix4x4 toRider = Matrix4x4.TRS(
            root.transform.InverseTransformPoint(origin),
            Quaternion.Inverse(root.transform.rotation) * heading, Vector3.one);
        Vector3[] source = clip.Vertices(sample);
        Vector3[] target = clip.Vertices(next);
        bool zipperring = weight < 0.999f;
        // The skinned body is baked each frame before it is hidden at the end of this method, so
        // the zipper start follows it.
        if (zipperring && !blendFromLanding) BakeTransitionInRiderSpace();
        if (zipperring && blendFromLanding) UpdateLandingCorrection(weight);
        bool driveLean = recoveryStride > 0f && recoveryStride < 1f;
        Vector3 hip = driveLean ? clip.Hip(sample, next, t) : Vector3.zero;
        Matrix4x4 lean = driveLean ? Matrix4x4.Rotate(Quaternion.Euler(RecoveryLean(recoveryStride))) : Matrix4x4.identity;
        using (RashPerformanceAudit.Scope _ = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RecoveryVertices))
        {
            for (int i = 0; i < runPoints.Length; i++)
            {
                Vector3 local = Vector3.Lerp(source[i], target[i], t);
                // Only vertices above the hip lean. The rotation about the hip fades in over the
                // first 0.25 units above it, so the hip line does not tear.
                if (driveLean && local.y > hip.y)
                {
                    Vector3 relative = local - hip;
                    float channel = Mathf.SmoothStep(0f, 1f, relative.y / 0.25f);
                    local += (lean.MultiplyVector(relative) - relative) * channel;
                }
                Vector3 place = toRider.MultiplyPoint3x4(local);
                // Three cases. At full weight, the clip only. From landing, the corrected clip
                // plus the fading residual. Otherwise, a straight blend from the baked skinned
                // body.
                runPoints[i] = !zipperring ? place :
                               blendFromLanding ? FromLanding(i, place) + landingResidual[i] * (1f - weight) :
                               Vector3.Lerp(transitionPoints[i], place, weight);
            }
        }
        if (motionTransition != null)
        {
            // The stored start is in world space, so root movement does not drag it. It is dropped
            // once the jog blend completes.
            if (jogBlend >= 1f) motionTransition = null;
            else
            {
                Matrix4x4 toTransition = root.transform.worldToLocalMatrix;
                for (int i = 0; i < runPoints.Length; i++)
                    runPoints[i] = Vector3.Lerp(toTransition.MultiplyPoint3x4(motionTransition[i]), runPoints[i], jogBlend);
            }
        }
        UpdateRunMesh();
        runRenderer.enabled = true;
        bodySkin.enabled = false;
    }

    private static int BackVertex(Vector3[] points, Vector3 target)
    {
        // Nearest vertex; ties keep the lower index. An empty array throws.
        int best = 0; float distance = (points[0] - target).sqrMagnitude;
        for (int i = 1; i < points.Length; i++)
        {
            float next = (points[i] - target).sqrMagnitude;
            if (next < distance) { best = i; distance = next; }
        }
        return best;
    }

    private Pose BackPose(Vector3[] points)
    {
        Vector3 a = points[backAnchors[0]], b = points[backAnchors[1]], c = points[backAnchors[2]];
        Vector3 origin = (a + b) * 0.5f;
        Vector3 up = origin - c;
        // Frame from three back anchors: origin at the a–b midpoint, up from c toward it, and
        // facing along the a–b × up normal.
        return new Pose(origin, Quaternion.LookRotation(Vector3.Cross(b - a, up), up));
    }

    private void RestoreCarriedProp()
    {
        if (!carriedProp) return;
        carriedProp.SetParent(bodies[carriedBone].transform, false);
        Quaternion inverse = Quaternion.Inverse(seated[carriedBone].rotation);
        // Puts the prop at the root origin with identity rotation whenever the bone sits in its
        // seated pose.
        carriedProp.SetLocalPositionAndRotation(inverse * -seated[carriedBone].position, inverse);
    }

    private void FollowRecoveryMesh()
    {
        if (!carriedProp) return;
        Pose back = BackPose(runPoints);
        Quaternion change = back.rotation * Quaternion.Inverse(restedBack.rotation);
        carriedProp.SetParent(root.transform, false);
        // Carries the prop by the rigid change from the rested back frame to the current one.
        carriedProp.SetLocalPositionAndRotation(back.position - change * restedBack.position, change);
    }

    internal void CaptureMotionTransition()
    {
        if (!runRenderer || !runRenderer.enabled) return;
        motionTransition = new Vector3[runPoints.Length];
        Matrix4x4 worldFromSubject = root.transform.localToWorldMatrix;
        for (int i = 0; i < runPoints.Length; i++) motionTransition[i] = worldFromSubject.MultiplyPoint3x4(runPoints[i]);
    }

    private void UpdateRunMesh()
    {
        using (RashPerformanceAudit.Scope _ = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RecoveryUpload))
            runMesh.vertices = runPoints;
        using (RashPerformanceAudit.Scope _ = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RecoveryNormals))
            runMesh.RecalculateNormals();
        using (RashPerformanceAudit.Scope _ = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RecoveryTangents))
            recoveryTangents.Apply(runMesh, runPoints);
        using (RashPerformanceAudit.Scope _ = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RecoveryBounds))
        {
            runMesh.RecalculateBounds();
            // Drops the bounds copied from the skinned body so the renderer uses the recalculated
            // mesh bounds.
            runRenderer.ResetLocalBounds();
        }
        FollowRecoveryMesh();
    }

    internal void BeginTrackPickup(Quaternion heading)
    {
        if (!runRenderer || !runRenderer.enabled)
        {
            pickupFrom = null;
            return;
        }
        pickupHeading = heading;
        Vector3 center = runMesh.bounds.center;
        // Stored in world space so root motion during the pickup does not move the start point.
        pickupCenterWorld = root.transform.TransformPoint(center);
        Quaternion localFromHeading = Quaternion.Inverse(heading) * root.transform.rotation;
        pickupFrom = new Vector3[runPoints.Length];
        // Kept relative to the mesh centre and in the heading's frame, so BlendTrackPickup can
        // re-centre and re-rotate them.
        for (int i = 0; i < runPoints.Length; i++) pickupFrom[i] = localFromHeading * (runPoints[i] - center);
    }

    internal void BlendToMounted(Vector3[] target, Vector3 bikeOrigin, float settle, float supportLeg)
    {
        EnsureMotionMesh(target.Length);
        if (supportLeg < 1f) BakeTransitionInRiderSpace();
        for (int i = 0; i < target.Length; i++)
        {
            Vector3 place = bikeOrigin + target[i];
            // Once the support leg is fully down, every vertex snaps to the mounted target.
            if (supportLeg >= 1f) { runPoints[i] = place; continue; }
            BoneWeight weight = bodyWeights[i];
            float foot =
                (weight.boneIndex0 >= (int)RiderAssets.Part.KneeLeft ? weight.weight0 : 0f) +
                (weight.boneIndex1 >= (int)RiderAssets.Part.KneeLeft ? weight.weight1 : 0f) +
                (weight.boneIndex2 >= (int)RiderAssets.Part.KneeLeft ? weight.weight2 : 0f) +
                (weight.boneIndex3 >= (int)RiderAssets.Part.KneeLeft ? weight.weight3 : 0f);
            // Vertices weighted to bones from KneeLeft on in Part order follow supportLeg. The
            // rest of the body follows settle. With foot 0.5, settle 0.2 and supportLeg 0.6, the
            // blend is 0.4.
            runPoints[i] = Vector3.Lerp(transitionPoints[i], place, Mathf.Lerp(settle, supportLeg, foot));
        }
        UpdateRunMesh();
        runRenderer.enabled = true;
        bodySkin.enabled = false;
    }

    internal void BlendTrackPickup(float weight, Quaternion facing)
    {
        // Without a captured pickup, or at full weight, control returns to the skinned body
        // through a zero-weight ShowMotion.
        if (pickupFrom == null || weight >= 1f) { pickupFrom = null; ShowMotion(null, 0, 0, 0, Vector3.zero, Quaternion.identity, 0f); return; }
        BakeTransitionInRiderSpace();
        Vector3 mountedCenter = transitionMesh.bounds.center;
        Vector3 center = Vector3.Lerp(root.transform.InverseTransformPoint(pickupCenterWorld), mountedCenter, weight);
        Quaternion local = Quaternion.Slerp(Quaternion.Inverse(root.transform.rotation) * pickupHeading, facing, weight);
        Matrix4x4 freeView = Matrix4x4.Rotate(local), mountedView = Matrix4x4.Rotate(local * Quaternion.Inverse(facing));
        for (int i = 0; i < runPoints.Length; i++)
            runPoints[i] = center + Vector3.Lerp(freeView.MultiplyVector(pickupFrom[i]),
                mountedView.MultiplyVector(transitionPoints[i] - mountedCenter), weight);
        UpdateRunMesh();
    }

    private void BakeTransitionInRiderSpace()
    {
        bodySkin.BakeMesh(transitionMesh, true);
        transitionMesh.GetVertices(transitionPoints);
    }

    internal void CaptureLanding(RiderRecoveryClip clip, Pose[] landing, RiderAssets.GetUpBone[] entry,
                                  Vector3 entryOffset, Vector3 origin, Quaternion heading, float scale)
    {
        EnsureMotionMesh(clip.VertexCount);
        Transform mount = root.transform;
        Quaternion inverseMount = Quaternion.Inverse(mount.rotation);
        clipStart = new Pose[bodies.Length];
        landed = new Pose[bodies.Length];
        landingCorrection = new Matrix4x4[bodies.Length];
        for (int body = 0; body < bodies.Length; body++)
        {
            RiderAssets.GetUpBone source = entry[body];
            clipStart[body] = new Pose(mount.InverseTransformPoint(origin + heading * ((source.position + entryOffset) * scale)),
                                       inverseMount * heading * source.rotation * seated[body].rotation);
            landed[body] = new Pose(mount.InverseTransformPoint(landing[body].position), inverseMount * landing[body].rotation);
        }
        UpdateLandingCorrection(0f);

        Mesh mesh = bodySkin.sharedMesh;
        landingWeights = mesh.boneWeights;
        Matrix4x4[] bindposes = mesh.bindposes;
        Vector3[] restSkin = mesh.vertices;
        Matrix4x4[] restSkinning = new Matrix4x4[bodies.Length];
        for (int body = 0; body < bodies.Length; body++)
            restSkinning[body] = mount.worldToLocalMatrix * bodies[body].transform.localToWorldMatrix * bindposes[body];
        Vector3[] takeoffPose = clip.Vertices(0);
        landingResidual = new Vector3[takeoffPose.Length];
        for (int v = 0; v < takeoffPose.Length; v++)
        {
            Vector3 target = mount.InverseTransformPoint(origin + heading * (takeoffPose[v] * scale));
            Vector3 landed = SkinPoint(restSkinning, landingWeights[v], restSkin[v]);
            // The gap left between the rest-skinned body and the corrected clip start. ShowMotion
            // scales it by (1 - weight), so at weight 0 the mesh matches the landed body exactly,
            // and it fades out as the blend proceeds.
            landingResidual[v] = landed - FromLanding(v, target);
        }
    }

    private void UpdateLandingCorrection(float weight)
    {
        for (int body = 0; body < bodies.Length; body++)
        {
            Pose from = clipStart[body], to = landed[body];
            // At weight 0 this maps the clip's start pose onto the landed pose. At weight 1 it is
            // identity, so the clip plays unchanged.
            Quaternion rotation = Quaternion.Slerp(to.rotation * Quaternion.Inverse(from.rotation), Quaternion.identity, weight);
            // Chosen so that from.position lands on to.position at weight 0 and stays put at
            // weight 1.
            Vector3 position = Vector3.Lerp(to.position, from.position, weight) - rotation * from.position;
            landingCorrection[body] = Matrix4x4.TRS(position, rotation, Vector3.one);
        }
    }

    private Vector3 FromLanding(int vertex, Vector3 point)
    {
        return SkinPoint(landingCorrection, landingWeights[vertex], point);
    }

    private static Vector3 SkinPoint(Matrix4x4[] transforms, BoneWeight w, Vector3 point)
    {
        Vector3 p = transforms[w.boneIndex0].MultiplyPoint3x4(point) * w.weight0;
        if (w.weight1 > 0) p += transforms[w.boneIndex1].MultiplyPoint3x4(point) * w.weight1;
        if (w.weight2 > 0) p += transforms[w.boneIndex2].MultiplyPoint3x4(point) * w.weight2;
        if (w.weight3 > 0) p += transforms[w.boneIndex3].MultiplyPoint3x4(point) * w.weight3;
        return p;
    }

    private void EnsureMotionMesh(int vertexCount)
    {
        if (runRenderer) return;
        // Checked only on first creation, since later calls return early.
        if (vertexCount != bodySkin.sharedMesh.vertexCount) throw new InvalidDataException("Recovery motion vertex count does not match the rider");
        GameObject body = new GameObject("Recovery motion rider");
        body.transform.SetParent(root.transform, false);
        // A copy, so per-frame vertex writes never touch the skinned body's shared mesh.
        runMesh = UnityEngine.Object.Instantiate(bodySkin.sharedMesh);
        runMesh.MarkDynamic();
        transitionMesh = new Mesh();
        meshes.Add(runMesh);
        meshes.Add(transitionMesh);
        runPoints = new Vector3[vertexCount];
        body.AddComponent<MeshFilter>().sharedMesh = runMesh;
        runRenderer = body.AddComponent<MeshRenderer>();
        runRenderer.enabled = false;
        runRenderer.sharedMaterials = bodySkin.sharedMaterials;
        // Copies the body's property block so the recovery mesh shades the same.
        bodySkin.GetPropertyBlock(trackLighting);
        runRenderer.SetPropertyBlock(trackLighting);
        runRenderer.localBounds = bodySkin.localBounds;
        trackRenderers.Add(runRenderer);
    }
    private void Connect(int index, Bone bone, float bend)
    {
        Rigidbody body = bodies[index];
        ConfigurableJoint joint = prepared?.Joints[index] ?? body.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = bodies[bone.parent];
        bool neck = index == (int)RiderAssets.Part.Head;
        Vector3 pivot = neck
            ? root.transform.TransformPoint(neckPivot)
            : body.transform.position;
        // Both anchors come from one world point, so each joint starts unstretched. Auto-configure
        // is off so it does not recompute them.
        joint.anchor = body.transform.InverseTransformPoint(pivot);
        joint.autoConfigureConnectedAnchor = false;
        joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(pivot);
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
        joint.angularXMotion = ConfigurableJointMotion.Limited;
        joint.angularZMotion = bone.hinge ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
        joint.angularYMotion = bone.hinge ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
        float range = neck ? 15f : bone.name.StartsWith("Upper arm") ? 43f : bone.name.StartsWith("Thigh") ? 37f : 22f;
        // Hinge limits follow the seated bend. A bend of 30 gives -23 to 110 degrees, and neither
        // side drops below 8.
        joint.lowAngularXLimit = new SoftJointLimit { limit = bone.hinge ? -Mathf.Max(8f, bend - 7f) : -range };
        joint.highAngularXLimit = new SoftJointLimit { limit = bone.hinge ? Mathf.Max(8f, 140f - bend) : range };
        joint.angularYLimit = new SoftJointLimit { limit = range * 0.8f };
        joint.angularZLimit = new SoftJointLimit { limit = range };
        joint.rotationDriveMode = RotationDriveMode.Slerp;
        joint.slerpDrive = new JointDrive
        {
            positionSpring = body.mass * (neck ? 7f : 4f),
            positionDamper = body.mass * 1.9f,
            maximumForce = body.mass * 12f
        };
        joint.projectionMode = JointProjectionMode.PositionAndRotation;
        joint.projectionDistance = neck ? 0.018f : 0.055f;
        joint.projectionAngle = 18f;
    }

    internal void Destroy()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        if (root) root.SetActive(false);
        if (prepared != null)
        {
            if (carriedProp) { carriedProp.gameObject.SetActive(false); UnityEngine.Object.Destroy(carriedProp.gameObject); }
            // Objects added to a pooled rig are hidden and destroyed so the pool gets it back
            // without them.
            if (runRenderer) { runRenderer.gameObject.SetActive(false); UnityEngine.Object.Destroy(runRenderer.gameObject); }
            // The shape lives on the shared mesh, so its weight is cleared before the skin goes
            // back to the pool.
            if (bodySkin && remountSuitShape >= 0) bodySkin.SetBlendShapeWeight(remountSuitShape, 0f);
            pool.Return(prepared, remountSuitShape >= 0 ? bodySkin : null);
        }
        else if (root)
        {
            UnityEngine.Object.Destroy(root);
        }
        foreach (Mesh mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
    }
}
