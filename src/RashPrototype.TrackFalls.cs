using System.Collections.Generic;
using Kickstand.Menus;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
    bool StepTrackFall(TrackCrashMotion motion, RiderView view,
        RashRaceState.Recovery phase, float phaseTime, Vector2 bike, Vector2 displacement,
        float throwHeight, RashCrashFlight flight, Color light,
        ref RiderRagdoll rig, ref RiderRecovery animation, out Vector2 landing)
    {
        landing = default;
        Pose[] fallingPose = null;
        if (phase == RashRaceState.Recovery.Thrown && flight != null && flight.BodyHitAt.HasValue
            && !ReferenceEquals(motion.BodyImpact, flight))
        {
            // Capture the current limb pose before Reset so the new ragdoll carries on from where
            // the body already is instead of snapping back to the bike.
            if (motion.Dynamic || motion.Landing != null) fallingPose = rig?.CurrentWorldPose();
            motion.Reset();
            motion.BodyImpact = flight;
        }
        // The player's body may start at any point in the thrown phase. Other riders start only
        // within its first 0.2 s, so a rider seen later is not launched mid-air.
        bool startFlight = !motion.Dynamic && motion.Landing == null
            && phase == RashRaceState.Recovery.Thrown && (ReferenceEquals(view, trackView) || phaseTime < 0.2f);
        if (!motion.Dynamic && !startFlight) return false;
        using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.CrashUpdate))
        {
        if (startFlight)
        {
            rig?.Destroy();
            motion.FlightStarted = Time.time;
            motion.BikeAtRelease = new Pose(view.Root.position, view.Root.rotation);
            motion.BikeRoadAtRelease = RoadPoint(bike.y, bike.x);
            // Central difference over 4 units of track gives the road direction at the bike.
            Vector3 tangent = RoadPoint(bike.y + 2f, bike.x) - RoadPoint(bike.y - 2f, bike.x);
            Quaternion frame = Quaternion.LookRotation(tangent, Vector3.up);
            motion.CourseForward = Vector3.ProjectOnPlane(tangent, Vector3.up).normalized;
            // Zero bounciness with the Minimum combine keeps every contact from bouncing, whatever
            // the other material is.
            motion.ContactMaterial = new PhysicsMaterial("Track crash contact")
            {
                bounciness = 0f, bounceCombine = PhysicsMaterialCombine.Minimum,
                staticFriction = 0.68f, dynamicFriction = 0.57f,
            };
            motion.Ground = CreateTrackGround(flight?.BodyHitAt ?? bike, motion.ContactMaterial);
            Vector2 planar = Vector2.ClampMagnitude(displacement, 8f);
            // Vertical speed is 1.5 times throwHeight, kept within 1 to 3. For example, a
            // throwHeight of 1 gives 1.5.
            Vector3 velocity = frame * new Vector3(planar.x, 0f, planar.y)
                + Vector3.up * Mathf.Clamp(throwHeight * 1.5f, 1f, 3f);
            if (flight is { FinishPileup: true })
            {
                // A finish pileup uses the unclamped displacement and the launch speed that
                // reaches throwHeight. For example, a height of 1 gives about 4.43.
                velocity = frame * new Vector3(displacement.x, 0f, displacement.y) + Vector3.up
                    * Mathf.Sqrt(2f * Physics.gravity.magnitude * throwHeight);
            }
            // Build the vehicle contact before choosing velocity, because the head-on vault below
            // reads motion.RoofHeight, which this call sets.
            Collider[] contact = flight?.HasVehicle == true ? CreateTrackVehicleContact(motion, flight) : null;
            if (flight?.HasVehicle == true)
            {
                // For example, a closing speed of 30 gives 6.6. The result is clamped to 4.2 to
                // 11.5.
                motion.LaunchForward = Mathf.Clamp(flight.ClosingSpeed * 0.22f, 4.2f, 11.5f);
                if (flight.HeadOnVault)
                {
                    // Vault forward along the course, high enough to clear the roof.
                    float vault = Mathf.Sqrt(2f * Physics.gravity.magnitude
                        * Mathf.Max(2.8f, motion.RoofHeight + 1.5f));
                    velocity = motion.CourseForward * motion.LaunchForward + Vector3.up * vault;
                }
                else if (flight.RearStop)
                {
                    velocity = frame * new Vector3(Mathf.Sign(displacement.x) * 2.05f, 0.3f, -1.15f);
                }
                else
                {
                    float closing = flight.ImpactCrossCar != null ? 6.8f : Mathf.Clamp(throwHeight * 3.55f, 4f, 8.1f);
                    velocity = frame * new Vector3(Mathf.Clamp(displacement.x * 0.7f, -2.8f, 2.8f),
                        closing, (flight.ImpactCar?.Speed ?? 0f) - 0.85f);
                    if (flight.ImpactCar is { Speed: < 0f })
                    {
                        // Scale closing speeds of 5 to 55 to 0..1. For example, 30 gives 0.5,
                        // which means a side speed of 3.75 and a forward speed of 3.
                        float lateralImpact = Mathf.InverseLerp(5f, 55f, flight.ClosingSpeed);
                        velocity = frame * new Vector3(Mathf.Sign(displacement.x) * Mathf.Lerp(2.5f, 5f, lateralImpact),
                            closing, Mathf.Lerp(1f, 5f, lateralImpact));
                    }
                }
            }
            // Mathf.Sign returns 1 for zero, so a throw with no lateral displacement pushes the
            // body to the right.
            Vector3 shoulder = frame * Vector3.right * Mathf.Sign(planar.x);
            bool wreckBlast = flight?.WreckBlast == true;
            bool chain = wreckBlast || flight is { FinishPileup: true } or { BackwardTip: true } or { HeadOnVault: true };
            if (flight is { BackwardTip: true })
                velocity = -motion.CourseForward * 1.25f + Vector3.up * 0.85f;
            Vector3 angular = flight is { FinishPileup: true }
                ? new Vector3(2f + throwHeight, 0f, Mathf.Sign(displacement.x) * throwHeight)
                : flight is { BackwardTip: true } ? new Vector3(-4.8f, 0f, 0.55f)
                : flight is { HeadOnVault: true } ? new Vector3(Mathf.Lerp(6f, 9f,
                    Mathf.InverseLerp(6f, 50f, flight.ClosingSpeed)), 0f, 0.55f)
                : flight is { RearStop: true } ? new Vector3(0.35f, 0f,
                    1.75f * Mathf.Sign(planar.x))
                : flight?.HasVehicle == true ? new Vector3(0.85f, 0f, 0.62f) : new Vector3(2.8f, 0f, 0.7f);
            // A wreck blast overrides every earlier velocity and spin and gets no shoulder
            // impulse. The factor 1.095 lifts the peak to about 1.2 times throwHeight, since
            // height scales with the square of the launch speed.
            if (wreckBlast)
            {
                velocity = Vector3.up * (1.095f
                    * Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * throwHeight));
                angular = new Vector3(2.6f, 0.35f, 0.6f);
            }
            rig = new RiderRagdoll(trackRiderAssets, view, velocity,
                wreckBlast ? Vector3.zero : shoulder * 0.4f, frame * angular,
                contact, TrackPreviewScale, chain, fallingPose, crashPool);
            // Place the body above the road at the recorded body hit.
            if (fallingPose == null || wreckBlast)
            {
                // Shift every bone by the same offset so the root sits 1.34505 above the riding
                // surface at the body hit while the limbs keep their layout. This is skipped when
                // the body continues from an earlier fall pose, unless it is a wreck blast.
                Vector2? entry = flight?.BodyHitAt;
                if (entry != null) {
                    Pose[] intact = rig.CurrentWorldPose();
                    Vector3 entrySurface = RashRoadGeometry.RidingSurface(
                        entry.Value.y, entry.Value.x) - intact[0].position;
                    entrySurface.y += 1.34505f;
                    for (int i = 0; i < intact.Length; i++) intact[i].position += entrySurface;
                    rig.Apply(intact);
                }
            }
            animation = new RiderRecovery(rig, trackRiderAssets, view, false);
            motion.Dynamic = true;
            rig.LightTrackPose(light);
        }
        if (motion.Dynamic)
        {
            Vector2 current = TrackCourseCoordinates(rig.Position, bike);
            Vector3 surface = RoadPoint(current.y, current.x);
            // The ground mesh covers only a patch around its centre. A body that is more than 0.12
            // below the road has left it, so rebuild the patch under the body and lift the body
            // back up.
            if (rig.Position.y < surface.y - 0.12f) {
                // Rebuild the contact ground beneath a body that has sunk below the road.
                motion.RemoveGround();
                motion.Ground = CreateTrackGround(current, motion.ContactMaterial);
                rig.LiftAboveGround(surface.y);
            }
            float elapsed = Time.time - motion.FlightStarted;
            float range = Mathf.Lerp(12f, 4f, Mathf.InverseLerp(0.26f, 1.2f, elapsed));
            float seconds = 8f;
            bool wreckBlast = flight?.WreckBlast == true;
            bool chain = flight is { WreckBlast: true } or { FinishPileup: true }
                or { HeadOnVault: true } or { BackwardTip: true };
            // Chain flights keep a wide range of at least 12 and get the long background duration.
            // They are not damped at all until they land.
            if (chain) { range = Mathf.Max(12f, motion.LaunchForward + 2f); seconds = 15f; }
            else if (flight is { RearStop: true })
            {
                // The allowed range shrinks from 2.45 to 1.1 between 0.18 s and 0.85 s. A slow car
                // also pushes the body back along the course for the first 0.65 s.
                range = Mathf.Lerp(2.45f, 1.1f, Mathf.InverseLerp(0.18f, 0.85f, elapsed));
                if (flight.ImpactCar.Speed < 3f && !motion.Landed && elapsed < 0.65f)
                    rig.CarryLaunchMomentum(-motion.CourseForward, 1.25f, Time.deltaTime * 24f);
            }
            else if (flight?.HasVehicle == true)
            {
                float carryToRest = motion.LaunchForward;
                // The range eases from the larger of the launch carry and the car's speed, plus 1,
                // down to 4 between 1.04 s and 1.55 s.
                range = Mathf.Lerp(Mathf.Max(carryToRest,
                    Mathf.Abs(flight.ImpactCar?.Speed ?? 0f)) + 1f, 4f,
                    Mathf.InverseLerp(1.04f, 1.55f, elapsed));
                // Carry slide momentum along the course, not relative to the impacting car.
                if (!motion.Landed && elapsed >= 0.27f && elapsed < 0.76f)
                    rig.CarryLaunchMomentum(motion.CourseForward,
                        carryToRest, Time.deltaTime * 74f);
            }
            bool supported = rig.Grounded(motion.Ground);
            // After 0.7 s, a stable body resting on a fallen bike is pushed off it and not treated
            // as supported, so it cannot get up on the bike.
            if (elapsed > 0.7f && rig.StableForRecovery && RollOffSupportingBike(rig)) supported = false;
            if (supported && rig.StableForRecovery)
            {
                // Keep the first grounded time and reset it to -1 on any unsupported or unstable
                // frame, so TrackReadyToStand sees an unbroken 0.3 s of rest.
                if (motion.GroundedSince < 0f) motion.GroundedSince = Time.time;
            }
            else motion.GroundedSince = -1f;
            // Landed latches and is never cleared here. A wreck blast ignores support for its
            // first 0.4 s so touching the ground at launch does not count as landing.
            motion.Landed |= supported && (!wreckBlast || elapsed > 0.4f);
            if (motion.Landed) seconds = 0.24f;
            else if (flight != null && flight.RearStop) seconds = 0.3f;
            // A stable body still resting on the vehicle after 1.1 s, within 2.3 of its centre
            // line, is pushed toward the nearer side.
            if (!motion.Landed && motion.Vehicle && elapsed > 1.1f && rig.StableForRecovery)
            {
                Transform vehicle = motion.Vehicle.transform;
                if (Mathf.Abs(vehicle.InverseTransformPoint(rig.Position).x) < 2.3f)
                    rig.CarryLaunchMomentum(Mathf.Sign(Vector3.Dot(rig.Position - vehicle.position,
                        vehicle.right)) * vehicle.right, 2.2f, Time.deltaTime * 6f);
            }
            if (!chain || motion.Landed) rig.DampCrash(range, seconds, motion.Landed);
            PlaceTrackRiderShadow(motion, rig.Position, current, motion.Landed, true, 1f);
        }
        // A borrowed contact body belongs to its fleet, so only a contact spawned here is moved or
        // destroyed. It is destroyed once the car has respawned or the cross car is no longer
        // active.
        if (motion.Dynamic && motion.Vehicle && !motion.BorrowsVehicle)
        {
            if (VehicleTrackPose(flight, out Vector3 vehiclePosition, out Quaternion vehicleRotation, out string TrafficFamily))
            {
                motion.Vehicle.MovePosition(vehiclePosition);
                motion.Vehicle.MoveRotation(vehicleRotation);
            }
            else
            {
                Object.Destroy(motion.Vehicle.gameObject);
                motion.Vehicle = null;
            }
        }

        // Leaving the thrown and prone phases hands the body to the get-up animation and returns
        // the course coordinates where it ends.
        if (motion.Dynamic && phase != RashRaceState.Recovery.Thrown
                && phase != RashRaceState.Recovery.Prone)
        {
            motion.Landing = rig.TakeControl();
            motion.Dynamic = false;
            Vector2 estimate = TrackCourseCoordinates(rig.Position, bike);
            Vector3 surface = RoadPoint(estimate.y, estimate.x);
            Quaternion heading = Quaternion.Euler(0f, RashCourse.Heading(estimate.y), 0f);
            Vector3 end = animation.StartTrackGetUp(motion.Landing, surface, heading, TrackPreviewScale);
            landing = TrackCourseCoordinates(end, estimate);
            motion.RemoveCollisionSurfaces();
            return true;
        }
        return false;
        }
    }

    bool RollOffSupportingBike(RiderRagdoll rig)
    {
        Vector2 point = new Vector2(rig.Position.x, rig.Position.z);
        bool Supported(TrackCrashMotion fall)
        {
            if (!fall.FallenBike || !fall.BikeFootprint.Contains(point)) return false;
            foreach (BoxCollider shape in fall.BikeShapes)
            {
                if (!rig.Grounded(shape)) continue;
                Vector2 local = fall.BikeFootprint.Local(point);
                // Push toward the nearer long side of the bike footprint, chosen by the sign of
                // the local x.
                Vector2 outward = fall.BikeFootprint.Point(local + Vector2.right * (local.x < 0f ? -1 : 1)) - point;
                rig.CarryLaunchMomentum(new Vector3(outward.x, 0f, outward.y), 1.7f, Time.deltaTime * 8f);
                return true;
            }
            return false;
        }
        if (Supported(trackPlayerFall)) return true;
        foreach (TrackPackRider rider in trackPack.Values) if (Supported(rider.Fall)) return true;
        return false;
    }

    static Pose LoopingBikePose(Pose start, Pose parked, Vector3 slide, float seconds)
    {
        const float Seconds = 1.1f;
        float progress = Mathf.Clamp01(seconds / Seconds);
        // Return the parked pose exactly once the 1.1 s have passed.
        if (progress >= 1f) return parked;
        Vector3 contactOffset = new Vector3(0f, 0.5f, -0.12f) * TrackPreviewScale;
        // Ease-out: at progress 0.5 this gives 0.75.
        float eased = 1f - (1f - progress) * (1f - progress);
        Quaternion rotation = Quaternion.Slerp(start.rotation, parked.rotation, eased)
            * Quaternion.Euler(-360f * eased, 0f, 0f);
        Vector3 contact = Vector3.Lerp(start.position + slide + start.rotation * contactOffset,
            parked.position + parked.rotation * contactOffset, progress);
        // A parabolic hop that peaks at 0.95 at progress 0.5.
        contact.y += 4f * progress * (1f - progress) * 0.95f;
        // Rotate about the contact point so the bike pivots there rather than around its root.
        return new Pose(contact - rotation * contactOffset, rotation);
    }

    bool TrackReadyToStand() => !TrackCrashPhysics || TrackReadyToStand(trackPlayerFall, trackPickupRig);
    bool TrackRivalReadyToStand(RashRaceState.Rival rival)
    {
        int index = System.Array.IndexOf(race.Rivals, rival);
        // The police rider uses the police bike. A rider without a bike or pack entry counts as
        // ready.
        Transform bike = ReferenceEquals(rival, police.Rider) ? policeBike
            : index >= 0 ? opponents[index] : null;
        return !bike || !trackPack.TryGetValue(bike, out TrackPackRider rider)
            || TrackReadyToStand(rider.Fall, rider.Rig);
    }
    /// <summary>
    /// A rider is ready when it is not simulated or has no rig. Otherwise it must have been
    /// grounded for 0.3 s and be stable.
    /// </summary>
    static bool TrackReadyToStand(TrackCrashMotion motion, RiderRagdoll rig)
        => !motion.Dynamic || rig == null || (motion.GroundedSince >= 0f
            && Time.time - motion.GroundedSince >= 0.3f && rig.StableForRecovery);

    static Vector2 TrackCourseCoordinates(Vector3 point, Vector2 estimate)
        => RashRecoveryNavigation.Course(new Vector2(point.x, point.z), estimate);

    /// <summary> Builds a grade-following contact mesh of lane columns around the impact point,
    /// plus box contacts for the roadside buildings it covers.
    /// </summary>
    MeshCollider CreateTrackGround(Vector2 impact, PhysicsMaterial material)
    {
        int lanes = CrashGroundLanes.Length, rows = CrashGroundRows; const float span = 4f;
        var vertices = new Vector3[rows * lanes];
        Vector3 origin = RoadPoint(impact.y, impact.x);
        bool includeVerge = KickstandIsleOfMan.IsActive;
        for (int row = 0; row < rows; row++)
        {
            // Rows are 4 units apart and start 8 rows behind the impact. With row 8 the impact
            // row, row 0 lies 32 units back.
            float trackDistance = impact.y + (row - 8) * span;
            RashCourse.CrossSection(trackDistance, out Vector3 center, out Vector3 right);
            float verge = includeVerge ? RashCourse.HalfWidth(trackDistance) : float.PositiveInfinity;
            for (int lane = 0; lane < lanes; lane++)
            {
                float laneOffset = impact.x + CrashGroundLanes[lane];
                Vector3 point = center + right * laneOffset;
                if (Mathf.Abs(laneOffset) > verge)
                    point = KickstandIsleSurface.VergePoint(trackDistance, laneOffset, point);
                if (!includeVerge && Mathf.Abs(laneOffset) > RashRaceState.RoadWidth * .5f)
                    point = RashRoadGeometry.RidingSurface(trackDistance, laneOffset);
                // Vertices are stored relative to origin and the object is placed at origin, which
                // keeps mesh coordinates small.
                vertices[row * lanes + lane] = point - origin;
            }
        }

        Mesh mesh = new Mesh
        {
            name = "Grade-following crash ground",
            vertices = vertices,
            triangles = CrashGroundTriangles,
        };
        var ground = new GameObject("Track ragdoll contact surface");
        ground.transform.position = origin;
        MeshCollider collider = ground.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        collider.sharedMaterial = material;

        // Roadside buildings inside the covered area become separate box contacts.
        var buildings = new List<RashRecoveryNavigation.Box>();
        Vector2 min = new Vector2(origin.x, origin.z);
        Vector2 max = min;
        foreach (Vector3 vertex in vertices)
        {
            var p = new Vector2(origin.x + vertex.x, origin.z + vertex.z);
            min = Vector2.Min(min, p); max = Vector2.Max(max, p);
        }
        BuildingBounds(min, max, buildings);
        foreach (RashRecoveryNavigation.Box box in buildings)
        {
            RashRecoveryNavigation.Box b = box;
            var child = new GameObject("Roadside building contact");
            child.transform.SetParent(ground.transform, false);
            child.transform.SetPositionAndRotation(
                new Vector3(b.center.x, (b.baseY + b.topY) * 0.5f, b.center.y),
                Quaternion.Euler(0f, b.heading, 0f));
            BoxCollider building = child.AddComponent<BoxCollider>();
            building.size = new Vector3(
                b.half.x * 2f, b.topY - b.baseY, b.half.y * 2f); building.sharedMaterial = material;
        }
        return collider;
    }

    static int[] CreateGroundTriangles()
    {
        int lanes = CrashGroundLanes.Length; const int segments = CrashGroundRows - 1;
        var triangles = new int[segments * (lanes - 1) * 6];
        int k = 0;
        for (int row = 0; row < segments; row++) for (int lane = 0; lane < lanes - 1; lane++)
        {
            int a = row * lanes + lane;
            // Two triangles per quad. Vertex a = row * lanes + lane must match the layout written
            // in CreateTrackGround.
            triangles[k++] = a; triangles[k++] = a + lanes; triangles[k++] = a + 1;
            triangles[k++] = a + 1; triangles[k++] = a + lanes; triangles[k++] = a + lanes + 1;
        }
        return triangles;
    }

    RashFleet3D CrashFleet(RashCrashFlight flight)
    {
        RashTraffic.Car car = flight.ImpactCar;
        // Native types 16 and 17 resolve only through the police visuals and return null if none
        // of them holds this car.
        if (car?.NativeType is 16 or 17)
        {
            if (ReferenceEquals(car, policeVehicles.Car)) return policeVehicleVisual ? policeVehicleVisual.Fleet : null;
            for (int i = 0; i < supportingPolice.Length; i++)
                if (ReferenceEquals(car, supportingPolice[i].Car) && supportVisuals[i]) return supportVisuals[i].Fleet;
            return null;
        }
        bool cross = flight.ImpactCrossCar != null;
        int index = cross ? crossTraffic.Cars.IndexOf(flight.ImpactCrossCar) : traffic.Cars.IndexOf(car);
        List<Transform> models = cross ? crossTrafficModels : trafficModels;
        return index >= 0 && index < models.Count ? models[index].GetComponentInChildren<RashFleet3D>(true) : null;
    }

    bool VehicleTrackPose(RashCrashFlight flight, out Vector3 position, out Quaternion rotation, out string family)
    {
        RashTraffic.Car car = flight.ImpactCar; RashCrossTraffic.Car cross = flight.ImpactCrossCar;
        float distance = cross?.Distance ?? car.Distance, lane = cross?.Lane ?? car.Lane;
        // Cross cars face in steps of 90 degrees. A car with negative facing speed is turned
        // around.
        float yaw = cross != null ? cross.Direction * 90f
            : car.BodyYaw + (car.FacingSpeed < 0f ? 180f : 0f);
        family = RashVehicleContacts.Family(cross?.NativeType ?? car.NativeType);
        position = RoadPoint(distance, lane);
        rotation = Quaternion.Euler(0f, RashCourse.Heading(distance) + yaw, 0f);
        RashFleet3D fleet = CrashFleet(flight);
        // Snap to the visible model only when it is within 2 units, since the sqrMagnitude is
        // under 4.
        if (fleet && fleet.ActiveModel && (fleet.ModelRoot.position - position).sqrMagnitude < 4f)
        { position.y = fleet.ModelRoot.position.y; rotation = fleet.ModelRoot.rotation; }
        return cross != null ? cross.Active : !car.Respawned;
    }

    Collider[] CreateTrackVehicleContact(TrackCrashMotion motion, RashCrashFlight flight)
    {
        VehicleTrackPose(flight, out Vector3 position, out Quaternion rotation, out string family);
        RashFleet3D dynamicFleet = CrashFleet(flight);
        // Prefer the fleet's own contact body. BorrowsVehicle keeps StepTrackFall from moving or
        // destroying it.
        if (dynamicFleet && dynamicFleet.EnsureContact(family))
        { motion.BorrowsVehicle = true; motion.Vehicle = dynamicFleet.ContactBody;
            motion.RoofHeight = dynamicFleet.ContactRoof; return dynamicFleet.ContactShapes; }
        var owner = new GameObject("Track traffic ragdoll contact");
        if (flight.ImpactCar?.NativeType is 16 or 17) owner.transform.localScale = Vector3.one * 1.1f;
        owner.transform.SetPositionAndRotation(position, rotation);
        motion.Vehicle = RashVehicleContacts.AttachBody(owner, family, out Collider[] contacts, out motion.RoofHeight);
        foreach (Collider contact in contacts) contact.sharedMaterial = motion.ContactMaterial;
        return contacts;
    }

    static void StopHiddenTrackFall(TrackCrashMotion motion, ref RiderRagdoll rig, ref RiderRecovery animation)
    {
        motion.RemoveBike();
        if (motion.Shadow) motion.Shadow.enabled = false;
        // The bike and shadow are removed even when no body is being simulated.
        if (!motion.Dynamic) return;
        rig.Destroy();
        rig = null; animation = null;
        motion.Reset();
    }

    void CaptureTrafficRiders()
    {
        // These are the start points of the sweeps in CheckVehicleRiders.
        previousPlayerFoot = race.FootPosition;
        previousPlayerAir = PlayerAirHeight;
        previousPoliceFeet = police.Rider.ContactPosition;
        previousPoliceDistance = police.Rider.Distance;
        previousPoliceLane = police.Rider.Lane;
        previousCopAir = CopAirHeight;
        for (int i = 0; i < race.Rivals.Length; i++)
        {
            RashRaceState.Rival rival = race.Rivals[i];
            previousRivalDistances[i] = rival.Distance;
            previousRivalLanes[i] = rival.Lane; previousRivalFeet[i] = rival.ContactPosition;
            previousRivalAir[i] = RivalAirHeight(i);
        }
    }

    void VehicleRiderHits(float dt, float oldZ, float oldX, float riderSpeed)
    {
        if (dt <= 0f) return;
        var previous = priorVehicleTouches; var current = vehicleTouches;
        // Swap the two sets so last frame's touches stay in priorVehicleTouches while this frame
        // refills the other set without allocating.
        vehicleTouches = previous; priorVehicleTouches = current; vehicleTouches.Clear();
        foreach (RashTraffic.Car car in HighwayCars)
            if (!car.Respawned) CheckVehicleRiders(new RiderTrafficSweep(car), dt, oldZ, oldX, riderSpeed);
        foreach (RashCrossTraffic.Car car in crossTraffic.Cars)
            if (car.Active || (car.Passed && car.PreviousLane != car.Lane))
                CheckVehicleRiders(new RiderTrafficSweep(car), dt, oldZ, oldX, riderSpeed);
    }

    void CheckVehicleRiders(RiderTrafficSweep car, float dt, float oldZ, float oldX, float riderSpeed)
    {
        // The player uses index -1, rivals use their array index, and police uses the index after
        // the last rival.
        CheckRider(car, dt, -1, null, new Vector2(oldX, oldZ), previousPlayerFoot,
            new Vector2(lateral, travel), previousPlayerAir, PlayerAirHeight, riderSpeed);
        for (int i = 0; i < race.Rivals.Length; i++)
        {
            RashRaceState.Rival rival = race.Rivals[i];
            CheckRider(car, dt, i, rival, new Vector2(previousRivalLanes[i], previousRivalDistances[i]),
                previousRivalFeet[i], new Vector2(rival.Lane, rival.Distance), previousRivalAir[i],
                RivalAirHeight(i), rival.Speed);
        }
        if (police.Active)
        {
            RashRaceState.Rival cop = police.Rider;
            CheckRider(car, dt, race.Rivals.Length, cop, new Vector2(previousPoliceLane, previousPoliceDistance),
                previousPoliceFeet, new Vector2(cop.Lane, cop.Distance), previousCopAir, CopAirHeight, cop.Speed);
        }
    }

    internal static bool HardTrafficImpact(float closingDistance, float dt)
    {
        // This means a closing speed of at least 14 per second. For example, at dt = 1/60 the
        // distance must be at least about 0.233.
        return dt > 0f && closingDistance >= 14f * dt;
    }
}
