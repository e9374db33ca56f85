using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// View of one rider and bike. Wheel, suspension, lamp, paint and pose changes are cached, so each
/// setter returns early when nothing visible would change.
/// </summary>
internal sealed class RiderView
{
    internal readonly Transform Root;
    internal readonly int BikeModel;
    readonly bool playerSuit;
    internal readonly FleetBike Fleet;
    bool suitSampled;
    float tunnelLampUntil;
    readonly RiderAssets.Manifest fit;
    readonly RiderAssets assets;
    readonly List<Part> parts, animated;
    static readonly Vector3 SwingarmPivot = new Vector3(0f, .48f, -.15f);
    readonly Vector3 rearPivot = SwingarmPivot;
    readonly Part bodyPart;
    readonly SkinnedMeshRenderer mountedSkin;
    readonly Transform[] ridingBones;
    bool usingMountedSkin;
    bool mountedPointsDirty;
    readonly Part[] indexedParts;
    readonly RiderMount mount;
    RiderMount stoppedMount;
    Vector3 rearAxle;
    readonly Transform frontSlider, swingarm;
    readonly Transform steeringAssembly;
    readonly Vector3 steerPivot;
    readonly Vector3 steerAxis;
    float barAngle;
    readonly Transform[] wheels;
    readonly float[] wheelSpeed;
    readonly bool[] grounded;
    readonly float[] tireRadii;
    readonly Vector2[][] tireProfiles;
    float stride;
    readonly RiderDriveChain driveChain;
    readonly Transform countershaft;
    const float FrontCompression = 0.105f;
    const float FrontExtension = 0.085f;
    const float RearCompression = 0.09f;
    const float RearExtension = 0.07f;
    float frontTravel, rearTravel;
    readonly List<Renderer> frontSuspensionMeshes;
    readonly Renderer rearBody;
    readonly List<Renderer> lampParts;
    readonly MeshRenderer animatedWeapon;
    readonly Dictionary<RashWeapon, List<Part>> stowedWeapons;
    RiderBeltClub beltClub;
    RashWeapon carriedWeapon;
    bool riderVisible;
    readonly List<Renderer> riderShell;
    internal readonly PatrolBikeLights patrolLights;
    readonly Light beam;
    readonly MeshRenderer tailGlow;
    bool lastDark;
    float lastRecoil, lastBrake;
    readonly MaterialPropertyBlock suspension;
    readonly MaterialPropertyBlock paint;

    /// <summary>
    /// Builds the rider from the shared models, seated on bike model bikeModel. mounted fits the
    /// body to the saddle through a RiderMount; preview marks the player's own race bike, the only
    /// one with a real headlamp beam; fleet draws bikes 0-15 with their 3D fleet bike in place of
    /// the legacy chassis; playerSuit marks the player's own views (attack suit, damaged bike).
    /// </summary>
    internal RiderView(RiderAssets assets, string name, bool mounted, bool preview, int bikeModel,
        bool fleet, bool playerSuit = false)
    {
        this.assets = assets;
        this.playerSuit = playerSuit;
        BikeModel = bikeModel;
        Root = new GameObject(name).transform;
        var visual = assets.Visual(bikeModel);
        fit = visual.Fit;
        if (fleet && bikeModel >= 0)
        {
            Fleet = new GameObject(name + " fleet bike").AddComponent<FleetBike>();
            Fleet.Init(assets, bikeModel, Root, playerSuit);
        }
        var body = assets.SeatedBody(bikeModel);
        if (mounted)
            mount = new RiderMount(assets.Skeleton, body, fit);
        paint = new MaterialPropertyBlock();
        suspension = new MaterialPropertyBlock();
        tireRadii = (float[])visual.TireRadii.Clone();
        tireProfiles = visual.TireProfiles;
        wheelSpeed = new float[2];
        grounded = new bool[2];
        steerPivot = fit.steeringPivot;
        steerAxis = fit.steeringAxis;
        // The moving groups of the legacy chassis. Each sits where its parts turn, so parts under
        // it are offset back by that point and keep their bike-space mesh coordinates.
        steeringAssembly = Group("Steering assembly", Root, Vector3.zero);
        frontSlider = Group("Front slider", steeringAssembly, Vector3.zero);
        swingarm = Group("Swingarm", Root, rearPivot);
        wheels = new[] { Group("Front wheel", frontSlider, fit.wheels[0]),
                         Group("Rear wheel", swingarm, fit.wheels[1] - rearPivot) };
        parts = new List<Part>();
        animated = new List<Part>();
        riderShell = new List<Renderer>();
        lampParts = new List<Renderer>();
        frontSuspensionMeshes = new List<Renderer>();
        stowedWeapons = new Dictionary<RashWeapon, List<Part>>();
        indexedParts = new Part[assets.Models.Count];
        for (int m = 0; m < assets.Models.Count; m++)
        {
            var geometry = assets.Models[m];
            var info = geometry.Info;
            bool weaponInHand = info.name == "Test weapon 0";
            bool rider = info.animated || weaponInHand || !string.IsNullOrEmpty(info.stowedWeapon);
            // The fleet bike replaces every part of the legacy chassis, chain included.
            if (!rider && Fleet)
                continue;
            if (info.name == "UDC rider mesh")
                geometry = body;
            Transform parent = Root;
            Vector3 origin = Vector3.zero;
            if (!rider)
            {
                if (info.wheel == "Front" || info.wheel == "Rear")
                {
                    int wheel = info.wheel == "Front" ? 0 : 1;
                    parent = wheels[wheel]; origin = fit.wheels[wheel];
                }
                else if (info.mount == "Countershaft")
                {
                    countershaft ??= Group("Countershaft", Root, fit.countershaft);
                    parent = countershaft; origin = fit.countershaft;
                }
                else if (info.mount == "Swingarm" || MovesWithSwingarm(info.name))
                {
                    parent = swingarm; origin = rearPivot;
                }
                else if (info.mount == "FrontSlider")
                    parent = frontSlider;
                else if (info.mount == "Steering" || MovesWithFrontAxle(info.name))
                    parent = steeringAssembly;
            }
            var node = new GameObject(info.name, typeof(MeshFilter), typeof(MeshRenderer));
            node.transform.SetParent(parent, false);
            node.transform.localPosition = -origin;
            var part = new Part { Geometry = geometry, Renderer = node.GetComponent<MeshRenderer>(), IsBike = !rider };
            if (info.animated)
            {
                // Animated parts get their own mesh copy, written every sample.
                part.Mesh = Object.Instantiate(geometry.Mesh);
                part.Mesh.MarkDynamic();
                part.Points = (Vector3[])geometry.Rest.Clone();
                animated.Add(part);
                if (!weaponInHand)
                    riderShell.Add(part.Renderer);
            }
            else if (!string.IsNullOrEmpty(info.stowedWeapon))
            {
                // Stowed weapons load their mesh when first shown, and sit where the mount moved
                // the seat.
                part.Renderer.enabled = false;
                node.transform.localPosition = StowedSeatOffset;
                if (System.Enum.TryParse(info.stowedWeapon, true, out RashWeapon weapon))
                {
                    if (!stowedWeapons.TryGetValue(weapon, out var list))
                        stowedWeapons.Add(weapon, list = new List<Part>());
                    list.Add(part);
                }
            }
            else if (info.mount == "DriveChain" && info.chainLinks != null && info.chainLinks.Length > 0)
            {
                driveChain = new RiderDriveChain(geometry, fit);
                part.Mesh = driveChain.Mesh;
            }
            else
                part.Mesh = geometry.Mesh;
            node.GetComponent<MeshFilter>().sharedMesh = part.Mesh;
            if (info.name == "UDC rider mesh")
                bodyPart = part;
            // The held weapon's own mesh is never drawn; the belt club stands in for it.
            if (weaponInHand)
                (animatedWeapon = part.Renderer).enabled = false;
            if (part.IsBike && geometry.HasLamp)
                lampParts.Add(part.Renderer);
            if (part.IsBike && MovesWithFrontAxle(info.name))
                frontSuspensionMeshes.Add(part.Renderer);
            if (part.IsBike && (info.name == "Second bike - cleaned Meshy chassis" ||
                                info.name.EndsWith(" Body", System.StringComparison.Ordinal)))
                rearBody = part.Renderer;
            indexedParts[m] = part;
            parts.Add(part);
        }
        // The skinned mounted body serves the rest clip at time 0; its bones are set by the mount.
        if (mount != null && assets.MountedRestClip != null)
        {
            var skin = new GameObject("Mounted rider skin");
            skin.transform.SetParent(Root, false);
            mountedSkin = skin.AddComponent<SkinnedMeshRenderer>();
            mountedSkin.sharedMesh = body.Mesh;
            ridingBones = new Transform[assets.Skeleton.bones.Length];
            for (int b = 0; b < ridingBones.Length; b++)
                ridingBones[b] = Group(assets.Skeleton.bones[b].name, skin.transform, Vector3.zero);
            mountedSkin.bones = ridingBones;
            mountedSkin.rootBone = skin.transform;
            mountedSkin.enabled = false;
        }
        if (assets.HeadlampLens && !Fleet)
        {
            var lens = new GameObject("Headlamp lens", typeof(MeshFilter), typeof(MeshRenderer));
            lens.transform.SetParent(Root, false);
            lens.GetComponent<MeshFilter>().sharedMesh = assets.HeadlampLens;
            var glass = lens.GetComponent<MeshRenderer>();
            glass.sharedMaterial = assets.HeadlampGlass;
            lampParts.Add(glass);
        }
        // The tail glow is a quad facing back over the tail lamp, sized to it.
        var tail = new GameObject("Tail glow", typeof(MeshFilter), typeof(MeshRenderer));
        tail.transform.SetParent(Root, false);
        tail.transform.SetLocalPositionAndRotation(visual.TailPosition, Quaternion.identity);
        tail.transform.localScale = new Vector3(visual.TailSize.x, visual.TailSize.y, 1f);
        tail.GetComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
        tailGlow = tail.GetComponent<MeshRenderer>();
        tailGlow.sharedMaterial = assets.TailGlow;
        tailGlow.enabled = false;
        if (preview)
        {
            var lamp = new GameObject("Headlamp beam");
            lamp.transform.SetParent(Root, false);
            lamp.transform.SetLocalPositionAndRotation(visual.HeadlampPosition, Quaternion.Euler(6f, 0f, 0f));
            beam = lamp.AddComponent<Light>();
            beam.type = LightType.Spot;
            beam.spotAngle = 55f;
            beam.range = RiderAssets.WorldUnitsPerMetre * 30f;
            beam.shadows = LightShadows.None;
            beam.enabled = false;
        }
        if (bikeModel == RiderAssets.PatrolBike)
            patrolLights = new PatrolBikeLights(Root, assets.PatrolClip, assets.PatrolLens);
        riderVisible = true;
    }

    static Transform Group(string name, Transform parent, Vector3 position)
    {
        var group = new GameObject(name).transform;
        group.SetParent(parent, false);
        group.localPosition = position;
        return group;
    }

    internal void RideControls(float steer, float front, float rear)
    {
        if (!Fleet)
            return;
        // For the player, the steering passed on comes from the handlebar angle, scaled by the
        // steer limit and negated. So bars at the full lock give -1, not the raw steer input.
        Fleet.SetRide(playerSuit ? -barAngle / fit.steerLimit : steer,
                      front, rear);
    }

    internal bool HasMountedFit => BikeModel >= 0;
    internal float SteeringLock => fit.steerLimit;
    internal float WheelbaseMetres =>
        Mathf.Abs(fit.wheels[0].z - fit.wheels[1].z);

    internal void ShiftRiderWeight(float corner, float load, float dt,
                                   float wheelie = 0f, float tuck = 0f)
    {
        if (mount == null || dt <= 0f)
            return;
        // Frame-rate independent smoothing factor. At dt = 1/60 it is about 0.139, so each weight
        // closes roughly 14% of the gap per frame.
        float response = 1f - Mathf.Exp(-dt * 9f);
        float cornerTarget = Mathf.Lerp(
            mount.CornerWeight, Mathf.Clamp(corner, -1f, 1f), response);
        float loadTarget = Mathf.Lerp(
            mount.LoadPitch, Mathf.Clamp(load, -2f, 4f), response);
        float wheelieTarget = Mathf.Lerp(
            mount.WheelieWeight, Mathf.Clamp01(wheelie), response);
        float tuckTarget = Mathf.Lerp(
            mount.ForwardTuck, Mathf.Clamp01(tuck), response);
        // Tiny moves are dropped so supportChanged is not set every frame, which would force a
        // full pose resample in Sample.
        if (Mathf.Abs(tuckTarget - mount.ForwardTuck) < .0004f &&
            Mathf.Abs(cornerTarget - mount.CornerWeight) < .0004f &&
            Mathf.Abs(loadTarget - mount.LoadPitch) < .003f &&
            Mathf.Abs(wheelieTarget - mount.WheelieWeight) < .0004f)
        {
            return;
        }
        mount.CornerWeight = cornerTarget;
        mount.LoadPitch = loadTarget;
        mount.WheelieWeight = wheelieTarget;
        mount.ForwardTuck = tuckTarget;
        supportChanged = true;
    }

    internal void SetVictory(float weight)
    {
        if (mount == null || Mathf.Abs(mount.Victory - weight) < .0001f)
            return;
        mount.Victory = weight;
        supportChanged = true;
    }

    internal void SetCornerKnee(float amount)
    {
        // With the mounted skin active, or no clip yet, a nonzero amount within .001 of the
        // current one keeps the current value. Otherwise the amount snaps to steps of 1/24, e.g.
        // 0.3 becomes 7/24 ≈ 0.2917, so small drift does not trigger resampling.
        if (mountedSkin && (usingMountedSkin || LastClip == null))
            amount = amount != 0f && Mathf.Abs(amount - cornerKnee) < .001f ? cornerKnee : amount;
        else
            amount = Mathf.Round(amount * 24f) / 24f;
        if (cornerKnee == amount)
            return;
        cornerKnee = amount;
        supportChanged = true;
    }
    float cornerKnee;
    float previousSpeed;
    float pitch;
    float pitchRate;

    internal float RidePitch(float speed, float wheelie, float brake, float dt)
    {
        if (dt <= 0f)
        {
            // Resetting previousSpeed on a zero step keeps the next step from reading a stale
            // speed as a large acceleration.
            previousSpeed = speed;
            // Nearly stopped with no wheelie, so the pitch spring and the lean weights are
            // cleared. The flag is set only if a weight was actually nonzero.
            if (speed < .2f && wheelie <= .001f)
            {
                pitch = pitchRate = 0f;
                if (mount != null &&
                    (mount.CornerWeight != 0f || mount.LoadPitch != 0f ||
                     mount.WheelieWeight != 0f))
                {
                    mount.CornerWeight = mount.LoadPitch = mount.WheelieWeight = 0f;
                    supportChanged = true;
                }
            }
            return pitch;
        }

        float acceleration = Mathf.Clamp(
            (speed - previousSpeed) / dt, -18f, 12f);
        previousSpeed = speed;
        // Braking pitches the bike forward and acceleration pitches it back. The brake term fades
        // in between .5 and 7 speed units. Example: acceleration -10 gives 1.3, and full brake at
        // speed 7 or more adds 2.4, for a target of 3.7.
        float target = Mathf.Clamp(-acceleration * .13f, -1.4f, 2.5f) +
                       brake * Mathf.InverseLerp(.5f, 7f, speed) * 2.4f;
        // The step is capped at .15 and integrated in substeps of at most 1/120 to keep the stiff
        // spring (72) with damping (10) stable on long frames. A 0.05 step runs 6 substeps.
        float elapsed = Mathf.Min(dt, .15f);
        while (elapsed > .00001f)
        {
            float step = Mathf.Min(elapsed, 1f / 120f);
            pitchRate += ((target - pitch) * 72f - pitchRate * 10f) * step;
            pitch += pitchRate * step;
            elapsed -= step;
        }
        return pitch;
    }

    internal Vector3 FitMountedPoint(Vector3 p) =>
        mount != null ? mount.RestPoint(p) : p;
    internal Vector3[] MountedRest => mount.RestVertices;
    internal Vector3 StowedSeatOffset
    {
        get
        {
            var seat = new Vector3(0f, 1.44f, -.3f);
            return FitMountedPoint(seat) - seat;
        }
    }
    internal void PlaceStowedClub(RiderBeltClub kit) =>
        kit.Sample(null, 0, 0, 0f, mount, LastMirrored);
    internal Vector2[] TireProfile(int wheel) => tireProfiles[wheel];
    internal float WheelSpeed(int wheel) => wheelSpeed[wheel];

    internal float ParkingStand { get; private set; }

    internal void SetParkingPose(float bars, float stand, float phase)
    {
        // The phase only matters while the stand is out, so a phase change with the stand up does
        // not re-pose.
        if (bars == barAngle && stand == ParkingStand && (stand == 0f || stride == phase))
            return;
        barAngle = bars;
        ParkingStand = stand;
        stride = phase;
        var rotation = Quaternion.AngleAxis(bars, steerAxis);
        // Offsetting by pivot minus rotated pivot makes the assembly turn about steerPivot instead
        // of its local origin.
        var position = steerPivot - rotation * steerPivot;
        steeringAssembly.SetLocalPositionAndRotation(position, rotation);
        (mount ?? stoppedMount ?? (stoppedMount = new RiderMount(
            assets.Skeleton, assets.SeatedBody(BikeModel), null)))
            .SetParking(rotation, position, stand, phase);
        supportChanged = true;
    }

    internal RashWeapon CarriedWeapon => carriedWeapon;

    internal Vector3[] ExhaustOutlets => fit.exhaustOutlets;
    internal Vector3 HeadlampWorld =>
        Root.TransformPoint(assets.Visual(BikeModel).HeadlampPosition);
    internal Vector3 TailWorld =>
        Root.TransformPoint(assets.Visual(BikeModel).TailPosition);
    internal bool LampsPowered => lastBrake > 0f;
    internal float BrakeLightAmount => Mathf.InverseLerp(.22f, 1f, lastBrake);
    internal RiderAssets.Clip LastClip { get; private set; }
    internal float LastTime { get; private set; }
    internal bool LastMirrored { get; private set; }
    internal bool HeadlightsLit => lastDark;

    internal void Lamps(bool powered, float brake, bool nearby = true)
    {
        // Only on the switchback course: after the bike leaves a lit tunnel spot, dark lighting
        // holds for 3 more seconds. Unpowered bikes clear the timer.
        if (!powered || !RashCourse.IsSwitchback)
            tunnelLampUntil = -1f;
        else if (RashTunnelWorld.LightsAt(Root.position))
            tunnelLampUntil = Time.time + 3f;
        bool dark = RashHdGrade.NightStage || Time.time < tunnelLampUntil;
        patrolLights?.Update(powered, brake, dark, nearby);
        if (beam)
        {
            beam.enabled = powered && dark;
            beam.intensity = 3.2f;
        }
        // The tail level runs from .22 when idle to 1 at full brake, and is 0 when off.
        // LampsPowered and BrakeLightAmount read it back from lastBrake.
        float level = powered ? Mathf.Lerp(.22f, 1f, Mathf.Clamp01(brake)) : 0f;
        // The beam and patrol lights above update every call. The property block writes below run
        // only when the level or darkness changes.
        if (level == lastBrake && dark == lastDark)
            return;
        lastBrake = level;
        lastDark = dark;
        var amounts = new Vector4(powered ? 1 : 0, level, dark ? 1 : 0, 0);
        // Bikes with patrol lights drive their own tail lighting, so the plain glow stays off.
        tailGlow.enabled = powered && patrolLights == null;
        // The tail glow's block is rebuilt with only the lamp vector. Lamp parts read their block
        // first so their other properties survive.
        paint.Clear();
        paint.SetVector("_PerroLamps", amounts);
        tailGlow.SetPropertyBlock(paint);
        Fleet?.Lamps(amounts);
        foreach (var renderer in lampParts)
        {
            renderer.GetPropertyBlock(paint);
            paint.SetVector("_PerroLamps", amounts);
            renderer.SetPropertyBlock(paint);
        }
    }

    internal void Recoil(float amount, bool sampleImmediately = true)
    {
        if (Mathf.Abs(amount - lastRecoil) < .0005f)
            return;
        lastRecoil = amount;
        // With a mount, recoil is applied in the pose solve during sampling. Otherwise it goes
        // straight to the shader, with its sign flipped when mirrored.
        if (mount != null)
        {
            supportChanged = true;
            if (sampleImmediately && LastClip != null)
                Sample(LastClip, LastTime, LastMirrored);
            return;
        }

        foreach (var renderer in riderShell)
        {
            renderer.GetPropertyBlock(paint);
            paint.SetFloat("_RiderRecoil", LastMirrored ? -amount : amount);
            renderer.SetPropertyBlock(paint);
        }
    }

    internal void Dress(int outfit, int racePaint = -1,
        Color suitTint = default, Color? bikeTint = null)
    {
        // An explicit bike tint wins. A negative race paint gives clear, and larger indices wrap
        // around the paint table.
        Color bike = bikeTint ??
            (racePaint < 0 ? Color.clear :
             RiderAssets.ShaderPaint(
                RiderAssets.RacePaint[racePaint % RiderAssets.RacePaint.Length]));
        Fleet?.Dress(bike);
        foreach (var part in parts)
        {
            var roles = part.Geometry.Info.materials;
            var materials = new Material[roles.Length];
            for (int r = 0; r < roles.Length; r++)
            {
                string role = roles[r];
                // Screen roles always use the windscreen material, whatever the outfit.
                if (role.EndsWith(" | Screen | smoke acrylic", System.StringComparison.OrdinalIgnoreCase) ||
                    role.EndsWith(" | Windscreen | smoke acrylic", System.StringComparison.OrdinalIgnoreCase))
                    materials[r] = assets.Windscreen;
                else
                    materials[r] = assets.Paints.TryGetValue(role + "/" + outfit,
                        out var material) ? material : assets.Paints[role];
            }

            if (part.Geometry.Info.mount == "Windscreen")
            {
                for (int r = 0; r < materials.Length; r++)
                    materials[r] = assets.Windscreen;
            }
            part.Renderer.sharedMaterials = materials;
            // The mounted skin shares the body's materials and block, so switching between the two
            // renderers shows no change.
            if (mountedSkin && part == bodyPart)
                mountedSkin.sharedMaterials = materials;
            if (part.IsBike)
            {
                part.Renderer.GetPropertyBlock(paint);
                paint.SetFloat("_BikeSurface", 1f);
                paint.SetVector("_RacePaint", bike);
                part.Renderer.SetPropertyBlock(paint);
                continue;
            }
            part.Renderer.GetPropertyBlock(paint);
            paint.SetVector("_PlayerSuit", suitTint);
            part.Renderer.SetPropertyBlock(paint);
            if (mountedSkin && part == bodyPart)
                mountedSkin.SetPropertyBlock(paint);
        }
    }

    Color shade = Color.white;
    internal void Light(Color color)
    {
        // Both directions are checked because maxColorComponent of a difference only catches
        // increases. Alpha is not compared.
        if ((shade - color).maxColorComponent < .004f &&
            (color - shade).maxColorComponent < .004f)
            return;
        shade = color;
        Fleet?.Shade(color);
        beltClub?.Light(paint, shade);
        foreach (var part in parts)
        {
            part.Renderer.GetPropertyBlock(paint);
            var info = part.Geometry.Info;
            bool carried = info.animated ||
                           !string.IsNullOrEmpty(info.stowedWeapon);
            // Animated or carried parts, except the rider mesh, are shaded slightly darker. White
            // becomes (.86, .87, .88).
            paint.SetColor("_Shade",
                info.name != "UDC rider mesh" && carried
                    ? new Color(shade.r * .86f, shade.g * .87f, shade.b * .88f, 1f)
                    : shade);
            part.Renderer.SetPropertyBlock(paint);
            if (mountedSkin && part == bodyPart)
                mountedSkin.SetPropertyBlock(paint);
        }
    }

    internal void Spin(float metresPerSecond, float deltaTime,
        bool frontContact, bool rearContact, float brake,
        bool animateChain = true)
    {
        float scale = Root.lossyScale.x;
        for (int wheel = 0; wheel < wheels.Length; wheel++)
        {
            bool contact = wheel == 0 ? frontContact : rearContact;
            // Target angular speed is speed over the tire radius scaled by the root's x scale. 20
            // m/s on a 0.3 radius at scale 1 gives about 66.7 rad/s.
            float driven = metresPerSecond / (tireRadii[wheel] * scale);
            if (contact)
            {
                // A wheel that was already on the ground tracks faster (34) than one just touching
                // down (19).
                float response = grounded[wheel] ? 34f : 19f;
                wheelSpeed[wheel] = Mathf.Lerp(
                    wheelSpeed[wheel], driven,
                    1f - Mathf.Exp(-response * deltaTime));
            }
            else
            {
                // In the air the front wheel coasts toward zero, faster with brake, while the rear
                // keeps following the driven speed.
                float freeTarget = wheel == 0 ? 0f : driven;
                float response = wheel == 0
                    ? .22f + 9f * brake : 3.8f + 6f * brake;
                wheelSpeed[wheel] = Mathf.Lerp(
                    wheelSpeed[wheel], freeTarget,
                    1f - Mathf.Exp(-response * deltaTime));
            }
            grounded[wheel] = contact;
            wheels[wheel].Rotate(Vector3.right,
                wheelSpeed[wheel] * deltaTime * Mathf.Rad2Deg, Space.Self);
        }
        if (Fleet)
        {
            // Catalog rows stop at 14. Model 15 uses a fixed 150 mph top speed.
            var bikeRow = RashBikeCatalog.Get(Mathf.Min(BikeModel, 14));
            float maximumMph = BikeModel == RiderAssets.PatrolBike
                ? 150f : bikeRow.mph;
            float engineRpm = playerSuit
                ? RashEngineVoice.RpmNormalized
                : RashRivalEngineVoices.EngineRpm(
                    Mathf.Abs(metresPerSecond), Mathf.Max(1f, maximumMph / 2.1f));
            Fleet.SetMotion(wheelSpeed[0] * deltaTime * Mathf.Rad2Deg,
                wheelSpeed[1] * deltaTime * Mathf.Rad2Deg,
                wheelSpeed[1] * deltaTime * fit.rearPitchRadius,
                metresPerSecond * 2.1f,
                engineRpm, maximumMph);
        }
        if (driveChain != null)
        {
            // Chain travel is the rear wheel's turn times the rear pitch radius. The countershaft
            // turns that travel over the front pitch radius: 0.01 travel over 0.04 is 0.25 rad,
            // about 14.3°.
            float travel = wheelSpeed[1] * deltaTime * fit.rearPitchRadius;
            driveChain.Advance(travel, swingarm.localPosition,
                swingarm.localRotation, animateChain);
            if (countershaft)
                countershaft.Rotate(Vector3.right,
                    travel / fit.frontPitchRadius * Mathf.Rad2Deg, Space.Self);
        }
    }

    internal Vector3 AxleLocal(int wheel)
    {
        if (Fleet)
            return Fleet.Axle(wheel);
        if (wheel == 0)
        {
            // The front axle follows the fork line, moving back .52 of each unit it rises. The
            // steering rotation is added only when the bars are turned.
            var front = fit.wheels[0] +
                        new Vector3(0, frontTravel, -frontTravel * .52f);
            return barAngle != 0f
                ? steeringAssembly.localRotation * front +
                  steeringAssembly.localPosition
                : front;
        }
        return rearAxle;
    }

    internal float SuspensionPitch { get; private set; }

    /// <summary>
    /// Angle the swingarm must turn for the axle to rise by travel, with the arm in the y-z plane.
    /// Arm (y 0, z -.6) with travel .06 gives asin(.1) ≈ .1002 rad. |arm.y + travel| must not
    /// exceed the arm length, or the result is NaN.
    /// </summary>
    internal static float SwingarmAngle(Vector3 arm, float travel)
    {
        float radius = new Vector2(arm.y, arm.z).magnitude;
        return Mathf.Asin((arm.y + travel) / radius) - Mathf.Asin(arm.y / radius);
    }

    internal void SetWheelTravel(float front, float rear)
    {
        front = Mathf.Clamp(front, -FrontExtension, FrontCompression);
        rear = Mathf.Clamp(rear, -RearExtension, RearCompression);
        if (front != frontTravel)
        {
            frontTravel = front;
            frontSlider.localPosition = new Vector3(0, front, -front * .52f);
            var offset = new Vector4(front, -front * .52f, 0f, 0f);
            foreach (var renderer in frontSuspensionMeshes)
            {
                renderer.GetPropertyBlock(suspension);
                suspension.SetVector("_Suspension", offset);
                renderer.SetPropertyBlock(suspension);
            }
        }
        if (rear != rearTravel)
        {
            rearTravel = rear;
            var arm = fit.wheels[1] - rearPivot;
            float angle = SwingarmAngle(arm, rear);
            var rotation = Quaternion.Euler(angle * Mathf.Rad2Deg, 0, 0);
            swingarm.localRotation = rotation;
            rearAxle = rearPivot + rotation * arm;
            // Rear travel over the current wheelbase tilts the body. Positive compression pitches
            // the nose down.
            SuspensionPitch = -Mathf.Atan2(
                rear, fit.wheels[0].z - rearAxle.z) * Mathf.Rad2Deg;
            if (rearBody)
            {
                rearBody.GetPropertyBlock(suspension);
                // Sin and cos minus one are sent so a zero angle leaves the vertices unchanged.
                suspension.SetVector("_Suspension", new Vector4(
                    0f, 0f, Mathf.Sin(angle), Mathf.Cos(angle) - 1f));
                suspension.SetVector("_SwingarmPivot", rearPivot);
                rearBody.SetPropertyBlock(suspension);
            }
        }
    }

    static bool MovesWithFrontAxle(string name) =>
        name.StartsWith("06 FRONT FENDER", System.StringComparison.Ordinal) ||
        name.StartsWith("06 fender", System.StringComparison.Ordinal) ||
        name.StartsWith("06 front stationary", System.StringComparison.Ordinal) ||
        name.StartsWith("06 front axle", System.StringComparison.Ordinal) ||
        name.StartsWith("06 front banjo", System.StringComparison.Ordinal) ||
        name.StartsWith("07 front unwanted fork bore fill",
            System.StringComparison.Ordinal) ||
        name.StartsWith("07 back unwanted fork bore fill",
            System.StringComparison.Ordinal);
    static bool MovesWithSwingarm(string name) =>
        name.StartsWith("Rear brake", System.StringComparison.Ordinal) ||
        name.StartsWith("Rear caliper", System.StringComparison.Ordinal) ||
        name.StartsWith("06 rear stationary", System.StringComparison.Ordinal) ||
        name.StartsWith("06 rear axle", System.StringComparison.Ordinal) ||
        name.StartsWith("06 rear brake", System.StringComparison.Ordinal) ||
        name.StartsWith("06 REAR brake hose", System.StringComparison.Ordinal) ||
        name.StartsWith("07 rear axle", System.StringComparison.Ordinal);

    /// <summary>
    /// Crash poses come from the live mount only for the unmirrored "normal" clip. Otherwise rest
    /// data is used.
    /// </summary>
    bool CanUseCrashPose => mount != null && LastClip?.name == "normal" && !LastMirrored;
    internal Vector3[] MountedPoints
    {
        get
        {
            // Skinned points are rebuilt only when read after a mounted-skin sample.
            if (usingMountedSkin && mountedPointsDirty)
            {
                mount.SkinVertices(bodyPart.Geometry.Rest, bodyPart.Points);
                mountedPointsDirty = false;
            }
            return bodyPart.Points;
        }
    }
    internal Plane SupportRoad => supportRoad;
    internal Vector3 CurrentJoint(int bone)
    {
        var rest = assets.Skeleton.bones[bone].head;
        var pose = mount ?? stoppedMount;
        return pose != null ? pose.PosedPoint(bone, rest) : rest;
    }
    internal void ClubShaft(out Vector3 handle, out Vector3 tip) =>
        beltClub.Shaft(out handle, out tip);
    internal void ChestSpace(ref Vector3 handle, ref Vector3 tip)
    {
        var skin = bodyPart.Renderer.transform;
        var shoulderA = CurrentJoint(0);
        var shoulderB = CurrentJoint(2);
        // The trunk frame is centred 56% of the way from joint 0 to joint 2, faces along the rib
        // axis and has the shoulder line as up. Handle and tip come out in that frame.
        var trunkCentre = Vector3.Lerp(shoulderA, shoulderB, .56f);
        var shoulders = (shoulderB - shoulderA).normalized;
        var rib = Vector3.Cross(CurrentJoint(9) - CurrentJoint(3), shoulders).normalized;
        var trunkSpace = Quaternion.Inverse(Quaternion.LookRotation(rib, shoulders));
        handle = trunkSpace * (skin.InverseTransformPoint(handle) - trunkCentre);
        tip = trunkSpace * (skin.InverseTransformPoint(tip) - trunkCentre);
    }
    internal Vector3 CrashPoint(int bone, Vector3 point) =>
        CanUseCrashPose ? mount.PosedPoint(bone, point) : FitMountedPoint(point);
    internal Vector3[] CrashVertices(int index) =>
        CanUseCrashPose
            ? indexedParts[index] == bodyPart
                ? MountedPoints
                : indexedParts[index].Mesh.vertices
            : indexedParts[index] == bodyPart && mount != null
                ? MountedRest
                : indexedParts[index].Geometry.Rest;
    internal Material[] RiderMaterials(int index) =>
        indexedParts[index].Renderer.sharedMaterials;
    internal void CopyPaint(int index, Renderer destination)
    {
        var part = indexedParts[index];
        Renderer source = part == bodyPart && mountedSkin ? mountedSkin : part.Renderer;
        source.GetPropertyBlock(paint);
        destination.SetPropertyBlock(paint);
    }

    internal void Destroy()
    {
        if (Root)
        {
            // Deactivating hides the rider at once, since Destroy only takes effect at the end of
            // the frame. Per-part meshes and the chain mesh are destroyed separately.
            Root.gameObject.SetActive(false);
            Object.Destroy(Root.gameObject);
        }
        foreach (var part in animated)
            Object.Destroy(part.Mesh);
        if (driveChain != null)
            Object.Destroy(driveChain.Mesh);
    }

    internal void ShowRider(bool visible)
    {
        if (riderVisible == visible)
            return;
        riderVisible = visible;
        foreach (var renderer in riderShell)
            renderer.enabled = visible;
        if (mountedSkin)
            ShowMountedBody();
        ShowWeapon();
    }

    void ShowMountedBody()
    {
        mountedSkin.enabled = riderVisible && usingMountedSkin;
        bodyPart.Renderer.enabled = riderVisible && !usingMountedSkin;
    }

    internal void Carry(RashWeapon weapon)
    {
        if (carriedWeapon == weapon)
            return;
        carriedWeapon = weapon;
        supportChanged = true;
        ShowWeapon();
    }

    void ShowWeapon()
    {
        animatedWeapon.enabled = false;
        bool clubVisible = RashCombat.UsesBeltHolder(carriedWeapon);
        if (clubVisible && beltClub == null)
        {
            beltClub = new RiderBeltClub(assets, Root);
            beltClub.Light(paint, shade);
        }
        if (clubVisible)
            beltClub.Equip(carriedWeapon);
        beltClub?.Show(riderVisible && clubVisible);
        foreach (var entry in stowedWeapons)
            foreach (Part part in entry.Value)
            {
                bool visible = riderVisible && entry.Key == carriedWeapon;
                // Stowed weapon meshes are built on first display only.
                if (visible && !part.Mesh)
                {
                    part.Mesh = part.Geometry.MeshForDisplay();
                    part.Renderer
                        .GetComponent<MeshFilter>().sharedMesh =
                        part.Mesh;
                }
                part.Renderer.enabled = visible;
            }
    }

    internal void SetFootSupport(float weight, Plane road)
    {
        // Both zero means the foot was already up, so there is nothing to clear.
        if (weight == 0f && footDown == 0f)
            return;
        if (weight > 0f && footDown > 0f &&
            Mathf.Abs(weight - footDown) < .0001f &&
            Mathf.Abs(road.distance - supportRoad.distance) < .0002f &&
            (road.normal - supportRoad.normal).sqrMagnitude < 1e-8f)
            return;
        footDown = weight;
        supportRoad = road;
        supportChanged = true;
        // A foot put down without a riding mount needs a standing mount built from the rider mesh.
        if (weight > 0f && mount == null && stoppedMount == null)
            stoppedMount = new RiderMount(assets.Skeleton, assets.Models.Find(g =>
                g.Info.name == "UDC rider mesh"), null);
    }
    internal float ActionSampleInterval { get; set; }
    Plane supportRoad;
    float footDown;
    bool supportChanged;

    internal void Sample(RiderAssets.Clip clip, float time,
        bool mirror = false)
    {
        bool attackSuit = playerSuit && (clip.belt != null ||
            clip.name == "punch" || clip.name == "backhand" ||
            clip.name == "kick-left" || clip.name == "kick-right") &&
            RashGraphicsSettings.PlayerAttackSuit;
        // Same clip, time, mirror and suit with no support change means the last pose still
        // stands.
        if (!supportChanged && LastClip == clip && LastTime == time &&
            LastMirrored == mirror && attackSuit == suitSampled)
            return;
        // Within one action clip, forward steps shorter than the interval are skipped. The rest
        // clip, rewinds and the clip's end always resample.
        if (ActionSampleInterval > 0f && clip != assets.MountedRestClip &&
            LastClip == clip && LastMirrored == mirror &&
            attackSuit == suitSampled &&
            time > LastTime && time < clip.Duration &&
            time - LastTime < ActionSampleInterval)
            return;
        suitSampled = attackSuit;
        using var audit = RashPerformanceAudit.Measure(RashPerformanceAudit.Area.RiderPose);
        supportChanged = false;
        LastClip = clip; LastTime = time;
        bool switchedDirection = LastMirrored != mirror;
        LastMirrored = mirror;
        // Unmounted recoil sign depends on mirroring. lastRecoil is cleared first so Recoil's
        // change check does not skip reapplying it.
        if (mount == null && switchedDirection && Mathf.Abs(lastRecoil) > .0005f)
        {
            float force = lastRecoil;
            lastRecoil = 0f;
            Recoil(force);
        }
        int low = clip.Floor(time);
        // The last keyframe pairs with itself, so times past the end hold the final pose.
        int high = Mathf.Min(low + 1, clip.times.Length - 1);
        float fraction = Mathf.InverseLerp(clip.times[low], clip.times[high], time);
        int lowSample = clip.belt == null ? low : clip.belt.samples[low];
        int highSample = clip.belt == null ? high : clip.belt.samples[high];
        int stride = clip.belt != null ? clip.bodyStride
            : assets.FrameStride;
        // Deltas are packed as 3 floats per vertex for each animated part in list order. Skipped
        // parts still advance both offsets so later parts stay aligned.
        int lowOffset = stride * lowSample;
        int highOffset = stride * highSample;
        // Without a riding mount, the standing mount poses only with a foot down, bars turned or
        // the stand out.
        var pose = mount ?? (footDown > 0f || barAngle != 0f || ParkingStand > 0f ? stoppedMount : null);
        if (clip.belt != null && pose != null)
        {
            // Belt frames are counted from 1. The clearance blend eases from 0 at frame 18 to 1 at
            // frame 24.
            float beltFrame = 1f + Mathf.Lerp(lowSample, highSample, fraction);
            pose.BeltClearanceBlend = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(18f, 24f, beltFrame));
        }
        foreach (var part in animated)
        {
            if (part.Renderer == animatedWeapon)
            {
                lowOffset += part.Points.Length * 3;
                highOffset += part.Points.Length * 3;
                continue;
            }
            part.Renderer.transform.localScale = mirror ?
                new Vector3(-1, 1, 1) : Vector3.one;
            if (part == bodyPart && mountedSkin)
            {
                // The skinned mounted body is used only for the rest clip at time 0. Other frames
                // fall back to vertex deltas.
                bool riding = clip == assets.MountedRestClip && time == 0f;
                if (riding != usingMountedSkin)
                {
                    usingMountedSkin = riding;
                    ShowMountedBody();
                }
                if (riding)
                {
                    using var skin = RashPerformanceAudit.Measure(
                        RashPerformanceAudit.Area.MountedSkinPose);
                    mount.SolvePose(part.Geometry.Rest, clip, mirror, lastRecoil,
                        footDown, supportRoad, cornerKnee);
                    mountedSkin.localBounds = mount.SetRidingBones(
                        ridingBones, part.Geometry.Mesh.bounds);
                    mountedPointsDirty = true;
                    lowOffset += part.Points.Length * 3;
                    highOffset += part.Points.Length * 3;
                    continue;
                }
            }
            for (int v = 0; v < part.Points.Length; v++)
            {
                var rest = part.Geometry.Rest[v];
                // Deltas are stored at 1/10000 scale, so 250 moves a vertex 0.025 units.
                part.Points[v] = rest + new Vector3(
                    Mathf.LerpUnclamped(clip.deltas[lowOffset],
                        clip.deltas[highOffset], fraction),
                    Mathf.LerpUnclamped(clip.deltas[lowOffset + 1],
                        clip.deltas[highOffset + 1], fraction),
                    Mathf.LerpUnclamped(clip.deltas[lowOffset + 2],
                        clip.deltas[highOffset + 2], fraction)) *
                    .0001f;
                lowOffset += 3; highOffset += 3;
            }
            if (part == bodyPart)
            {
                // The standing mount gets zero recoil because unmounted recoil is already applied
                // in the shader.
                pose?.SolvePose(part.Points, clip, mirror, mount == null ? 0f : lastRecoil,
                    footDown, supportRoad, cornerKnee);
                if (attackSuit) RiderAttackSuit.Shared.Apply(clip.name,
                    part.Points, lowSample, highSample, fraction);
                pose?.SkinVertices(part.Points, part.Points);
            }
            part.Mesh.vertices = part.Points;
            if (part == bodyPart && pose != null)
                pose.ApplySuitLighting(part.Mesh);
            else
            {
                part.Mesh.RecalculateNormals();
                if (part == bodyPart) assets.RecoveryTangents.Apply(part.Mesh, part.Points);
            }
            part.Mesh.RecalculateBounds();
        }
        if (RashCombat.UsesBeltHolder(carriedWeapon))
        {
            beltClub.Sample(clip.belt, lowSample, highSample, fraction, pose, mirror);
        }
    }

    sealed class Part
    {
        public RiderAssets.Geometry Geometry;
        public Mesh Mesh;
        public MeshRenderer Renderer;
        public Vector3[] Points;
        public bool IsBike;
    }
}
