// A plain stand-in of the Unity engine's physics: colliders are their world bounds (a non-convex mesh is its triangles); a fixed step moves free bodies and rests them on what does not move; no joints, no body-body contacts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }
    public enum JointProjectionMode { None, PositionAndRotation }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Always the collider's transform here; Unity gives the transform of the Rigidbody the
        /// collider is attached to when there is one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        // The shape's box in the collider's own space, before the transform's scale.
        internal virtual Bounds Local => default;
        // World bounds are empty while the collider is disabled or its object inactive, as the engine has them.
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? WorldBounds(transform.position, transform.rotation) : default;
        internal Bounds WorldBounds(Vector3 position, Quaternion rotation)
        {
            Bounds local = Local; Vector3 scale = transform.lossyScale;
            return Physics.Box(position + rotation * Vector3.Scale(local.center, scale), Vector3.Scale(local.extents, scale), rotation);
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            return Physics.Hit(this, bounds, ray.origin, ray.direction.normalized, 0f, maxDistance, out hitInfo);
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * (2f * radius));
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds Local
        {
            get { float r = radius, h = Math.Max(height * 0.5f, r); return new Bounds(center, new Vector3(direction == 0 ? h : r, direction == 1 ? h : r, direction == 2 ? h : r) * 2f); }
        }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds Local => sharedMesh ? sharedMesh.bounds : default;
        // A non-convex mesh is a surface: rays hit its nearest triangle, from either side, the normal facing the ray.
        internal bool Surface(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default; bool found = false;
            if (!sharedMesh) return false;
            Matrix4x4 world = transform.localToWorldMatrix; Vector3[] v = sharedMesh.vertices; int[] t = sharedMesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = world.MultiplyPoint3x4(v[t[i]]), e1 = world.MultiplyPoint3x4(v[t[i + 1]]) - a, e2 = world.MultiplyPoint3x4(v[t[i + 2]]) - a;
                Vector3 p = Vector3.Cross(direction, e2), s = origin - a, q = Vector3.Cross(s, e1);
                float det = Vector3.Dot(e1, p); if (Math.Abs(det) < 1e-9f) continue;
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(direction, q) / det, d = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || d < 0f || d > maxDistance || (found && d >= hit.distance)) continue;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                hit = new RaycastHit { point = origin + direction * d, normal = Vector3.Dot(n, direction) > 0f ? -n : n, distance = d, collider = this }; found = true;
            }
            return found;
        }
    }

    public class Rigidbody : Component
    {
        Vector3 linear, angular;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves the transform at once, as MoveRotation turns it at once; Unity applies both during
        /// the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;
        public Vector3 linearVelocity { get => linear; set => linear = value; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => angular; set => angular = value; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        // Forces change the velocities at once, as one fixed step of the solver would; kinematic bodies ignore them.
        Vector3 Change(Vector3 amount, ForceMode mode) => mode switch
        {
            ForceMode.Force => amount * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => amount * Time.fixedDeltaTime,
            ForceMode.Impulse => amount / mass,
            _ => amount
        };
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) linearVelocity += Change(force, mode); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode); }
        /// <summary>
        /// The torque goes through the same mass scaling as the force; Unity divides torque by the
        /// body's inertia tensor, not by its mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { AddForce(force, mode); AddTorque(Vector3.Cross(position - this.position, force), mode); }

        // One fixed step: gravity, damping, then the transform moves with the velocities, turning about the centre of the body's shape.
        internal void Step(float dt, Collider[] statics)
        {
            linear += Physics.gravity * dt;
            linear *= Math.Max(0f, 1f - linearDamping * dt); angular *= Math.Max(0f, 1f - angularDamping * dt);
            Collider[] shapes = GetComponents<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
            Vector3 pivot = shapes.Length > 0 ? shapes[0].bounds.center : position;
            float turn = angular.magnitude * dt;
            Quaternion spin = turn > 0f ? Quaternion.AngleAxis(turn * Mathf.Rad2Deg, angular.normalized) : Quaternion.identity;
            transform.SetPositionAndRotation(pivot + spin * (position - pivot) + linear * dt, spin * rotation);
            foreach (var shape in shapes) foreach (var other in statics) Rest(shape, other);
        }
        // Out of a surface along its normal; the speed into it is dropped (no bounce) and friction, from that push, slows the rest and the spin.
        void Rest(Collider shape, Collider other)
        {
            Bounds box = shape.bounds; Vector3 normal; float depth;
            if (other is MeshCollider { convex: false } mesh)
            {
                if (!box.Intersects(new Bounds(other.bounds.center, other.bounds.size + Vector3.one * 2f))
                    || !mesh.Surface(box.center + Vector3.up * (box.extents.y + 1f), Vector3.down, 2f * box.extents.y + 2f, out var hit)) return;
                normal = hit.normal;
                depth = Vector3.Dot(normal, hit.point - box.center) + Vector3.Dot(box.extents, new Vector3(Math.Abs(normal.x), Math.Abs(normal.y), Math.Abs(normal.z)));
            }
            else if (!Physics.ComputePenetration(shape, shape.transform.position, shape.transform.rotation, other, other.transform.position, other.transform.rotation, out normal, out depth)) return;
            if (depth <= 0f) return;
            position += normal * depth;
            float into = -Vector3.Dot(linear, normal);
            if (into <= 0f) return;
            Vector3 slide = linear + normal * into;
            float Friction(bool still) => (Material(shape, still) + Material(other, still)) * 0.5f;
            float brake = Friction(false) * into;
            linear = slide.magnitude <= Friction(true) * into ? Vector3.zero : slide - slide.normalized * brake;
            angular = Vector3.MoveTowards(angular, Vector3.zero, brake / Math.Max(0.05f, Math.Min(box.extents.x, Math.Min(box.extents.y, box.extents.z))));
        }
        static float Material(Collider c, bool still) => c.sharedMaterial is PhysicsMaterial m ? (still ? m.staticFriction : m.dynamicFriction) : 0.6f;
    }

    public struct JointDrive { public float positionSpring { get; set; } public float positionDamper { get; set; } public float maximumForce { get; set; } }
    public struct SoftJointLimit { public float limit { get; set; } public float bounciness { get; set; } }
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
    }
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    // Queries are answered from the world bounds of the enabled colliders on active objects.
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        // Run by the frame loop right after FixedUpdate: every free body on an active object moves and rests on the colliders of no free body.
        internal static void Step(float dt)
        {
            var bodies = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Where(b => !b.isKinematic).ToArray();
            if (bodies.Length == 0 || dt <= 0f) return;
            var statics = Live(AllLayers, QueryTriggerInteraction.Ignore).Where(c => c.GetComponentInParent<Rigidbody>() is not { isKinematic: false }).ToArray();
            foreach (var body in bodies) body.Step(dt, statics);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default; bool found = false;
            foreach (var hit in Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = Box(center, halfExtents, orientation);
            return Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }
        // A capsule touches a collider when its segment meets the collider's bounds grown by the radius.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, queryTriggerInteraction).Any(c => Slab(Grow(c.bounds, radius), start, end - start, out float enter, out float exit, out _) && exit >= 0f && enter <= 1f);
        // The shortest move of the first collider's bounds out of the second's, along one axis.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Bounds a = colliderA.WorldBounds(positionA, rotationA), b = colliderB.WorldBounds(positionB, rotationB);
            Vector3 overlap = Vector3.Min(a.max, b.max) - Vector3.Max(a.min, b.min), away = a.center - b.center;
            direction = Vector3.zero; distance = 0f;
            if (overlap.x <= 0f || overlap.y <= 0f || overlap.z <= 0f) return false;
            if (overlap.x <= overlap.y && overlap.x <= overlap.z) { direction = new Vector3(away.x < 0f ? -1f : 1f, 0f, 0f); distance = overlap.x; }
            else if (overlap.y <= overlap.z) { direction = new Vector3(0f, away.y < 0f ? -1f : 1f, 0f); distance = overlap.y; }
            else { direction = new Vector3(0f, 0f, away.z < 0f ? -1f : 1f); distance = overlap.z; }
            return true;
        }

        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction query)
            => Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0
                && (!c.isTrigger || query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));
        static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var d = direction.normalized;
            foreach (var c in Live(layerMask, query)) if (Hit(c, c.bounds, origin, d, radius, maxDistance, out var hit)) yield return hit;
        }
        // A cast that starts inside the (grown) bounds does not hit them, as the engine's casts do not.
        internal static bool Hit(Collider collider, Bounds bounds, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (radius == 0f && collider is MeshCollider { convex: false } mesh) return mesh.Surface(origin, direction, maxDistance, out hit);
            if (!Slab(Grow(bounds, radius), origin, direction, out float enter, out _, out Vector3 normal) || enter < 0f || enter > maxDistance) return false;
            hit = new RaycastHit { point = origin + direction * enter - normal * radius, normal = normal, distance = enter, collider = collider };
            return true;
        }
        static Bounds Grow(Bounds b, float radius) => new Bounds(b.center, b.size + Vector3.one * (2f * radius));
        // Ray against box by slabs: the line origin + t * direction is inside from t = enter to t = exit.
        static bool Slab(Bounds b, Vector3 origin, Vector3 direction, out float enter, out float exit, out Vector3 normal)
        {
            Vector3 lo = b.min, hi = b.max;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z }, l = { lo.x, lo.y, lo.z }, h = { hi.x, hi.y, hi.z };
            enter = float.NegativeInfinity; exit = float.PositiveInfinity; int axis = -1; bool within = true;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0f) { within &= o[i] >= l[i] && o[i] <= h[i]; continue; }
                float near = (l[i] - o[i]) / d[i], far = (h[i] - o[i]) / d[i];
                if (near > far) (near, far) = (far, near);
                if (near > enter) { enter = near; axis = i; }
                exit = Math.Min(exit, far);
            }
            normal = axis < 0 ? Vector3.zero : new Vector3(axis == 0 ? -Math.Sign(d[0]) : 0f, axis == 1 ? -Math.Sign(d[1]) : 0f, axis == 2 ? -Math.Sign(d[2]) : 0f);
            return within && enter <= exit;
        }
        internal static Bounds Box(Vector3 center, Vector3 extents, Quaternion rotation)
        {
            Vector3 x = rotation * new Vector3(extents.x, 0f, 0f), y = rotation * new Vector3(0f, extents.y, 0f), z = rotation * new Vector3(0f, 0f, extents.z);
            return new Bounds(center, new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z)) * 2f);
        }
    }
}
