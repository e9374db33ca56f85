using UnityEngine;

// RiderRecovery drives the stand-up-and-remount playback.
internal sealed class RiderRecovery
{
    /// <summary>
    /// Arms are 3 (left) and 9 (right), legs 6 (left) and 12 (right). Each uses +1 for the lower
    /// segment and +2 for the hand or boot.
    /// </summary>
    const int Pelvis = 0, Chest = 1, Helmet = 2;
    const float StandingHeight = 0.838f;
    const float AnkleHeight = 0.082f;
    const float RunSpeed = 2.75f;
    const float RunCycleDistance = 1.9f;
    const float Stance = 0.43f;
    const float TrackJogCycleDistance = 1.4f;
    const float TrackJogStance = 0.59f;

    readonly RiderAssets assets;
    RiderRecoveryClip trackGetUp;
    RiderAssets.GetUpBone[] trackGetUpBones;
    const float LandingBlendSeconds = 0.9f;
    const float BeginJogBlend = 0.24f;
    Vector3 trackGetUpOrigin, trackGetUpFocus;
    bool trackGetUpFocusReady;
    Vector3 trackStand;
    float runningClock;
    Vector3 previousJogOrigin;
    Quaternion jogHeading;
    bool sampledJog, heldStandPose;
    bool trackPickupActive;
    Vector3[] remountJoints;
    Quaternion trackGetUpHeading;
    readonly RiderRagdoll rider;
    readonly RiderView view;
    readonly Rigidbody bike;
    readonly Pose[] initial, pose;
    Pose[] trackLiftEnd;
    readonly Pose fallenBike;
    readonly Quaternion bikeHeading;
    readonly Vector3 start, liftPosition, mountPosition, bikeUpright, rearContact;
    readonly Vector3[] route;
    Quaternion facing;
    Vector3 runner;
    float clock, distanceRun, travelSpeed;
    Pose sampledBike;
    int stage, leg;
    readonly bool mountFromRight;

    static readonly Vector3 FrontAxle = new Vector3(0f, 0.3442f, 0.7935f);
    static readonly Vector3 RearAxle = new Vector3(0f, 0.3442f, -0.8084f);
    internal const float TrackOriginHeight = 0.01f;
    const float LiftStart = 0.78f, LiftEnd = 2.42f, StepStart = 2.6f;
    const float LiftDuration = 3.37f;
    internal const float TrackLiftFraction = 0.54f;
    internal float TrackStandSeconds => trackGetUp.Measure;
    internal bool GettingUpFromBack => trackGetUp == assets.GetUpBack;
    internal bool HasRemountTarget => remountJoints != null;
    /// <summary>
    /// Snapshots the shown joints as the seated goal, then bakes the final lift pose. This also
    /// overwrites clock, facing and pose.
    /// </summary>
    internal void CaptureRemountTarget()
    {
        remountJoints = new Vector3[pose.Length];
        for (var i = 0; i < pose.Length; i++) remountJoints[i] = view.CurrentJoint(i);
        CaptureLiftEnd();
    }
    void CaptureLiftEnd()
    {
        clock = LiftDuration;
        facing = bikeHeading;
        Lift(1f, false);
        trackLiftEnd ??= new Pose[pose.Length];
        pose.CopyTo(trackLiftEnd, 0);
    }
    internal Vector3 Position => pose[0].position;
    internal float ViewSide => mountFromRight ? 1f : -1f;
    internal bool CloseView => stage == 2 || stage == 3;
    internal Vector3 CameraFocus => (Position + bikeUpright) * 0.5f + Vector3.up * 0.37f;
    /// <summary>
    /// The camera sits on the mount side, behind and above the bike.
    /// </summary>
    internal Vector3 CameraOffset => bikeHeading * new Vector3(ViewSide * 3.1f, 1.25f, -1.65f);
    internal bool Complete => stage == 4;
    internal string Status =>
        stage == 0 ? "Getting up" :
        stage == 1 ? "Running back to the bike" :
        stage == 2 ? "Lifting the bike" :
        stage == 3 ? "Getting back on" :
        "Back on the bike";

    /// <summary>
    /// The bike is made kinematic and its colliders are disabled so the scripted lift can move its
    /// transform directly.
    /// </summary>
    internal RiderRecovery(RiderRagdoll rider, Rigidbody bike, Collider[] bikeColliders)
    {
        this.rider = rider; this.bike = bike;
        initial = rider.TakeControl();
        pose = new Pose[initial.Length];
        System.Array.Copy(initial, pose, initial.Length);
        fallenBike = new Pose(bike.position, bike.rotation);
        Vector3 flat = Vector3.ProjectOnPlane(bike.rotation * Vector3.forward, Vector3.up).normalized;
        // Normalize yields zero for a near-vertical bike, so the test only rejects that case.
        bikeHeading = Quaternion.LookRotation(flat.sqrMagnitude > 0.1f ? flat : Vector3.forward);
        rearContact = bike.position + TireContact(bike.rotation, RearAxle);
        // The upright spot keeps the rear tire contact where it lies now.
        bikeUpright = Flat(rearContact - TireContact(bikeHeading, RearAxle)) + Vector3.up * TrackOriginHeight;
        Vector3 side = bikeHeading * Vector3.right;
        // The rider goes to the side the bike's up axis tips toward.
        float sideSign = Vector3.Dot(bike.rotation * Vector3.up, side) < 0f ? -1f : 1f;
        mountFromRight = sideSign > 0f;
        Vector3 forward = bikeHeading * Vector3.forward;
        liftPosition = Flat(bikeUpright + sideSign * 1.1f * side + 0.31f * forward);
        mountPosition = Flat(bikeUpright + sideSign * 0.39f * side - 0.4f * forward);
        runner = start = Flat(initial[Pelvis].position);
        Vector3 bikeSide = sideSign * side;
        // The detour stays at least 1.55 m out along world X on that side, so the runner comes
        // round to the lift spot.
        float runX = Mathf.Sign(bikeSide.x == 0f ? 1f : bikeSide.x) * Mathf.Max(1.55f, Mathf.Abs(liftPosition.x));
        route = new[]
        {
            new Vector3(runX, 0f, start.z),
            new Vector3(runX, 0f, liftPosition.z),
            liftPosition
        };
        facing = Face(route[0] - start, bikeHeading);
        bike.isKinematic = true;
        foreach (var collider in bikeColliders) collider.enabled = false;
    }

    /// <summary>
    /// Stages run 0 get-up, 1 run, 2 lift, 3 mount, 4 done. The clock restarts at each stage.
    /// </summary>
    internal void Step(float dt)
    {
        if (Complete) return;
        clock += dt;
        switch (stage)
        {
            case 0: GetUp(); break;
            case 1: Run(dt); break;
            case 2: Lift(dt); break;
            default: Mount(); break;
        }
        rider.Apply(pose);
    }

    /// <summary>
    /// Builds the pickup in a bike-local frame, upright at the origin and mounting from the right.
    /// initial stays null here.
    /// </summary>
    internal RiderRecovery(RiderRagdoll rider, RiderAssets assets, RiderView view, bool takeControl = true)
    {
        this.rider = rider; this.assets = assets; this.view = view;
        if (takeControl) rider.TakeControl();
        pose = new Pose[rider.Seated.Length];
        mountFromRight = true;
        bikeHeading = Quaternion.identity;
        bikeUpright = Vector3.up * TrackOriginHeight;
        var fallenRotation = Quaternion.Euler(0f, 0f, -78f);
        rearContact = TrackWheelContact(1, bikeHeading);
        fallenBike = new Pose(TrackLiftPosition(fallenRotation), fallenRotation);
        liftPosition = new Vector3(1.1f, 0f, 0.31f);
        mountPosition = new Vector3(0.39f, 0f, -0.4f);
        facing = bikeHeading;
    }

    /// <summary>
    /// Progress runs 0..1. Up to TrackLiftFraction it drives the Lift clock over 0..LiftDuration,
    /// and the rest drives the Mount clock over 0..1.57. Example: 0.27 gives lift clock 1.685, and
    /// 0.77 gives mount clock 0.785. The bike pose comes back in the track frame, scaled, with its
    /// origin TrackOriginHeight*scale under the upright pose.
    /// </summary>
    internal Pose SampleTrackPickup(float progress, Pose upright, float scale, bool poseRider = true)
    {
        var heading = upright.rotation;
        var origin = upright.position - heading * Vector3.up * (TrackOriginHeight * scale);
        // Returns the fallen bike without touching clock, facing or the rider.
        if (!poseRider && progress <= 0f)
        {
            trackPickupActive = false;
            return new Pose(origin + heading * (fallenBike.position * scale),
                heading * fallenBike.rotation);
        }
        var targetClock = progress < TrackLiftFraction
            ? LiftDuration * Mathf.Clamp01(progress / TrackLiftFraction)
            : LiftDuration + 1.57f * Mathf.InverseLerp(TrackLiftFraction, 1f, progress);
        if (targetClock < LiftDuration)
        {
            clock = targetClock;
            var sidestep = Mathf.InverseLerp(StepStart, LiftDuration, targetClock);
            facing = Quaternion.Slerp(Face(new Vector3(-1f, 0f, 0.23f), bikeHeading),
                bikeHeading, Smooth(sidestep));
            Lift(1f, false);
        }
        else
        {
            // Built lazily. This overwrites clock, facing and pose, which the next lines reset.
            if (trackLiftEnd == null) CaptureLiftEnd();
            clock = targetClock - LiftDuration;
            Mount(false);
            // Over the first 0.31 s of mounting, the pose is blended out of the final lift pose so
            // the stage switch does not pop.
            BlendFrom(trackLiftEnd, Smooth(clock / 0.31f));
            sampledBike = new Pose(bikeUpright, bikeHeading);
        }
        if (poseRider)
        {
            // Called once per activation, keyed off trackPickupActive. The heading is the last jog
            // heading if a jog was sampled, otherwise the get-up heading.
            if (!trackPickupActive)
                rider.BeginTrackPickup(sampledJog ? jogHeading : trackGetUpHeading);
            trackPickupActive = true;
            rider.PlaceTrackPose(pose, origin, heading, scale);
            // Starts at mount clock 0.97 and is complete at 1.45.
            var blendToRemount = HasRemountTarget
                ? Smooth((targetClock - LiftDuration - 0.97f) / 0.48f)
                : 0f;
            if (blendToRemount > 0f)
                rider.BlendToMounted(view.MountedPoints, bikeUpright, blendToRemount,
                    Smooth((clock - 1.24f) / 0.25f));
            else
                rider.BlendTrackPickup(Smooth(progress / 0.1f), facing);
        }
        else trackPickupActive = false;
        return targetClock < LiftDuration ? new Pose(origin + heading * (sampledBike.position * scale),
            heading * sampledBike.rotation) : upright;
    }

    internal bool TryGetUpFocus(out Vector3 focus)
    {
        focus = trackGetUpFocus;
        return trackGetUpFocusReady;
    }

    /// <summary>
    /// Picks the clip from whether the chest faces up. The heading turns the clip's start
    /// pelvis-to-helmet vector onto the landing's flat pelvis-to-helmet vector. The origin puts the
    /// clip's flat start pelvis on the landing pelvis at ground height. Returns the flat spot where
    /// the clip's last hip ends, which is where the rider stands.
    /// </summary>
    internal Vector3 StartTrackGetUp(Pose[] landing, Vector3 ground, Quaternion heading, float scale)
    {
        var fromBack = rider.IsFaceUp(landing[Chest].rotation);
        trackGetUp = fromBack ? assets.GetUpBack : assets.GetUpFront;
        trackGetUpBones = fromBack ? assets.GetUpStart.back : assets.GetUpStart.front;
        var headVector = Flat(landing[Helmet].position - landing[Pelvis].position);
        var startVector = trackGetUpBones[Helmet].position - trackGetUpBones[Pelvis].position;
        trackGetUpHeading = Face(headVector, heading) *
            Quaternion.Inverse(Face(startVector, Quaternion.identity));
        var groundedPelvis = new Vector3(landing[Pelvis].position.x, ground.y, landing[Pelvis].position.z);
        trackGetUpOrigin = groundedPelvis - trackGetUpHeading *
            Vector3.ProjectOnPlane(trackGetUpBones[Pelvis].position, Vector3.up) * scale;
        // The clip's frame-0 hip can differ from the start bone pose. Removing the flat part of
        // that gap keeps frame 0 over the landing pelvis.
        var hipOffset = trackGetUp.Hip(0, 0, 0f) - trackGetUpBones[Pelvis].position;
        trackGetUpOrigin -= trackGetUpHeading * Vector3.ProjectOnPlane(hipOffset, Vector3.up) * scale;
        rider.CaptureLanding(trackGetUp, landing, trackGetUpBones, hipOffset,
            trackGetUpOrigin, trackGetUpHeading, scale);
        trackGetUpFocus = landing[Pelvis].position;
        trackGetUpFocusReady = true;
        trackStand = trackGetUpOrigin + trackGetUpHeading *
            Vector3.ProjectOnPlane(trackGetUp.LastHip, Vector3.up) * scale;
        runningClock = 0f;
        heldStandPose = sampledJog = false;
        // Forces the first rise sample after a new get-up, since every clock is at least negative
        // infinity.
        lastRiseSample = float.NegativeInfinity;
        return trackStand;
    }

    float lastRiseSample = float.NegativeInfinity;
    internal void SampleTrackFoot(RashRaceState.Recovery recovery, float time, float distance, Vector3 origin, Quaternion heading, float scale, Color shade, bool manualFacing = false, float riseSampleInterval = 0f)
    {
        using var profile = RashPerformanceAudit.Measure(recovery == RashRaceState.Recovery.Running
            ? RashPerformanceAudit.Area.RecoveryJog : RashPerformanceAudit.Area.RecoveryOnFoot);
        switch (recovery)
        {
            case RashRaceState.Recovery.Dazed when trackGetUp != null:
            case RashRaceState.Recovery.GettingUp when trackGetUp != null:
            {
                // Dazed always shows the clip's last, standing frame.
                var sampleClock = recovery == RashRaceState.Recovery.Dazed ? TrackStandSeconds : time;
                var frame = Mathf.Clamp01(sampleClock / trackGetUp.Measure);
                // Once the final stand frame has been shown it is not resampled. Earlier frames
                // are skipped when less than riseSampleInterval has passed since the last sample.
                // Going back in time always resamples, and an interval of 0 never skips.
                if ((frame >= 1f && heldStandPose) ||
                    (frame < 1f && sampleClock >= lastRiseSample &&
                     sampleClock - lastRiseSample < riseSampleInterval)) break;
                lastRiseSample = sampleClock;
                heldStandPose = frame >= 1f;
                trackGetUp.Frame(frame, false, out var segment, out var step, out var mirrorT);
                var localHip = Vector3.ProjectOnPlane(trackGetUp.Hip(segment, step, mirrorT), Vector3.up);
                trackGetUpFocus = trackGetUpOrigin + trackGetUpHeading * localHip * scale;
                rider.ShowMotion(trackGetUp, segment, step, mirrorT, trackGetUpOrigin,
                    trackGetUpHeading, Smooth(Mathf.Clamp01(sampleClock / LandingBlendSeconds)),
                    true);
                break;
            }
            // Other states, and Dazed or GettingUp before StartTrackGetUp has chosen a clip, end
            // in the fixed low pose below unless Running.
            default:
                if (recovery == RashRaceState.Recovery.Running)
                {
                    // The first jog sample seeds jogHeading from the get-up heading.
                    // previousJogOrigin is stale at that point, so the march direction is ignored.
                    if (!sampledJog)
                    {
                        if (trackGetUp != null) rider.CaptureMotionTransition();
                        jogHeading = trackGetUp != null ? trackGetUpHeading : heading;
                    }
                    var march = Flat(origin - previousJogOrigin);
                    if (sampledJog && !manualFacing)
                        heading = march.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(march) : jogHeading;
                    previousJogOrigin = origin; sampledJog = true;
                    runningClock += Time.deltaTime;
                    var blend = Smooth(runningClock / BeginJogBlend);
                    // The heading turns at most 360°/s, or 720°/s with manual facing. It uses
                    // Time.deltaTime, not the caller's time.
                    jogHeading = Quaternion.RotateTowards(jogHeading, heading,
                        (manualFacing ? 720f : 360f) * Time.deltaTime);
                    // Over BeginJogBlend seconds the root slides from the get-up stand spot to the
                    // jog origin.
                    if (trackGetUp != null && blend < 1f) origin = Vector3.Lerp(trackStand, origin, blend);
                    var clip = assets.Run;
                    var cycle = distance / clip.Measure;
                    clip.Frame(cycle, true, out var segment, out var step, out var mirrorT);
                    pose[Chest] = clip.Chest(segment, step, mirrorT, rider.Seated[Chest]);
                    rider.PlaceTrackPose(pose, origin, jogHeading, scale);
                    rider.ShowMotion(clip, segment, step, mirrorT, origin, jogHeading, 1f, false, blend, cycle);
                    break;
                }
                Build(Vector3.zero, Quaternion.identity, 0.29f, 0.19f);
                rider.PlaceTrackPose(pose, origin, heading, scale);
                rider.ShowMotion(null, 0, 0, 0f, origin, heading, 0f, false);
                break;
        }
        rider.LightTrackPose(shade);
    }

    /// <summary>
    /// The arms rise over 0.45 s. The heading prefers the jog heading, then the get-up heading,
    /// then the given one.
    /// </summary>
    internal void SampleSurrender(Vector3 ground, Quaternion heading, float scale, Color shade, float elapsed)
    {
        var runHeading = sampledJog ? jogHeading : (trackGetUp != null ? trackGetUpHeading : heading);
        Build(Vector3.zero, Quaternion.identity, StandingHeight, 0f);
        var raise = Mathf.SmoothStep(0f, 1f, elapsed / 0.45f);
        for (var side = -1; side <= 1; side += 2)
        {
            var index = side < 0 ? 3 : 9;
            var chest = Anchor(index, Chest);
            var target = chest + new Vector3(side * 0.16f, 0.39f, 0.06f);
            var close = StandingHand(Vector3.zero, Quaternion.identity, side, 0f);
            Limb(index, Vector3.Lerp(close, target, raise), new Vector3(side, 0f, -0.25f),
                Quaternion.identity, Vector3.Slerp(Vector3.down + Vector3.forward * 0.24f,
                    Vector3.up + Vector3.forward * 0.18f, raise));
        }
        rider.PlaceTrackPose(pose, ground, runHeading, scale);
        rider.ShowMotion(null, 0, 0, 0f, ground, runHeading, 0f, false);
        rider.LightTrackPose(shade);
    }

    internal void LightTrackPose(Color shade) => rider.LightTrackPose(shade);

    /// <summary>
    /// The hands push off the ground and leave it as the rise runs from 0.62 to 1.57 s. The ragdoll
    /// pose fades out over 0.65 s.
    /// </summary>
    void GetUp()
    {
        var rise = Smooth((clock - 0.62f) / 0.95f);
        var lean = Smooth(clock / 0.55f) * (1f - rise);
        Build(start, facing, Mathf.Lerp(0.33f, StandingHeight, rise), 0.58f * (1f - rise));
        for (var side = -1; side <= 1; side += 2)
        {
            var ground = Local(start, facing, side * 0.23f, 0.13f, 0.52f);
            var index = side < 0 ? 3 : 9;
            PointArm(index, Vector3.Lerp(StandingHand(start, facing, side, 0f), ground, lean), facing);
        }
        BlendFrom(initial, Smooth(clock / 0.65f));
        if (clock >= 1.65f) Next();
    }

    /// <summary>
    /// Follows route leg by leg. Speed is capped by sqrt(arrival² + 7.8·d), a braking curve of
    /// about 3.9 m/s², and by RunSpeed. Example: 0.5 m left on the last leg gives sqrt(0.1296 +
    /// 3.9) ≈ 2.01 m/s.
    /// </summary>
    void Run(float dt)
    {
        var offset = route[leg] - runner;
        var target = Face(offset, facing);
        facing = Quaternion.RotateTowards(facing, target, 310f * dt);
        // Zero when the facing is 62° or more off the target, so the runner turns on the spot
        // before moving.
        var aligned = Mathf.Clamp01(1f - Quaternion.Angle(facing, target) / 62f);
        var arrival = leg == route.Length - 1 ? 0.36f : 0.74f;
        var desired = Mathf.Min(RunSpeed, Mathf.Sqrt(arrival * arrival + 7.8f * offset.magnitude));
        travelSpeed = Mathf.MoveTowards(travelSpeed, desired * aligned, 5.8f * dt);
        // Clamped to the remaining distance, so the runner never overshoots a waypoint.
        var advance = Mathf.Min(offset.magnitude, travelSpeed * aligned * dt);
        runner += offset.normalized * advance;
        distanceRun += advance;
        var effort = Mathf.InverseLerp(0f, 2.2f, travelSpeed) * aligned;
        // On the final leg the stride fades out within 0.29 m of the lift spot.
        if (leg == route.Length - 1) effort *= Mathf.Clamp01(offset.magnitude / 0.29f);
        BuildGait(runner, facing, distanceRun / RunCycleDistance, effort);
        if ((route[leg] - runner).sqrMagnitude > 0.000001f) return;
        leg++;
        // The last run pose becomes the blend source for the lift stage.
        if (leg == route.Length) { pose.CopyTo(initial, 0); Next(); }
    }

    /// <summary>
    /// Timeline in seconds: crouch 0–0.48, brace 0.18–0.61, bike rises 0.78–2.42, side-step
    /// 2.6–3.37, then the next stage. The bike pivots about the fixed rear tire contact.
    /// </summary>
    void Lift(float dt, bool advance = true)
    {
        var crouch = Smooth(clock / 0.48f);
        var brace = Smooth((clock - 0.18f) / 0.43f);
        var vertical = Smooth((clock - LiftStart) / (LiftEnd - LiftStart));
        var contact = Smooth((clock - LiftStart - 0.04f) / (LiftEnd - LiftStart - 0.04f));
        var sidestep = Mathf.InverseLerp(StepStart, LiftDuration, clock);
        var side = ViewSide;
        var sidewaysStart = bikeHeading * new Vector3(-side, 0f, 0.23f);
        var liftHeading = Quaternion.Slerp(Face(sidewaysStart, facing), bikeHeading, Smooth(sidestep));
        facing = Quaternion.RotateTowards(facing, liftHeading, 400f * dt);
        var bikeAngle = Quaternion.Slerp(fallenBike.rotation, bikeHeading, vertical);
        var bikePosition = rearContact - TireContact(bikeAngle, RearAxle);
        var floor = -Mathf.Min(TireContact(bikeAngle, FrontAxle).y,
            TireContact(bikeAngle, RearAxle).y);
        // During the first quarter of the rise the bike moves from its fallen height to the height
        // that keeps its lowest tire on the ground. Over the last 14% it settles to the upright
        // height.
        bikePosition.y = Mathf.Lerp(fallenBike.position.y, floor, Mathf.SmoothStep(0f, 1f, vertical * 4f));
        bikePosition.y = Mathf.Lerp(bikePosition.y, bikeUpright.y, Mathf.InverseLerp(0.86f, 1f, vertical));
        // In the track frame the tire-profile placement replaces the height estimate above.
        if (assets != null) bikePosition = TrackLiftPosition(bikeAngle);
        sampledBike = new Pose(bikePosition, bikeAngle);
        if (bike) bike.transform.SetPositionAndRotation(bikePosition, bikeAngle);
        var sidestepLift = Smooth(sidestep);
        var root = Vector3.Lerp(liftPosition, mountPosition, sidestepLift);
        var restore = crouch * (1f - contact);
        var forwardPreload = 0.31f * contact * (1f - sidestepLift) - 0.12f * restore;
        var torsoStart = root + sidewaysStart.normalized * forwardPreload;
        var torsoHeight = StandingHeight - 0.35f * restore - 0.08f * contact * (1f - sidestepLift);
        var leanAngle = 0.37f + 0.74f * restore + 0.22f * Smooth(sidestep);
        var plantedHeading = Face(sidewaysStart, facing);
        var leftBoot = PlaceBoot(6, out var leftBootTip);
        var rightBoot = PlaceBoot(12, out var rightBootTip);
        // The torso is built first so the hips are known. It is then lowered by whatever the legs
        // cannot reach down to the grounded boots.
        if (HasRemountTarget)
        {
            BuildTorso(torsoStart, facing, torsoHeight, leanAngle, 0f);
            torsoHeight -= Mathf.Max(ExcessHipHeight(6, leftBoot), ExcessHipHeight(12, rightBoot));
        }
        Build(torsoStart, facing, torsoHeight, leanAngle);
        var nearHand = mountFromRight ? 9 : 3;
        var farHand = mountFromRight ? 3 : 9;
        var nearTarget = rider.Seated[nearHand + 2].position;
        var farTarget = new Vector3(side * 0.132f, 1.039f, 0.25f);
        HoldBar(nearHand, torsoStart, bikePosition, bikeAngle, nearTarget, brace, facing);
        HoldBar(farHand, torsoStart, bikePosition, bikeAngle, farTarget,
            brace * (1f - Smooth(sidestep * 2f)), facing);
        Limb(6, leftBoot, facing * Vector3.forward, facing, leftBootTip);
        Limb(12, rightBoot, facing * Vector3.forward, facing, rightBootTip);
        BlendFrom(initial, Smooth(clock / 0.23f));
        if (advance && clock >= LiftDuration) { pose.CopyTo(initial, 0); Next(); }

        Vector3 PlaceBoot(int bootLeg, out Vector3 tip)
        {
            var legSide = bootLeg == 6 ? -1 : 1;
            // The leg on the far side steps during side-step 0–0.5, and the mount-side leg during
            // 0.5–1. Each foot lifts up to 9 cm at mid-step.
            var step = Mathf.Clamp01(sidestep * 2f - (legSide == side ? 1 : 0));
            var planted = Local(liftPosition, plantedHeading, legSide * 0.17f, AnkleHeight, legSide * side * 0.14f);
            var mounted = Local(mountPosition, bikeHeading, legSide * 0.105f, AnkleHeight, 0.08f);
            tip = Quaternion.Inverse(facing) * Vector3.Slerp(plantedHeading * Vector3.forward,
                bikeHeading * Vector3.forward, Smooth(step));
            var foot = Vector3.Lerp(planted, mounted, Smooth(step));
            if (HasRemountTarget) foot = GroundBoot(bootLeg, foot, facing, tip);
            return foot + Vector3.up * (0.09f * Mathf.Sin(step * Mathf.PI));
        }
    }

    /// <summary>
    /// Keeps the rear contact fixed horizontally. It raises or lowers the bike so its lowest wheel
    /// contact stays at the upright floor height plus TrackOriginHeight.
    /// </summary>
    Vector3 TrackLiftPosition(Quaternion rotation)
    {
        var frontContact = TrackWheelContact(0, rotation);
        var rearTarget = TrackWheelContact(1, rotation);
        var rotationFloor = Mathf.Min(frontContact.y, rearTarget.y);
        var startingFloor = Mathf.Min(TrackWheelContact(0, bikeHeading).y, rearContact.y);
        return Flat(rearContact - rearTarget) + Vector3.up *
            (TrackOriginHeight + startingFloor - rotationFloor);
    }

    /// <summary>
    /// Finds the lowest tire-profile point in the wheel's side/down plane. Only points below the
    /// axle count, since the search starts at zero.
    /// </summary>
    Vector3 TrackWheelContact(int wheel, Quaternion rotation)
    {
        var side = rotation * Vector3.right;
        var down = Vector3.ProjectOnPlane(Vector3.down, side).normalized;
        var lowest = Vector3.zero;
        foreach (var point in view.TireProfile(wheel))
        {
            var contact = side * point.x + down * point.y;
            if (contact.y < lowest.y) lowest = contact;
        }
        return rotation * assets.Visual(view.BikeModel).Fit.wheels[wheel] + lowest;
    }

    /// <summary>
    /// Contact below the axle at a 0.265 m radius, perpendicular to the axle so it follows the
    /// lean, plus a fixed 0.048 m drop.
    /// </summary>
    static Vector3 TireContact(Quaternion rotation, Vector3 axle)
    {
        const float tireRadius = 0.265f;
        var down = Vector3.ProjectOnPlane(Vector3.down, rotation * Vector3.right).normalized;
        return rotation * axle + tireRadius * down + Vector3.down * 0.048f;
    }

    void HoldBar(int arm, Vector3 torso, Vector3 bikePosition, Quaternion rotation,
        Vector3 wristOffset, float grip, Quaternion heading)
    {
        var wrist = bikePosition + rotation * wristOffset;
        var holdPlane = rotation * new Vector3(0f, -0.12f, 1f);
        var restHand = StandingHand(torso, heading, arm == 3 ? -1 : 1, 0f);
        PointArm(arm, Vector3.Lerp(restHand, wrist, grip), heading, Vector3.Slerp(
            heading * new Vector3(0f, -1f, 0.24f), holdPlane, grip));
    }

    /// <summary>
    /// Timeline in seconds: reach 0.16–0.56, swing over 0.51–1.01, brace 0.91–1.34, sit 1.06–1.56,
    /// done at 1.57.
    /// </summary>
    void Mount(bool advance = true)
    {
        // +X is the driver-right/riser direction; left mounting is a mirrored timeline.
        var side = mountFromRight ? 1f : -1f;
        var reach = Smooth((clock - 0.16f) / 0.4f);
        var wrap = Smooth((clock - 0.51f) / 0.5f);
        var brace = Smooth((clock - 0.91f) / 0.43f);
        var sit = Smooth((clock - 1.06f) / 0.5f);
        var lean = reach * (1f - Smooth((clock - 0.73f) / 0.54f));
        var torsoHeading = bikeHeading * Quaternion.Euler(0f, -side * 32f * lean, 0f);
        var seated = bikeHeading * Quaternion.Euler(0f, -side * 12f * lean, 0f);
        var torso = Vector3.Lerp(mountPosition, Flat(bikeUpright) - bikeHeading * Vector3.forward * 0.26f, wrap * 0.82f);
        var height = StandingHeight + 0.12f * reach * (1f - brace);
        var swingLeg = mountFromRight ? 6 : 12;
        var standLeg = mountFromRight ? 12 : 6;
        var behind = Local(mountPosition, bikeHeading, side * 0.07f, AnkleHeight, 0.1f);
        if (HasRemountTarget)
        {
            var pelvis = bikeUpright + remountJoints[Pelvis];
            torso = Vector3.Lerp(torso, Flat(pelvis), brace);
            height = Mathf.Lerp(height, pelvis.y, brace);
            behind = trackLiftEnd[standLeg + 2].position;
            behind = Vector3.Lerp(behind, bikeUpright + remountJoints[standLeg + 2],
                Smooth((clock - 1.24f) / 0.28f));
            BuildTorso(torso, torsoHeading, height, 0f, 0f);
            height -= ExcessHipHeight(standLeg, behind);
        }
        BuildTorso(torso, torsoHeading, height, 0.29f - 0.11f * wrap, 0f);
        var ahead = Vector3.up + seated * Vector3.forward * (0.29f - 0.11f * wrap);
        Aim(1, Anchor(1, 0), ahead, seated);
        Aim(2, Anchor(2, 1), Vector3.up, bikeHeading);
        var away = Local(bikeUpright, bikeHeading, side * Mathf.Lerp(0.3f, -0.34f, wrap),
            Mathf.Lerp(AnkleHeight, 1.06f, reach) - 0.6f * brace, -0.45f - 0.16f * reach + 0.55f * brace);
        if (HasRemountTarget)
        {
            var motor = assets.Visual(view.BikeModel);
            var hip = motor.Fit.seatSample;
            var arc = Mathf.Sin(Mathf.PI * wrap);
            var forwardHip = Mathf.Lerp(hip.z, motor.TailPosition.z, 0.65f);
            var hipStart = trackLiftEnd[swingLeg + 2].position;
            // The swing boot crosses from side*0.32 to -side*0.32 over the seat. It rises up to 8
            // cm and draws back 6 cm at mid-swing.
            var over = Local(bikeUpright, bikeHeading,
                side * 0.32f * Mathf.Cos(Mathf.PI * wrap),
                Mathf.Lerp(hipStart.y - bikeUpright.y, hip.y + 0.19f, reach) + 0.08f * arc,
                Mathf.Lerp(hipStart.z, forwardHip, reach) - 0.06f * arc);
            away = Vector3.Lerp(Vector3.Lerp(hipStart, over, reach), bikeUpright + remountJoints[swingLeg + 2],
                Smooth((clock - 1.0f) / 0.3f));
        }
        Limb(swingLeg, away, torsoHeading * new Vector3(-side * 0.43f, 0f, 1f),
            torsoHeading, new Vector3(side * 0.28f, -0.12f - 0.28f * brace, 1f));
        Limb(standLeg, behind, bikeHeading * Vector3.forward, bikeHeading, Vector3.forward);
        var near = mountFromRight ? 9 : 3;
        var far = mountFromRight ? 3 : 9;
        HoldBar(near, torso, bikeUpright, bikeHeading,
            HasRemountTarget ? remountJoints[near + 2] : rider.Seated[near + 2].position,
            1f, bikeHeading);
        HoldBar(far, torso, bikeUpright, bikeHeading,
            HasRemountTarget ? remountJoints[far + 2] : rider.Seated[far + 2].position,
            Smooth((clock - 0.45f) / 0.37f), bikeHeading);
        // With a remount target, the seated blend and the stage advance below are both skipped.
        if (HasRemountTarget) return;
        for (var i = 0; i < pose.Length; i++)
        {
            var local = rider.Seated[i];
            var mounted = new Pose(bikeUpright + bikeHeading * local.position,
                bikeHeading * local.rotation);
            pose[i] = Lerp(pose[i], mounted, sit);
        }
        BlendFrom(initial, Smooth(clock / 0.23f));
        if (advance && clock >= 1.57f) Next();
    }

    void Build(Vector3 origin, Quaternion heading, float height, float lean)
    {
        BuildTorso(origin, heading, height, lean, 0f);
        for (var side = -1; side <= 1; side += 2)
        {
            var hip = side < 0 ? 6 : 12;
            var foot = Local(origin, heading, 0.115f * side, AnkleHeight, 0f);
            Limb(hip, foot, heading * Vector3.forward, heading, Vector3.forward);
            var hand = side < 0 ? 3 : 9;
            PointArm(hand, StandingHand(origin, heading, side, 0f), heading);
        }
    }

    Vector3 GroundBoot(int leg, Vector3 ankle, Quaternion heading, Vector3 tip)
    {
        var boot = leg + 2;
        var road = view.SupportRoad;
        var rotation = Quaternion.FromToRotation(heading * rider.Direction(boot), heading * tip) *
            heading * rider.Seated[boot].rotation;
        var sole = rider.SoleOffset(boot, rotation, road.normal);
        ankle.y -= (road.GetDistanceToPoint(ankle - bikeUpright) + sole) / road.normal.y;
        return ankle;
    }

    /// <summary>
    /// How far the hip must drop for thigh plus shin, less 5 mm, to reach the foot. Zero if it
    /// already reaches. Example: reach 0.9, horizontal 0.3 and hip 1.0 above the foot give 1.0 -
    /// 0.849 = 0.151.
    /// </summary>
    float ExcessHipHeight(int leg, Vector3 foot)
    {
        var hip = Anchor(leg, Pelvis);
        var reach = rider.Length(leg) + rider.Length(leg + 1) - 0.005f;
        return Mathf.Max(0f, hip.y - foot.y - Mathf.Sqrt(Mathf.Max(0f, reach * reach - Flat(hip - foot).sqrMagnitude)));
    }

    /// <summary>
    /// Each foot spends the stance fraction of a cycle planted and moving back, then swings
    /// forward. The legs are half a cycle apart. Example: 1.9 m and 0.43 give a stride from +0.41 m
    /// to -0.41 m, so both phases meet with no jump.
    /// </summary>
    void BuildGait(Vector3 origin, Quaternion heading, float cycle, float effort, bool trackWalk = false)
    {
        var cycleDistance = trackWalk ? TrackJogCycleDistance : RunCycleDistance;
        var stance = trackWalk ? TrackJogStance : Stance;
        var phase = cycle * 2f * Mathf.PI;
        var lateral = Mathf.Sin(phase) * effort;
        var bounce = (trackWalk ? -0.012f : -0.022f) * effort * Mathf.Cos(2f * (phase - 0.3f));
        var height = trackWalk ? 0.856f : StandingHeight - 0.07f * effort;
        BuildTorso(origin, heading, height + bounce, (trackWalk ? 0.12f : 0.23f) * effort,
            lateral);
        for (var side = -1; side <= 1; side += 2)
        {
            var local = Mathf.Repeat(cycle + (side < 0 ? 0.5f : 0f), 1f);
            var index = side < 0 ? 6 : 12;
            var distanceAcross = cycleDistance * stance;
            var swingPosition = Mathf.Clamp01((local - stance) / (1f - stance));
            var meanPosition = local < stance
                ? cycleDistance * (stance * 0.5f - local)
                : distanceAcross * (Smooth(swingPosition) - 0.5f);
            var lift = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(swingPosition * Mathf.PI)), 1.3f)
                * (trackWalk ? 0.16f : 0.24f);
            var pitch = local < stance
                ? Mathf.Lerp(-12f, 30f, Smooth(local / stance))
                : Mathf.Lerp(30f, -12f, Smooth(swingPosition));
            var rotation = Quaternion.Euler(pitch * effort, 0f, 0f);
            // The boot pivots about the heel when pitched back and about the toe ball when pitched
            // forward, not about the ankle.
            var anchor = new Vector3(0f, -0.082f, pitch < 0f ? -0.052f : 0.105f);
            var foot = Local(origin, heading, (trackWalk ? 0.08f : 0.105f) * side, lift * effort,
                meanPosition * (trackWalk ? 1f : effort)) + heading *
                (Vector3.forward * anchor.z - rotation * anchor);
            Limb(index, foot, heading * Vector3.forward, heading, rotation * Vector3.forward);
            var armLift = Mathf.Cos(2f * Mathf.PI * (local - stance * 0.5f));
            var arm = trackWalk ? Local(origin, heading, side * 0.198f,
                0.85f + 0.04f * Mathf.Abs(armLift), 0.01f - 0.15f * armLift)
                : Local(origin, heading, side * 0.23f, 0.91f + effort * (0.12f - 0.045f * armLift),
                0.045f + effort * (0.085f - 0.145f * armLift));
            PointArm(side < 0 ? 3 : 9, arm, heading,
                heading * (trackWalk ? new Vector3(0f, -0.9f, 0.28f) : new Vector3(0f, -1f + effort, 0.24f + 0.55f * effort)));
        }
    }

    /// <summary>
    /// Sway shifts the pelvis sideways and yaws it 2° per unit, and the chest counter-yaws 0.7° per
    /// unit.
    /// </summary>
    void BuildTorso(Vector3 origin, Quaternion heading, float height, float lean, float sway)
    {
        Aim(0, Local(origin, heading, 0.01f * sway, height, 0f), Vector3.up,
            heading * Quaternion.Euler(0f, 2f * sway, 0f));
        var ahead = (Vector3.up + heading * Vector3.forward * lean).normalized;
        Aim(1, Anchor(1, 0), ahead, heading * Quaternion.Euler(0f, -0.7f * sway, 0f));
        Aim(2, Anchor(2, 1), Vector3.up, heading);
    }

    /// <summary>
    /// The elbow pole points outward, down and back. The default grip is palm down, slightly
    /// forward.
    /// </summary>
    void PointArm(int upper, Vector3 hand, Quaternion heading,
        Vector3 horizontalGrip = default)
    {
        Limb(upper, hand, heading * new Vector3(upper == 3 ? -0.36f : 0.36f,
            -0.4f, -1f), heading, horizontalGrip == default
            ? new Vector3(0f, -1f, 0.24f) : Quaternion.Inverse(heading) * horizontalGrip);
    }

    /// <summary>
    /// Two-bone IK by the law of cosines. Distance is clamped to [|upper-lower|+5 mm, upper+lower-4
    /// mm], so the triangle always exists and the limb never locks fully straight. An unreachable
    /// target therefore ends short along the same direction. Example: lengths 0.45 and 0.45 with
    /// distance 0.6 give along = 0.3 and a joint 0.335 off the line toward the pole.
    /// </summary>
    void Limb(int upper, Vector3 endpoint, Vector3 pole, Quaternion heading, Vector3 tip)
    {
        var parent = upper == 3 || upper == 9 ? Chest : Pelvis;
        var anchor = Anchor(upper, parent);
        var upperLength = rider.Length(upper);
        var lowerLength = rider.Length(upper + 1);
        var toTarget = endpoint - anchor;
        // A target on top of the anchor has no direction, so the limb points straight down.
        var base_ = toTarget.sqrMagnitude > 1e-5f ? toTarget.normalized : Vector3.down;
        var distance = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.005f,
            upperLength + lowerLength - 0.004f);
        var along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
        // If the pole is parallel to the reach direction this is zero, and the joint falls on the
        // straight line.
        var side = Vector3.ProjectOnPlane(pole, base_).normalized;
        var joint = anchor + base_ * along + side * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
        endpoint = anchor + base_ * distance;
        Aim(upper, anchor, joint - anchor, heading);
        Aim(upper + 1, joint, endpoint - joint, heading);
        Aim(upper + 2, endpoint, heading * tip, heading);
    }

    // Children store poses in the source model's local space. Posing a parent must keep every
    // child's authored offset rather than replacing its whole origin and orientation with the
    // parent's transform; that snaps gloves to shoulders and feet to pelvises.
    Vector3 Anchor(int child, int parent)
    {
        var sourceParent = rider.Seated[parent];
        var worldParent = pose[parent];
        var sourceOffset = rider.Seated[child].position - sourceParent.position;
        var localOffset = Quaternion.Inverse(sourceParent.rotation) * sourceOffset;
        return worldParent.position + worldParent.rotation * localOffset;
    }

    /// <summary>
    /// Turns the bone's seated orientation, carried by heading, so its rest direction lies along
    /// direction.
    /// </summary>
    void Aim(int bone, Vector3 at, Vector3 direction, Quaternion heading)
    {
        var turn = Quaternion.FromToRotation(heading * rider.Direction(bone), direction);
        pose[bone] = new Pose(at, turn * heading * rider.Seated[bone].rotation);
    }

    static Vector3 StandingHand(Vector3 origin, Quaternion heading, int side, float swing)
    {
        return Local(origin, heading, side * 0.235f, 0.91f, swing + 0.045f);
    }

    static Vector3 Local(Vector3 origin, Quaternion heading, float x, float y, float z)
    {
        return origin + heading * new Vector3(x, y, z);
    }

    static Vector3 Flat(Vector3 p) => new Vector3(p.x, 0, p.z);

    /// <summary>
    /// Falls back on short or NaN directions, which the negated comparison catches.
    /// </summary>
    static Quaternion Face(Vector3 direction, Quaternion fallback)
    {
        if (!(direction.sqrMagnitude > 0.001f)) return fallback;
        return Quaternion.LookRotation(Flat(direction), Vector3.up);
    }

    static float Smooth(float value)
    {
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(value));
    }

    static Pose Lerp(Pose a, Pose b, float t)
    {
        return new Pose(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t));
    }

    /// <summary>
    /// t = 0 gives source and t = 1 keeps the current pose. A null source, as with the track
    /// constructor, leaves the pose untouched.
    /// </summary>
    void BlendFrom(Pose[] source, float t)
    {
        if (source == null) return;
        for (var i = 0; i < pose.Length; i++) pose[i] = Lerp(source[i], pose[i], t);
    }

    void Next() { stage++; clock = 0f; }
}
