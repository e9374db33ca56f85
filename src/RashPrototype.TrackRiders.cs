using System.Collections.Generic;
using Kickstand.Menus;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public partial class RashPrototype
{
    void PlaceGroundedTrackBike(
        RiderView view,
        Transform actor,
        Vector2 at,
        float roadSpeed,
        float wheelie,
        bool airborne,
        float impactTravel,
        Quaternion? steering = null,
        bool finished = false)
    {
        // This is normalised motion. A road speed of 3.5 or a wheelie of 0.35 counts as fully
        // moving, and during the intro the bike always reads as stopped.
        float speed = race.State == RashRaceState.Phase.Countdown ? 0f : Mathf.Max(roadSpeed / 3.5f,
            wheelie / 0.35f);
        // ground is 1 at a standstill and 0 once moving or in the air. A road speed of 1.75 gives
        // 0.5.
        float ground = airborne ? 0f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(speed));
        Quaternion heading = steering ?? actor.rotation;
        // DeltaAngle maps the z angle to -180..180, so a left lean reads as negative rather than
        // near 360.
        float lean = Mathf.DeltaAngle(0f, heading.eulerAngles.z);
        // The knee comes out only between 9° and 42° of lean, on the side opposite the lean sign,
        // and is absent at rest or in the air.
        float cornerKnee = airborne ? 0f :
            -Mathf.Sign(lean) * Mathf.InverseLerp(9f, 42f, Mathf.Abs(lean)) * (1f - ground);
        view.SetCornerKnee(cornerKnee);

        // Acceleration lowers the rear through the suspension and lifts the
        // nose; braking does the reverse.
        float pitch = view.RidePitch(roadSpeed, wheelie,
            actor == rider ? trackBrake : trackPack[actor].BrakeLamp,
            paused || race.State == RashRaceState.Phase.Countdown
                ? 0f : Time.deltaTime);
        if (actor == rider)
        {
            float stoppie = Mathf.Max(playerWheelie.Load,
                playerWheelie.RearLiftAngle / RashWheelieControl.MaxStoppie);
            // At a full stoppie or wheelie load of 1, the ride pitch vanishes.
            pitch *= 1f - stoppie;
        }
        // Only rivals tilt up by 37.5° per unit of wheelie; the player gets no tilt from this
        // term.
        float stand = actor == rider ? 0f : -37.5f * wheelie;
        float impact = impactTravel + (airborne ? 0f : 0.015f * wheelie);
        // The impulse saturates at 0.065 of travel, so 0.0325 gives 0.5.
        float impulse = Mathf.Clamp01(impactTravel / 0.065f);
        // Pitch shifts load between the ends. At pitch 0 the rear is 0.28 and the front 0.38; at
        // pitch 1 they are 0.57 and 0.12.
        float rear = 0.28f + 0.29f * pitch;
        float front = 0.38f - 0.26f * pitch;
        view.RideControls(
            -lean / 38f * Mathf.Lerp(0.9f, 0.24f,
                MovingTurnBlend(roadSpeed)),
            airborne || wheelie > 0.05f ? 0f
                : Mathf.Clamp01(impulse + rear),
            airborne ? 0f : Mathf.Clamp01(impulse + front + wheelie));
        if (actor == rider)
        {
            const float movingLeanLimit = 0.85f;
            // The counter-steer term is zero below speed 18 and reaches 0.85 at 55, shrinking as
            // pitch grows.
            float smallSteer = movingLeanLimit * Mathf.InverseLerp(18f, 55f,
                roadSpeed) * (1f - Mathf.Clamp01(pitch));
            float wheelieLoad = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0f, 50f, playerWheelie.Angle));
            // Stoppie input only counts in a running race that isn't preview-piloted. Stick y
            // below 0.15 counts as zero.
            float stoppie = !trackPreviewPilot &&
                            race.State == RashRaceState.Phase.Running
                ? Mathf.InverseLerp(0.15f, 1f, controls.StuntStick.y) : 0f;
            view.ShiftRiderWeight(-lean / 43f * (1f - ground)
                                  * MovingTurnBlend(roadSpeed),
                (pitch - smallSteer) * (1f - ground) * (1f - wheelieLoad),
                paused ? 0f : Time.deltaTime, wheelieLoad, stoppie);
        }
        view.SetWheelTravel(0f, impact);
        Quaternion reaction = heading *
            Quaternion.Euler(pitch + stand + view.SuspensionPitch, 0f,
                6f * ground * (actor == rider ? 1f - view.ParkingStand : 1f));
        Vector3 groundedPosition = actor.position;
        // A lifted rear slides the ground anchor by the horizontal change in the rear-to-front
        // axle offset. The vertical part is dropped because grounding is solved later.
        if (actor == rider && playerWheelie.RearLiftAngle > 0f)
        {
            Vector3 reach = (view.AxleLocal(0) - view.AxleLocal(1)) *
                            TrackPreviewScale;
            Quaternion lifted = reaction * Quaternion.Euler(
                -playerWheelie.RearLiftAngle, 0f, 0f);
            groundedPosition += Vector3.ProjectOnPlane(
                lifted * reach - reaction * reach, Vector3.up);
        }
        // Both wheels are settled only for fleet views with no wheelie; the player also needs
        // wheelie angle and rear lift under 0.05.
        bool settleBothWheels = view.Fleet && wheelie < 0.001f &&
                                (actor != rider ||
                                 (playerWheelie.Angle < 0.05f &&
                                  playerWheelie.RearLiftAngle < 0.05f));
        // at holds the lane in x and the distance in y, hence the swapped order.
        Pose grounded = TrackBikePose(view, groundedPosition, reaction, at.y, at.x, airborne,
            true, finished || settleBothWheels);
        view.Root.SetPositionAndRotation(grounded.position, grounded.rotation);
        SetTrackFootSupport(view, Mathf.Max(ground, view.ParkingStand), at);
    }

    // The foot plane is fitted to the road surface under the foot, facing up.
    void SetTrackFootSupport(RiderView view, float weight, Vector2 at)
    {
        if (weight <= 0f)
        {
            view.SetFootSupport(0f, default(Plane));
            return;
        }
        Transform root = view.Root;

        Vector3 Road(float x, float z)
        {
            return root.InverseTransformPoint(RoadPoint(at.y + z, at.x + x));
        }

        // Coordinates are re-found under the foot point, left of and behind the root origin.
        at = TrackCourseCoordinates(
            root.TransformPoint(new Vector3(-0.37f, 0f, -0.36f)), at);
        Vector3 origin = Road(0f, 0f);
        Vector3 normal = Vector3.Cross(Road(0f, 0.2f) - origin, Road(0.2f, 0f) - origin).normalized;
        // The cross product's sign depends on the sample order, so the normal is flipped to face
        // up.
        if (normal.y < 0f)
        {
            normal = -normal;
        }
        view.SetFootSupport(weight, new Plane(normal, origin));
    }

    Pose SampleTrackRecovery(RiderRecovery recovery, RiderView view, Vector2 at,
        Pose upright, float progress, bool pickup)
    {
        // Every overlay is tiered on its own terms, independent of the global
        // accessory tier. The physical dump only evaluates when it can win.
        using (pickup ? RashPerformanceAudit.Measure(RashPerformanceAudit.Area.Remount)
                      : default(RashPerformanceAudit.Scope))
        {
        if (view == trackView && trackPickupRig != null)
        {
            // Head down through the free mount, then turning straight up again
            // as the trousers are pulled over: both ends sit still, so the
            // overlay fades up once the rider is fully risen and fades down
            // before the saddle is bent to.
            float suitWeight = pickup && RashGraphicsSettings.PlayerRemountSuit
                ? Mathf.SmoothStep(0f, 1f, (progress - 0.15f) / 0.05f) *
                  Mathf.SmoothStep(0f, 1f, (1f - progress) / 0.2f)
                : 0f;
            // The weight is 0 until progress 0.15 and full from 0.20 to 0.80, then back to 0 at 1.
            // The unclamped ratios rely on SmoothStep clamping its input.
            trackPickupRig.SetRemountSuit(suitWeight);
        }
        // The remount holds onto one value for its whole length: when the
        // dumped rig never published a focus, the first frame captures the
        // boots' resting height beside the rider's bike and the mount raises
        // and settles onto exactly that rather than chasing the decaying to
        // breathing values each frame.
        if (pickup && !recovery.HasRemountTarget)
        {
            // Knee, pitch, recoil and clip are reset to a plain upright ride, so the captured
            // target comes from a neutral pose.
            view.Root.SetPositionAndRotation(upright.position, upright.rotation);
            SetTrackFootSupport(view, 1f, at);
            view.SetCornerKnee(0f);
            view.RidePitch(0f, 0f, 0f, 0f);
            view.Recoil(0f, true);
            view.Sample(trackRiderAssets.Clips["normal"], 0f, paused);
            recovery.CaptureRemountTarget();
        }
        return recovery.SampleTrackPickup(progress, upright, TrackPreviewScale, pickup);
        }
    }

    Pose TrackRecoveryBike(Vector2 at, RiderView view = null)
    {
        if (view == null)
        {
            view = trackView;
        }
        // The upright bike is untouchable, so the piston shows its neutral
        // throttle length rather than holding the riding travel in place.
        view.SetWheelTravel(0f, 0f);
        // The standing bike keeps the same 6° standstill roll as a parked grounded bike.
        return TrackBikePose(view, RoadPoint(at.y, at.x),
            Quaternion.Euler(0f, RashCourse.Heading(at.y), 6f), at.y, at.x, false,
            true);
    }

    Pose TrackBikePose(RiderView view, Vector3 anchor, Quaternion rotation,
        float distance, float lane, bool airborne, bool applyGrade = true,
        bool settleBothWheels = false)
    {
        // The wheel-settling pass below levels the bike to its real tire contacts, so the sampled
        // grade is skipped then.
        if (!airborne && applyGrade && !settleBothWheels)
        {
            // The grade is measured from road heights 1.4 ahead and 1.4 behind. A rise of 0.28
            // gives atan(0.1), about 5.7°. The result is negated because a positive turn about the
            // right axis lowers the nose.
            float grade = -Mathf.Atan2(
                RashRoadGeometry.RidingSurface(distance + 1.4f, lane).y -
                RashRoadGeometry.RidingSurface(distance - 1.4f, lane).y,
                2.8f) * Mathf.Rad2Deg;
            rotation = Quaternion.AngleAxis(grade, rotation * Vector3.right) * rotation;
        }
        if (settleBothWheels && !airborne)
        {
            Quaternion toCourse = Quaternion.Inverse(Quaternion.Euler(0f,
                RashCourse.Heading(distance), 0f));
            // Levelling moves the tires, so a second pass re-measures both contacts and refines
            // the angle.
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3 origin;

                Vector3 Tire(int wheel)
                {
                    Vector3 axle = rotation * Vector3.right;
                    Vector3 down = Vector3.ProjectOnPlane(Vector3.down, axle).normalized;
                    return rotation * (view.AxleLocal(wheel) * TrackPreviewScale) +
                           TrackTireContact(view, wheel, axle, down) * TrackPreviewScale;
                }

                float Road(Vector3 v)
                {
                    // Tire positions are relative to the bike root. Subtracting the rear axle's
                    // ground offset makes them relative to the anchor at (lane, distance), and
                    // removing the course heading puts local.z along the distance and local.x
                    // across the lanes.
                    Vector3 local = toCourse * (v - origin);
                    return RashRoadGeometry.RidingSurface(
                        distance + local.z, lane + local.x).y;
                }

                Vector3 rear = Tire(1);
                Vector3 front = Tire(0);
                Vector3 offset = front - rear;
                origin = Vector3.ProjectOnPlane(
                    rotation * (view.AxleLocal(1) * TrackPreviewScale), Vector3.up);
                // A positive angle means the front tire sits higher relative to the rear than the
                // road does there; the rotation about the bike's right axis tips the nose down by
                // that much.
                float level = Mathf.Atan2(offset.y - (Road(front) - Road(rear)),
                    Vector3.ProjectOnPlane(offset, Vector3.up).magnitude);
                rotation = Quaternion.AngleAxis(level * Mathf.Rad2Deg,
                    rotation * Vector3.right) * rotation;
            }
        }
        Vector3 rearAxle = rotation * (view.AxleLocal(1) * TrackPreviewScale);
        // The rear axle is put horizontally over the anchor; height is solved below.
        Vector3 position = anchor - Vector3.ProjectOnPlane(rearAxle, Vector3.up);
        if (!airborne)
        {
            Quaternion toCourse = Quaternion.Inverse(
                Quaternion.Euler(0f, RashCourse.Heading(distance), 0f));
            Vector3 axle = rotation * Vector3.right;
            Vector3 down = Vector3.ProjectOnPlane(Vector3.down, axle).normalized;
            float highestFloor = float.NegativeInfinity;
            for (int wheel = 0; wheel < trackRiderAssets.Data.wheels.Length; wheel++)
            {
                Vector3 contact = rotation * (view.AxleLocal(wheel) * TrackPreviewScale) -
                                  Vector3.ProjectOnPlane(rearAxle, Vector3.up) +
                                  TrackTireContact(view, wheel, axle, down) * TrackPreviewScale;
                Vector3 center = toCourse * contact;
                float floor = RashRoadGeometry.RidingSurface(
                    distance + center.z, lane + center.x).y;
                highestFloor = Mathf.Max(highestFloor,
                    floor + (view.Fleet ? 0f : 0.045f) - position.y - contact.y);
            }
            // The tire with the largest gap to the road decides the height. No tire ends up below
            // the road, and the other tire may hover. Non-fleet views sit 0.045 higher.
            position.y += highestFloor;
        }
        return new Pose(position, rotation);
    }

    // The lowest point of the tire's profile, relative to its axle.
    static Vector3 TrackTireContact(RiderView view, int wheel, Vector3 axle, Vector3 down)
    {
        // Starting from the axle, the contact is never above it; an empty profile yields the axle
        // itself.
        Vector3 contact = Vector3.zero;
        foreach (Vector2 point in view.TireProfile(wheel))
        {
            Vector3 vertex = axle * point.x + down * point.y;
            if (vertex.y < contact.y)
            {
                contact = vertex;
            }
        }
        return contact;
    }

    // Where the 3D bike stands, for smoke emitted at its tires.
    Pose? TrackSmokePose(Transform actor, float distance, float lane, bool airborne)
    {
        if (trackView == null || !trackPreviewModel || !RashRemaster.Enabled ||
            (!trackPack.ContainsKey(actor) && actor != rider) ||
            !HasTrackWeaponPose(actor.GetComponentInChildren<RashRiderAnimation>(true)))
        {
            return null;
        }
        RiderView view = actor == rider ? trackView : trackPack[actor].View;
        // The root rotation is already graded, so the grade isn't applied again.
        return TrackBikePose(view, actor.position, view.Root.rotation,
            distance, lane, airborne, false);
    }

    // Tire smoke rises from just above the rear tire's contact point.
    Vector3? TrackTireSmokeOrigin(Transform actor, float distance, float lane, bool airborne)
    {
        Pose bike;
        if (TrackSmokePose(actor, distance, lane, airborne) is Pose pose)
        {
            bike = pose;
        }
        else
        {
            return null;
        }
        Vector3 axle = bike.rotation * Vector3.right;
        Vector3 down = Vector3.ProjectOnPlane(Vector3.down, axle).normalized;
        RiderView view = actor == rider ? trackView : trackPack[actor].View;
        return bike.position + (bike.rotation * view.AxleLocal(1) +
            TrackTireContact(view, 1, axle, down)) * TrackPreviewScale + Vector3.up * 0.1f;
    }

    Color TrackRaceLight(Vector3 position)
    {
        Color roadShade = trackShade ? trackShade.TintAt(position) : Color.white;
        // tunnelWeight shifts the tint from cool to lamp gold, and tunnel fades the tint in.
        float tunnel = RashTunnelWorld.SampleLight(position, out float tunnelWeight);
        Color scene = new Color(roadShade.r * 0.88f, roadShade.g * 0.86f, roadShade.b * 0.83f, 1f);
        Color cool = new Color(0.47f, 0.43f, 0.40f, 1f);
        Color lampGold = new Color(0.93f, 0.70f, 0.48f, 1f);
        return Color.Lerp(scene, scene * Color.Lerp(cool, lampGold, tunnelWeight), tunnel);
    }

    // The road light of the nearest active patrol bike within range, if any.
    internal void PatrolRoadLight(Vector3 camera, out Vector4 points, out Vector4 color)
    {
        points = color = Vector4.zero;
        // Only bikes within 48 units of the camera count. A tie keeps the earlier bike.
        float nearest = 48f * 48f;
        foreach (TrackPackRider rider in trackPack.Values)
        {
            RiderView view = rider.View;
            PatrolBikeLights lights = view.patrolLights;
            if (lights == null || lights.RoadColor.w == 0f ||
                !view.Root.gameObject.activeInHierarchy)
            {
                continue;
            }
            float distance = (view.Root.position - camera).sqrMagnitude;
            if (distance >= nearest)
            {
                continue;
            }
            nearest = distance;
            points = lights.RoadPoints;
            color = lights.RoadColor;
        }
    }

    // The active 3D view of a rider, or null when none is shown.
    internal RiderView TrackMountedLighting(Transform actor)
    {
        if (trackView == null || !trackPreviewModel)
        {
            return null;
        }
        RiderView view = actor == rider ? trackView
            : trackPack.TryGetValue(actor, out TrackPackRider pack) ? pack.View : null;
        return view == null || !view.Root.gameObject.activeInHierarchy ? null : view;
    }

    void DressPlayerModel()
    {
        ApplyPlayerColors(trackView);
    }

    // The player's outfit and bike colours from the profile; colour 0 keeps
    // the default paint.
    void ApplyPlayerColors(RiderView view)
    {
        if (view == null || playerProfile == null)
        {
            return;
        }
        RashRiderAppearance appearance = RashRiderAppearance.ForPlayer(
            playerProfile.bikeColor, playerProfile.riderColor);
        view.Dress(trackOutfit, -1,
            playerProfile.riderColor == 0 ? Color.clear : appearance.OutfitLight.linear,
            playerProfile.bikeColor == 0 ? Color.clear
                : RiderAssets.ShaderPaint(appearance.BikeLight));
    }

    // While the player is down, the camera anchor eases over to where the
    // rider and the bike actually are.
    Vector3 TrackRecoveryCameraAnchor(Vector3 anchor)
    {
        if (!TrackCrashPhysics)
        {
            return anchor;
        }
        bool fall = race.PlayerDown > 0f;
        float dt = Time.deltaTime;
        // The framing ramps fully in or out over a third of a second.
        trackRecoveryFraming = Mathf.MoveTowards(trackRecoveryFraming,
            fall ? 1f : 0f, dt * 3f);
        Vector3 target = anchor;
        if (fall && race.PlayerRecovery == RashRaceState.Recovery.Pickup)
        {
            float mount = Mathf.SmoothStep(0f, 1f,
                race.RecoveryPhaseTime / race.PlayerPickupSeconds);
            target = Vector3.Lerp(anchor,
                RoadPoint(race.BikePosition.y, race.BikePosition.x), mount);
        }
        else if (fall && (race.PlayerRecovery == RashRaceState.Recovery.Dazed ||
                          race.PlayerRecovery == RashRaceState.Recovery.GettingUp) &&
                 trackPickup != null && trackPickup.TryGetUpFocus(out Vector3 focus))
        {
            // The shot holds on the rider while he gets back to his feet.
            Vector2 coordinates = TrackCourseCoordinates(focus, race.BikePosition);
            target = RoadPoint(coordinates.y, coordinates.x);
        }
        // A rider thrown by the physics fall is followed as he settles.
        else if (fall && trackPlayerFall.Dynamic && trackPickupRig != null)
        {
            Vector3 settled = trackPickupRig.Position;
            float settleBlend = Mathf.SmoothStep(0f, 1f,
                race.RecoveryTime / 0.32f);
            Vector2 coordinates = TrackCourseCoordinates(settled, race.BikePosition);
            target = Vector3.Lerp(anchor, RoadPoint(coordinates.y, coordinates.x),
                settleBlend);
        }
        // The anchor snaps on the first call or once the framing has fully released.
        if (!trackCameraReady || (!fall && trackRecoveryFraming <= 0f))
        {
            trackCameraAnchor = target;
        }
        else
        {
            // While down, the anchor eases in exponentially and is also capped at 13 units per
            // second, with frame time clamped at 0.034 s, so one long frame moves it at most
            // 0.442. Once up, only the faster easing applies.
            Vector3 next = Vector3.Lerp(trackCameraAnchor, target,
                1f - Mathf.Exp(-dt * (fall ? 9f : 15f)));
            trackCameraAnchor = fall
                ? Vector3.MoveTowards(trackCameraAnchor, next, Mathf.Min(dt, 0.034f) * 13f)
                : next;
        }
        trackCameraReady = true;
        return trackCameraAnchor;
    }

    void UpdateTrackOrbit(Vector2 stick)
    {
        // Unscaled time keeps the orbit working while the game is paused.
        float dt = Time.unscaledDeltaTime;
        // This dead zone covers a stick deflection below about 0.19.
        if (stick.sqrMagnitude > 0.035f)
        {
            orbitReleased = 0f;
            // Yaw wraps into -180..180 at 115° per second.
            trackOrbit.x = Mathf.Repeat(trackOrbit.x + stick.x * 115f * dt + 180f, 360f) - 180f;
            // Stick up lowers the pitch, which is held to -18..36.
            trackOrbit.y = Mathf.Clamp(trackOrbit.y - stick.y * 80f * dt, -18f, 36f);
        }
        else
        {
            orbitReleased += dt;
            // Recentre only after a short pause.
            if (orbitReleased > 1.4f)
            {
                // The orbit returns at 45° per second.
                trackOrbit = Vector2.MoveTowards(trackOrbit, Vector2.zero, 45f * dt);
            }
        }
        if (trackOrbit.sqrMagnitude < 0.001f)
        {
            return;
        }
        Transform cam = roadCamera.transform;
        Quaternion baseRotation = cam.rotation;
        Vector3 focus = (trackCameraReady ? trackCameraAnchor : rider.position) + Vector3.up * 1.5f;
        Vector3 offset = Quaternion.AngleAxis(trackOrbit.x, Vector3.up) * (cam.position - focus);
        Vector3 right = Vector3.Cross(Vector3.up, -offset).normalized;
        offset = Quaternion.AngleAxis(trackOrbit.y, right) * offset;
        cam.position = focus + offset;
        // Small orbits blend the aim at the focus in gradually.
        Quaternion aim = Quaternion.LookRotation(focus - cam.position, Vector3.up);
        // The aim fully faces the focus from 35° of orbit.
        cam.rotation = Quaternion.Slerp(baseRotation, aim,
            Mathf.SmoothStep(0f, 1f, trackOrbit.magnitude / 35f));
        if (cockpitUnderlay)
        {
            cockpitUnderlay.Refresh();
        }
    }

    void UpdateTrackPack(bool show)
    {
     using (RashPerformanceAudit.Scope pack = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.PackRiders))
     {
        if (show)
        {
            // Frustum planes for the road view and, with the race HUD, the
            // rear-view cameras.
            GeometryUtility.CalculateFrustumPlanes(roadCamera, packRoadPlanes);
            if (ShowRaceHud)
            {
                if (rearCamera)
                {
                    GeometryUtility.CalculateFrustumPlanes(rearCamera, packLeftPlanes);
                }
                if (rightRearCamera)
                {
                    GeometryUtility.CalculateFrustumPlanes(rightRearCamera, packRightPlanes);
                }
            }
        }
        for (int index = 0; index < opponents.Count; index++)
        {
            PresentTrackPackRider(opponents[index], race.Rivals[index], index, show);
        }
        // Indexes 14 and 15 only work while there are at most 14 opponents. Above that range the
        // present step uses the police airborne flag and jump travel.
        PresentTrackPackRider(policeBike, police.Rider, 14, show);
        // Waiting police bikes carry no race state of their own.
        for (int index = 0; index < waitingBikes.Length; index++)
        {
            if (waitingBikes[index])
            {
                PresentTrackPackRider(waitingBikes[index], null,
                    15, show);
            }
        }
     }
    }

    // A bike near the rider, or inside a camera's view, is drawn.
    bool TrackBikeInView(Vector3 position)
    {
        // Anything within 320 of the rider is always drawn.
        if ((position - rider.position).sqrMagnitude < 320f * 320f)
        {
            return true;
        }
        Bounds bounds = new Bounds(position, Vector3.one * 16f);
        return GeometryUtility.TestPlanesAABB(packRoadPlanes, bounds) ||
               (ShowRaceHud && ((rearCamera && GeometryUtility.TestPlanesAABB(packLeftPlanes, bounds)) ||
                                (rightRearCamera && GeometryUtility.TestPlanesAABB(packRightPlanes, bounds))));
    }

    // Rivals ride the other models of the player's row of bike models.
    internal static int RivalBikeModel(int playerBike, int index)
    {
        int hues = 5;
        int row = playerBike / hues * hues;
        // Outside models 0 to 14, rivals just take the first row.
        if (playerBike < 0 || playerBike >= 15)
        {
            return index % hues;
        }
        // Models come in rows of 5, and rivals cycle through the four others in the player's row,
        // never the player's own. With playerBike 7 (row 5), indexes 0 to 4 give 8, 9, 5, 6, 8.
        return row + (playerBike - row + 1 + index % (hues - 1)) % hues;
    }

    void PresentTrackPackRider(Transform actor, RashRaceState.Rival state, int index, bool show)
    {
        bool visible = show && actor.gameObject.activeInHierarchy;
        trackPack.TryGetValue(actor, out TrackPackRider pack);
        // A rider close to the player stays drawn.
        bool nearPlayer = TrackClubSwing && state != null &&
                          Mathf.Abs(state.Distance - travel) < 7f &&
                          Mathf.Abs(state.Lane - lateral) < 5f;
        if (visible && !nearPlayer && !TrackBikeInView(actor.position))
        {
            // An off-screen rider is still drawn while recovering if his bike
            // or his falling body is in view.
            visible = state != null && state.RecoveryState != RashRaceState.Recovery.Riding &&
                      (TrackBikeInView(RoadPoint(state.BikePosition.y, state.BikePosition.x)) ||
                       (pack != null && pack.Fall.Dynamic &&
                        TrackBikeInView(pack.Rig.Position)));
        }
        // Police and waiting bikes use model 15.
        int bikeModel = state != null && actor != policeBike ? RivalBikeModel(garage.OwnedBike, index)
            : RiderAssets.PatrolBike;
        // A rider whose model no longer matches, as after a garage change, is rebuilt.
        if (pack != null && pack.View.BikeModel != bikeModel)
        {
            pack.Dispose();
            trackPack.Remove(actor);
            pack = null;
        }
        if (pack == null)
        {
            // Views are only ever created for visible riders.
            if (!visible)
            {
                return;
            }
            RiderView view = new RiderView(trackRiderAssets, actor.name + " 3D rider", true,
                false, bikeModel, true);
            view.Fleet?.SetView(roadCamera, rider);
            view.Root.SetParent(transform, false);
            view.Root.localScale = Vector3.one * TrackPreviewScale;
            view.Dress(bikeModel == RiderAssets.PatrolBike ? -2 :
                (index + 1) % RiderAssets.OutfitCount,
                bikeModel == RiderAssets.PatrolBike ? -1 : index);
            pack = new TrackPackRider
            {
                View = view,
                Sprite = actor.GetComponentInChildren<RashRiderAnimation>(true).GetComponent<SpriteRenderer>(),
                FallenBike = actor.Find("Separated fallen bike")?.GetComponent<SpriteRenderer>()
            };
            trackPack.Add(actor, pack);
        }
        RashRiderAnimation animation = pack.Sprite.GetComponent<RashRiderAnimation>();
        pack.View.Root.gameObject.SetActive(visible);
        // The 2D sprite is hidden while the 3D model shows the rider, and
        // while the rider is in water.
        bool submerged = state != null && state.WaterTime > 0f;
        // The sprite is hidden while the 3D model shows the rider or while the rider is in water.
        pack.Sprite.forceRenderingOff = visible | submerged;
        if (pack.FallenBike)
        {
            pack.FallenBike.forceRenderingOff = visible | submerged;
        }
        bool recovering = visible && state != null &&
                          state.RecoveryState != RashRaceState.Recovery.Riding;
        if (pack.Rig != null)
        {
            pack.Rig.ShowTrackPose(recovering);
        }
        if (!visible)
        {
            pack.Steering = default(PackSteering);
            StopHiddenTrackFall(pack.Fall, ref pack.Rig, ref pack.Recovery);
            return;
        }
        if (state != null)
        {
            pack.View.Fleet?.ContactDamage(state.LostAccessories, new Vector2(state.Lane, state.Distance), state.Speed, paused || pauseControls ? 0f : Time.deltaTime);
        }
        Color packLight = TrackRaceLight(actor.position);
        pack.View.Light(packLight);
        pack.View.ShowRider(!recovering);
        if (state != null)
        {
            // Hard deceleration lights the brake lamp.
            float deceleration = (pack.PreviousSpeed - state.Speed) / Mathf.Max(0.001f, Time.deltaTime);
            pack.BrakeLamp = Mathf.MoveTowards(pack.BrakeLamp,
                deceleration > 2.8f ? 1f : 0f, Time.deltaTime * 5f);
            pack.PreviousSpeed = state.Speed;
        }
        if (recovering)
        {
            pack.Steering = default(PackSteering);
            pack.View.Carry(state.Weapon);
            if (!pack.Fall.Dynamic && pack.Fall.Landing == null &&
                state.RecoveryState == RashRaceState.Recovery.Thrown)
            {
                // A thrown rider's bike starts from where he was thrown.
                Pose release = TrackRecoveryBike(state.ThrowOrigin, pack.View);
                // The bike is only snapped back when more than 6 units away from the throw origin.
                if ((pack.View.Root.position - release.position).sqrMagnitude > 36f)
                {
                    pack.View.Root.SetPositionAndRotation(release.position, release.rotation);
                }
            }
            if (StepTrackFall(pack.Fall, pack.View, state.RecoveryState, state.RecoveryPhaseTime,
                state.BikePosition, state.ThrowDisplacement, state.ThrowHeight,
                state.CrashFlight, packLight, ref pack.Rig, ref pack.Recovery, out Vector2 landing))
            {
                // The landing spot and stand time are written back when the fall step reports a
                // landing.
                state.FootPosition = landing;
                state.GetUpSeconds = pack.Recovery.TrackStandSeconds;
            }
            if (pack.Recovery == null)
            {
                if (pack.Rig == null)
                {
                    pack.Rig = new RiderRagdoll(trackRiderAssets, pack.View,
                        Vector3.zero, Vector3.zero, Vector3.zero,
                        null, TrackPreviewScale, false);
                }
                pack.Recovery = new RiderRecovery(pack.Rig, trackRiderAssets, pack.View,
                    !pack.Fall.Dynamic);
            }
            Vector2 at = state.BikePosition;
            Pose upright = TrackRecoveryBike(at, pack.View);
            bool pickup = state.RecoveryState == RashRaceState.Recovery.Pickup;
            Pose bikePose = SampleTrackRecovery(pack.Recovery, pack.View, at, upright,
                pickup ? state.RecoveryPhaseTime / race.RivalPickupSeconds : 0f, pickup);
            bikePose = FinishBikePose(pack.Fall, bikePose, at, state.CrashFlight,
                out bool fallenAirborne);
            EmitSlideSparks(pack.Fall, state.Coast, at, bikePose, pack.View, fallenAirborne);
            pack.View.Root.SetPositionAndRotation(bikePose.position, bikePose.rotation);
            PlaceFallenBike(pack.Fall, pack.View, bikePose);
            if (pickup)
            {
                PlaceTrackRiderShadow(pack.Fall, pack.Rig.PosedPelvis, at,
                    false, false,
                    RemountShadowOpacity(state.RecoveryPhaseTime / race.RivalPickupSeconds));
                pack.Recovery.LightTrackPose(packLight);
            }
            else if (!pack.Fall.Dynamic)
            {
                PresentTrackFoot(pack.Recovery, state.RecoveryState, state.RecoveryPhaseTime,
                    state.FootPosition, at + race.RecoveryApproach,
                    state.ThrowHeight, packLight, pack.Fall);
            }
            else
            {
                pack.Recovery.LightTrackPose(packLight);
            }
        }
        else
        {
            pack.Fall.Reset();
            bool airborne = state != null && (index < opponents.Count
                ? RivalAirborne(index) : PoliceAirborne);
            Vector2 at = state != null ? new Vector2(state.Lane, state.Distance)
                : TrackCourseCoordinates(actor.position, new Vector2(lateral, travel));
            Quaternion leanHeading = actor.rotation;
            if (state != null && race.State != RashRaceState.Phase.Countdown)
            {
                Vector3 authored = leanHeading.eulerAngles;
                leanHeading = pack.Steering.Step(at, authored.y,
                    Mathf.DeltaAngle(0f, authored.z), state.Speed,
                    paused ? 0f : Time.deltaTime);
            }
            else
            {
                pack.Steering = default(PackSteering);
            }
            PlaceGroundedTrackBike(pack.View, actor, at, state != null ? state.Speed : 0f,
                state != null ? state.WheelieAmount : 0f, airborne,
                index < opponents.Count ? rivalJumpAudio[index].Travel : policeJumpAudio.Travel,
                leanHeading, state?.Finished ?? false);
            float cameraDistance = (pack.View.Root.position - roadCamera.transform.position).sqrMagnitude;
            bool rearview = cameraDistance < 13f * 13f;
            // Distant riders sample their animation less often.
            pack.View.ActionSampleInterval = cameraDistance > 85f * 85f ? 1f / 18f : cameraDistance > 18f * 18f ? 1f / 30f : 0f;
            pack.View.Spin(state != null ? state.Speed : 0f, Time.deltaTime,
                !airborne &&
                    (state != null ? state.WheelieAmount : 0f) < 0.055f,
                !airborne, pack.BrakeLamp, rearview);
            pack.View.Recoil(state == null ? 0f : TrackTorsoRecoil(state.Reaction, 0.55f, state.HitSide, state.HitImpulse), false);
            PresentTrackWeapon(pack.View, animation, state?.Weapon ?? RashWeapon.Club);
        }
        // During the intro the brake lamp is lit fully; police lights run only within 48 units of
        // the camera.
        pack.View.Lamps(!recovering, race.State == RashRaceState.Phase.Countdown ? 1f : pack.BrakeLamp,
            bikeModel == RiderAssets.PatrolBike &&
                (actor.position - roadCamera.transform.position).sqrMagnitude < 48f * 48f);
    }
}
