using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Live vehicle assets for spawned condition and commanded pursuit units.</summary>
public sealed partial class RashPoliceVehicleVisual : MonoBehaviour {
    public RashFleet3D Fleet { get; private set; }
    private SpriteRenderer image;
    private Transform vehicle;
    /// <summary>
    /// Indexed [rear, lean, frame]. Rear index 0 holds the "rear" textures and 1 the "front" ones.
    /// </summary>
    private readonly Sprite[,,] views = new Sprite[2, 4, 2];
    private int country = -1, type = -1;
    private float age;
    public int NativeType { get { return type; } }
    public Transform VehicleRoot { get { return vehicle; } }
    public bool StagedDamage { get { return !Helicopter; } }
    public float GroundDistance, Damage, DamageFlash;
    private KickstandPoliceFire fire;
    public void SetDamage(float amount, float flash) {
        // Unchanged values return early so the fleet is not repainted every frame.
        if (Damage == amount && DamageFlash == flash) return;
        Damage = amount; DamageFlash = flash;
        if (vehicle) {
            if (!fire) fire = vehicle.gameObject.AddComponent<KickstandPoliceFire>();
            // Burning starts at 75% damage. Type 18 never burns.
            fire.SetBurning(type != 18 && amount >= .75f);
        }
        if (Fleet) Fleet.InvalidatePaint();
    }
    public bool EmergencyLights { get; private set; }
    public void SetMotion(float speed, bool braking, bool emergencyLights) {
        if (EmergencyLights != emergencyLights) {
            EmergencyLights = emergencyLights;
            if (Fleet) Fleet.InvalidatePaint();
        }
        if (Fleet) Fleet.SetMotion(speed, braking);
    }
    public bool Helicopter { get { return type == 18; } }
    public string CurrentTexture { get { return image && image.sprite ? image.sprite.texture.name : ""; } }
    public void Initialize(Transform root) {
        vehicle = root;
        image = GetComponent<SpriteRenderer>();
        Fleet = gameObject.AddComponent<RashFleet3D>();
        Fleet.Initialize(root, image, null, this);
    }
    public void SetType(int value, int stageCountry) {
        // Both fields start at -1, so the first call always loads.
        if (type == value && country == stageCountry) return;
        // Put out any fire before switching, since the new type may be a helicopter, which never
        // burns.
        if (fire) fire.SetBurning(false);
        type = value; country = stageCountry;
        string pack = "RoadRash3/Police/" + RashCountryCatalog.Get(country).key + "/type" + type;
        for (int rear = 0; rear < 2; rear++) {
            string side = rear == 0 ? "rear" : "front";
            // Every lean of a side shares the scale taken from lean 0 frame 0. A 418-pixel car
            // texture gives 100 pixels per unit, so it is 4.18 units wide.
            float pixelsPerUnit = Resources.Load<Texture2D>(pack + "_" + side + "_0_0").width / (Helicopter ? 5.5f : RashTraffic.VehicleWidth);
            for (int lean = 0; lean < 4; lean++)
                for (int frame = 0; frame < 2; frame++) {
                    // Sprites made with Sprite.Create are not freed with the component, so the old
                    // set is destroyed before reloading.
                    if (views[rear, lean, frame]) Destroy(views[rear, lean, frame]);
                    Texture2D raw = Resources.Load<Texture2D>(pack + "_" + side + "_" + lean + "_" + frame);
                    raw.filterMode = FilterMode.Point;
                    // Ground lean 3 is scaled from its own width to 8.36 units, not from lean 0.
                    float ppu = !Helicopter && lean == 3 ? raw.width / RashTraffic.VehicleLength : pixelsPerUnit;
                    // A bottom-centre pivot keeps the vehicle standing on the road.
                    views[rear, lean, frame] = Sprite.Create(raw, new Rect(0, 0, raw.width, raw.height),
                                               new Vector2(.5f, 0f), ppu, 0, SpriteMeshType.FullRect);
                }
        }
        image.sprite = views[0, 0, 0];
    }
    public void Step(float dt, bool visible) {
        age += Mathf.Max(0f, dt);
        if (image) image.enabled = visible;
    }
    private void OnEnable() { Camera.onPreCull += Prepare; }
    private void OnDisable() { Camera.onPreCull -= Prepare; }
    private void OnDestroy() {
        // Only the runtime-created sprites are destroyed. Textures loaded from Resources are left
        // alone.
        foreach (Sprite sprite in views) if (sprite) Destroy(sprite);
    }
}

public sealed class RashPoliceVehicles {
    [Serializable] public sealed class Event { public float nativeDistance; public bool helicopter; }
    [Serializable] public sealed class Stage { public int country, level, carType, helicopterTicks, diveDelayTicks, diveSpeed; public float nativeFinish, chance, diveRange; public Event[] events; }
    [Serializable] private sealed class Library { public Stage[] stages; }
    private static Library library;
    private readonly List<Event> selected = new List<Event>();
    private int patrolType = -1;
    /// <summary>
    /// The rules file is parsed once and cached statically. The result is null when no stage
    /// matches the country and level.
    /// </summary>
    public static Stage Rules(int country, int level) {
        if (library == null) library = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Police/rules").text);
        return Array.Find(library.stages, s => s.country == country && s.level == level);
    }
    public readonly RashTraffic.Car Car = new RashTraffic.Car();
    public float Health { get; private set; } = 240;
    /// <summary>
    /// Type 16 gets 300 health and every other type 240.
    /// </summary>
    public float MaxHealth { get { return Type == 16 ? 300 : 240; } }
    public bool BlackSmoke { get { return GroundVehicleActive && Health <= MaxHealth * .5f; } }
    /// <summary>
    /// Ground units fail at a quarter of health: 60 of 240, or 75 of 300.
    /// </summary>
    public bool EngineFailure { get { return !Helicopter && Health <= MaxHealth * .25f; } }
    public float Damage01 { get { return 1f - Mathf.Clamp01(Health / MaxHealth); } }
    public float DamageFlash { get; private set; }
    private float weaponCooldown;
    public string DriverName { get; private set; } = "POLICE";
    private int driverCountry;
    public bool PreplacedGroundPatrols;
    private void AssignDriver() { DriverName = RashPoliceDriverNames.Next(driverCountry); }
    private void ResetDamage() {
        riderClearanceTime = brushYieldTime = 0f;
        Health = MaxHealth; weaponCooldown = DamageFlash = 0f;
    }
    public bool HitWeapon(RashStrike strike, RashWeapon weapon) {
        // The .16 s cooldown stops one swing from scoring on consecutive frames.
        if (!GroundVehicleActive || Car.Wrecked || weaponCooldown > 0f) return false;
        // Weapons only hurt when they use the belt holder (18). Kicks do 10 and anything else 6,
        // so 24 kicks wreck a 240-health car.
        float damage = strike == RashStrike.Weapon ? RashCombat.UsesBeltHolder(weapon) ? 18f : 0f :
            strike == RashStrike.Kick ? 10f : 6f;
        if (damage <= 0f) return false;
        Health = Mathf.Max(0f, Health - damage); weaponCooldown = .16f; DamageFlash = .15f;
        // EngineDamaged latches here at half health and is only cleared by a respawn or reset.
        if (Health <= MaxHealth * .5f) Car.EngineDamaged = true;
        if (Health <= 0f) { Car.EngineDamaged = true; Wreck(Car); Chasing = false; ArrestProgress = 0f; }
        return true;
    }
    public bool Pursuing { get { return Active && Chasing && !Departing && !Car.Wrecked && !EngineFailure; } }
    public bool Active { get; private set; }
    public bool Helicopter { get; private set; }
    public bool Chasing { get; private set; }
    public bool Departing { get; private set; }
    private bool manualPursuit;
    public bool GroundVehicleActive { get { return Active && !Helicopter; } }
    /// <summary>
    /// An explicit patrolType wins. Dev and manual units use devType. Otherwise a helicopter is 18,
    /// else the stage carType, else 16 with no configuration.
    /// </summary>
    public int Type { get { return patrolType < 0 ? DevPreview || manualPursuit ? devType : Helicopter ? 18 : Configuration?.carType ?? 16 : patrolType; } }
    public int SpawnCount { get; private set; }
    public int SkippedBusy { get; private set; }
    public int SelectedCount { get { return selected.Count; } }
    public float Height { get; private set; }
    public float ArrestProgress { get; private set; }
    public float Age { get; private set; }
    /// <summary>
    /// Only hurts while descending or climbing back in a dive, below 3.2 height.
    /// </summary>
    public bool Striking { get { return Active && Helicopter && !Departing && (divePhase == 2 || divePhase == 3) && Height < 3.2f; } }
    public float DriveYaw { get { return Car.BodyYaw; } private set { Car.BodyYaw = value; } }
    public float FlightYaw { get; private set; }
    internal void YieldToRider(RashTraffic.Car vehicle) {
        if (GroundVehicleActive && Car == vehicle && !Car.Wrecked) brushYieldTime = .8f;
    }
    internal void ClearStruckRider(RashTraffic.Car vehicle) {
        if (!GroundVehicleActive || Car != vehicle || Car.Wrecked) return;
        riderClearanceTime = 2.25f; ArrestProgress = 0f;
    }
    public RashPoliceVehicles.Stage Configuration { get; private set; }
    /// <summary>Intersection crashes commandeer one spawned pursuer without changing the course schedule.</summary>
    public void BeginGroundPursuit(float distance, float lane, float speed, int type = -1) {
        // A unit of matching type within 1 unit of the requested distance is reused and keeps its
        // health and driver.
        bool existing = GroundVehicleActive && (type < 0 || Type == type) && Mathf.Abs(Car.Distance - distance) < 1f;
        if (existing && Car.Wrecked) return;
        // Only fresh spawns are checked against the course structures.
        if (!existing && !RashPoliceSpawnSafety.Allowed(distance)) return;
        manualPursuit = false; drivingPlan = false; DriveYaw = 0f; patrolType = type; DevPreview = false;
        Active = Chasing = true; Helicopter = Departing = false; ArrestProgress = departureAge = Age = 0f; Opacity = 1f;
        Car.PreviousDistance = Car.Distance = distance; Car.Lane = lane;
        Car.Speed = Mathf.Max(0f, speed); Car.NativeType = Type;
        if (!existing) { AssignDriver(); Car.EngineDamaged = Car.Wrecked = false; ResetDamage(); }
        // Respawned makes ResolveTraffic skip this frame. Step clears it on the next tick.
        Car.Respawned = true;
    }
    public bool DevPreview { get; private set; }
    public void DevSpawn(int type, float distance, float lane) {
        manualPursuit = false;
        // Development probes remain available for display, but placing them into furniture is not a real spawn.
        if (type != 18 && !RashPoliceSpawnSafety.Allowed(distance)) { DevDespawn(); return; }
        if (type != 18) AssignDriver();
        drivingPlan = false; patrolType = -1; DriveYaw = FlightYaw = 0f; airSpeed = 30f;
        // Clamped to 16..18, the only ground and air types used here.
        Opacity = 1f; DevPreview = true; devType = Mathf.Clamp(type, 16, 18); Active = true; Helicopter = devType == 18;
        Chasing = Departing = false; Height = Helicopter ? 6f : 0f; Age = ArrestProgress = 0f;
        Car.Distance = Car.PreviousDistance = distance; Car.Lane = lane; Car.Speed = Car.PreCrashSpeed = 0f;
        Car.EngineDamaged = Car.Wrecked = false; Car.NativeType = devType; ResetDamage();
    }
    public void StartManualPursuit(int type, float distance, float lane, float speed) {
        DevSpawn(type, distance, lane);
        // DevSpawn retires the unit when the spot is refused, so there is nothing to chase with.
        if (!Active) return;
        DevPreview = false; manualPursuit = Chasing = true; divePhase = 0; diveTimer = departureAge = 0f;
        Car.PreviousLane = lane; Car.Speed = Mathf.Max(0f, speed); airSpeed = Mathf.Max(25f, Car.Speed); Car.Respawned = true;
    }
    public void DevDespawn() { Retire(); DevPreview = false; Height = 0f; }
    private int devType = 16;
    public float Opacity { get; private set; } = 1f;
    public void Reset(int country, int level, float unitsPerNative, float nativeStart, Func<float> random = null) {
        manualPursuit = false; drivingPlan = false; patrolType = -1; DriveYaw = FlightYaw = 0f;
        airSpeed = 30f; Opacity = 1f; DevPreview = false;
        // units is kept above zero so event distances never collapse to one point.
        Configuration = Rules(country, level); units = Mathf.Max(.001f, unitsPerNative); start = nativeStart;
        driverCountry = Mathf.Clamp(country, 0, 6); DriverName = "POLICE";
        // -1 mirrors spawn and departure positions to the left for left-hand-traffic countries.
        side = RashCountryCatalog.Get(country).leftTraffic ? -1f : 1f;
        selected.Clear();
        random = random ?? (() => UnityEngine.Random.value);
        // Each event is kept independently with probability chance. random can be injected for
        // repeatable runs.
        if (Configuration != null)
            foreach (Event e in Configuration.events)
                if (random() < Configuration.chance) selected.Add(e);
        next = SpawnCount = SkippedBusy = divePhase = 0; Active = Chasing = Departing = Helicopter = false; Age = diveTimer = departureAge = ArrestProgress = Height = 0f;
        Car.Speed = Car.Lane = Car.PreviousDistance = Car.Distance = 0f; Car.Respawned = Car.Wrecked = Car.EngineDamaged = false;
        ResetDamage();
    }
    /// <summary>
    /// Example: start 100, nativeDistance 110, units 2 gives 18 + 20 = 38.
    /// </summary>
    public float WorldDistance(Event e) { return 18f + (e.nativeDistance - start) * units; }
    public void Step(float dt, RashRaceState race, float playerSpeed, float playerTopSpeed) {
        Car.PreviousLane = Car.Lane; Car.PreviousDistance = Car.Distance; Car.Respawned = false;
        weaponCooldown = Mathf.Max(0f, weaponCooldown - dt); DamageFlash = Mathf.Max(0f, DamageFlash - dt);
        // Failing engines coast down at 12 per second squared, wreck once stopped, and retire 400
        // behind the rider. This runs even in preview or without AutoPolice.
        if (Active && EngineFailure) {
            Chasing = false; ArrestProgress = 0f; Car.EngineDamaged = true;
            Car.PreviousDistance = Car.Distance;
            Car.Speed = Mathf.MoveTowards(Car.Speed, 0f, Mathf.Max(0f, dt) * 12f);
            Car.Distance += Car.Speed * Mathf.Max(0f, dt); DriveYaw = Mathf.MoveTowardsAngle(DriveYaw, 0f, Mathf.Max(0f, dt) * 30f);
            if (Car.Speed <= .01f) Wreck(Car);
            if (race.PlayerDistance - Car.Distance > 400f) Retire();
            return;
        }
        if (DevPreview) return;
        // Without AutoPolice only manual pursuits stay alive.
        if (!RashDevTools.AutoPolice && !manualPursuit) { DevDespawn(); return; }
        dt = Mathf.Max(0f, dt); Car.PreviousDistance = Car.Distance; Car.Respawned = false;
        // Outside the running phase, units drift at their current speed and helicopters climb
        // toward 12.
        if (race.State != RashRaceState.Phase.Running) {
            if (Active) { Car.Distance += Car.Speed * dt; if (Helicopter) Height = Mathf.MoveTowards(Height, 12f, dt * 5f); }
            return;
        }
        // Events are consumed in list order and never revisited. The loop stops at the first one
        // still more than 31 native units ahead, so later events wait behind it.
        while (RashDevTools.AutoPolice && next < selected.Count && WorldDistance(selected[next]) - race.PlayerDistance < 31f * units) {
            Event e = selected[next++];
            if (PreplacedGroundPatrols && !e.helicopter) continue;
            // An event that arrives while the slot is busy is dropped, not deferred.
            if (Active) { SkippedBusy++; continue; }
            if (race.PlayerDistance - WorldDistance(e) > 31f * units) continue; // already behind the camera
            Vector2 p = new Vector2(side * 10.234375f, WorldDistance(e));
            // The placement callback may move the patrol or veto it by returning null.
            if (!e.helicopter && ConcealedPatrolPlacement != null) {
                Vector2? concealed = ConcealedPatrolPlacement(p.y, side);
                if (!concealed.HasValue) continue;
                p = concealed.Value;
            }
            // Helicopters come from 320 behind the rider, never before distance 18, and further
            // out at 22 to the side.
            if (e.helicopter) { p.y = Mathf.Max(18f, race.PlayerDistance - 320f); p.x = side * 22f; }
            // Checked after any relocation so the final position is what must be clear.
            if (!RashPoliceSpawnSafety.Allowed(p.y)) continue;
            if (!e.helicopter) AssignDriver();
            DriveYaw = FlightYaw = 0f; airSpeed = 30f; Opacity = 1f;
            Active = true; Helicopter = e.helicopter; Chasing = Helicopter; Departing = false; ArrestProgress = departureAge = diveTimer = 0f; Age = 0f; divePhase = 0;
            Car.PreviousDistance = Car.Distance = p.y; Car.Lane = p.x; Car.Speed = 0f; Car.EngineDamaged = Car.Wrecked = false; Car.Respawned = true; Car.NativeType = Type; Height = Helicopter ? 16f : 0f;
            ResetDamage();
            SpawnCount++;
        }
        if (!Active) return;
        Age += dt;
        if (Car.Wrecked) {
            // The smashed model remains at its point of impact until the rider is far behind.
            Chasing = false; Car.Speed = 0f;
            if (race.PlayerDistance - Car.Distance > 190f) Retire();
            return;
        }
        float target = race.PlayerDown > 0f ? race.FootPosition.y : race.PlayerDistance;
        float targetLane = race.PlayerDown > 0f ? race.FootPosition.x : race.PlayerLane;
        float gap = target - Car.Distance;
        // A downed rider out of water is busted at once when a pursuing car is up to 8.18 behind
        // the foot position and within 2.94 laterally.
        if (Pursuing && !Helicopter && race.PlayerDown > 0f && race.WaterTime <= 0f && gap >= 0f && gap <= 8.18f && Mathf.Abs(targetLane - Car.Lane) <= 2.94f) { race.BustPlayer(); return; }
        // Event ground cars start idle and join once they are no more than 50 ahead of the target.
        if (!Chasing && gap > -50f) Chasing = true;
        if (!Chasing) return;
        if (Helicopter) {
            float diveRange = Configuration.diveRange > 0f ? Configuration.diveRange * units : 2.4f;
            // Ticks are sixtieths of a second: 600 helicopterTicks allows dives for the first 10
            // s.
            if (divePhase == 0 && Mathf.Abs(gap) < diveRange && Age < Configuration.helicopterTicks / 60f) { divePhase = 1; diveTimer = Configuration.diveDelayTicks / 60f; }
            if (divePhase == 1) { diveTimer -= dt; if (diveTimer <= 0f) divePhase = 2; }
            // A diveSpeed of 2 moves height 7.5 units per second. Zero or less counts as 1.
            float diveRate = Mathf.Max(1, Configuration.diveSpeed) * 3.75f;
            // Phases: 0 cruise, 1 delay, 2 descend to 2, 3 climb back to 8.
            if (divePhase == 2) { Height = Mathf.MoveTowards(Height, 2f, dt * diveRate); if (Height <= 2f) divePhase = 3; }
            else if (divePhase == 3) { Height = Mathf.MoveTowards(Height, 8f, dt * diveRate); if (Height >= 8f) divePhase = 0; }
            // Departure waits for phase 0 so a dive in progress completes.
            if (Age >= Configuration.helicopterTicks / 60f && divePhase == 0) Departing = true;
            if (divePhase == 0 && !Departing) Height = Mathf.MoveTowards(Height, 8f, dt * 1.4f);
            float desired;
            if (Departing) {
                departureAge += dt;
                Height = Mathf.MoveTowards(Height, 32f, dt * 3f);
                desired = side * 45f;
            } else {
                // Aims 12 ahead of the target rather than at it.
                desired = Mathf.Atan2(targetLane - Car.Lane, target + 12f - Car.Distance) * Mathf.Rad2Deg;
            }
            // Turns at 40 degrees per second at airspeed 25, easing to 24 at 85.
            float turn = Mathf.Lerp(40f, 24f, Mathf.InverseLerp(25f, 85f, airSpeed));
            FlightYaw = Mathf.MoveTowardsAngle(FlightYaw, desired, dt * turn);
            // Player speed 40 with gap 20 aims for 45.6, kept within 25..85.
            airSpeed = Mathf.MoveTowards(airSpeed, Departing ? 80f : Mathf.Clamp(playerSpeed + gap * .28f, 25f, 85f), dt * 16f);
            Car.Speed = Mathf.Cos(FlightYaw * Mathf.Deg2Rad) * airSpeed;
            Car.Lane += Mathf.Sin(FlightYaw * Mathf.Deg2Rad) * airSpeed * dt;
            if (Departing) {
                float distance = new Vector2(Car.Distance - race.PlayerDistance, Car.Lane - race.PlayerLane).magnitude;
                // Fades by whichever is further along, distance 80..185 or 6..11 s since
                // departing. The unit retires once invisible.
                Opacity = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Max(Mathf.InverseLerp(80f, 185f, distance),
                    Mathf.InverseLerp(6f, 11f, departureAge)));
                if (Opacity <= .001f) { Retire(); return; }
            }
        } else {
            float carLane = Car.Lane;
            float topSpeed = Mathf.Max(47.933884f, playerTopSpeed * 1.08f);
            // Player 30 with gap 10 asks 30 + 15 * 1.2 = 48, capped by topSpeed.
            float desiredSpeed = race.PlayerDown > 0f || playerSpeed < 1.5f ? Mathf.Clamp(gap * 2f, 0f, topSpeed) :
                Mathf.Clamp(playerSpeed + (gap + 5f) * 1.2f, 0f, topSpeed);
            // Holds still within 7 of a downed or stopped rider.
            if (Mathf.Abs(gap) < 7f && (race.PlayerDown > 0f || playerSpeed < 1.5f)) desiredSpeed = 0f;
            // Clearing forces at least 12 so the car drives off the rider. A yield behind the
            // rider keeps 2 below its speed.
            if (riderClearanceTime > 0f) desiredSpeed = Mathf.Max(12f, desiredSpeed);
            else if (brushYieldTime > 0f && gap >= 0f) desiredSpeed = Mathf.Min(desiredSpeed, Mathf.Max(0f, playerSpeed - 2f));
            brushYieldTime = Mathf.Max(0f, brushYieldTime - dt);
            if (drivingPlan) desiredSpeed = Mathf.Min(desiredSpeed, drivingCap);
            Car.Speed = Mathf.Max(0f, Mathf.MoveTowards(Car.Speed, desiredSpeed, dt * 35f));
            Car.Lane = Mathf.MoveTowards(Car.Lane,
                Mathf.Clamp(drivingPlan ? drivingLane : targetLane, -5.394375f, 5.394375f),
                dt * Mathf.Min(4.2f, Car.Speed * .18f));
            // Yaw follows lateral velocity against forward speed, limited to 22 degrees and turned
            // at 55 degrees per second.
            if (Car.Speed > .5f) DriveYaw = Mathf.MoveTowardsAngle(DriveYaw, Mathf.Clamp(Mathf.Atan2((Car.Lane - carLane) / Mathf.Max(.001f, dt), Car.Speed) * Mathf.Rad2Deg, -22f, 22f), dt * 55f);
            if (race.PlayerDistance - Car.Distance > 600f || Car.Distance - race.PlayerDistance > 600f) { Retire(); return; } // stale chase car
        }
        Car.Distance += Car.Speed * dt;
        bool contact = Mathf.Abs(Car.Distance - target) < (Helicopter ? 9f : 12f) && Mathf.Abs(Car.Lane - targetLane) < 5.5f;
        bool handsOccupied = race.WaterTime <= 0f && (race.PlayerDown > 0f || playerSpeed < 1.5f);
        bool clearingRider = riderClearanceTime > 0f; riderClearanceTime = Mathf.Max(0f, riderClearanceTime - dt);
        // Arrest builds 1 per second in contact with a stopped rider and drains at 2 per second
        // otherwise. 2 seconds busts.
        ArrestProgress = contact && handsOccupied && !Departing && !clearingRider ? ArrestProgress + dt : Mathf.Max(0f, ArrestProgress - dt * 2f);
        if (ArrestProgress >= 2f) race.BustPlayer();
    }
    /// <summary>
    /// Helicopter, Height and wreck state are left as they are. The next spawn sets them.
    /// </summary>
    private void Retire() { Active = Chasing = Departing = manualPursuit = false; Car.Speed = 0f; ArrestProgress = 0f; }
    public void Rebound() { if (Helicopter && divePhase == 2) divePhase = 3; }
    bool drivingPlan; float drivingLane, drivingCap = 1000f, airSpeed = 30f, units, start, side; float riderClearanceTime, brushYieldTime;
    /// <summary>A bounded public art placement. Null leaves the relative-to-player fallback untouched.</summary>
    public System.Func<float, float, Vector2?> ConcealedPatrolPlacement;
    float diveTimer, departureAge; int next, divePhase;
    /// <summary>
    /// Picks one of three lanes at -5.294375, 0 or 5.294375 by lowest score, plus a speed cap that
    /// Step applies.
    /// </summary>
    public void PlanDriving(IList<RashTraffic.Car> traffic, RashCrossTraffic crossing, float playerLane) {
        drivingPlan = GroundVehicleActive && !DevPreview; if (!drivingPlan) return;
        float sideLane = 5.294375f, bestScore = float.PositiveInfinity;
        drivingCap = 1000f;
        // While clearing, the target is the edge opposite the rider.
        if (riderClearanceTime > 0f) playerLane = playerLane >= 0f ? -sideLane : sideLane;
        else if (brushYieldTime > 0f)
            playerLane = Car.Lane > playerLane ? sideLane : Car.Lane < playerLane ? -sideLane :
                         playerLane >= 0f ? -sideLane : sideLane;
        for (int choice = -1; choice <= 1; choice++) {
            float candidate = choice * sideLane;
            // Rider closeness weighs .35 per unit and lane change .2 per unit.
            float score = Mathf.Abs(candidate - Mathf.Clamp(playerLane, -sideLane, sideLane)) * .35f + Mathf.Abs(candidate - Car.Lane) * .2f;
            float allowed = 1000f; foreach (RashTraffic.Car civilian in traffic) {
                if (civilian == Car) continue; float ahead = civilian.Distance - Car.Distance;
                // Speed difference 20 gives an 80 look-ahead, clamped to 35..150.
                float window = Mathf.Clamp(Mathf.Abs(Car.Speed - civilian.Speed) * 3f + 20f, 35f, 150f);
                if (ahead < -12f || ahead > window ||
                    Mathf.Abs(candidate - civilian.Lane) > 4.58f) continue;
                // Closer cars cost more: 35 at ahead 0, 11 at ahead 96.
                score += 100f / (Mathf.Abs(ahead) + 4f) + 10f;
                if (ahead > 0f) allowed = Mathf.Min(allowed,
                    Mathf.Max(0f, civilian.Speed + (ahead - RashTraffic.VehicleLength - 4f) / 2.2f));
            }
            foreach (RashCrossTraffic.Car intersectionCar in crossing.Cars) {
                float ahead = intersectionCar.Distance - Car.Distance;
                if (!intersectionCar.Active || Mathf.Abs(ahead) >= 70f) continue;
                float timeToIntersection = Mathf.Max(0f, ahead) / Mathf.Max(5f, Car.Speed);
                // Wrecked crossing cars stay put. Moving ones travel 12 per second across.
                float predictedLane = intersectionCar.Lane + intersectionCar.Direction *
                    (intersectionCar.Wrecked ? 0f : RashTraffic.CruiseSpeed) * timeToIntersection;
                if (Mathf.Abs(predictedLane - candidate) >= 11.36f) continue;
                // A crossing car 52 ahead caps speed at 20. At 12 or less it caps at zero.
                score += 25f; allowed = Mathf.Min(allowed, Mathf.Max(0f, (ahead - 12f) / 2f));
            }
            // A strict comparison keeps the earlier lane on ties.
            if (score < bestScore) {
                bestScore = score; drivingLane = candidate; drivingCap = allowed;
            }
        }
    }
    public void PlanAvoidance(RashRaceState race) {
        if (!GroundVehicleActive) return;
        foreach (RashRaceState.Rival rival in race.Rivals) {
            // Downed, finished or recovering rivals are left to their own logic.
            if (rival.Down != 0f || rival.Finished || rival.ShoveRecovery > 0f) continue;
            float ahead = Car.Distance - rival.Distance, clearance = Mathf.Max(25f, (rival.Speed - Car.Speed) * 2f);
            // Only rivals behind the car, inside the clearance and in its lane are steered.
            if (ahead <= 0f || ahead >= clearance || Mathf.Abs(rival.TargetLane - Car.Lane) >= 3.09f) continue;
            rival.TargetLane = Car.Lane > 0f ? -2.8f : 2.8f;
            // At least .2 s so the rival holds the new lane.
            rival.DecisionTime = Mathf.Max(rival.DecisionTime, .2f);
        }
    }
    public int ResolveTraffic(RashTraffic highway, RashCrossTraffic cross, float playerDistance) {
        if (!GroundVehicleActive || Car.Respawned) return 0;
        return RashVehicleContacts.Resolve(highway.Cars, cross, playerDistance, Car);
    }
    private static void Wreck(RashTraffic.Car car) {
        // PreCrashSpeed records only the first wreck.
        if (!car.Wrecked) car.PreCrashSpeed = car.Speed;
        car.Speed = 0f; car.Wrecked = true;
    }
}
