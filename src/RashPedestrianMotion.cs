using System;
using UnityEngine;

internal struct RashParkingControl
{
    bool brakeHeld;
    bool stoppedOnBrake;
    bool armed;
    float pushSpeed;
    float previousHeading;
    float requestedForwardDelta;
    internal bool Backing { get; private set; }
    internal float Bars { get; private set; }
    internal float Heading { get; private set; }
    internal float Stand { get; private set; }
    internal float Phase { get; private set; }
    internal float ActualReverseSpeed { get; private set; }

    internal void Input(float brake, float throttle, float speed, bool available, float dt)
    {
        // Any throttle, rolling speed or loss of availability drops the whole sequence, so the two
        // presses must both happen while stationary.
        if (!available || throttle > .015f || speed > .08f) stoppedOnBrake = armed = Backing = false;
        else
        {
            var pressed = brakeHeld ? brake > .055f : brake >= .16f;
            // Backing needs two presses while stopped. The first press sets stoppedOnBrake, its
            // release arms, and the next fresh press starts pushing back. Releasing the brake
            // stops it.
            if (pressed && !brakeHeld && armed) Backing = true;
            if (pressed) stoppedOnBrake = true;
            if (!pressed && brakeHeld) { armed = stoppedOnBrake; Backing = false; }
        }
        brakeHeld = brakeHeld ? brake > .055f : brake >= .16f;
        Stand = Mathf.MoveTowards(Stand, Backing ? 1 : 0, dt * 5f);
        // Push speed ramps at 5/s, so it takes about 0.42 s to reach 2.11365. Stand reaches full
        // in 0.2 s.
        pushSpeed = Backing ? Mathf.MoveTowards(pushSpeed, 2.11365f, dt * 5f) : 0;
        // Cleared on every input tick and set again only by Resolve, so it reads zero on any tick
        // where no push actually happened.
        ActualReverseSpeed = 0;
    }

    internal Vector2 Step(Vector2 normal, float speed, float turn, bool grounded, float dt)
    {
        // Assist is 1 at speed 3 or below, 0 at 9 or above, and eased in between. It applies only
        // when grounded.
        var assist = grounded ? 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3, 9, speed)) : 0;
        Bars = Mathf.MoveTowards(Bars, turn * 24f * assist, 120f * dt);
        previousHeading = Heading;
        // previousHeading is saved before this early return, so Resolve still has a valid rewind
        // point. With no assist and nothing left to unwind, the caller's own motion passes through
        // untouched.
        if (assist == 0 && Bars == 0 && Heading == 0) return normal;
        var travel = (Backing ? -pushSpeed * Stand : speed) * dt;
        // This is a bicycle-style yaw: travel over 2.84382 times tan(steer). Example: 1 unit of
        // travel at 24° gives 0.445 / 2.84382 ≈ 0.157 rad ≈ 9°. Travel is negative while backing,
        // so the yaw reverses with it.
        var yaw = travel / 2.84382f * Mathf.Tan(Bars * Mathf.Deg2Rad) * Mathf.Rad2Deg;
        Heading = Mathf.Clamp(Heading + yaw, -40, 40);
        // Heading unwinds at up to 130°/s as assist fades, reaching the full rate at speed 9.
        Heading = Mathf.MoveTowards(Heading, 0, (1 - assist) * 130f * dt);
        var angle = Heading * Mathf.Deg2Rad;
        var moved = Vector2.Lerp(normal, new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * travel, assist);
        requestedForwardDelta = moved.y;
        return moved;
    }

    internal void Resolve(float forwardDelta, float dt)
    {
        if (!Backing || dt <= 0) return;
        // Both deltas are negative while backing. The share is the fraction of the requested
        // backward move that was allowed, and heading is rewound by the same fraction when
        // blocked. Example: requested -0.1, allowed -0.025, share .25. A non-negative request
        // gives share 0, which restores the previous heading.
        var share = requestedForwardDelta < 0 ? Mathf.Clamp01(forwardDelta / requestedForwardDelta) : 0;
        Heading = Mathf.Lerp(previousHeading, Heading, share);
        // Converts the allowed forward delta back to distance along the heading and caps it at
        // this tick's push speed. Phase then advances one full cycle per 1.1529 of that distance
        // and wraps to [0,1).
        var pushed = Mathf.Clamp(-forwardDelta / Mathf.Cos(Heading * Mathf.Deg2Rad), 0, pushSpeed * dt);
        ActualReverseSpeed = pushed / dt;
        Phase = Mathf.Repeat(Phase + pushed / 1.1529f, 1);
    }
}

public static class RashPedestrianClips
{
    internal const float ReferenceHeight = 3.416427f;
    internal const float FigureScale = 0.8541067f;

    [Serializable]
    public sealed class Style
    {
        public string id;
        public string atlas;
        public string region;
        public bool female;
        public bool farm;
        public bool scooter;
        public bool skier;
        public float height;
        public float bodyPixels;
        public float walkFps;
        public float fallFps;
        public int fallFrames;
        [NonSerialized] public Texture2D texture;
        [NonSerialized] public Sprite[] frames;
    }

    [Serializable]
    private sealed class Library { public int version; public Style[] entries; }
    private static Library library;
    private static Library brazil;
    private static Library alpine;
    private static Library campaign;
    private static int users;

    public static Style[] BrazilStyles
    {
        get
        {
            if (brazil == null)
            {
                var file = Resources.Load<TextAsset>("Remaster/Pedestrians/Brazil/library");
                brazil = JsonUtility.FromJson<Library>(file.text);
                Resources.UnloadAsset(file);
            }
            return brazil.entries;
        }
    }

    public static Style[] AlpineStyles
    {
        get
        {
            if (alpine == null)
            {
                var file = Resources.Load<TextAsset>("Remaster/Pedestrians/Alpine/library");
                alpine = JsonUtility.FromJson<Library>(file.text);
                Resources.UnloadAsset(file);
            }
            return alpine.entries;
        }
    }

    public static Style[] CampaignStyles
    {
        get
        {
            if (campaign == null)
            {
                var file = Resources.Load<TextAsset>("Remaster/Pedestrians/Campaign/library");
                campaign = JsonUtility.FromJson<Library>(file.text);
                Resources.UnloadAsset(file);
            }
            return campaign.entries;
        }
    }

    /// <summary>
    /// This walks only libraries already loaded, so counting and releasing never trigger a load.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Style> LoadedStyles
    {
        get
        {
            if (library != null) foreach (var style in library.entries) yield return style;
            if (brazil != null) foreach (var style in brazil.entries) yield return style;
            if (alpine != null) foreach (var style in alpine.entries) yield return style;
            if (campaign != null) foreach (var style in campaign.entries) yield return style;
        }
    }

    public static Style[] Styles
    {
        get
        {
            if (library == null)
            {
                var file = Resources.Load<TextAsset>("Remaster/Pedestrians/IsleOfMan/library");
                if (!file) throw new InvalidOperationException("Pedestrian clips missing");
                library = JsonUtility.FromJson<Library>(file.text);
                Resources.UnloadAsset(file);
            }
            return library.entries;
        }
    }

    public static int LoadedAtlases
    {
        get
        {
            var loaded = 0;
            foreach (var style in LoadedStyles) if (style.texture) loaded++;
            return loaded;
        }
    }

    /// <summary>
    /// The first match wins in this order. A miss loads every library before throwing.
    /// </summary>
    public static Style Find(string id)
    {
        foreach (var style in Styles) if (style.id == id) return style;
        foreach (var style in BrazilStyles) if (style.id == id) return style;
        foreach (var style in AlpineStyles) if (style.id == id) return style;
        foreach (var style in CampaignStyles) if (style.id == id) return style;
        throw new InvalidOperationException("Unknown pedestrian " + id);
    }

    public static Sprite Frame(Style style, int frame)
    {
        if (style.frames == null)
        {
            style.texture = Resources.Load<Texture2D>(style.atlas);
            if (!style.texture) throw new InvalidOperationException("Missing pedestrian atlas " + style.atlas);
            style.frames = new Sprite[15];
            for (var index = 0; index < 15; index++)
                style.frames[index] = Sprite.Create(style.texture,
                    new Rect(index % 4 * 512f, 2048 - (index / 4 + 1) * 512f, 512, 512),
                    new Vector2(0.5f, 0.0625f),
                    (style.bodyPixels > 0 ? style.bodyPixels : 400f) / (style.height * FigureScale),
                    0, SpriteMeshType.FullRect);
        }
        return style.frames[Mathf.Clamp(frame, 0, 14)];
    }

    public static void Acquire() { users++; }
    /// <summary>
    /// Sprites and atlases are freed only when the last user releases, and libraries stay parsed.
    /// The next Frame call reloads the atlas. Extra releases floor the count at zero.
    /// </summary>
    public static void Release()
    {
        users = Mathf.Max(0, users - 1);
        if (users != 0) return;
        foreach (var style in LoadedStyles)
        {
            if (style.frames != null) foreach (var frame in style.frames) if (frame) UnityEngine.Object.Destroy(frame);
            style.frames = null;
            if (style.texture) Resources.UnloadAsset(style.texture);
            style.texture = null;
        }
    }

    /// <summary>
    /// Static state is cleared at startup so it doesn't carry across play sessions when domain
    /// reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { campaign = null; alpine = null; brazil = null; library = null; users = 0; }
}

public sealed class RashPedestrianMotion
{
    public enum Behavior { Spectator, Stroll, Cross, Indecisive, RoadTourist }
    public RashPedestrianClips.Style Style;
    public Behavior Mode;
    public bool Moving;
    public float FallAge, Pause, Speed;
    public int Crossings, Turnbacks, Blocks;
    public Vector2 Direction;
    public Func<Vector2, Vector2, bool> CanMove;
    public Func<Vector2, bool> CanStand;
    public Func<Vector2, Vector3> Ground;
    public float HalfWidth;
    public bool GridSpectator;
    public bool QuietRoadside;
    bool grounded;
    Vector2 groundAt;
    Vector3 groundPoint;

    public Vector3 Point(RashRoadActors.Actor actor)
    {
        var at = new Vector2(actor.Lane, actor.Distance);
        // The ground is resampled only after moving more than about 0.003 units.
        if (!grounded || (at - groundAt).sqrMagnitude > 0.00001f)
        {
            groundAt = at;
            groundPoint = Ground != null ? Ground(at) : RashCourse.Point(at.y, at.x);
            grounded = true;
        }
        return groundPoint;
    }
    Vector2 anchor, home, target;
    System.Random random;
    int seed, resets;
    bool returning;
    float moveBudget;
    public Vector2 Home { get { return home; } }
    public Vector2 Target { get { return target; } }
    public RashPedestrianMotion(RashPedestrianClips.Style style, Vector2 origin, int seed) { Style = style; anchor = origin; this.seed = seed; }
    float Range(float a, float b){ return a + (float)random.NextDouble() * (b-a); }
    public void Reset(RashRoadActors.Actor actor)
    {
        // Each reset gets a different but repeatable sequence. The order of the Range draws below
        // decides every outcome, so inserting a draw changes all later results.
        random = new System.Random(seed + resets++ * 104729);
        grounded = false;
        FallAge = 0; Moving = returning = false; Direction = Vector2.zero; Crossings = Turnbacks = Blocks = 0;
        Speed = Style.skier ? Range(3.2f,4.4f) : Style.scooter ? Range(2.1f,3.3f) : Range(1.5f,2.7f);
        home = anchor; HalfWidth = RashCourse.HalfWidth(anchor.y);
        // Grid spectators keep the exact anchor. Others try up to 20 standable spots within ±0.55
        // lane and ±10 distance, then fall back to the anchor.
        if (!GridSpectator) for (var attempt = 0; attempt < 20; attempt++)
        {
            var candidate = anchor + new Vector2(Range(-0.55f,.55f), Range(-10f,10f));
            if (CanStand == null || CanStand(candidate)) { home = candidate; break; }
        }
        actor.StartDistance = actor.PreviousDistance = actor.Distance = home.y;
        actor.StartLane = actor.PreviousLane = actor.Lane = home.x;
        actor.Down = actor.SlideSpeed = 0; actor.WalkAge = Range(0,1); actor.Crosses = actor.StartedCrossing = false;
        var draw = Range(0f, 1f);
        // Ordinary roadside odds are 28% spectator, 25% stroll, 20% cross, 21% indecisive and 6%
        // road tourist. Quiet roadsides use 40/40/14/6 and never produce a road tourist.
        Mode = GridSpectator || draw < .28f ? Behavior.Spectator : draw < .53f ? Behavior.Stroll : draw < .73f ? Behavior.Cross : draw < .94f ? Behavior.Indecisive : Behavior.RoadTourist;
        if (QuietRoadside && !GridSpectator) Mode = draw < .40f ? Behavior.Spectator : draw < .80f ? Behavior.Stroll : draw < .94f ? Behavior.Cross : Behavior.Indecisive;
        Pause = QuietRoadside ? Range(2f, 8f) : Range(.2f,4.5f);
        target = home; moveBudget = 0;
    }
    public int Frame(RashRoadActors.Actor actor)
    {
        // Fall frames start at sheet cell 9 and hold on the last one. Walking cycles cells 1 to 8,
        // and standing is cell 0.
        if (actor.Down > 0) return 9 + Mathf.Min(Style.fallFrames - 1, Mathf.FloorToInt(FallAge * Style.fallFps));
        return Moving ? 1 + Mathf.FloorToInt(actor.WalkAge * Style.walkFps) % 8 : 0;
    }
    void PickTarget(RashRoadActors.Actor actor)
    {
        var from = new Vector2(actor.Lane, actor.Distance);
        var side = home.x >= 0 ? 1 : -1;
        HalfWidth = RashCourse.HalfWidth(actor.Distance);
        if (Mode == Behavior.Stroll) target = new Vector2(home.x, home.y + Range(-14f,14f));
        else if (Mode == Behavior.RoadTourist)
        {
            target = new Vector2(Range(-HalfWidth * .7f, HalfWidth * .7f), home.y + Range(-8f, 8f));
            // Arrivals in Step also add to Crossings, so without blocks a tourist switches to
            // strolling home on its third pick.
            if (++Crossings > 3) { Mode = Behavior.Stroll; target = home; }
        }
        else
        {
            // Cross and Indecisive alternate between a point 1.1 beyond the far road edge and
            // home. A lane of exactly 0 counts as the positive side.
            target = returning ? home : new Vector2(-side * (HalfWidth + 1.1f), home.y + Range(-3f,3f));
            returning = !returning;
        }
        // Targets within 20 of the start or 120 of the finish collapse to home.
        if (target.y < 20 || target.y > RashCourse.FinishDistance - 120) target = home;
        if (CanStand != null && !CanStand(target))
        {
            target = home + new Vector2(0, Range(-8f, 8f));
            if (!CanStand(target))
            {
                Pause = Range(2f, 5f);
                target = from;
            }
        }
        // This is seconds of walking before an indecisive walker may turn back.
        moveBudget = Range(5f, 11f);
    }
    public void Step(RashRoadActors.Actor actor, float dt, float playerDistance)
    {
        if (actor.Down > 0) { FallAge += dt; Moving = false; return; }
        // Walkers more than 400 from the player freeze in place.
        if (Mathf.Abs(actor.Distance - playerDistance) > 400) { Moving = false; return; }
        if (Mode == Behavior.Spectator) { Moving = false; return; }
        if (Pause > 0) { Pause = Mathf.Max(0,Pause-dt); Moving = false; return; }
        var from = new Vector2(actor.Lane, actor.Distance);
        // Arrival tolerance is 0.2 units. The arriving call only stops and pauses, and the next
        // active call picks a new target.
        if ((target-from).sqrMagnitude < .04f)
        {
            if (Moving) { Crossings++; Moving = false; Pause = Range(.7f,3.5f); return; }
            PickTarget(actor);
        }
        var route = target - from;
        if (route.sqrMagnitude < .04f) { Pause = 1; Moving = false; return; }
        Direction = route.normalized;
        var next = Vector2.MoveTowards(from,target,Speed*dt);
        if (CanMove != null && !CanMove(from,next))
        {
            Blocks++; Moving = false; target = home; returning = false; Pause = Range(1,3);
            // Structures or parked vehicles should redirect, not trap a man.
            if (Blocks % 3 == 0) Mode = Behavior.Stroll;
            return;
        }
        actor.Lane = next.x; actor.Distance = next.y; actor.WalkAge += dt; actor.NativeFlip = Direction.x < 0; Moving = true;
        moveBudget -= dt;
        // Turning back happens only inside the middle 70% of the road, so a walker already near an
        // edge finishes crossing.
        if (Mode == Behavior.Indecisive && moveBudget <= 0 && Mathf.Abs(actor.Lane) < HalfWidth * .7f)
        {
            target = home; returning = false; Turnbacks++; Pause = Range(.6f,1.8f); Moving = false;
            moveBudget = Range(5f,10f);
        }
    }
}

/// <summary>Grounded contact shadows for each visible pedestrian.</summary>
public sealed class RashPedestrianShadows : MonoBehaviour
{
    sealed class Person
    {
        public RashRoadActors.Actor actor;
        public SpriteRenderer image;
        public Vector2 sampledAt;
        public Vector3 across, along;
        public bool sampled;
    }
    readonly System.Collections.Generic.List<Person> people = new System.Collections.Generic.List<Person>();
    System.Collections.Generic.List<RashRoadActors.Actor> actors;
    System.Collections.Generic.List<GameObject> models;
    RashPrototype owner;
    Mesh mesh;
    Material material;
    int registered;
    readonly System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
    readonly System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>();
    readonly System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>();
    int frame = -1;

    public void Initialize(RashPrototype game, System.Collections.Generic.List<RashRoadActors.Actor> roadActors,
        System.Collections.Generic.List<GameObject> actorModels)
    {
        owner = game;
        actors = roadActors;
        models = actorModels;
        mesh = new Mesh{ name = "Pedestrian contact shadows" };
        mesh.MarkDynamic();
        material = new Material(Resources.Load<Shader>("Remaster/BikeBlobShadow"))
            { color = new Color(0.025f, 0.025f, 0.03f, 0.20f) };
    }

    void OnEnable() { Camera.onPreCull += Draw; }
    void OnDisable() { Camera.onPreCull -= Draw; }
    void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }

    void Draw(Camera camera)
    {
        if (!owner || !RashRemaster.Enabled || !RashWorldVisibility.DrawsRoad(camera)) return;
        // The mesh is rebuilt once per frame, however many cameras cull.
        if (frame != Time.frameCount)
        {
            frame = Time.frameCount;
            UpdateMesh(owner.SceneryWindowFocus);
        }
        if (points.Count > 0) Graphics.DrawMesh(mesh, Matrix4x4.identity, material, 0, camera, 0, null,
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
    }

    static Vector3 Ground(RashRoadActors.Actor actor, float lane, float distance)
    {
        var sample = actor.Pedestrian?.Ground;
        if (sample != null) return sample(new Vector2(lane, distance));
        return KickstandIsleOfMan.IsActive && actor.Pedestrian == null
            ? KickstandIslePopulation.ActorPosition(distance, lane)
            : RashCourse.Point(distance, lane);
    }

    void UpdateMesh(Vector3 focus)
    {
        // Actors and models are matched by index and registered once in append order. Both lists
        // must only grow and stay aligned.
        while (registered < models.Count && registered < actors.Count)
        {
            var index = registered++;
            if (actors[index].Type == RashRoadActors.Kind.Pedestrian && models[index]
                && models[index].TryGetComponent<SpriteRenderer>(out var image))
                people.Add(new Person{ actor = actors[index], image = image });
        }
        points.Clear();
        foreach (var person in people)
        {
            var actor = person.actor;
            var image = person.image;
            if (!actor.Enabled || actor.Animal != null || !image || !image.enabled || !image.gameObject.activeInHierarchy) continue;
            // Impact lift is subtracted so the shadow stays on the ground while the sprite is
            // raised.
            var position = image.transform.position - Vector3.up * RashRoadActors.ImpactLift(actor);
            var squared = (position - focus).sqrMagnitude;
            if (squared >= 150f * 150f) continue;
            var at = new Vector2(actor.Lane, actor.Distance);
            // Ground tangents are resampled only after moving more than 1 unit.
            if (!person.sampled || (at - person.sampledAt).sqrMagnitude > 1)
            {
                var ground = Ground(actor, at.x, at.y);
                person.across = (Ground(actor, at.x + .5f, at.y) - ground).normalized;
                person.along = (Ground(actor, at.x, at.y + .5f) - ground).normalized;
                person.sampledAt = at;
                person.sampled = true;
            }
            // Shadows shrink to nothing between 110 and 150 from the focus rather than fading out.
            // At 130 the quad is half size, with half extents of .325 by .215.
            var fade = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(110, 150, Mathf.Sqrt(squared)));
            var a = person.across * (.65f * fade);
            var b = person.along * (.43f * fade);
            // This small lift keeps the quad above the road surface.
            position.y += .045f;
            points.Add(position - a - b); points.Add(position + a - b);
            points.Add(position - a + b); points.Add(position + a + b);
        }
        // The mesh keeps stale data here, but Draw skips it because points is empty.
        if (points.Count == 0) return;
        // Index and UV buffers depend only on the quad count. Vertex order matches the UVs (0,0),
        // (1,0), (0,1), (1,1).
        if (mesh.vertexCount != points.Count)
        {
            uv.Clear(); indices.Clear();
            for (var start = 0; start < points.Count; start += 4)
            {
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.up); uv.Add(Vector2.one);
                indices.Add(start); indices.Add(start + 2); indices.Add(start + 1);
                indices.Add(start + 1); indices.Add(start + 2); indices.Add(start + 3);
            }
            mesh.Clear();
            mesh.SetVertices(points); mesh.SetUVs(0, uv); mesh.SetTriangles(indices, 0);
        }
        else
        {
            mesh.SetVertices(points);
            mesh.RecalculateBounds();
        }
    }
}
public static class RashPerformanceAudit
{
    public enum Area { Gameplay, Billboards, HdPrepare, HdRestore, Scenery, Fleet, TerrainCamera, Gui,
        PackRiders, RiderPose,
        DriveChain, MountedSkinPose,
        RagdollSetup, CrashUpdate,
        RecoveryOnFoot, RecoveryJog, Remount, RecoveryVertices, RecoveryUpload, RecoveryNormals,
        RecoveryTangents, RecoveryBounds, RecoveryTint,
        /// <summary>
        /// Count sizes the arrays and ends the header, so new areas go before it.
        /// </summary>
        HdCandidates, HdSprites, HdClearance, HdSurfaces, HdLights, Count }
    static readonly long[] ticks = new long[(int)Area.Count];
    static readonly long[] calls = new long[(int)Area.Count];
    static readonly System.Collections.Generic.HashSet<string> worldCameraNames = new System.Collections.Generic.HashSet<string>();
    static readonly System.Collections.Generic.HashSet<Camera> worldCameraIds = new System.Collections.Generic.HashSet<Camera>();
    public static bool Enabled;

    public static void RecordCamera(Camera camera, bool road)
    {
        if (!road) { otherPasses++; return; }
        if (RashWorldVisibility.Mirror(camera)) { mirrorPasses++; return; }
        worldPasses++;
        // Passes count every call, but each camera's name is added once. Different cameras with
        // the same name show once.
        if (worldCameraIds.Add(camera)) worldCameraNames.Add(camera.name);
    }
    static int worldPasses, mirrorPasses, otherPasses;
    public static bool Automated { get { return System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-kickstand-perf-audit") >= 0; } }
    public static Scope Measure(Area area) { return new Scope(area); }
    /// <summary>Raw elapsed stopwatch ticks.</summary>
    public static long Ticks(Area area) { return ticks[(int)area]; }
    public static double Milliseconds(long elapsedTicks)
    { return elapsedTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency; }
    public readonly struct Scope : System.IDisposable
    {
        readonly int area;
        readonly long start;
        public Scope(Area a) { area = (int)a; start = Enabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0; }
        public void Dispose()
        {
            // A zero start means auditing was off when the scope opened. A scope opened while
            // enabled still records after auditing is turned off.
            if (start == 0) return;
            ticks[area] += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            calls[area]++;
        }
    }
    public static string Header
    {
        get
        {
            var cells = new System.Text.StringBuilder();
            // Column order must match Drain: milliseconds then calls for each area, then the
            // camera columns.
            for (var i = 0; i < (int)Area.Count; i++)
                cells.Append(",audit_").Append((Area)i).Append("_ms_per_frame,audit_").Append((Area)i).Append("_calls_per_frame");
            return cells.Append(",world_camera_calls_per_frame,mirror_camera_calls_per_frame,other_camera_calls_per_frame,world_camera_names").ToString();
        }
    }
    public static void Clear()
    {
        System.Array.Clear(ticks, 0, ticks.Length);
        System.Array.Clear(calls, 0, calls.Length);
        worldPasses = mirrorPasses = otherPasses = 0;
        worldCameraNames.Clear();
        worldCameraIds.Clear();
    }
    public static string Drain(int frames)
    {
        var row = new System.Text.StringBuilder();
        for (var i = 0; i < ticks.Length; i++)
        {
            // Averages are per frame, and frames below 1 count as 1. Example: 50,000 ticks at 10
            // MHz over 10 frames gives 0.5000 ms.
            row.Append(',').Append((ticks[i] * 1000.0 / System.Diagnostics.Stopwatch.Frequency / Math.Max(1, frames)).ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
            row.Append(',').Append((calls[i] / (double)Math.Max(1, frames)).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }
        var denominator = Math.Max(1, frames);
        row.Append(',').Append((worldPasses / (double)denominator).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        row.Append(',').Append((mirrorPasses / (double)denominator).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        row.Append(',').Append((otherPasses / (double)denominator).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        // Commas are replaced so the names stay in one CSV cell.
        row.Append(',').Append(string.Join(" | ", worldCameraNames).Replace(',', ' '));
        Clear();
        return row.ToString();
    }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { Clear(); Enabled = false; }
}
