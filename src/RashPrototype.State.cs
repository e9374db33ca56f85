using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using Kickstand.Menus;

public partial class RashPrototype : MonoBehaviour, ITourMenuState {
    private readonly string[] pauseItems = { "RESUME", "RESTART RACE", "OPTIONS", "DEV TOOLS", "EXIT TO MENU" };
    /// <summary>
    /// TrackDescriptions, TrackAccents, tracks and RegionalBirdSheets each hold seven entries in
    /// the same country order and are read by the same index.
    /// </summary>
    private static readonly string[] TrackDescriptions = {
        "This mountain backroad\ntwists and writhes like a\ndecapitated anaconda.",
        "Negotiate the Isle of\nMan's hairpin turns in a\nrace famous for fatalities.",
        "A highspeed Bavarian\ndash with no speed limits\nin sight.",
        "Tear up the pastoral\nhills, where driver's treat\nlaws as 'suggestions'.",
        "Flee the big game\nof Africa as you roar\nacross the savannah.",
        "The concrete jungle of\nJapan is known for deadly\npedestrian traffic.",
        "It's a battle with the\nelements in the dry, dusty\noutback."
    };
    private static readonly Color[] TrackAccents = {
        new Color(0.31f, 0.52f, 0.10f), new Color(0.40f, 0.43f, 0.34f), new Color(0.16f, 0.32f, 0.59f),
        new Color(0.40f, 0.16f, 0.47f), new Color(0.64f, 0.40f, 0.08f), new Color(0.62f, 0.10f, 0.15f), new Color(0.72f, 0.31f, 0.06f)
    };
    private readonly string[] tracks = { "BRAZIL", "ISLE OF MAN", "GERMANY", "ITALY", "KENYA", "JAPAN", "AUSTRALIA" };
    private readonly string[] menuItems = { "START RACE", "BIKE SHOP", "SELECT TRACK", "GAME OPTIONS" };
    private string openingSave = "", openingMessage = "";
    private static readonly Color ModernInk = new Color(0.035f, 0.065f, 0.075f, 0.96f);
    private static readonly Color ModernEdge = new Color(0.23f, 0.48f, 0.48f);
    private static readonly Color ModernGold = new Color(0.95f, 0.73f, 0.32f);
    private readonly Dictionary<string, Texture2D> modernTextures = new Dictionary<string, Texture2D>();
    private float benchmarkWarmSeconds = 2f, benchmarkMeasureSeconds = 8f;
    private string benchmarkLabel = "", benchmarkProgress = "";
    private readonly List<BenchResult> benchmarkResults = new List<BenchResult>();
    private readonly List<ProfilerRecorder> benchmarkRecorders = new List<ProfilerRecorder>();
    private static readonly string[] benchCounters = { "SetPass Calls Count", "Triangles Count", "Vertices Count", "Draw Calls Count", "Total Used Memory", "GC Allocated In Frame" };
    private readonly System.Random swarmRandom = new System.Random();
    /// <summary>
    /// gnatOffsets and gnats share length 42 and pair up by index.
    /// </summary>
    private readonly Vector3[] gnatOffsets = new Vector3[GnatCount];
    private readonly SpriteRenderer[] gnats = new SpriteRenderer[GnatCount];
    private readonly Sprite[] gnatFrames = new Sprite[2];
    private readonly BugMark[] bugMarks = new BugMark[6];
    private readonly Dictionary<RashCoastingBike, Vector2> coastingLast = new Dictionary<RashCoastingBike, Vector2>();
    private readonly Dictionary<int, List<RashRoadObstacle>> collisionBuckets = new Dictionary<int, List<RashRoadObstacle>>();
    private readonly List<RashRoadObstacle> collisionNearby = new List<RashRoadObstacle>();
    private readonly HashSet<int> collisionCells = new HashSet<int>();
    private int collisionCount = -1;
    /// <summary>
    /// Obstacles near the rider, from a hash of 32 m cells along the course. Each obstacle sits in
    /// every cell its reach (collision radius plus the .45 rider margin) touches. The hash is
    /// rebuilt when the obstacle count changes; a course rebuild resets collisionCount. The window
    /// runs from 40 m behind distance to max(40, speed * 2.1) m ahead of it, plus the step to
    /// travel, and is reused while it spans the same cells.
    /// </summary>
    private List<RashRoadObstacle> CollisionWindow(float distance) {
        const float Cell = 32f;
        int CellOf(float d) => Mathf.FloorToInt(d / Cell);
        if (collisionCount != obstacles.Count) {
            collisionBuckets.Clear(); collisionCells.Clear();
            foreach (var obstacle in obstacles) {
                float reach = obstacle.CollisionRadius + .45f;
                for (int c = CellOf(obstacle.Distance - reach); c <= CellOf(obstacle.Distance + reach); c++) {
                    if (!collisionBuckets.TryGetValue(c, out var bucket)) collisionBuckets[c] = bucket = new List<RashRoadObstacle>();
                    bucket.Add(obstacle);
                }
            }
            collisionCount = obstacles.Count;
        }
        int first = CellOf(Mathf.Min(distance, travel) - 40f), last = CellOf(Mathf.Max(distance, travel) + Mathf.Max(40f, speed * 2.1f));
        if (collisionCells.Count == last - first + 1 && collisionCells.Contains(first) && collisionCells.Contains(last)) return collisionNearby;
        collisionCells.Clear(); collisionNearby.Clear();
        for (int c = first; c <= last; c++) {
            collisionCells.Add(c);
            if (!collisionBuckets.TryGetValue(c, out var bucket)) continue;
            // An obstacle spanning several cells is taken only from the first of them in the window.
            foreach (var obstacle in bucket)
                if (c == Mathf.Max(first, CellOf(obstacle.Distance - obstacle.CollisionRadius - .45f))) collisionNearby.Add(obstacle);
        }
        return collisionNearby;
    }
    /// <summary>
    /// True while QueueCourseLoad's staged loader runs; RashScreenFade draws nothing then.
    /// </summary>
    public bool CourseLoading => courseLoading;
    private readonly FrameTiming[] devTimings = new FrameTiming[1];
    private readonly RashRaceState.Rival vehicleHud = new RashRaceState.Rival();
    private float travel = RashRaceState.StartDistance;
    private int selectedFrameRate = 60;
    private readonly RashArcadeHandling handling = new RashArcadeHandling();
    private readonly RashControllerInput controls = new RashControllerInput();
    private readonly RashPoliceVehicles[] supportingPolice = PatrolCars();
    private readonly Transform[] supportRoots = new Transform[18];
    private readonly RashPoliceVehicleVisual[] supportVisuals = new RashPoliceVehicleVisual[18];
    private readonly List<RashTraffic.Car> policeDrivingTraffic = new List<RashTraffic.Car>();
    private readonly List<RashRecoveryNavigation.Box> recoveryBoxes = new List<RashRecoveryNavigation.Box>();

    private readonly List<RashRecoveryNavigation.Box> nearbyWalls = new List<RashRecoveryNavigation.Box>();

    private int wallFrame = -1;
    private void AddRecoveryBox(float lane, float at, Vector2 half, float distance, Vector2 min, Vector2 max, float yaw = 0f) {
        // Boxes more than 75 units along the course from distance are skipped. The ones kept have
        // unlimited height and turn with the course heading at their own position, plus yaw.
        if (Mathf.Abs(at - distance) > 75f) return;
        Vector2 center = RashRecoveryNavigation.World(new Vector2(lane, at));
        var box = new RashRecoveryNavigation.Box(center, half, RashCourse.Heading(at) + yaw, float.NegativeInfinity, float.PositiveInfinity);
        // Only boxes near the min-max area are added.
        if (box.Near(min, max)) recoveryBoxes.Add(box);
    }
    private static readonly string[] pauseOptionItems = { "CONTROLLER", "SOUND", "GRAPHICS", "BACK" };
    private static readonly string[] pauseControllerItems = { "VIEW CONTROLS", "CONTROLLER SETUP", "BACK" };
    private void SelectSoundRow(bool pause, int row) {
        if (pause) pauseOptionsIndex = row; else optionsMenu.SoundCursor = row;
    }

    /// <summary>
    /// The row is selected first so the options path adjusts the intended row. In pause, each step
    /// changes the volume by 0.05.
    /// </summary>
    private void AdjustSoundRow(int dir, bool pause, int row) {
        SelectSoundRow(pause, row);
        if (pause) RashAudioSettings.Adjust(row, 0.05f * dir); else ProcessOptionsInput(dir, 0, false, false);
    }
    private void ExitSceneryTest() {
        ExitBrazilSceneryTest(true);
    }
    private void LoadSavedGame() {
        LoadGame();
    }
    private void ApplyOptionsTrack() {
        trackIndex = optionsMenu.Country;
        level = optionsMenu.Level;
        ApplyTrackTheme();
    }
    private static readonly string[] RegionalBirdSheets = { "Brazil_SouthernLapwing", "IsleOfMan_HerringGull", "Germany_AlpineChough", "Italy_BarnSwallow", "Kenya_AfricanFishEagle", "Japan_LargeBilledCrow", "Australia_Galah" };
    private readonly Sprite[] birdFrames = new Sprite[4];
    private readonly System.Random birdRandom = new System.Random();
    private int birdCountry = -1;
    private float splatAge = -1f;
    private readonly float[] rivalSmokeCooldown = new float[32];
    private readonly Dictionary<Transform, Renderer[]> waterImages = new Dictionary<Transform, Renderer[]>();
    private readonly List<RockChip> rockChips = new List<RockChip>();
    private readonly System.Random rockRandom = new System.Random();
    private sealed class ShopSurface { public Mesh mesh; public Material material; }
    private readonly List<ShopSurface> showroomOpaque = new List<ShopSurface>();
    private readonly List<ShopSurface> showroomGlass = new List<ShopSurface>();
    private readonly List<UnityEngine.Object> showroomResources = new List<UnityEngine.Object>();
    private int showroomCoat = -1, showroomIndex = -1, showroomFailed = -1;
    private bool testReturnAutoPolice = true;
    private static readonly Color TourMuted = new Color(0.69f, 0.75f, 0.80f), TourPanel = new Color(0.085f, 0.112f, 0.147f);
    private sealed class TrackPackRider {
        internal RiderView View;
        internal SpriteRenderer Sprite, FallenBike;
        internal RiderRagdoll Rig;
        internal RiderRecovery Recovery;
        internal float PreviousSpeed, BrakeLamp;
        internal int SwingNumber, LastSampleFrame;
        internal Vector3 PreviousHandle, PreviousTip;
        internal float PreviousClock;
        internal PackSteering Steering;
        internal readonly TrackCrashMotion Fall = new TrackCrashMotion();
        /// <summary>
        /// Reset runs first so the crash bodies and ground are removed before the shadow and views
        /// go. Rig may be absent, but View must be set.
        /// </summary>
        internal void Dispose() {
            Fall.Reset(); if (Fall.Shadow) Destroy(Fall.Shadow.gameObject);
            Rig?.Destroy(); View.Destroy();
        }
    }
    private readonly TrackCrashMotion trackPlayerFall = new TrackCrashMotion();
    private readonly Dictionary<Transform, TrackPackRider> trackPack = new Dictionary<Transform, TrackPackRider>();
    private bool trackPreviewModel = true;
    private readonly Plane[] packRoadPlanes = new Plane[6], packLeftPlanes = new Plane[6], packRightPlanes = new Plane[6];
    private struct PackSteering {
        private Vector2 previous;
        private bool initialized;
        private float bank, bankRate, yaw, yawRate;
        /// <summary>
        /// Smooths the rider's yaw and bank from successive positions. Any move longer than max(3,
        /// speed * dt * 2) is treated as a teleport and resets all smoothing. At speed 200 and dt
        /// 0.02 the limit is 8; below speed 75 it stays at 3.
        /// </summary>
        internal Quaternion Step(Vector2 at, float roadHeading, float targetBank, float speed, float dt) {
            var travel = at - previous;
            bool stable = initialized && travel.sqrMagnitude < Mathf.Pow(Mathf.Max(3f, speed * dt * 2f), 2f);
            // The position is stored even when dt is 0, so the next call measures from here.
            previous = at; initialized = true;
            if (!stable) bank = bankRate = yaw = yawRate = 0f;
            if (dt > 0f) {
                // The rider yaws only while moving forward above speed 1, and never more than 18
                // degrees off the road heading. Otherwise yaw eases back to 0.
                float desired = stable && travel.y > 0.001f && speed > 1f ? Mathf.Clamp(Mathf.Atan2(travel.x, travel.y) * Mathf.Rad2Deg, -18f, 18f) : 0f;
                yaw = Mathf.SmoothDamp(yaw, desired, ref yawRate, 0.18f, 120f, dt);
                bank = Mathf.SmoothDamp(bank, targetBank, ref bankRate, 0.18f, 140f, dt);
            }
            return Quaternion.Euler(0f, roadHeading + yaw, bank);
        }
    }
    private sealed class TrackCrashMotion {
        internal RashCrashFlight BodyImpact;
        internal bool Dynamic;
        internal float FlightStarted;
        internal MeshCollider Ground;
        internal bool Landed;
        internal Pose BikeAtRelease;
        internal Vector3 BikeRoadAtRelease, CourseForward;
        internal float LaunchForward, RoofHeight;
        internal Pose[] Landing;
        internal Rigidbody Vehicle, FallenBike;
        internal BoxCollider[] BikeShapes;
        internal RashRecoveryNavigation.Box BikeFootprint;
        internal bool BorrowsVehicle;
        internal PhysicsMaterial ContactMaterial;
        internal MeshRenderer Shadow;
        private Vector2 lastFoot;
        internal float SparkRemainder;
        private float jogDistance;
        private bool jogging;
        internal float GroundedSince = -1f;
        /// <summary>
        /// Clears crash state so this motion can be reused. The shadow is only hidden here; Dispose
        /// destroys it.
        /// </summary>
        internal void Reset() {
            SparkRemainder = 0f; BodyImpact = null; Dynamic = false; Landing = null;
            GroundedSince = -1f; Landed = false; RoofHeight = 0f;
            jogging = false; jogDistance = 0f;
            if (Shadow) Shadow.enabled = false;
            RemoveCollisionSurfaces();
            RemoveBike();
        }
        internal void RemoveBike() {
            // Deactivating before Destroy takes the bike out of view and out of physics at once,
            // because Destroy takes effect only at the end of the frame.
            if (FallenBike) { FallenBike.gameObject.SetActive(false); Destroy(FallenBike.gameObject); }
            FallenBike = null; BikeShapes = null;
        }
        internal void RemoveGround() {
            // Destroying the GameObject does not free its mesh, so the mesh is destroyed too.
            if (Ground) { Destroy(Ground.sharedMesh); Destroy(Ground.gameObject); }
            Ground = null;
        }
        internal void RemoveCollisionSurfaces() {
            RemoveGround();
            // A borrowed vehicle belongs to someone else and is only let go, never destroyed.
            if (Vehicle && !BorrowsVehicle) Destroy(Vehicle.gameObject);
            BorrowsVehicle = false;
            if (ContactMaterial) Destroy(ContactMaterial);
            Vehicle = null; ContactMaterial = null;
        }
        /// <summary>
        /// Returns the distance jogged in the current Running phase. The first running sample only
        /// sets the start point and returns 0. Any other phase resets the count.
        /// </summary>
        internal float FootDistance(RashRaceState.Recovery phase, Vector2 foot) {
            if (phase != RashRaceState.Recovery.Running) { jogging = false; jogDistance = 0f; return 0f; }
            if (jogging) jogDistance += Vector2.Distance(lastFoot, foot);
            lastFoot = foot; jogging = true;
            return jogDistance;
        }
    }
    private readonly struct RiderTrafficSweep {
        internal readonly RashTraffic.Car road; internal readonly RashCrossTraffic.Car cross; internal readonly Vector2 from, to;
        /// <summary>
        /// A road car sweeps from its previous lane and distance to its current ones.
        /// </summary>
        internal RiderTrafficSweep(RashTraffic.Car car) { road = car; cross = null; from = new Vector2(car.StartLane, car.PreviousDistance); to = new Vector2(car.Lane, car.Distance); }
        /// <summary>
        /// A cross car moves only sideways, at a fixed distance.
        /// </summary>
        internal RiderTrafficSweep(RashCrossTraffic.Car car) { cross = car; road = null; from = new Vector2(car.PreviousLane, car.Distance); to = new Vector2(car.Lane, car.Distance); }
        /// <summary>
        /// The rider path is taken relative to the car, so a moving car acts as a still shape.
        /// Exactly one of road or cross is set.
        /// </summary>
        internal bool Hit(Vector2 start, Vector2 end, float oldHeight, float height, bool onFoot, out float t, out Vector2 normal, out float closing, out float separation) {
            separation = 0f;
            // Types 16 and 17 use patrol contact, which also reports separation. All other types
            // leave separation at 0.
            if (road?.NativeType is 16 or 17) return RashVehicleContacts.PatrolContact(road.NativeType, road.BodyYaw, start - from, end - to, oldHeight, height, onFoot, out t, out normal, out closing, out separation);
            return RashVehicleContacts.RiderContact(road?.NativeType ?? cross.NativeType, cross != null, road?.FacingSpeed ?? cross.Direction, start - from, end - to, oldHeight, height, onFoot, out t, out normal, out closing);
        }
    }
    private HashSet<(object owner, int target)> vehicleTouches = new HashSet<(object, int)>();
    private HashSet<(object, int)> priorVehicleTouches = new HashSet<(object, int)>();
    private readonly List<WaitingPatrol> waitingPatrols = new List<WaitingPatrol>();
    private readonly Transform[] waitingBikes = new Transform[18];
    private sealed class WaitingPatrol { public float distance, lane; public int type, slot; public bool launched; }
    private readonly List<Mesh> courseMeshes = new List<Mesh>();
    private readonly List<RashRoadObstacle> obstacles = new List<RashRoadObstacle>();
    /// <summary>
    /// Per-rival arrays are sized for 14 rivals, like rivalJump, contactJumps, rivalCrests and
    /// rivalRamp.
    /// </summary>
    private readonly float[] previousRivalAir = new float[RashRaceState.RivalCount], previousRivalDistances = new float[RashRaceState.RivalCount], previousRivalLanes = new float[RashRaceState.RivalCount];
    private readonly Vector2[] previousRivalFeet = new Vector2[RashRaceState.RivalCount];
    private readonly List<Transform> opponents = new List<Transform>();
    private readonly List<RashPlayerRecovery> rivalRecoveryVisuals = new List<RashPlayerRecovery>();
    private readonly RashTraffic traffic = new RashTraffic();
    private readonly RashOilCans oilCans = new RashOilCans();
    private readonly List<GameObject> oilImages = new List<GameObject>();
    private readonly RashHaptics haptics = new RashHaptics(null);
    private readonly RashControllerLights controllerLights = new RashControllerLights();
    private bool controllerFocused = true;
    private readonly RashOptions optionsMenu = new RashOptions();
    private readonly RashExitPrompt exitPrompt = new RashExitPrompt();
    private string manualSave = "";
    private readonly RashShop shopMenu = new RashShop();
    private readonly RashJumpAudio playerJumpAudio = new RashJumpAudio();
    private readonly RashJumpAudio policeJumpAudio = new RashJumpAudio();
    private readonly RashJumpAudio[] rivalJumpAudio = CreateJumpAudio();
    private readonly RashTrafficHorns trafficHorns = new RashTrafficHorns(0.35f);
    private readonly List<Transform> trafficModels = new List<Transform>();
    private readonly RashCrossTraffic crossTraffic = new RashCrossTraffic();
    private readonly List<Transform> crossTrafficModels = new List<Transform>();
    private readonly RashRoadActors roadActors = new RashRoadActors();
    private readonly List<GameObject> actorModels = new List<GameObject>();
    private readonly float[] rivalJump = new float[RashRaceState.RivalCount];
    private readonly float[] contactJumps = new float[RashRaceState.RivalCount];
    private readonly RashCrestMotion playerCrest = new RashCrestMotion();
    private readonly RashCrestMotion policeCrest = new RashCrestMotion();
    private readonly RashCrestMotion[] rivalCrests = RashCrestMotion.Create(RashRaceState.RivalCount);
    private readonly bool[] rivalRamp = new bool[RashRaceState.RivalCount];
    private readonly RashNitro nitro = new RashNitro();
    private readonly RashPolice police = new RashPolice();
    private readonly RashPoliceVehicles policeVehicles = new RashPoliceVehicles();
    private readonly RashCampaignProgress campaign = new RashCampaignProgress();
    private int level = 1, cash = 1000;
    private readonly RashInventory inventory = new RashInventory();
    private readonly RashHazardMotion playerHazards = new RashHazardMotion();
    private string lastAttack = "";
    [NonSerialized] public bool StabilizedCamera = true;
    private readonly KickstandStableChase stabilizedFollow = new KickstandStableChase();
    private bool closeChaseCamera = true;
    private float closeChaseBlend = 1f;
    private readonly System.Random flybyRandom = new System.Random();
    private readonly List<Renderer> flybyPieces = new List<Renderer>();
    private static readonly string[] ClassicGlyphs = MakeClassicGlyphs();
    private static readonly Color ClassicGold = new Color(1f, 0.91f, 0.72f);
    private static readonly Color ClassicTan = new Color(0.75f, 0.68f, 0.63f);
    private static readonly Color KickCream = new Color(1f, 0.91f, 0.72f);
    private static readonly Color KickRed = new Color(0.91f, 0.075f, 0.025f);
    private static readonly Color KickPurple = new Color(0.72f, 0.035f, 0.72f);
    private static readonly Color KickYellow = new Color(1f, 0.77f, 0.025f);
    private static readonly string[] ShopHome = { "SCRAPPERS", "STRIKERS", "PREDATORS", "UPGRADES", "CUSTOMIZE", "BACK" };
    /// <summary>
    /// ClassArt and ClassIntro follow the first three ShopHome entries in order.
    /// </summary>
    private static readonly string[] ClassArt = { "scrapper", "striker", "predator" };
    private static readonly string[] ClassIntro = {
        "Light bikes with narrow bars and just enough motor. Pick your gap and carry speed out of the corners.",
        "Stronger brakes and a harder pull out of bends. These middleweights reward a clean line and a well-timed shift.",
        "Big engines, tall gearing and very little time between corners. Get the bike upright before you ask for everything."
    };
    private static readonly float[] TrackPreviewLanes = { 0f, -3f, 3f, -5.6f, 5.6f };
    private static readonly string[] PreviewRoutes = { "Brazil", "Alpine Assault", "Isle of Man" };
    private static readonly float[] CrashGroundLanes = { -26f, -10f, -4f, -2f, 0f, 2f, 4f, 10f, 26f };
    private static readonly int[] CrashGroundTriangles = CreateGroundTriangles();

    private sealed class BrazilProperty { public int id; public float z, lane, halfAlong, depth; }
    [Serializable] private class ClassicPin { public string key; public int country, x, y, width, height; }
    [Serializable] private class ClassicPinLibrary { public ClassicPin[] pins; }
    [Serializable] private class ClassicFlag { public int country; public string[] frames; }
    [Serializable] private class ClassicFlags { public int x, y, width, height; public float frameSeconds; public ClassicFlag[] clips; }
    [Serializable] public sealed class BenchResult {
        public string scenario;
        public int samples;
        public double fps, meanMs, p50Ms, p95Ms, p99Ms, maxMs, cpuMs, gpuMs;
        public long[] counters;
        public bool[] countersAvailable;
        public double[] framesMs;
    }
    [Serializable] private sealed class BenchReport {
        public string utc, unity, device, graphics, country, mode;
        public int width, height, mapLevel, riderLevel, originalVsync, originalCap;
        public float mile, simulationMultiplier;
        public bool editor;
        public List<BenchResult> results;
    }

    /// <summary>
    /// Staged loader for a course. The finally block clears courseLoading and hides the loading
    /// canvas even if load throws or the coroutine is stopped early, so the race screen is never
    /// left behind an open loader.
    /// </summary>
    private IEnumerator LoadCourseWithProgress(Action load) {
        KickstandIsleArchitecture facades = null;
        KickstandIsleVillage village = null;
        KickstandIsleFoliage foliage = null;
        bool gridRendered = false;
        // Sums outstanding scenery work. A component that is missing counts as zero, so tracks
        // without one of these builders still finish.
        int pending() => (facades ? facades.PendingOpeningItems : 0) + (village ? village.PendingCells : 0) + (foliage ? foliage.PendingCells : 0);
        void observeGridFrame(Camera camera) { if (camera == roadCamera) gridRendered = true; }
        // Two frames pass before any stage is shown.
        yield return null;
        yield return null;
        SetLoadingStage(1f / 3f, "BUILDING THE WORLD");
        // Yielding here lets the first stage draw before load() blocks the frame.
        yield return null;
        try {
            load();
            if (screen == GameScreen.Racing && trackRiderAssets != null) {
                // ??= keeps any pool that already exists. A new pool holds opponents plus two
                // riders.
                crashPool ??= new RiderCrashPool(trackRiderAssets, opponents.Count + 2);
                // Progress runs from 0.4 to 0.95 as riders become ready. With 14 opponents the
                // capacity is 16, and 8 ready gives 0.4 + 0.55 * 0.5 = 0.675. The yield comes
                // before PrepareOne, so each step's progress shows before that rider's work is
                // done.
                while (crashPool.NeedsPreparation) { SetLoadingStage(Mathf.Lerp(.4f, .95f, (float)crashPool.Ready / crashPool.Capacity), "PREPARING RIDERS"); yield return null; crashPool.PrepareOne(); }
            }
            if (screen == GameScreen.Racing && courseWorld) {
                facades = courseWorld.GetComponentInChildren<KickstandIsleArchitecture>();
                village = courseWorld.GetComponentInChildren<KickstandIsleVillage>();
                foliage = courseWorld.GetComponentInChildren<KickstandIsleFoliage>();
                // The total is taken once. If pending work later grows above it, the clamp keeps
                // progress from dropping below 0.95.
                int total = pending();
                // The wait also ends as soon as 3D scenery is turned off, even with work still
                // pending.
                while (RashBrazilScenery3D.Enabled && pending() > 0) {
                    // Max(1, total) avoids dividing by zero when nothing was pending. With total
                    // 20 and 5 left, progress is 0.95 + 0.035 * 0.75 = 0.97625.
                    SetLoadingStage(Mathf.Lerp(.95f, .985f, 1f - Mathf.Clamp01((float)pending() / Mathf.Max(1, total))), "SETTING THE GRID");
                    yield return null;
                }
                // Cleared before subscribing, so only a render of the road camera in the next
                // frame counts.
                gridRendered = false;
                Camera.onPostRender += observeGridFrame;
                try {
                    yield return null;
                    // Draw the road camera once before fading into the race.
                    if (!gridRendered && roadCamera) roadCamera.Render();
                } finally { Camera.onPostRender -= observeGridFrame; }
            }
            SetLoadingStage(0.99f, "FINALIZING THE RACE");
            yield return null;
            SetLoadingStage(1f, "READY");
            yield return null;
        } finally { courseLoading = false; if (loadingCanvas) loadingCanvas.gameObject.SetActive(false); }
    }
}
