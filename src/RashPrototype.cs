using System;
using System.Collections.Generic;
using Kickstand.Menus;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Classic menu drawing. The 320x224 presentation is scaled and centred on
/// the screen.
/// </summary>
public partial class RashPrototype : MonoBehaviour, ITourMenuState {
    float classicScale;
    float classicX;
    float classicY;
    Font classicFont;
    GUIStyle classicStyle;
    GUIStyle classicShadow;
    ClassicPinLibrary classicPins;
    ClassicFlags classicFlags;
    RashEngineVoice engineVoice;
    Material kickstandAsphalt;
    Material menuSkyMotion;
    Material trackLandscape;
    Material menuBikePaint;
    Material upgradeHighlight;
    Font trackTitleFont;
    Texture2D trackBoardGrain;
    RiderView colorPreviewModel;
    Camera colorPreviewCamera;
    RenderTexture colorPreviewImage;
    int previewBikeColor;
    int previewSuitColor;
    int previewOutfit;
    RashPostRaceDialogue.Comment modernComment;
    string modernCommentKey;
    RashMenuPreview modernPreview;
    int devRaceLevelOverride;
    bool benchmarkRunning;
    Coroutine benchmarkRoutine;
    bool benchVehicles;
    bool benchScenery;
    bool benchPaused;
    bool benchOverlay;
    int benchVsync;
    int benchCap;
    GameScreen benchScreen;
    Vector3 benchCameraPosition;
    Quaternion benchCameraRotation;
    RashBrazilWind brazilWind;
    RashSpeedEdges speedEdges;
    bool brazilTestLevel;
    int brazilReturnCountry;
    int brazilReturnLevel;
    int brazilReturnUses;
    RashWeapon brazilReturnWeapon;
    RashPlayerProfile brazilReturnProfile;
    bool brazilReturnRemaster;
    bool brazilReturnScenery;
    const string BugFolder = "Remaster/BugSwarms/";
    const int GnatCount = 42;
    const int MaxBugHits = 6;
    GameObject swarmRoot;
    Texture2D bugMarksSheet;
    float swarmDistance;
    float swarmLane;
    float swarmTime;
    int nextBugSlice;
    int markCount;
    RashCourse.Course collisionCourse;
    bool devFreeCamera;
    bool devReturnPaused;
    bool devOptionsFromRace;
    Vector2 devCameraAngles;
    float devSmoothedFrame;
    double devCpu;
    double devGpu;
    double devBusy;
    double devWait;
    float devTimingAt;
    GUIStyle devText;
    bool devCameraHud;
    float devHelpUntil;
    bool devClockCaptured;
    float devClockOriginalScale;
    float devClockFixedStep;
    float germanyRailFeedback;
    Texture2D fatalBridgeBanner;
    bool fatalBridgeFall;
    float fatalBridgeAge;
    float fatalBridgeSide;
    float fatalBridgeZ;
    float fatalBridgeLane;
    Vector3 fatalBridgeCamera;
    KickstandIslePedestrians islePeople;
    bool courseLoading;
    RiderCrashPool crashPool;
    Canvas loadingCanvas;
    Text loadingStage;
    RectTransform loadingFill;
    float loadingProgress;
    GUIStyle musicTitleStyle;
    int pauseOptionsPage;
    int pauseOptionsIndex;
    float vehicleHudUntil;
    RashPoliceVehicles vehicleHudLocked;
    RashHelicopterShadow helicopterShadow;
    Vector2 wallMin;
    Vector2 wallMax;
    RashRacePerformanceLog racePerformance;
    const string BirdFolder = "Remaster/RegionalBirds/";
    const float SplatHold = 3f;
    const float SplatSmear = 1.6f;
    SpriteRenderer skyBird;
    Texture2D splatSheet;
    int splatVariant;
    float birdDistance;
    float birdPhase;
    float birdLane;
    float birdDirection;
    bool birdPassed;
    Vector2 splatPosition;
    RashTireSmoke rivalCornerSmoke;
    Texture2D rockChipSheet;
    float distanceToRockChip;
    CommandBuffer showroomDraw;
    MaterialPropertyBlock showroomView;
    RenderTexture showroomImage;
    Bounds showroomBounds;
    float showroomFit;
    float showroomNextFrame;
    float showroomYaw;
    float showroomPitch;
    float showroomZoom;
    bool showroomManual;
    bool showroomReady;
    bool showroomMaster;
    const float ShowroomAspect = 1.8181819f;
    TourMenu tourBoard;
    const float TrackPreviewScale = 1.9215f;
    const float TrackPreviewPickupSeconds = 1.65f;
    const float StoppedBikeRoll = 6f;
    const float TrackPreviewJogSpeed = 7.4f;
    float trackBrake;
    bool trackHoldingGridBrake;
    bool trackLegacyBike;
    RiderAssets trackRiderAssets;
    RiderView trackView;
    RiderRagdoll trackPickupRig;
    RiderRecovery trackPickup;
    RashCrashFlight wreckBurst;
    SpriteRenderer trackSprite;
    RashSceneShade trackShade;
    TrackRaceShareButton trackShare;
    Vector2 trackOrbit;
    float orbitReleased;
    bool trackSetupOpen;
    RashTrackWireframe trackWireframe;
    int setupBike;
    int setupCourse;
    Vector3 trackCameraAnchor;
    bool trackCameraReady;
    float trackRecoveryFraming;
    bool trackPreviewPilot;
    int trackPilotAttack;
    int trackPilotCrashes;
    int trackOutfit;
    bool trackTestSession;
    int trackSwingNumber;
    Mesh trackRiderShadowMesh;
    Material trackRiderShadowMaterial;
    MaterialPropertyBlock trackRiderShadowProperties;
    ParticleSystem slideSparks;
    Material sparkMaterial;
    const int CrashGroundRows = 33;
    Vector2 previousPlayerFoot;
    const float RoadWidth = 15.46875f;
    const float LandscapeHalfWidth = RashRoadGeometry.Landscape;
    const float Segment = 6f;
    Transform courseWorld;
    float previousPlayerAir;
    float previousCopAir;
    Vector2 previousPoliceFeet;
    Sprite oilCanSprite;
    Sprite oilSlickSprite;
    bool controllerSuspended;
    int hapticFalls;
    int hapticBumps;
    RashPlayerRecovery recoveryVisual;
    Transform policeVehicleRoot;
    Transform policeVehicleFallback;
    RashPoliceVehicleVisual policeVehicleVisual;
    Transform policeBike;
    RashPlayerRecovery policeRecovery;
    float previousPoliceDistance;
    float previousPoliceLane;
    int policeFallsSeen;
    float playerJump;
    float policeJump;
    float leanInput;
    float turnHold;
    float lastSteer;
    float laneSteer;
    float laneSteerRate;
    float bankRate;
    bool playerRamp;
    bool policeRamp;
    int raceTrackIndex;
    int nextRaceIndex;
    bool finishRecorded;
    RashTireSmoke tireSmoke;
    RashOffroadSpray offroadSpray;
    RashVehicleImpactSmoke vehicleImpactSmoke;
    RashAudio sound;
    RashFinishScene finishScene;
    RashTitleIntro titleIntro;
    Transform rider;
    Light courseSun;
    Camera roadCamera;
    Camera rearCamera;
    Camera rightRearCamera;
    RenderTexture rearView;
    RenderTexture rightRearView;
    RenderTexture lowRes;
    RawImage pixelScreen;
    RashCockpitUnderlay cockpitUnderlay;
    float lateral;
    float speed;
    float attackTime;
    float playerHornCooldown;
    int hits;
    int previousVSyncCount;
    int previousTargetFrameRate;
    bool ownsFrameRate;
    float simulationSpeedNotice;
    [NonSerialized]
    public readonly bool ModernHandling;
    RashParkingControl parking;
    float finishDelay;
    const float WreckPullbackSeconds = 6f;
    RashScreenFade screenFade;
    RashFinishScene.Outcome finishOutcome;
    bool paused;
    bool pauseControls;
    bool pauseOverlayHidden;
    int pauseIndex;
    GameScreen screen;
    int openingIndex;
    int heardAiHitVersion;
    RashGarage garage;
    RashPlayerProfile playerProfile;
    string raceId;
    int trackIndex;
    int menuIndex;
    Material roadSurface;
    Material shoulderSurface;
    Material grassSurface;
    Material skyMat;
    Material treeMat;
    bool worldReady;
    float elapsed;
    Texture2D uiPixel;
    GUIStyle labelStyle;
    GUIStyle headerStyle;
    RashRaceState race;
    int weaponEventSeen;
    float goBanner;
    string pendingAttack;
    float impactDelay;
    bool attackLeft;
    bool weaponPreparing;
    RashWeapon preparingItem;
    float attackFeedbackTime;
    int misses;
    RashOriginalArt originalArt;
    RashMenuGraphics menuGraphics;
    RashMenuGraphics pauseGraphics;
    bool launchWheelie;
    bool gridWheelieArmed;
    float wheelieAmount;
    RashWheelieControl playerWheelie;
    float playerJumpBoost;
    RashRoadsterVault playerVault;
    bool editingShopColor;
    const string AutoCampaignKey = "RASH_CAMPAIGN_V1";
    bool developerFilmPreview;
    bool developerDialoguePreview;
    float chaseHeading;
    bool chaseHeadingReady;
    float cameraModeNotice;
    bool showChaseDistance;
    const float BackgroundFlightDuration = 15f;
    Transform flybyAircraft;
    Transform mainFlightRotor;
    Transform tailFlightRotor;
    MaterialPropertyBlock flybyFade;
    float flightTrigger;
    float flightTime;
    Vector3 flightStart;
    Vector3 flightEnd;
    RashRivalEngineVoices rivalEngineVoices;
    RashTrafficEngineVoices trafficEngineVoices;

    // The siren and radio voice follow whichever pursuer is closest.
    void StepCopVoices(float dt) {
        if (!sound) {
            return;
        }

        // 999 means no pursuer. It stays above the 95 cutoff below, so the voice is off when
        // nothing qualifies.
        float nearest = 999f;
        float pan = 0f;
        // The rider pursuer counts only while it is chasing and not down.
        if (police.Active && police.Chasing && police.Rider.Down == 0f) {
            nearest = Mathf.Abs(police.Rider.Distance - travel);
            // Pan is the lane gap divided by 12 and is not clamped here. A gap of 6 gives 0.5.
            pan = (police.Rider.Lane - lateral) / 12f;
        }
        foreach (RashPoliceVehicles unit in supportingPolice) {
            if (unit.Pursuing && Mathf.Abs(unit.Car.Distance - travel) < nearest) {
                nearest = Mathf.Abs(unit.Car.Distance - travel);
                pan = (unit.Car.Lane - lateral) / 12f;
            }
        }
        // The comparisons are strict, so on a tie the pursuer found earlier keeps the pan.
        if (policeVehicles.Pursuing && Mathf.Abs(policeVehicles.Car.Distance - travel) < nearest) {
            nearest = Mathf.Abs(policeVehicles.Car.Distance - travel);
            pan = (policeVehicles.Car.Lane - lateral) / 12f;
        }
        // The last argument holds the voice while paused or outside the running phase.
        sound.StepCopVoice(dt, nearest < 95f, nearest, pan,
                           paused || race.State != RashRaceState.Phase.Running);
    }

    void CreateBrazilRoadsideClusters() {
        if (trackIndex != 0) {
            return;
        }

        // Seeding from the level gives the same layout on every load of that level. Level 2 gives
        // seed 8617 + 214 = 8831. Adding or removing any NextDouble call below reshuffles
        // everything placed after it.
        System.Random random = new System.Random(8617 + level * 107);
        List<BrazilProperty> properties = new List<BrazilProperty>();
        List<Vector3> occupied = new List<Vector3>();

        foreach (RashCourseProp prop in courseWorld.GetComponentsInChildren<RashCourseProp>()) {
            AddBrazilProperty(properties, prop.Model, prop.Distance, prop.Lane);
        }
        foreach (RashSceneryDetail detail in courseWorld.GetComponentsInChildren<RashSceneryDetail>()) {
            AddBrazilProperty(properties, detail.Model, detail.Distance, detail.Lane);
        }

        int count = 0;
        if (RashCourse.IsOriginalTest) {
            // A small village lines the road before the grand bridge.
            float bridgeStart = RashOriginalBrazilCourse.GrandBridge.distance -
                                RashOriginalBrazilCourse.GrandBridge.length * .5f;
            // Nine houses stand 96 units apart, starting 1040 before the bridge start, so the last
            // one is 272 before it. Houses within 150 of the start or the finish are skipped.
            for (int i = 0; i < 9; i++) {
                float at = bridgeStart - 1040f + i * 96;
                if (at < 150f || at > RashCourse.FinishDistance - 150f) continue;

                int side = i % 2 == 0 ? -1 : 1;
                // Sides alternate and the distance from the road steps by 12. For i = 4 the lane
                // is -(35.734375 + 12) = -47.734375.
                float lane = side * (35.734375f + i % 3 * 12);
                int house = i % 3 == 0 ? 259 : i % 3 == 1 ? 254 : 302;
                AddBrazilDressing(house, at, lane, i % 3 == 2 ? 8.5f : 7.8f, 0f,
                                  "Bridge approach village", properties, occupied, ref count);
                AddBrazilDressing(96, at + 22f, lane + side * 12, 6.5f, 0f,
                                  "Bridge approach shade", properties, occupied, ref count);
            }
        }

        int index = 0;
        // This thins the properties so roughly 26 get dressing: 60 properties give stride 3 and 20
        // dressed ones. An empty list still gives stride 1.
        int stride = Mathf.Max(1, Mathf.CeilToInt(properties.Count / 26f));
        // AddBrazilDressing only reads the properties list, so enumerating it during those calls
        // does not change the collection.
        foreach (BrazilProperty property in properties) {
            // index++ runs before the test, so the first property is always dressed.
            if (index++ % stride != 0) continue;

            // A lane of exactly 0 counts as the right side.
            int side = property.lane < 0f ? -1 : 1;
            float reach = property.halfAlong + 3f;
            foreach (int end in new[] { -1, 1 }) {
                float at = property.z + end * reach;
                // The random draw in the height argument runs before AddBrazilDressing decides
                // anything. A rejected tree still uses up its value, so later placements keep the
                // same sequence.
                AddBrazilDressing(property.id == 39 ? 233 : 96, at,
                                  property.lane + side * (property.depth * .65f + 4f),
                                  5.5f + (float)random.NextDouble() * 1.8f, 0f,
                                  "Property shade tree", properties, occupied, ref count);
                AddBrazilDressing(end < 0 ? 30 : 112, at, property.lane + side * 2.3f, 1.2f, 0f,
                                  "Side yard shrub", properties, occupied, ref count);
                AddBrazilDressing(property.id == 260 || property.id == 262 || property.id == 381 ? 5 : 20,
                                  at + end * 2.8f, property.lane + side * 1.5f, .65f, 0f,
                                  "Property edge planting", properties, occupied, ref count);
            }

            float fenceLane = property.lane + side * (property.depth + 2.5f);
            // Properties 40 and 372 never get a fence, and neither does any property near a
            // junction. A fence is also dropped when its line would cross another building's
            // footprint.
            if (property.id != 40 && property.id != 372 &&
                !RashCourse.NearIntersection(property.z, RashRoadGeometry.HalfJunction + 22f)) {
                bool clear = true;
                // The footprint centre matches the one AddBrazilDressing uses. A building extends
                // outward from its lane, so its centre sits 0.48 of its depth further from the
                // road.
                foreach (BrazilProperty other in properties) {
                    if (!ReferenceEquals(other, property) &&
                        Mathf.Abs(other.z - property.z) < other.halfAlong + 6f &&
                        Mathf.Abs(other.lane + Mathf.Sign(other.lane) * other.depth * .48f - fenceLane) <
                            other.depth * .5f + 2f) {
                        clear = false;
                    }
                }
                if (clear) {
                    GameObject fence = new GameObject("Brazil property boundary");
                    fence.transform.SetParent(courseWorld, false);
                    fence.AddComponent<RashBrazilPropertyFence>().Initialize(property.z, fenceLane);
                }
            }
            if (property.id == 39 || property.id == 41 || property.id == 44 ||
                property.id == 259 || property.id == 302) {
                AddBrazilDressing(18, property.z + reach, property.lane + side * (property.depth * .4f), .9f, 0f,
                                  "Household stacked firewood", properties, occupied, ref count);
            }
            if (property.id >= 254 && property.id <= 259) {
                // Mailboxes sit at a fixed lane near the road edge, not beside the building.
                AddBrazilDressing(126, property.z - reach - 2f, side * 13.934375f, 1.65f, 0f,
                                  "Farmhouse mailboxes", properties, occupied, ref count);
            }
        }

        int verge = 0;
        // Verge groups are at least 85 apart, or the course length over 60 when that is larger, so
        // there are at most about 60 groups. A finish at 6018 gives spacing 100.
        float spacing = Mathf.Max(85f, (RashCourse.FinishDistance - 18f) / 60f);
        for (float at = 113f; at < RashCourse.FinishDistance - 90f; at += spacing, verge++) {
            // Every third group goes on the right and the other two on the left.
            int side = verge % 3 == 0 ? 1 : -1;
            float lane = side * (18.734375f + (float)random.NextDouble() * 14f);
            int shrub = verge % 3 == 0 ? 31 : verge % 3 == 1 ? 30 : 112;
            AddBrazilDressing(shrub, at, lane, 1.25f + (float)random.NextDouble() * .6f, 0f,
                              "Natural verge shrub", properties, occupied, ref count);
            AddBrazilDressing(verge % 2 == 0 ? 29 : 20, at + 4.5f, lane + side * 2, .5f, 0f,
                              "Verge grass", properties, occupied, ref count);
            AddBrazilDressing(verge % 4 == 0 ? 22 : 16, at - 4f, lane + side * 3,
                              verge % 4 == 0 ? .8f : .6f, 0f,
                              "Verge ground cover", properties, occupied, ref count);
            // Only even groups get a grove, so odd groups draw one random value fewer.
            if (verge % 2 == 0) {
                AddBrazilDressing(verge % 4 == 0 ? 230 : 98, at + 9f, lane + side * 9,
                                  6f + (float)random.NextDouble() * 2f, 0f,
                                  "Background grove", properties, occupied, ref count);
            }
        }
        // Utility poles are at least 180 apart and always stand on the left at a fixed lane.
        for (float at = 188f; at < RashCourse.FinishDistance - 100f;
             at += Mathf.Max(180f, (RashCourse.FinishDistance - 18f) / 30f)) {
            AddBrazilDressing(120, at, -26.734375f, 6.5f, 0f,
                              "Rural utility line", properties, occupied, ref count);
        }
    }

    /// <summary>
    /// Only buildings with a loadable mesh become properties. halfAlong and depth are the mesh
    /// bounds times a per-model scale. A 2 by 1.5 mesh at the default 7.8 gives halfAlong 7.8 and
    /// depth 11.7.
    /// </summary>
    void AddBrazilProperty(List<BrazilProperty> properties, int id, float z, float lane) {
        RashCourse.Model model = RashCourse.FindModel(id);
        if (model == null || model.category != "building") {
            return;
        }
        Mesh mesh = Resources.Load<Mesh>("Remaster/BrazilHD/Models/" + id);
        if (!mesh) {
            return;
        }

        float scale;
        switch (id) {
            case 262:
            case 381:
                scale = 15f;
                break;
            case 260:
                scale = 12.5f;
                break;
            case 372:
                scale = 8f;
                break;
            case 302:
                scale = 9.5f;
                break;
            case 40:
                scale = 7.2f;
                break;
            default:
                scale = 7.8f;
                break;
        }
        properties.Add(new BrazilProperty {
            id = id,
            z = z,
            lane = lane,
            halfAlong = mesh.bounds.size.x * scale * .5f,
            depth = mesh.bounds.size.z * scale
        });
    }

    void AddBrazilDressing(int id, float at, float lane, float height, float yaw, string purpose,
                           List<BrazilProperty> properties, List<Vector3> occupied, ref int count) {
        // A course gets at most 450 dressings from all callers together. The cap is checked before
        // any mesh is loaded.
        if (count >= 450) {
            return;
        }
        // On the original test course, models 22 to 28 and anything within 65 units of the bridge
        // are left out.
        if (RashCourse.IsOriginalTest &&
            (id >= 22 && id <= 28 || RashOriginalBrazilCourse.NearBridge(at, 65f))) {
            return;
        }
        RashCourse.Model model = RashCourse.FindModel(id);
        if (!RashBrazilScenery3D.Supports(model)) {
            return;
        }
        Mesh mesh = Resources.Load<Mesh>("Remaster/BrazilHD/Models/" + id);
        if (!mesh) {
            return;
        }

        // The mesh footprint is scaled by the dressing height, with 0.4 as the floor. A 2 by 1
        // mesh at height 1.2 gives radius 1.2.
        float radius = Mathf.Max(.4f, Mathf.Max(mesh.bounds.size.x, mesh.bounds.size.z) * height * .5f);
        // This rejects any dressing whose near edge would come within 11.734375 of the road
        // centre, or whose radius plus 16 reaches into a junction.
        if (Mathf.Abs(lane) - radius < 11.734375f ||
            RashCourse.NearIntersection(at, RashRoadGeometry.HalfJunction + radius + 16f)) {
            return;
        }

        // Keep clear of buildings, existing course placements and earlier dressing.
        foreach (BrazilProperty property in properties) {
            float centre = property.lane + Mathf.Sign(property.lane) * property.depth * .48f;
            if (Mathf.Abs(property.z - at) < property.halfAlong + radius + 1f &&
                Mathf.Abs(centre - lane) < property.depth * .5f + radius + 1f) {
                return;
            }
        }
        foreach (RashCourse.Placement placement in RashCourse.Data.placements) {
            RashCourse.Model other = RashCourse.FindModel(placement.model);
            // Buildings are skipped here because the properties list already covers them. Only
            // placements within radius + 4 along the road are tested.
            if (other == null || other.category == "building" ||
                Mathf.Abs(RashCourse.Distance(placement.nativeDistance) - at) > radius + 4f) {
                continue;
            }
            // Multiplying lateral by side and this factor brings the course placement into the
            // same units as lane. Models with kind 0 or more, and models 78 and 84, get 5 units of
            // clearance. All others get 2.
            if (Mathf.Abs(placement.side * placement.lateral * (RashRaceState.RoadWidth / 512) - lane) <
                radius + (other.kind >= 0 || other.id == 78 || other.id == 84 ? 5 : 2)) {
                return;
            }
        }
        // Each occupied entry packs distance in x, lane in y and radius in z. Two dressings must
        // keep 0.5 apart beyond their radii.
        foreach (Vector3 taken in occupied) {
            if (new Vector2(taken.x - at, taken.y - lane).magnitude < radius + taken.z + .5f) {
                return;
            }
        }

        Vector3 position = RoadPoint(at, lane);
        if (RashCourse.IsOriginalTest) {
            position.y += RashBrazilTestWorld.Relief(at, lane);
        }
        GameObject source = new GameObject("Brazil contextual dressing source");
        source.transform.SetParent(courseWorld, false);
        GameObject dressing = originalArt.RegisterCourseProp(source, model, height, position, lane < 0f);
        // When RegisterCourseProp returns nothing, the empty source object is removed. Neither
        // occupied nor count changes, so a failed prop reserves no space.
        if (!dressing) {
            Destroy(source);
            return;
        }
        dressing.name = "Brazil dressing / " + purpose + " / " + id;
        RashSceneryDetail detail = dressing.AddComponent<RashSceneryDetail>();
        detail.Model = id;
        detail.Distance = at;
        detail.Lane = lane;
        RashBrazilScenery3D scenery = dressing.GetComponent<RashBrazilScenery3D>();
        scenery.Decorative = true;
        scenery.DressingHeight = height;
        // Only successful placements reserve space and count toward the 450 cap.
        occupied.Add(new Vector3(at, lane, radius));
        count++;
    }

    static string[] MakeClassicGlyphs() {
        string[] glyphs = new string[128];

        for (int i = 0; i < glyphs.Length; i++) {
            // Index i holds the one-character string for code i, from 0 to 127.
            glyphs[i] = ((char)i).ToString();
        }

        return glyphs;
    }

    /// <summary>
    /// This maps 320x224 layout units to screen pixels.
    /// </summary>
    Rect ClassicRect(float x, float y, float w, float h) {
        return new Rect(classicX + x * classicScale, classicY + y * classicScale,
                        w * classicScale, h * classicScale);
    }

    void ClassicBegin(float w, float h, bool clear = true) {
        if (clear) {
            // Cover the whole screen, not just the centred 320x224 area.
            ModernFill(new Rect(0f, 0f, w, h), Color.black);
        }

        // One scale fits both axes, and bars fill the leftover on the other axis. On a 1280x720
        // screen the scale is 3.214, the width 1028.6 and classicX 125.7.
        classicScale = Mathf.Min(w / 320f, h / 224f);
        classicX = (w - 320f * classicScale) * 0.5f;
        classicY = (h - 224f * classicScale) * 0.5f;

        if (!classicFont) {
            classicFont = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Bahnschrift" }, 32);
        }
        // The shadow style is cloned only once. ClassicText sets the fields of both styles on
        // every call.
        if (classicStyle == null) {
            classicStyle = new GUIStyle(GUI.skin.label) {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0)
            };
            classicShadow = new GUIStyle(classicStyle);
        }
        classicStyle.font = classicShadow.font = classicFont;
        // The font size is 8.4 pixels per layout unit and never below 10. Scale 3.214 gives 27.
        classicStyle.fontSize = classicShadow.fontSize =
            Mathf.Max(10, Mathf.RoundToInt(8.4f * classicScale));
    }

    void ClassicFill(float x, float y, float w, float h, Color color) {
        ModernFill(ClassicRect(x, y, w, h), color);
    }

    void ClassicBorder(float x, float y, float w, float h, Color? color = null) {
        Color edge = color ?? Color.red;
        // The lines are 0.6 units thick and lie inside the rectangle.
        ClassicFill(x, y, w, .6f, edge);
        ClassicFill(x, y + h - .6f, w, .6f, edge);
        ClassicFill(x, y, .6f, h, edge);
        ClassicFill(x + w - .6f, y, .6f, h, edge);
    }

    void ClassicTexture(Texture texture, float x, float y, float w, float h,
                        bool fit = false) {
        if (texture) {
            GUI.DrawTexture(ClassicRect(x, y, w, h), texture,
                            fit ? ScaleMode.ScaleToFit : ScaleMode.StretchToFill, true);
        }
    }

    void ClassicText(string text, float x, float y, bool selected = true,
                     float advance = 8f, bool centered = false) {
        // Prompt rewriting runs before upper-casing, so the rewritten text is upper-cased too.
        text = controls.Prompts.Rewrite(text ?? "").ToUpperInvariant();
        // Both styles are shared and changed on every call, so each call must set every field it
        // relies on.
        classicStyle.fontStyle = classicShadow.fontStyle = selected ? FontStyle.BoldAndItalic : FontStyle.Bold;
        classicStyle.wordWrap = classicShadow.wordWrap = false;
        classicStyle.alignment = classicShadow.alignment = centered ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
        classicStyle.normal.textColor = selected ? ClassicGold : ClassicTan;
        classicShadow.normal.textColor = new Color(.075f, .025f, .03f);
        // The width assumes a fixed advance per character. The height is 10 units.
        Rect rect = ClassicRect(x, y, text.Length * advance + 2f, 10f);
        Rect shadow = rect;
        // The shadow offset is a quarter unit, at least one pixel. The shadow is drawn first so
        // the main text covers it.
        shadow.position += Vector2.one * Mathf.Max(1f, classicScale * .25f);
        GUI.Label(shadow, text, classicShadow);
        GUI.Label(rect, text, classicStyle);
    }

    void ClassicCenter(string text, float y, bool selected = true, float advance = 8f) {
        text = controls.Prompts.Rewrite(text ?? "");
        // Centring uses the rewritten text's length. 10 characters at advance 8 give x = 120.
        ClassicText(text, (320f - text.Length * advance) * .5f, y, selected, advance, true);
    }

    bool ClassicChoice(float x, float y, float w, float h, string label,
                       bool selected, Action action) {
        ClassicPanel(x - 3f, y - 1f, w + 6f, h + 1f, selected);
        ClassicText(label, x, y, selected, 7f);
        // The invisible button reaches a unit beyond the panel's top and bottom, so clicks on its
        // edge still count. The method returns true only in the frame the click fires, after
        // action has run.
        if (GUI.Button(ClassicRect(x - 3f, y - 2f, w + 6f, h + 3f),
                       GUIContent.none, GUIStyle.none)) {
            action();
            return true;
        }
        return false;
    }

    // Square-edged dark plates with narrow red and purple lines. Short
    // panels use the plain choice panel instead.
    void ClassicPanel(float x, float y, float w, float h, bool selected = false) {
        // Panels 16 units high or less use the choice panel.
        if (h <= 16f) {
            KickstandChoicePanel(x, y, w, h, selected);
            return;
        }

        KickstandSurface(x, y, w, h, 1f);
        ClassicFill(x, y, w, .55f, KickPurple);
        ClassicFill(x, y + h - .65f, w, .65f, KickRed);
        ClassicFill(x, y, 1f, h, KickRed);
    }

    void ClassicLevelNumber(float x, float y, float width, float height,
                            bool cover = true) {
        if (cover) {
            ClassicFill(x, y, width, height, new Color(.055f, .059f, .065f));
        }

        // One atlas holds all five level digits side by side.
        Texture2D sheet = ModernTexture("Remaster/WreckHud/level_digits");
        if (sheet) {
            // The digit cell is square, as tall as the area and centred across its width.
            float side = height;
            GUI.DrawTextureWithTexCoords(
                ClassicRect(x + (width - side) * .5f, y, side, side), sheet,
                new Rect((Mathf.Clamp(level, 1, 5) - 1) / 5f, 0f, .2f, 1f), true);
            return;
        }

        // Without the atlas, the number is drawn four times at offsets as an outline, then in red
        // on top.
        GUIStyle style = new GUIStyle(classicStyle) {
            fontSize = Mathf.RoundToInt(height * 1.05f * classicScale),
            alignment = TextAnchor.MiddleCenter
        };
        Rect textRect = ClassicRect(x, y, width, height);

        style.normal.textColor = new Color(.92f, .92f, .82f);
        float outline = classicScale * .45f;
        for (int i = 0; i < 4; i++) {
            Rect outlineRect = textRect;
            float dx = i == 0 ? -outline : i == 1 ? outline : 0f;
            float dy = i == 2 ? -outline : i == 3 ? outline : 0f;
            outlineRect.position += new Vector2(dx, dy);
            GUI.Label(outlineRect, level.ToString(), style);
        }
        style.normal.textColor = new Color(.86f, .13f, .04f);
        GUI.Label(textRect, level.ToString(), style);
    }

    void ClassicWavingFlag() {
        Texture2D flag = RashMenuFlags.Get(trackIndex, campaign.Qualified(level, trackIndex));
        Color oldColor = GUI.color;
        // The flag height depends on the course index.
        float pole = trackIndex == 0 ? 32.2f : (trackIndex == 1 || trackIndex == 6 ? 23f : trackIndex == 2 ? 27.6f : 30.6f);

        // The flag is drawn as 48 opaque columns with a small vertical wave.
        for (int i = 0; i < 48; i++) {
            float t01 = i / 48f;
            // The wave is largest at the first column and fades almost to nothing at the last.
            float falloff = 1f - t01;
            // unscaledTime keeps the flag waving while timeScale is 0.
            float phase = Time.unscaledTime * 2.8f + t01 * 8f;
            float x = 23f + t01 * 46f;
            float y = 22f + Mathf.Sin(phase) * falloff * 1.8f;
            float height = pole + Mathf.Cos(phase) * falloff * 1.8f;

            // Brightness ranges from 0.76 to 1. Multiplying the colour also scales alpha, so the
            // next line sets alpha back to 1.
            GUI.color = new Color(1f, 1f, 1f, 1f) * (.88f + .12f * Mathf.Cos(phase));
            GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, 1f);
            // Each column is widened by 0.08 so neighbours overlap and no gaps show. Each samples
            // its own 1/48 slice of the texture.
            GUI.DrawTextureWithTexCoords(ClassicRect(x, y, 46f / 48f + .08f, height), flag, new Rect(t01, 0f, 1f / 48f, 1f), true);
        }
        // Restoring GUI.color keeps later draws from being tinted.
        GUI.color = oldColor;
    }
}
