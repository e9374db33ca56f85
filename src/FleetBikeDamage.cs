using System.Collections.Generic;
using UnityEngine;

/// <summary>Crash damage for one Fleet bike: wear and slide scars on painted panels, and
/// pieces that break off, tumble, bounce and settle on the road surface.</summary>
internal sealed class FleetBikeDamage
{
    /// <summary>
    /// The first six entries are the breakable mirrors and signals, in loss order. Their indices
    /// match lossThreshold and the contact mask bits, and Engine must stay at index 18.
    /// </summary>
    private enum Part
    {
        LeftMirror, RightRearSignal, RightMirror, LeftFrontSignal, LeftRearSignal,
        RightFrontSignal, Frame, FrontWheel, RearWheel, Fork, Swingarm, Tank, Panels,
        Screen, Tail, Headlight, LeftExhaust, RightExhaust, Engine, LeftCaseCover,
        RightCaseCover, Cooler
    }
    // Wear levels at which the mirrors and signals break off, in Part order.
    private static readonly float[] lossThreshold = { .23f, .38f, .53f, .66f, .8f, .91f };

    private sealed class SurfacePose { internal MeshRenderer renderer; internal Vector3 offset; internal Quaternion rotation; internal Vector3[] feet; internal float scale; }
    private sealed class Chunk
    {
        internal bool detached;
        internal Vector3 position, velocity, axis;
        internal Quaternion spin;
        internal float age, radius, angularSpeed;
        internal Plane road;
        internal Vector2 at;
        internal bool settled, tipping;
        internal Quaternion restRotation;
        internal readonly List<SurfacePose> surfaces = new List<SurfacePose>();
        // Support points relative to the chunk centre, used for ground contact and resting.
        internal readonly List<Vector3> feet = new List<Vector3>();
    }

    /// <summary>
    /// Sized to the Part count. A part with no registered mesh keeps a null slot, and detaching it
    /// is a no-op.
    /// </summary>
    private readonly Chunk[] chunks = new Chunk[22];
    private readonly List<Renderer> painted = new List<Renderer>(), flexible = new List<Renderer>();
    private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
    /// <summary>
    /// Starts below any reachable wear, so the first Condition call always applies without
    /// restoring.
    /// </summary>
    private float wear = -1;
    private int nextLoss, contactMask;
    private static readonly int Wear = Shader.PropertyToID("_CrashWear");
    private static Texture2D scarMask;
    internal int DetachedCount { get; private set; }
    private bool destroyed;
    internal bool Destroyed => destroyed;

    internal void Register(Renderer renderer, FleetBike.Node node, string material, Bounds bounds,
                           Vector3[] feet, float scale)
    {
        // Renderers that are not plain meshes are hidden on burst and shown again by Restore.
        if (!(renderer is MeshRenderer surface))
        {
            // Renderers that are not plain meshes cannot be detached; they are only hidden or shown.
            flexible.Add(renderer);
            return;
        }
        string name = material.ToLowerInvariant();
        // A piece name wins over the node channel, and the channel wins over the material name.
        // Anything unmatched counts as Frame.
        var part = node.piece switch
        {
            "Engine" => Part.Engine,
            "Case cover left" => Part.LeftCaseCover,
            "Case cover right" => Part.RightCaseCover,
            "Cooler" => Part.Cooler,
            "Fuel tank" => Part.Tank,
            "Exhaust left" => Part.LeftExhaust,
            "Exhaust right" => Part.RightExhaust,
            "Mirror left" => Part.LeftMirror,
            "Mirror right" => Part.RightMirror,
            "Rear signal left" => Part.LeftRearSignal,
            "Rear signal right" => Part.RightRearSignal,
            "Front signal left" => Part.LeftFrontSignal,
            "Front signal right" => Part.RightFrontSignal,
            _ => node.channel switch
            {
                "FrontWheel" => Part.FrontWheel,
                "RearWheel" => Part.RearWheel,
                "Steer" or "Speed" or "FrontCompression" or "RPM" => Part.Fork,
                "RearCompression" or "Countershaft" => Part.Swingarm,
                _ => name.Contains("tank") ? Part.Tank :
                    name.Contains("screen") ? Part.Screen :
                    name.Contains("tail light") || name.Contains("registration") ? Part.Tail :
                    name.Contains("headlight") ? Part.Headlight :
                    name.Contains("fairing") || name.Contains("body enamel") || name.Contains("case paint") ? Part.Panels :
                    Part.Frame
            }
        };
        Chunk c = chunks[(int)part] ??= new Chunk();
        c.surfaces.Add(new SurfacePose
        {
            renderer = surface,
            feet = feet,
            scale = scale
        });
        bool metalTank = part == Part.Tank && (name.Contains("tank") || name.Contains("fairing"));
        bool screen = name.Contains("screen");
        // Only materials with a _CrashWear property and a painted-looking name get scars.
        if (!surface.sharedMaterial.HasProperty(Wear) || !(screen || metalTank || name.Contains("enamel") ||
            name.Contains("paint") || name.Contains("fairing") || name.Contains("cowl") || name.Contains("polymer")))
            return;
        painted.Add(surface);
        if (!scarMask) scarMask = Resources.Load<Texture2D>("RiderLab/SlideScars");
        surface.GetPropertyBlock(properties);
        properties.SetTexture("_SlideScars", scarMask);
        properties.SetFloat("_MetalTank", metalTank ? 1 : 0);
        // Screens project across X and other panels along Z. Inverse sizes are floored so thin
        // bounds stay finite: a depth of .02 is raised to .08, giving a scale of 12.5.
        properties.SetVector("_ScarProjection", new Vector4(
            screen ? bounds.center.x : bounds.center.z,
            bounds.center.y,
            1f / Mathf.Max(.08f, screen ? bounds.size.x : bounds.size.z),
            1f / Mathf.Max(.1f, bounds.size.y)));
        surface.SetPropertyBlock(properties);
    }

    internal void Contacts(int mask, Vector2 at, float speed)
    {
        if (mask == contactMask) return;
        // A contact that was set and is now cleared means the bike was replaced; start over.
        if ((mask & contactMask) != contactMask) { Restore(); wear = -1; destroyed = false; }
        // Only the six mirror and signal bits are read. Each newly set bit breaks its part off
        // with a gentle, non-burst throw.
        for (int i = 0; i < lossThreshold.Length; i++)
            if ((mask & (1 << i)) != 0 && (contactMask & (1 << i)) == 0)
                Detach((Part)i, at, speed, false);
        contactMask = mask;
    }

    internal void Condition(float health, bool burst, Vector2 at, float roadSpeed, float struckSide = 0f)
    {
        // Health is a percentage, and values outside 0 to 100 clamp. Health 77 gives wear .23,
        // which reaches the first threshold.
        float value = Mathf.Clamp01(1f - health * .01f);
        if (wear == value && burst == destroyed) return;
        // Restore also rewinds nextLoss, so the thresholds trigger again as wear rises.
        if (value < wear || (!burst && destroyed)) Restore();   // replacement parts are newly mounted
        wear = value; destroyed = burst;
        foreach (var renderer in painted) { renderer.GetPropertyBlock(properties); properties.SetFloat(Wear, wear); renderer.SetPropertyBlock(properties); }
        // One large jump can pass several thresholds. Wear going from 0 to .6 breaks off three
        // pieces in this call.
        while (nextLoss < lossThreshold.Length && wear >= lossThreshold[nextLoss])
        {
            var part = (Part)nextLoss++;
            // Below .1 in magnitude the fixed Part order is used. Otherwise a negative side picks
            // the left piece of the same kind.
            bool left = Mathf.Abs(struckSide) > .1f && struckSide < 0;
            if (Mathf.Abs(struckSide) > .1f)
                part = part switch
                {
                    Part.LeftMirror or Part.RightMirror => left ? Part.LeftMirror : Part.RightMirror,
                    Part.LeftFrontSignal or Part.RightFrontSignal => left ? Part.LeftFrontSignal : Part.RightFrontSignal,
                    _ => left ? Part.LeftRearSignal : Part.RightRearSignal
                };
            // If that piece is already gone or was never registered, the piece opposite it goes
            // instead.
            if (!Detach(part, at, roadSpeed, burst))
            {
                Part sibling = part switch { Part.LeftMirror => Part.RightMirror, Part.RightMirror => Part.LeftMirror,
                    Part.LeftFrontSignal => Part.RightFrontSignal, Part.RightFrontSignal => Part.LeftFrontSignal,
                    Part.LeftRearSignal => Part.RightRearSignal, _ => Part.LeftRearSignal };
                Detach(sibling, at, roadSpeed, burst);
            }
        }
        if (burst)
        {
            // A destroyed bike is scattered rather than left standing with its road wheels in place.
            for (int i = 0; i < chunks.Length; i++) Detach((Part)i, at, roadSpeed, true);
            foreach (var renderer in flexible) renderer.enabled = false;
        }
    }

    /// <summary>
    /// Returns false for an absent or already loose part, and DetachedCount counts real detachments
    /// only.
    /// </summary>
    private bool Detach(Part part, Vector2 at, float speed, bool burst)
    {
        int id = (int)part;
        Chunk c = chunks[id];
        if (c == null || c.detached) return false;
        Release(c, id, at, speed, burst);
        DetachedCount++;
        return true;
    }

    private static Vector3 Road(Vector2 at)
    {
        // Use the Isle of Man surface while that course is active, otherwise the sampled course.
        return KickstandIsleOfMan.IsActive
            ? KickstandIsleSurface.Point(at.y, at.x)
            : RashCourse.Point(at.y, at.x);
    }

    private static void Release(Chunk c, int id, Vector2 at, float speed, bool burst)
    {
        Bounds bounds = default;
        bool first = true;
        // Only visible surfaces size the chunk, so hidden pieces do not move its centre.
        foreach (var s in c.surfaces)
            if (s.renderer.enabled)
            {
                if (first) { bounds = s.renderer.bounds; first = false; }
                else bounds.Encapsulate(s.renderer.bounds);
            }
        c.position = bounds.center;
        c.at = at;
        c.tipping = c.settled = false;
        c.feet.Clear();
        foreach (var s in c.surfaces)
        {
            var transform = s.renderer.transform;
            // Offsets are taken for every surface, so hidden ones still follow the chunk when
            // restored.
            s.offset = transform.position - c.position;
            s.rotation = transform.rotation;
            if (!s.renderer.enabled || s.feet == null) continue;
            // Support points are stored in world orientation at release; spin starts at identity,
            // so they rotate with it.
            foreach (var foot in s.feet) c.feet.Add(transform.TransformPoint(foot * s.scale) - c.position);
        }
        Vector3 origin = Road(at);
        Vector3 forward = (Road(at + Vector2.up) - origin).normalized;
        Vector3 side = (Road(at + Vector2.right) - origin).normalized;
        Vector3 normal = Vector3.Cross(forward, side).normalized;
        // The cross product's sign depends on the sample order, so the normal is forced to point
        // up.
        if (normal.y < 0) normal = -normal;
        c.road = new Plane(normal, origin);
        // Golden-angle spread so pieces broken off in one impact take different
        // directions and spins; the engine gets its own fixed throw.
        bool engine = id == (int)Part.Engine;
        // Steps of the golden angle (about 2.4 rad) spread the pieces: id 0 gives 2.4 and id 1
        // gives 4.8.
        float angle = engine ? .43f : (id + 1) * 2.39996f;
        // Left mirrors and signals (ids 0, 3 and 4) fly to the negative side and the right ones to
        // the positive side.
        float direction = id >= 6 ? Mathf.Cos(angle) : id is 0 or 3 or 4 ? -1 : 1;
        float lateral = engine ? 6.2f : 7.8f + 1.9f * Mathf.Cos(id);
        float lift = engine ? 6f : 6.7f + 2.4f * Mathf.Sin(id + 1);
        // Without a burst, the forward throw is 26% of road speed capped at 12: speed 30 gives
        // 7.8, and speed 50 gives 12.
        c.velocity = side * (direction * (burst ? lateral : 2.8f)) +
            forward * (Mathf.Clamp(speed * .26f, 0, 12) + Mathf.Sin(angle) * (burst ? lateral : 1.5f)) +
            normal * (burst ? lift : 2.1f);
        c.axis = (side * Mathf.Cos(angle) + forward + normal * Mathf.Sin(angle)).normalized;
        // Extents of magnitude .5 give a radius of .16. The result is kept within .045 to .44.
        c.radius = Mathf.Clamp(bounds.extents.magnitude * .32f, .045f, .44f);
        // These speeds are in degrees per second, as AngleAxis expects.
        c.angularSpeed = engine ? 310 : burst ? 230 + id * 15 : 430;
        c.spin = Quaternion.identity;
        c.age = 0;
        c.detached = true;
    }

    // Road plane under a world point: track the course position, then take the
    // gradient from samples .25 m ahead and to the side.
    private static Plane SurfaceAt(Vector3 world, ref Vector2 estimate)
    {
        // The estimate is updated in place, so the chunk's course position follows it from call to
        // call.
        estimate = RashRecoveryNavigation.Course(new Vector2(world.x, world.z), estimate);
        Vector3 origin = RashRoadGeometry.RidingSurface(estimate.y, estimate.x);
        Vector3 forward = RashRoadGeometry.RidingSurface(estimate.y + .25f, estimate.x) - origin;
        Vector3 side = RashRoadGeometry.RidingSurface(estimate.y, estimate.x + .25f) - origin;
        Vector3 up = Vector3.Cross(forward, side).normalized;
        // A near-vertical or degenerate normal falls back to world up.
        return new Plane(up.y > .1f ? up : Vector3.up, origin);
    }

    // Lowest support point along the road normal; without support points the
    // chunk's radius below its centre is used.
    private static Vector3 Bottom(Chunk c)
    {
        if (c.feet.Count == 0) return c.position - c.road.normal * c.radius;
        // The road normal is carried into the chunk's unrotated frame, so each foot needs only a
        // dot product.
        Vector3 axis = Quaternion.Inverse(c.spin) * c.road.normal;
        Vector3 support = c.feet[0];
        float lowest = Vector3.Dot(axis, support);
        foreach (var foot in c.feet)
        {
            float height = Vector3.Dot(axis, foot);
            if (height < lowest) { lowest = height; support = foot; }
        }
        return c.position + c.spin * support;
    }

    private static Quaternion RestRotation(Chunk c)
    {
        // Choose the facing that rests the centre lowest over the support points,
        // slightly favouring the current attitude.
        if (c.feet.Count < 3) return c.spin;
        Vector3 current = Quaternion.Inverse(c.spin) * c.road.normal;
        Vector3 best = current; float score = float.PositiveInfinity;
        void TryFace(Vector3 direction)
        {
            float alignment = Vector3.Dot(current, direction);
            // Facings more than about 97 degrees from the current one are not considered.
            if (alignment < -.12f) return;
            float balance = float.NegativeInfinity;
            // The deepest foot along the facing gives the height of the centre above its support;
            // lower is better.
            foreach (var foot in c.feet) balance = Mathf.Max(balance, -Vector3.Dot(direction, foot));
            float attitude = balance + .012f * (1 - alignment);
            if (attitude < score) { score = attitude; best = direction; }
        }
        TryFace(current);
        // Coarse pass over directions spread evenly on the sphere.
        const int count = 48;
        for (int index = 0; index < count; index++)
        {
            // A Fibonacci sphere: z steps evenly from just below 1 to just above -1 while the
            // azimuth advances by the golden angle.
            float z = 1 - (index + .5f) / count * 2, ring = Mathf.Sqrt(1 - z * z), angle = index * 2.399963f;
            TryFace(new Vector3(ring * Mathf.Cos(angle), z, ring * Mathf.Sin(angle)));
        }
        // Refine in the best facing's tangent plane with shrinking steps.
        for (float step = .2f; step > .01f; step *= .5f)
        {
            Vector3 around = best;
            // The reference axis switches near vertical to avoid a degenerate cross product.
            Vector3 tangent = Vector3.Cross(around, Mathf.Abs(around.y) < .8f ? Vector3.up : Vector3.right).normalized;
            Vector3 cross = Vector3.Cross(around, tangent);
            TryFace((around + tangent * step).normalized);
            TryFace((around - tangent * step).normalized);
            TryFace((around + cross * step).normalized);
            TryFace((around - cross * step).normalized);
        }
        // Turns the chosen local facing onto the current road normal.
        return c.spin * Quaternion.FromToRotation(best, current);
    }

    internal void Step(float dt)
    {
        if (DetachedCount == 0) return;
        // Mirrors and signals are hidden 2.5 s after they break off.
        for (int index = 0; index < chunks.Length; index++)
        {
            Chunk c = chunks[index];
            // Mirrors and signals stop updating at 2.5 s; their renderers are forced off below.
            if (c == null || !c.detached || (index < lossThreshold.Length && c.age >= 2.5f)) continue;
            // Clamping a long frame to .15 s gives at most nine 1/60 s substeps, which keeps
            // hitches from launching pieces.
            float left = Mathf.Clamp(dt, 0, .15f);
            if (!c.settled && left > 0) c.road = SurfaceAt(c.position, ref c.at);
            if (c.settled) c.age += left;
            while (!c.settled && left > 1e-5f)
            {
                float h = Mathf.Min(1 / 60f, left);
                left -= h; c.age += h;
                if (c.tipping)
                {
                    // Rotate toward the rest pose while keeping the lowest support on the road.
                    float step = 145f * h;
                    // Tipping runs at 145 degrees per second and finishes once within one step
                    // plus .1 degree.
                    c.settled = Quaternion.Angle(c.spin, c.restRotation) <= step + .1f;
                    c.spin = c.settled ? c.restRotation : Quaternion.RotateTowards(c.spin, c.restRotation, step);
                    Vector3 corner = Bottom(c);
                    c.road = SurfaceAt(corner, ref c.at);
                    // Re-sampled because the new plane can change which point is lowest.
                    corner = Bottom(c);
                    // Dividing by normal.y turns the perpendicular gap into a vertical drop: a gap
                    // of .09 with normal.y .9 drops .1.
                    c.position.y -= c.road.GetDistanceToPoint(corner) / c.road.normal.y;
                }
                else
                {
                    // Gravity of 12 m/s².
                    c.velocity += Vector3.down * (12 * h);
                    c.position += c.velocity * h;
                    c.spin = Quaternion.AngleAxis(c.angularSpeed * h, c.axis) * c.spin;
                    // Keep the lowest support point above the sloped road.
                    Vector3 corner = Bottom(c);
                    float penetration = -c.road.GetDistanceToPoint(corner);
                    if (penetration > 0)
                    {
                        c.position += c.road.normal * penetration;
                        float normalSpeed = Vector3.Dot(c.velocity, c.road.normal);
                        // Impacts faster than 1 m/s into the road rebound at 30%; slower ones only
                        // lose their inward motion.
                        if (normalSpeed < 0) c.velocity -= c.road.normal * normalSpeed * (normalSpeed < -1 ? 1.3f : 1);
                        c.velocity *= Mathf.Exp(-4 * h); c.angularSpeed *= Mathf.Exp(-6 * h);
                        // Slow contacts also bleed 3 m/s² of sliding friction.
                        if (Mathf.Abs(normalSpeed) < 1) c.velocity = Vector3.MoveTowards(c.velocity, Vector3.zero, 3 * h);
                        // At rest means below about .28 m/s and under 5 degrees per second of
                        // spin.
                        if (c.velocity.sqrMagnitude < .08f && Mathf.Abs(c.angularSpeed) < 5)
                        {
                            // Snap to the road under the contact point, then tip over to rest.
                            c.road = SurfaceAt(corner, ref c.at);
                            corner = Bottom(c);
                            // Sampled twice because the lowest point moves once the plane changes.
                            c.road = SurfaceAt(corner, ref c.at);
                            c.position.y -= c.road.GetDistanceToPoint(corner) / c.road.normal.y;
                            c.tipping = true;
                            c.restRotation = RestRotation(c);
                        }
                    }
                }
            }
            foreach (var s in c.surfaces)
            {
                if (index < lossThreshold.Length && c.age >= 2.5f) { s.renderer.forceRenderingOff = true; continue; }
                s.renderer.transform.SetPositionAndRotation(c.position + c.spin * s.offset, c.spin * s.rotation);
            }
        }
    }

    private void Restore()
    {
        foreach (var c in chunks)
        {
            if (c == null || !c.detached) continue;
            foreach (var s in c.surfaces)
            {
                // A mounted piece sits at its parent's origin, so this local reset remounts it.
                s.renderer.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                s.renderer.forceRenderingOff = false;
            }
            c.detached = false;
        }
        foreach (var renderer in flexible) renderer.enabled = true;
        // Zeroing DetachedCount makes Step idle until the next loss.
        nextLoss = contactMask = 0; DetachedCount = 0;
    }
}
