using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Draw-derived physical models for every traffic visual family.</summary>
public static class RashVehicleContacts
{
    /// <summary>
    /// Serialized shapes of the bundled contact catalog, read with JsonUtility, so field names must
    /// match the JSON keys.
    /// </summary>
    [Serializable]
    class Section { public Vector3[] vertices; public int[] indices; }
    [Serializable]
    class Vehicle { public string family; public Section[] sections; }
    [Serializable]
    class Catalog { public Vehicle[] vehicles; }

    /// <summary>
    /// All four caches are keyed by the family string that Family returns, and are filled once by
    /// Load.
    /// </summary>
    static readonly Dictionary<string, Bounds[]> sections = new Dictionary<string, Bounds[]>();
    static readonly Dictionary<string, Bounds> envelopes = new Dictionary<string, Bounds>();
    static readonly Dictionary<string, Section[]> sourceSections = new Dictionary<string, Section[]>();
    static readonly Dictionary<string, Mesh[]> hulls = new Dictionary<string, Mesh[]>();
    const float BikeFront = 3.7394311f;
    const float BikeRear = 0.66138023f;
    // Added to a vehicle's half-size where the fallen rider's recovery spot is cleared: the rider's
    // radius, the same 0.45 margin kept around buildings.
    internal const float RepairClearance = RashTraffic.PlayerRadius;
    static readonly Vector2 bikeHalf = new Vector2(0.69174004f, 2.2004056f);

    /// <summary>
    /// Static state survives between play sessions when domain reload is off, so the caches are
    /// emptied here and the shared meshes built by AttachBody are destroyed.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetCache()
    {
        foreach (var compiled in hulls.Values)
            foreach (var mesh in compiled)
                if (mesh) UnityEngine.Object.Destroy(mesh);
        hulls.Clear();
        envelopes.Clear();
        sections.Clear();
        sourceSections.Clear();
        bodies.Clear();
    }

    internal static string Family(int type)
    {
        switch (type) {
            case 16: return "police16";
            case 17: return "police17";
            default:
                var model = RashTrafficCatalog.PackModel(type);
                return model?.key ?? RashTrafficVisual.Families[RashTrafficCatalog.Family(type)];
        }
    }

    static void Load()
    {
        // Load runs once, guarded by a non-empty cache. Dictionary.Add throws if a family appears
        // twice across the catalog, the pack keys and the police pair.
        if (sections.Count > 0) return;
        Catalog catalog = JsonUtility.FromJson<Catalog>(Resources.Load<TextAsset>("PurchasedRider/traffic-contact").text);
        foreach (Vehicle vehicle in catalog.vehicles) {
            Bounds[] parts = new Bounds[vehicle.sections.Length];
            for (int i = 0; i < parts.Length; i++) {
                Vector3[] points = vehicle.sections[i].vertices;
                // Seeding at the first vertex with zero size keeps the box tight. Seeding at the
                // origin would stretch it to include the origin. A section needs at least one
                // vertex.
                parts[i] = new Bounds(points[0], Vector3.zero);
                foreach (Vector3 point in points) parts[i].Encapsulate(point);
            }
            sections.Add(vehicle.family, parts);
            sourceSections.Add(vehicle.family, vehicle.sections);
            // Seeded from the first part, so every family needs at least one section.
            Bounds envelope = parts[0];
            foreach (Bounds part in parts) envelope.Encapsulate(part);
            envelopes.Add(vehicle.family, envelope);
        }
        foreach (string family in RashTrafficCatalog.PackKeys) {
            RashFleet3D.Definition definition = JsonUtility.FromJson<RashFleet3D.Definition>(Resources.Load<TextAsset>("Remaster/Fleet3D/" + family + "/manifest").text);
            // Each manifest section becomes a box resting on y = 0. For example, start -2, end 2,
            // width 1.8 and height 1.4 give centre (0, 0.7, 0) and size (1.8, 1.4, 4).
            Bounds[] parts = Array.ConvertAll(definition.sections, section =>
                new Bounds(new Vector3(0f, section.height * 0.5f, (section.start + section.end) * 0.5f),
                    new Vector3(section.width, section.height, section.end - section.start)));
            sections.Add(family, parts);
            Bounds envelope = parts[0];
            foreach (Bounds part in parts) envelope.Encapsulate(part);
            envelopes.Add(family, envelope);
        }
        foreach (string family in new[] { "police16", "police17" }) {
            RashFleet3D.Definition definition = JsonUtility.FromJson<RashFleet3D.Definition>(Resources.Load<TextAsset>("Remaster/Fleet3D/" + family + "/manifest").text);
            // Police contact envelopes are enlarged by 1.1 over the manifest body.
            Vector3 size = new Vector3(definition.bodyWidth, definition.bodyHeight, definition.bodyLength) * 1.1f;
            Bounds envelope = new Bounds(Vector3.up * (size.y * 0.5f), size);
            sections.Add(family, new[] { envelope });
            envelopes.Add(family, envelope);
        }
    }

    /// <summary>Attaches the source-derived body to a visual.</summary>
    internal static Rigidbody AttachBody(GameObject root, string family, out Collider[] shapes, out float roof)
    {
        Load();
        roof = envelopes[family].max.y;
        if (sourceSections.TryGetValue(family, out Section[] source)) {
            // Meshes are built once per family and shared by every visual of that family, so they
            // must not be destroyed per object. ResetCache releases them.
            if (!hulls.TryGetValue(family, out Mesh[] compiled)) {
                compiled = new Mesh[source.Length];
                for (int i = 0; i < source.Length; i++) {
                    compiled[i] = new Mesh {
                        name = family + " contact",
                        vertices = source[i].vertices,
                        triangles = source[i].indices
                    };
                }
                hulls.Add(family, compiled);
            }
            shapes = new Collider[compiled.Length];
            for (int i = 0; i < compiled.Length; i++) {
                MeshCollider shape = root.AddComponent<MeshCollider>();
                // Unity generates no contacts between two non-convex mesh colliders, so each part
                // is convex.
                shape.convex = true;
                shape.sharedMesh = compiled[i];
                shapes[i] = shape;
            }
        } else if (sections[family].Length > 1) {
            Bounds[] parts = sections[family];
            shapes = new Collider[parts.Length];
            for (int i = 0; i < parts.Length; i++) {
                BoxCollider shape = root.AddComponent<BoxCollider>();
                shape.center = parts[i].center;
                shape.size = parts[i].size;
                shapes[i] = shape;
            }
        } else {
            BoxCollider shape = root.AddComponent<BoxCollider>();
            // Dividing by 1.1 undoes the police enlargement, so the physics box matches the
            // manifest body while contact tests keep the larger envelope.
            shape.size = envelopes[family].size / 1.1f;
            shape.center = envelopes[family].center / 1.1f;
            shapes = new Collider[] { shape };
        }
        Rigidbody body = root.AddComponent<Rigidbody>();
        // Positions are driven by script, and ContinuousSpeculative is the continuous mode Unity
        // supports for kinematic bodies.
        body.isKinematic = true;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        return body;
    }

    static Vector2 Rotate(Vector3 point, bool cross, float sign)
    {
        /* Family transform applies tilt in roll space, then rotates side-view
           model z=-x, y=z inside three.js. With tilt zero this is these maps.
           Negative-going native travel uses the same PI model orientation,
           which yaw-mirrors x. */
        return cross ? new Vector2(point.z, -point.x) * sign : new Vector2(point.x, point.z) * sign;
    }

    /// <summary>
    /// Swept slab test on one axis, with motion parameterised over 0..1. It narrows [enter, exit]
    /// and fails once the interval empties. For example, start -3, delta 4 and extent 1 give enter
    /// 0.5 and exit 1. With no motion it only checks the start overlap and leaves the interval
    /// untouched.
    /// </summary>
    static bool Axis(float start, float delta, float extent, ref float enter, ref float exit)
    {
        if (Mathf.Abs(delta) < 1e-6f) return Mathf.Abs(start) <= extent;
        float first = (-extent - start) / delta, second = (extent - start) / delta;
        enter = Mathf.Max(enter, Mathf.Min(first, second)); exit = Mathf.Min(exit, Mathf.Max(first, second));
        return enter <= exit;
    }

    /// <summary>
    /// The bike box spans BikeRear behind to BikeFront ahead of the rider point. Its half length,
    /// (3.739 + 0.661) / 2 ≈ 2.200, equals bikeHalf.y, and its centre sits about 1.539 ahead.
    /// </summary>
    internal static float BikeCenter { get { return (BikeFront - BikeRear) * 0.5f; } }
    internal static Vector2 BikeHalf { get { return bikeHalf; } }

    internal static bool BikeHit(int type, bool crossing, float facing, Vector2 start, Vector2 end,
        float oldHeight, float height, out float time, bool onFoot = false)
    {
        Vector2 normal;
        float closing;
        return RiderContact(type, crossing, facing, start, end, oldHeight, height, onFoot, out time, out normal, out closing);
    }

    /// <summary>Every source part tested against the bike or walking body.
    /// Normal points from the vehicle toward the rider; closing distance is its normal speed.</summary>
    internal static bool RiderContact(int type, bool crossing, float facing, Vector2 start, Vector2 end,
        float oldHeight, float height, bool onFoot, out float time, out Vector2 normal, out float closingDistance)
    {
        normal = Vector2.zero;
        closingDistance = 0f;
        Load();
        // Infinity means no hit yet. Only an entry within this step (time ≤ 1) counts as contact.
        time = Mathf.Infinity;
        /* A wheel landing on an overpass must not become a collision with the
           deck in the lane below, but a slowed bike riding through the same X
           and lane can still hit the car underneath the overpass.  We therefore
           keep the ordinary surface test after the jump's collision-free phase
           and let the source body's post-apex low section block the crossing. */
        if (!onFoot) { start.y += BikeCenter; end.y += BikeCenter; }
        // A walker is a 1.1 by 1.1 square.
        Vector2 riderHalf = onFoot ? Vector2.one * 0.55f : bikeHalf;
        Vector2 movement = end - start;
        foreach (Bounds part in sections[Family(type)]) {
            float sign = facing < 0 ? -1f : 1f;
            Vector2 center = Rotate(part.center, crossing, sign);
            // Extents are magnitudes, so they are rotated without the facing mirror and then made
            // positive.
            Vector2 half = Rotate(part.extents, crossing, 1f);
            Vector2 expanded = new Vector2(Mathf.Abs(half.x), Mathf.Abs(half.y)) + riderHalf;
            float enter = 0f, exit = 1f;
            if (Axis(start.x - center.x, movement.x, expanded.x, ref enter, ref exit)
                && Axis(start.y - center.y, movement.y, expanded.y, ref enter, ref exit)
                && Axis(oldHeight + 1.710135f - part.center.y, height - oldHeight, 1.710135f + part.extents.y, ref enter, ref exit)
                && enter <= time) {
                Vector2 contact = start + enter * movement - center;
                float penetrationX = expanded.x - Mathf.Abs(contact.x);
                float penetrationY = expanded.y - Mathf.Abs(contact.y);
                // The normal follows the axis of smaller overlap at the moment of entry.
                bool lateral = penetrationX < penetrationY;
                Vector2 outward = lateral
                    ? new Vector2(Mathf.Sign(contact.x), 0)
                    : new Vector2(0, Mathf.Sign(contact.y));
                float penetration = lateral ? penetrationY : penetrationX;
                // Closing speed is scaled by overlap on the other axis relative to the rider half
                // width. With half width 0.69 and overlap 0.35, the factor is about 0.5, so
                // glancing touches count softly.
                float closing = -Vector2.Dot(movement, outward) * Mathf.Clamp01(penetration / riderHalf.x);
                // Dropping onto the part's top from above counts the fall as closing.
                if (oldHeight >= part.max.y && height <= part.max.y)
                    closing = Mathf.Max(closing, oldHeight - height);
                // The earliest entry wins. At an equal entry time, the part with the larger
                // closing replaces the earlier one.
                if (enter != time || closing > closingDistance) {
                    time = enter; normal = outward; closingDistance = Mathf.Max(0f, closing);
                }
            }
        }
        return time <= 1f;
    }

    internal static Bounds FrontSection(int type)
    {
        Load();
        Bounds[] parts = sections[Family(type)];
        Bounds front = parts[0];
        // Ties keep the earlier part.
        foreach (Bounds part in parts) if (part.max.z > front.max.z) front = part;
        return front;
    }

    /// <summary>Moving traffic uses its complete envelope instead of drawing one box around every
    /// low cab and roof above it.</summary>
    internal static bool PatrolContact(int type, float yaw, Vector2 start, Vector2 end,
        float oldHeight, float height, bool onFoot, out float time, out Vector2 normal,
        out float closing, out float separation)
    {
        Load();
        // Start and end are tested against an envelope centred at the origin in the plane, so they
        // must be relative to the vehicle.
        Bounds box = envelopes[Family(type)];
        if (!onFoot) { start.y += BikeCenter; end.y += BikeCenter; }
        Vector2 half = onFoot ? Vector2.one * 0.55f : bikeHalf;
        float angle = yaw * Mathf.Deg2Rad;
        // Yaw is in degrees. Yaw 0 gives right (1, 0) and forward (0, 1). Yaw 90 gives right (0,
        // -1) and forward (1, 0).
        Vector2 right = new Vector2(Mathf.Cos(angle), -Mathf.Sin(angle));
        Vector2 forward = new Vector2(-right.y, right.x);
        // Projection radius of the yawed envelope plus the axis-aligned rider box on the given
        // axis.
        float Extent(Vector2 axis) { return Mathf.Abs(Vector2.Dot(axis, right)) * box.extents.x
            + Mathf.Abs(Vector2.Dot(axis, forward)) * box.extents.z + Mathf.Abs(axis.x) * half.x + Mathf.Abs(axis.y) * half.y; }
        Vector2 movement = end - start;
        float enter = 0f, exit = 1f, bestDepth = Mathf.Infinity;
        Vector2 best = Vector2.zero;
        time = closing = separation = 0f;
        normal = Vector2.zero;
        float rider = 1.710135f;
        // Vertical overlap is checked first, and enter and exit are shared across all axes, so
        // time is the latest entry over every axis.
        if (!Axis(oldHeight + rider - box.center.y, height - oldHeight, rider + box.extents.y, ref enter, ref exit))
            return false;
        for (int axis = 0; axis < 4; axis++) {
            Vector2 direction = axis == 2 ? right : axis == 1 ? Vector2.up : axis == 0 ? Vector2.right : forward;
            if (!Axis(Vector2.Dot(start, direction), Vector2.Dot(movement, direction), Extent(direction), ref enter, ref exit))
                return false;
        }
        Vector2 point = start + movement * enter;
        /* Exact source-envelope overlap. Normal is the SAT axis of least penetration;
           intersecting the current footprint with the starting cuboid's projection on
           that axis gives the signed closing speed used for the wrecked stopping distance. */
        for (int axis = 0; axis < 4; axis++) {
            Vector2 direction = axis == 2 ? right : axis == 1 ? Vector2.up : axis == 0 ? Vector2.right : forward;
            float projected = Vector2.Dot(point, direction);
            float penetration = Extent(direction) - Mathf.Abs(projected);
            // Least penetration picks the normal, signed to point from the vehicle toward the
            // rider.
            if (penetration >= bestDepth) continue;
            bestDepth = penetration;
            best = projected >= 0f ? direction : -direction;
        }
        time = enter;
        /* If the result is an upright wall while moving across the car's
           length, keep the separation axis perpendicular to travel instead
           of reporting the cabin side. */
        float lateral = Vector2.Dot(point, right);
        if (!onFoot && Mathf.Abs(Vector2.Dot(best, forward)) > 0.85f
            && Extent(right) - Mathf.Abs(lateral) < half.x * 0.65f
            && Mathf.Abs(Vector2.Dot(movement, forward)) > Mathf.Abs(Vector2.Dot(movement, right)) * 2f)
            best = lateral >= 0f ? right : -right;
        normal = best;
        closing = Mathf.Max(0f, -Vector2.Dot(movement, best));
        /* The long side wall of a traced car cannot arrive head-on: scale the
           closing speed by how directly the travel line meets it, so a small
           lane offset does not overcount as a hard frontal impact. */
        if (!onFoot && closing > 0f && Mathf.Abs(Vector2.Dot(best, right)) > 0.85f) {
            // Alignment is the cosine between travel and the side normal. Below 0.25 it keeps 45
            // percent and above 0.55 it keeps all. For example, 0.4 keeps 72.5 percent.
            float alignment = closing / Mathf.Max(1e-5f, movement.magnitude);
            closing *= Mathf.Lerp(0.45f, 1f, Mathf.InverseLerp(0.25f, 0.55f, alignment));
        }
        if (oldHeight >= box.max.y && height <= box.max.y)
            closing = Mathf.Max(closing, oldHeight - height);
        // Distance the end point must move along the normal to leave the overlap.
        separation = Mathf.Max(0f, Extent(best) - Vector2.Dot(end, best));
        return true;
    }

    internal static float RoofHeight(int type) { Load(); return envelopes[Family(type)].max.y; }

    internal static Vector2 VehicleHalf(int type, bool crossing)
    {
        Load();
        Vector3 size = envelopes[Family(type)].extents;
        return crossing ? new Vector2(size.z, size.x) : new Vector2(size.x, size.z);
    }

    public static Vector2 NearestContact { get; private set; }

    public static int Resolve(RashTraffic highway, RashCrossTraffic crossing, float playerDistance)
    {
        return Resolve(highway.Cars, crossing, playerDistance);
    }

    /// <summary>Sequential oriented box-sweep: advance all bodies to the first touch, stop the
    /// touching pair on one shared contact plane, then repeat until no pair still meets.</summary>
    public static int Resolve(IEnumerable<RashTraffic.Car> highway, RashCrossTraffic crossing, float playerDistance, RashTraffic.Car only = null)
    {
        Load();
        // Shared static list, so Resolve must not be re-entered.
        bodies.Clear();
        foreach (RashTraffic.Car car in highway) {
            if (!car.Respawned && car != only)
                bodies.Add(new Body(car, null));
        }
        foreach (RashCrossTraffic.Car car in crossing.Cars) if (car.Active) bodies.Add(new Body(null, car));
        // The body passed as only is added last. While it is set, only pairs that include it are
        // tested.
        if (only != null) bodies.Add(new Body(only, null));
        int pairs = 0;
        // NearestContact changes only for pairs within 120 of the player, otherwise it keeps its
        // earlier value.
        float nearest = 120f;
        while (true) {
            int a = -1, b = -1;
            float entry = Mathf.Infinity;
            for (int i = 0; i < bodies.Count; i++) for (int j = i + 1; j < bodies.Count; j++) {
                Body first = bodies[i], second = bodies[j];
                // Stop wrecks both bodies of a pair, so every pass wrecks at least one more body.
                // This skip is what ends the loop.
                if (first.Wrecked && second.Wrecked) continue;
                if (only != null && first.road != only && second.road != only) continue;
                // Centres at the start of the remaining motion, and relative motion over it,
                // tested against summed lane-and-distance halves.
                Vector2 relative = first.origin + first.center - second.origin - second.center;
                Vector2 movement = first.end - first.origin - (second.end - second.origin);
                Vector2 extents = first.half + second.half;
                float enter = 0f, exit = 1f;
                if (Axis(relative.x, movement.x, extents.x, ref enter, ref exit)
                    && Axis(relative.y, movement.y, extents.y, ref enter, ref exit)
                    && exit > 0f && enter < entry) { a = i; b = j; entry = enter; }
            }
            if (a < 0) break;
            // Every body advances to the first touch, so later entry times are fractions of the
            // remaining motion only.
            for (int i = 0; i < bodies.Count; i++) { Body moved = bodies[i]; moved.origin = Vector2.Lerp(moved.origin, moved.end, entry); bodies[i] = moved; }
            Body one = bodies[a], two = bodies[b];
            Vector2 d = two.origin + two.center - one.origin - one.center;
            Vector2 extentsContact = one.half + two.half;
            float dx = extentsContact.x - Mathf.Abs(d.x), dy = extentsContact.y - Mathf.Abs(d.y);
            // The push separates along the axis of smaller overlap and points from one toward two.
            // It is near zero at first touch.
            Vector2 push = dx < dy
                ? Vector2.right * (d.x < 0 ? -1 : 1) * Mathf.Max(0f, dx)
                : Vector2.up * (d.y < 0 ? -1 : 1) * Mathf.Max(0f, dy);
            /* When both vehicles still share this frame, keep one shared contact
               plane. Splitting that plane in opposite directions left each piece
               downstream of the car behind it, so the bodies drifted past each other. */
            float oneShare = one.Wrecked ? 0f : two.Wrecked ? 1f : 0.5f;
            one.Stop(one.origin - push * oneShare, d);
            two.Stop(two.origin + push * (1f - oneShare), -d);
            // Body is a struct, so edited copies must be written back into the list.
            bodies[a] = one; bodies[b] = two; Vector2 middle = (one.origin + two.origin) * 0.5f;
            float range = Mathf.Abs(middle.y - playerDistance);
            if (range < 120f) {
                pairs++;
                if (range < nearest) { nearest = range; NearestContact = middle; }
            }
        }
        return pairs;
    }

    static readonly List<Body> bodies = new List<Body>();

    /// <summary>
    /// Bodies are copied by value, and the list entry is the only one that persists.
    /// </summary>
    struct Body
    {
        public RashTraffic.Car road;
        public RashCrossTraffic.Car cross;
        public Vector2 origin, end, center, half;
        public float facing;
        public bool Wrecked { get { return road != null ? road.Wrecked : cross.Wrecked; } }
        public Body(RashTraffic.Car car, RashCrossTraffic.Car crossing)
        {
            road = car; cross = crossing;
            bool crosses = crossing != null; int type = crosses ? crossing.NativeType : car.NativeType;
            facing = crosses ? crossing.Direction : car.FacingSpeed;
            // Reads the envelope cache directly, so Load must already have run.
            Bounds box = RashVehicleContacts.envelopes[RashVehicleContacts.Family(type)];
            center = RashVehicleContacts.Rotate(box.center, crosses, facing < 0 ? -1 : 1);
            half = RashVehicleContacts.VehicleHalf(type, crosses);
            // Crossing cars keep their distance and move only across lanes.
            origin = crosses ? new Vector2(crossing.PreviousLane, crossing.Distance) : new Vector2(car.StartLane, car.PreviousDistance);
            end = crosses ? new Vector2(crossing.Lane, crossing.Distance) : new Vector2(car.Lane, car.Distance);
        }
        public void Stop(Vector2 where, Vector2 towards)
        {
            // Lethal when the other body lies on the side the vehicle travels toward: distance for
            // road cars, lane for crossing cars.
            bool lethalSide = (cross == null ? towards.y : towards.x) * facing > 0f;
            if (road != null) {
                // Only the first wreck records the speed, so a later contact does not overwrite it
                // with zero.
                if (!road.Wrecked) road.PreCrashSpeed = road.Speed;
                road.Speed = 0f; road.Wrecked = true; road.EngineDamaged |= lethalSide;
                road.Lane = where.x; road.Distance = where.y;
            } else {
                cross.Wrecked = true; cross.EngineDamaged |= lethalSide;
                cross.Lane = where.x; cross.Distance = where.y;
            }
            // With origin equal to end, the body no longer moves in later passes.
            origin = end = where;
        }
    }
}
