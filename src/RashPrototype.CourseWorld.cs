using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RashPrototype : MonoBehaviour, Kickstand.Menus.ITourMenuState
{
    void CheckRider(RiderTrafficSweep car, float dt, int index, RashRaceState.Rival other, Vector2 start, Vector2 oldFoot, Vector2 end, float oldHeight, float height, float riderSpeed)
    {
        bool down = (other?.Down ?? race.PlayerDown) > 0f;
        if (down)
        {
            // A downed rider is swept by its feet at ground height instead of its body path.
            start = oldFoot; end = other?.FootPosition ?? race.FootPosition; oldHeight = height = 0f;
        }
        // Cheap rejection before Hit: the sweep's travel range lies more than 20 units outside the
        // car's.
        if (Mathf.Min(start.y, end.y) > Mathf.Max(car.from.y, car.to.y) + 20f || Mathf.Max(start.y, end.y) < Mathf.Min(car.from.y, car.to.y) - 20f) return;
        if (!car.Hit(start, end, oldHeight, height, down, out float entry, out Vector2 normal, out float normalSpeed, out float projectedSpeed)) return;
        object owner = car.road ?? (object)car.cross;
        var touch = (owner, index);
        // A touch that already existed last step is carried forward and always takes the soft
        // branch, so one contact can crash a rider at most once.
        bool continuedTouch = priorVehicleTouches.Contains(touch);
        if (continuedTouch) vehicleTouches.Add(touch);
        Vector2 carDelta = car.to - car.from;
        bool stationaryCar = carDelta.sqrMagnitude <= 1e-10f;
        // This is speed relative to the car. Example: rider moves (0,3), car moves (0,2), dt 0.1
        // gives 10.
        float lateralSpeed = (end - start - carDelta).magnitude / dt;
        // Codes 16 and 17 are the ones DevSpawn receives for support patrol types 1 and 2.
        bool intersectionRearImpact = car.road?.NativeType == 16 || car.road?.NativeType == 17;
        bool withinImpactGrace = stationaryCar && (other?.CrashGrace ?? race.ObstacleGrace) > 0f;
        if (continuedTouch || withinImpactGrace || !HardTrafficImpact(normalSpeed, dt))
        {
            // Soft contact moves only the player; rivals just return.
            if (other == null)
            {
                if (intersectionRearImpact)
                {
                    policeVehicles.YieldToRider(car.road);
                    foreach (RashPoliceVehicles vehicle in supportingPolice) vehicle.YieldToRider(car.road);
                }
                if (!down && race.State == RashRaceState.Phase.Running)
                {
                    // Closing speed is the smaller of the rider's absolute and car-relative
                    // approach along the normal. Only the part of the step after entry is pushed
                    // back. Example: closing 2, entry 0.25 gives a push of 1.5.
                    float closing = Mathf.Min(-Vector2.Dot(end - start, normal), -Vector2.Dot(end - start - carDelta, normal));
                    float push = intersectionRearImpact ? projectedSpeed : Mathf.Max(0f, closing) * (1f - entry);
                    if (push > 0f)
                    {
                        end += normal * push;
                        lateral = end.x;
                        travel = end.y;
                        // A normal pointing back along the course means the rider ran into the
                        // car's rear. Speed is then capped at the car's forward speed, never below
                        // zero.
                        if (normal.y < -0.9f && normalSpeed > 0f)
                            speed = Mathf.Min(speed, Mathf.Max(0f, carDelta.y / dt));
                        race.ResolvePlayerContact(travel, lateral);
                    }
                }
            }
            return;
        }
        // A stationary car that the sweep starts inside, with the rider moving away from it, is
        // being left rather than struck.
        if (stationaryCar && entry == 0f && Vector2.Dot(end - start, start - car.from) > 0f) return;
        if (stationaryCar)
        {
            // A parked car never crashes a downed rider, a rider slower than 1 unit/s relative to
            // it, or one still in grace.
            if (down || lateralSpeed < 1f || (other?.CrashGrace ?? race.ObstacleGrace) > 0f) return;
        }
        // A bike leaving a vault ramp may cross the sedan's roof. The hit is
        // therefore decided on the vault's own trajectory, not on the ordinary
        // body gap. It is also restricted to the player.
        if (!down && other == null && car.road != null && race.State == RashRaceState.Phase.Running &&
            PlayerVaultClearsCar(car.road, start.y, start.x, dt, entry)) return;
        // Registered so the following steps treat this contact as continued and soft.
        vehicleTouches.Add(touch);
        Vector2 impact = Vector2.Lerp(start, end, entry);
        // Downed riders skid along the car's motion. Example: lateralSpeed 20 gives offset length
        // 4.6 and height 1.8. A parked car's zero delta normalizes to zero, so there is no offset.
        RashCrashFlight flight = down
            ? new RashCrashFlight
            {
                BodyHitAt = impact,
                Offset = (car.to - car.from).normalized * Mathf.Clamp(lateralSpeed * 0.23f, 1.5f, 9f),
                Height = Mathf.Clamp(lateralSpeed * 0.09f, 0.5f, 2.4f)
            }
            : car.road != null
            ? RashCrashFlight.Highway(car.road, riderSpeed, start.y, start.x,
                impact.y, impact.x, entry, TrackCrashPhysics)
            : RashCrashFlight.Crossing(car.cross, riderSpeed, TrackCrashPhysics,
            impact.x - Mathf.Lerp(car.from.x, car.to.x, entry));
        // Rivals stop here; the remainder resets only the player.
        race.VehicleImpact(other, impact, lateralSpeed, flight);
        if (other != null) return;
        if (car.road?.NativeType == 16 || car.road?.NativeType == 17)
        {
            policeVehicles.ClearStruckRider(car.road);
            for (int i = 0; i < supportingPolice.Length; i++) supportingPolice[i].ClearStruckRider(car.road);
        }
        // A downed player keeps its foot position rather than snapping to the impact.
        if (!down) { travel = impact.y; lateral = impact.x; }
        speed = 0f; playerJump = 0f; playerWheelie = default; weaponPreparing = false;
        originalArt.StopBikeAnimation(rider);
        // A crash after the finish still ends the celebration and saves the player.
        if (race.State == RashRaceState.Phase.Finished) {
            originalArt.SetBikeCelebration(rider, false, 0);
            if (sound) sound.Race(race, false, false);
            PersistPlayer();
        }
        // Actual shock is both visible and physically communicated in one
        // place rather than remembered separately at each caller.
        haptics.Pulse(0.95f, 0.85f, 0.32f);
        lastAttack = "HIT A CAR!"; attackFeedbackTime = 1.5f;
    }
    void BuildWaitingPatrols()
    {
        waitingPatrols.Clear();
        for (int i = 0; i < waitingBikes.Length; i++)
            if (waitingBikes[i]) waitingBikes[i].gameObject.SetActive(false);
        // Patrol count scales with course length. Example: FinishDistance 20000 gives ceil(19982 /
        // 9656.064) = 3, so 3 to 9 patrols, because the int Random.Range excludes its upper bound.
        // The clamp caps this at 5 to 15.
        int patrolBase = Mathf.Clamp(Mathf.CeilToInt((RashCourse.FinishDistance - RashRaceState.StartDistance) / 9656.064f), 1, 5);
        int patrolCount = UnityEngine.Random.Range(patrolBase, patrolBase * 3 + 1),
            policeSlots = 0, supportSlots = 0;
        float spacing = (RashCourse.FinishDistance - RashRaceState.StartDistance) / patrolCount;
        for (int slot = 0; slot < patrolCount; slot++)
        {
            float candidate = RashRaceState.StartDistance + (slot + UnityEngine.Random.Range(0.28f, 0.72f)) * spacing;
            // A rejected spot moves 17 units further on, up to 40 times. It can drift past its own
            // slot's span. If every attempt fails, the slot simply gets no patrol.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                // True means the spot is usable. It must be spawn-safe, clear of the start and the
                // last 300 units, away from intersections and bridges, and on a nearly straight
                // stretch.
                bool usable = RashPoliceSpawnSafety.Allowed(candidate) &&
                    candidate > 250f && candidate < RashCourse.FinishDistance - 300f &&
                    !RashCourse.NearIntersection(candidate, 160f) &&
                    (!RashCourse.IsOriginalTest || !RashOriginalBrazilCourse.NearBridge(candidate, 160f)) &&
                    Mathf.Abs(RashCourse.Curvature(candidate)) < 0.0007f;
                float spawn = (RashCountryCatalog.Get(trackIndex).leftTraffic ? -1 : 1) * 10.734375f;
                foreach (RashRoadObstacle blocked in obstacles)
                    if (Mathf.Abs(blocked.Distance - candidate) < 22f && Mathf.Abs(blocked.Lane - spawn) < 6f) usable = false;
                if (usable)
                {
                    // The upper bound is exclusive, so type is 0, 1 or 2. Type 0 is the waiting
                    // police bike. Types 1 and 2 are support vehicles spawned with codes 16 and
                    // 17. Each kind numbers its own slots, so waitingBikes and supportingPolice
                    // must hold as many entries as patrols of that kind.
                    int type = UnityEngine.Random.Range(0, 3);
                    int slotIndex = type == 0 ? policeSlots++ : supportSlots++;
                    waitingPatrols.Add(new WaitingPatrol { distance = candidate, lane = spawn, type = type, slot = slotIndex });
                    if (type != 0)
                        supportingPolice[slotIndex].DevSpawn(type == 1 ? 16 : 17, candidate, spawn);
                    break;
                }
                candidate += 17f;
            }
        }
    }
    void StepWaitingPatrols(float dt)
    {
        foreach (WaitingPatrol patrol in waitingPatrols)
        {
            if (patrol.launched || !RashPoliceSpawnSafety.Allowed(patrol.distance)) continue;
            // Support vehicles that despawned before launch are placed again at their spot.
            if (patrol.type != 0 && !supportingPolice[patrol.slot].Active)
            {
                supportingPolice[patrol.slot].DevSpawn(patrol.type == 1 ? 16 : 17, patrol.distance, patrol.lane);
            }
            // A patrol launches once the player is within 55 units of it, and only while racing.
            if (race.State != RashRaceState.Phase.Running || travel < patrol.distance - 55f) continue;

            if (patrol.type == 0)
            {
                // Only one police bike pursues at a time. A blocked patrol stays unlaunched and
                // retries next frame.
                if (police.Active) continue;
                police.BeginPatrolPursuit(patrol.distance, patrol.lane, false);
                // Seed the previous-frame values with the start spot so the first pursuit step
                // carries nothing from an earlier chase.
                previousPoliceDistance = patrol.distance;
                previousPoliceLane = patrol.lane;
                previousPoliceFeet = new Vector2(patrol.lane, patrol.distance);
                policeJump = 0f;
                policeCrest.Reset();
            }
            else
            {
                supportingPolice[patrol.slot].BeginGroundPursuit(patrol.distance, patrol.lane,
                    0f, patrol.type == 1 ? 16 : 17);
            }
            patrol.launched = true;
        }
    }
    Vector3 PoliceGroundPoint(float d, float lane)
    {
        if (!KickstandIsleOfMan.IsActive) return RoadPoint(d, lane);
        return KickstandIsleSurface.Point(d, lane);
    }
    void UpdateWaitingBikes()
    {
        foreach (WaitingPatrol patrol in waitingPatrols)
        {
            if (patrol.type != 0) continue;
            int slot = patrol.slot;
            // Waiting bikes are created lazily, only when auto police is on. They are hidden once
            // launched or unsafe.
            bool ready = RashDevTools.AutoPolice && !patrol.launched && RashPoliceSpawnSafety.Allowed(patrol.distance);
            if (!waitingBikes[slot] && ready)
            {
                waitingBikes[slot] = MakeBike("Brazil police", new Color(0.15f, 0.2f, 0.7f));
                waitingBikes[slot].GetComponentInChildren<RashRiderAnimation>().OverrideIdle("police_idle");
            }
            Transform bike = waitingBikes[slot];
            if (bike)
            {
                bike.gameObject.SetActive(ready);
                if (ready)
                {
                    bike.position = PoliceGroundPoint(patrol.distance, patrol.lane);
                    bike.rotation = Quaternion.Euler(0, RashCourse.Heading(patrol.distance), 0);
                }
            }
        }
    }
    void CreateRouteWarnings()
    {
        if (!RashCourse.IsOriginalTest) return;
        foreach (float intersectionZ in RashCourse.Intersections)
        {
            // Signs stand 91.44 units before and after each intersection. Example: intersection at
            // 1000 gives 908.56 and 1091.44. The second sign uses the other side.
            AddRouteWarning(intersectionZ - 91.44f, 1, "intersection");
            AddRouteWarning(intersectionZ + 91.44f, -1, "intersection");
        }
        foreach (var bridge in RashOriginalBrazilCourse.RiverBridges)
        {
            if (bridge.distance >= RashCourse.FinishDistance) continue;
            // Bridge signs are measured from each bridge end, 180 units for grand bridges and 105
            // otherwise. Bridges at or past the finish get none.
            AddRouteWarning(bridge.distance - bridge.length * 0.5f - (RashOriginalBrazilCourse.IsGrandBridge(bridge) ? 180 : 105), 1, "bridge");
            AddRouteWarning(bridge.distance + bridge.length * 0.5f + (RashOriginalBrazilCourse.IsGrandBridge(bridge) ? 180 : 105), -1, "bridge");
        }
    }
    void AddRouteWarning(float z, int side, string kind)
    {
        float lane = side * 10.734375f;
        GameObject warning = new GameObject(kind == "bridge" ? "BRIDGE WARNING" : "INTERSECTION WARNING");
        warning.transform.SetParent(courseWorld, false);
        warning.transform.position = RoadPoint(z, lane);
        // Signs on the negative side are turned to face the opposite direction.
        warning.transform.rotation = Quaternion.Euler(0, RashCourse.Heading(z) + (side < 0 ? 180 : 0), 0);
        warning.AddComponent<RashRouteWarning>().Initialize(kind);
        if (kind == "bridge") warning.transform.localScale = Vector3.one * 1.3f;
        // Each sign is also a small breakable solid obstacle that riders can hit.
        var obstacle = new RashRoadObstacle
        {
            Name = warning.name, Distance = z, Lane = lane,
            Radius = 0.25f, Breakable = true,
            Effect = RashRoadObstacle.EffectKind.Solid
        };
        obstacles.Add(obstacle);
        warning.AddComponent<RashRoadSignVisual>().Initialize(obstacle, warning.transform.position, false);
    }
    /// <summary>
    /// Example: FinishDistance 20000 gives ceil(20280 / 6) = 3380 segments.
    /// </summary>
    static int Segments => Mathf.CeilToInt((RashCourse.FinishDistance + 280) / 6f);
    internal Transform SceneryRoot => courseWorld;
    float CopAirHeight => Mathf.Max(RashRoadActors.JumpHeight(policeJump, policeRamp), policeCrest.Height);
    float RivalAirHeight(int i) => Mathf.Max(RashRoadActors.JumpHeight(rivalJump[i], rivalRamp[i]), rivalCrests[i].Height);
    static RashJumpAudio[] CreateJumpAudio()
    {
        // The length matches the 14 rivals created in Start.
        var jumps = new RashJumpAudio[RashRaceState.RivalCount];
        for (int i = 0; i < jumps.Length; i++) jumps[i] = new RashJumpAudio();
        return jumps;
    }
    IEnumerable<RashTraffic.Car> HighwayCars
    {
        get
        {
            // Lazy sequence: traffic first, then only the police ground vehicles currently active.
            foreach (var c in traffic.Cars) yield return c;
            if (policeVehicles.GroundVehicleActive) yield return policeVehicles.Car;
            foreach (var vehicle in supportingPolice)
                if (vehicle.GroundVehicleActive) yield return vehicle.Car;
        }
    }
    bool PlayerAirborne => playerJump > 0f || playerCrest.Airborne;
    bool PoliceAirborne => policeJump > 0f || policeCrest.Airborne;
    bool RivalAirborne(int i) => rivalJump[i] > 0f || rivalCrests[i].Airborne;
    float PlayerAirHeight => Mathf.Max(playerVault.Car != null
        ? playerVault.Height(playerJump)
        : RashRoadActors.JumpHeight(playerJump, playerRamp, playerJumpBoost), playerCrest.Height);
    public float PresentationDistance => travel;
    public float RacePresentationTime => elapsed;
    public Color TerrainTint => grassSurface ? grassSurface.color : Color.white;
    public int SelectedFrameRate => selectedFrameRate;
    /// <summary>
    /// Pullback lasts 6 s after an exploding wreck, 5 s after finishing, and 3 s otherwise.
    /// </summary>
    float ResultPullbackSeconds => TerminalBikeWreck ? 6f : race.State == RashRaceState.Phase.Finished ? 5f : 3f;
    bool TerminalBikeWreck => race.PlayerRecovery == RashRaceState.Recovery.Exploding;
    bool OpeningHasContinue => openingSave.Length > 0;
    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        if (RashObjectLookup.Any<RashPrototype>() == null) new GameObject("RASH 3D - Prototype World").AddComponent<RashPrototype>();
    }
    /// <summary>
    /// Test, batch and smoke runs never read or write saved player data.
    /// </summary>
    bool PersistentPlayer => !trackTestSession && !brazilTestLevel && !Application.isBatchMode &&
        !RashGraphicsSettings.PileupTest && !RashStandaloneSmoke.Active;

    void DisableTemplateRendering()
    {
        UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        // Only an unsaved scene is touched. Its default camera and sun are switched off, but a
        // camera rendering to a texture is kept.
        if (!string.IsNullOrEmpty(scene.path)) return;

        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (root.name == "Main Camera" && root.CompareTag("MainCamera") && root.TryGetComponent(out Camera camera) && !camera.targetTexture)
                camera.enabled = false;
            else if (root.name == "Directional Light" && root.TryGetComponent(out Light light) && light.type == LightType.Directional)
                light.enabled = false;
        }
    }

    void Start()
    {
        DisableTemplateRendering();
        if (!GetComponent<RashSceneShade>()) gameObject.AddComponent<RashSceneShade>();
        if (!GetComponent<RashHdPresentation>()) gameObject.AddComponent<RashHdPresentation>();
        if (!GetComponent<RashHdVerge>()) gameObject.AddComponent<RashHdVerge>();
        garage = new RashGarage(PersistentPlayer);
        // Garage cash is a persistent account value, not something to discard at Start.
        cash = garage.Cash;
        playerProfile = RashPlayerProfile.Read(PersistentPlayer);
        if (PersistentPlayer) manualSave = PlayerPrefs.GetString("RASH_MANUAL_SAVE_V1", "");
        RestoreAutomaticCampaign();
        RashCourse.Select(trackIndex, level);
        crossTraffic.Configure();
        // Must come before CreateCourseRoot, which hands the course root to originalArt.
        originalArt = gameObject.AddComponent<RashOriginalArt>();
        finishScene = gameObject.AddComponent<RashFinishScene>();
        // Stored before ApplyFrameRate overwrites them, so they can be restored.
        previousVSyncCount = QualitySettings.vSyncCount;
        previousTargetFrameRate = Application.targetFrameRate;
        ownsFrameRate = true;
        ApplyFrameRate();
        // Fog stays off, but its colour still feeds the camera backgrounds below.
        RenderSettings.fog = false;
        RenderSettings.fogColor = new Color(0.44f, 0.6f, 0.7f);
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogStartDistance = 50;
        RenderSettings.fogEndDistance = 225;
        RenderSettings.ambientLight = new Color(0.75f, 0.74f, 0.67f);
        CreateCourseRoot();
        CreateRoad();
        CreateRaceMarkers();
        CreateEnvironment();
        CreateBrazilTestLandscape();
        ApplySharedStagePopulation();
        ApplyTrackTheme();
        courseSun = new GameObject("Sun").AddComponent<Light>();
        courseSun.type = LightType.Directional;
        courseSun.intensity = 1.3f;
        courseSun.transform.rotation = Quaternion.Euler(38, -30, 0);
        uiPixel = Texture2D.whiteTexture;
        worldReady = true;
        StartCoroutine(RashFleet3D.Warmup());
        rider = MakeBike("Player", new Color(0.86f, 0.15f, 0.19f));
        ApplyPlayerAppearance();
        recoveryVisual = rider.gameObject.AddComponent<RashPlayerRecovery>();
        recoveryVisual.Initialize(rider.GetComponentInChildren<RashRiderAnimation>(), 3.8f, true);
        vehicleImpactSmoke = gameObject.AddComponent<RashVehicleImpactSmoke>();
        vehicleImpactSmoke.Initialize();
        offroadSpray = gameObject.AddComponent<RashOffroadSpray>();
        offroadSpray.Initialize();
        tireSmoke = gameObject.AddComponent<RashTireSmoke>();
        tireSmoke.Initialize(28);
        // Must exist before the rival loop, which reads race.Rivals.
        race = new RashRaceState(RashCourse.FinishDistance, inventory);
        for (int i = 0; i < RashRaceState.RivalCount; i++)
        {
            Transform ai = MakeBike(race.Rivals[i].Name, Color.HSVToRGB((i * 0.17f + 0.16f) % 1f, 0.67f, 0.88f));
            opponents.Add(ai);
            RashPlayerRecovery rivalRecovery = ai.gameObject.AddComponent<RashPlayerRecovery>();
            rivalRecovery.Initialize(ai.GetComponentInChildren<RashRiderAnimation>(), 3.8f, false);
            rivalRecovery.PresentRival(race.Rivals[i]);
            rivalRecoveryVisuals.Add(rivalRecovery);
        }
        var cameraObject = new GameObject("Pixel-world camera");
        policeBike = MakeBike("Brazil police", new Color(0.15f, 0.2f, 0.7f));
        var policeAnim = policeBike.GetComponentInChildren<RashRiderAnimation>();
        policeAnim.OverrideIdle("police_idle");
        policeRecovery = policeBike.gameObject.AddComponent<RashPlayerRecovery>();
        policeRecovery.Initialize(policeAnim, 3.8f, false);
        policeRecovery.PresentRival(police.Rider);
        roadCamera = cameraObject.AddComponent<Camera>();
        roadCamera.fieldOfView = 65;
        roadCamera.farClipPlane = 300;
        roadCamera.clearFlags = CameraClearFlags.SolidColor;
        roadCamera.backgroundColor = RenderSettings.fogColor;
        originalArt.SetCamera(roadCamera);
        var mirrorObject = new GameObject("Rear mirror camera");
        rearCamera = mirrorObject.AddComponent<Camera>();
        rearCamera.fieldOfView = 50;
        rearCamera.farClipPlane = 360;
        rearCamera.nearClipPlane = 0.3f;
        rearCamera.clearFlags = CameraClearFlags.SolidColor;
        rearCamera.backgroundColor = roadCamera.backgroundColor;
        rearView = new RenderTexture(128, 48, 16) { filterMode = FilterMode.Point };
        rearView.Create();
        rearCamera.targetTexture = rearView;
        originalArt.RearView = rearView;
        var sideMirrorObject = new GameObject("Right rear mirror camera");
        rightRearCamera = sideMirrorObject.AddComponent<Camera>();
        // CopyFrom copies the target texture too, so the right mirror gets its own afterwards.
        rightRearCamera.CopyFrom(rearCamera);
        rightRearView = new RenderTexture(128, 48, 16) { filterMode = FilterMode.Point };
        rightRearView.Create();
        rightRearCamera.targetTexture = rightRearView;
        originalArt.RightRearView = rightRearView;
        var mirrorCadence = gameObject.AddComponent<RashMirrorCadence>();
        mirrorCadence.Initialize(rearCamera, rightRearCamera, () =>
            ShowRaceHud && (screen == GameScreen.Racing || screen == GameScreen.FinishRollout));
        originalArt.SetMirrorCameras(rearCamera, rightRearCamera);
        gameObject.AddComponent<RashBrazilSky>().Initialize(roadCamera, rearCamera, rightRearCamera);
        var overlay = new GameObject("Pixel output overlay", typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler), typeof(UnityEngine.UI.GraphicRaycaster));
        Canvas overlayCanvas = overlay.GetComponent<Canvas>();
        overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        overlayCanvas.sortingOrder = 0;
        var blackBorders = new GameObject("Black screen borders", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        blackBorders.transform.SetParent(overlay.transform, false);
        UnityEngine.UI.Image borders = blackBorders.GetComponent<UnityEngine.UI.Image>();
        borders.color = Color.black;
        borders.raycastTarget = false;
        RectTransform backdropRect = blackBorders.GetComponent<RectTransform>();
        backdropRect.anchorMin = Vector2.zero;
        backdropRect.anchorMax = Vector2.one;
        backdropRect.offsetMin = backdropRect.offsetMax = Vector2.zero;
        var viewport = new GameObject("16 by 9 game viewport", typeof(RectTransform), typeof(RashDisplay));
        viewport.transform.SetParent(overlay.transform, false);
        // Laid out before the pixel screen is parented and stretched inside it.
        viewport.GetComponent<RashDisplay>().LayoutNow();
        var screenObject = new GameObject("Unfiltered pixels", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
        screenObject.transform.SetParent(viewport.transform, false);
        pixelScreen = screenObject.GetComponent<UnityEngine.UI.RawImage>();
        pixelScreen.raycastTarget = false;
        RectTransform rect = screenObject.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        SetResolution();
        // Keep the mirror cameras in the same grade as the road.
        RashHdGrade.Install(roadCamera);
        RashHdGrade.Install(rearCamera);
        RashHdGrade.Install(rightRearCamera);
        sound = gameObject.AddComponent<RashAudio>();
        sound.Initialize(roadCamera);
        ResetRace();
        if (RashGraphicsSettings.PileupTest)
            StartCoroutine(RunStandalonePileup(RashGraphicsSettings.SurfaceTest));
        else BeginOpening(PersistentPlayer ? PlayerPrefs.GetString(AutoCampaignKey, "") : "", manualSave);
    }
    static float Center(float z) => RashCourse.Center(z);
    static float Elevation(float z) => RashCourse.Elevation(z);
    static float Curvature(float z) => RashCourse.Curvature(z);
    static Vector3 RoadPoint(float z, float offset = 0) =>
        KickstandIsleOfMan.IsActive ? KickstandIsleSurface.Point(z, offset) : RashCourse.Point(z, offset);

    void CreateCourseRoot()
    {
        if (RashCourse.IsOriginalTest)
        {
            RashBrazilTestWorld.PreparePads();
        }
        courseWorld = new GameObject("Course world - " + RashCountryCatalog.Get(trackIndex).name).transform;
        courseWorld.SetParent(transform, false);
        originalArt.SetCourseRoot(courseWorld);
        courseWorld.gameObject.AddComponent<RashPedestrianShadows>().Initialize(this, roadActors.Actors, actorModels);
    }

    GameObject CourseBlock(string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
    {
        GameObject result = Block(name, type, position, scale, material);
        result.transform.SetParent(courseWorld, true);
        return result;
    }

    void RebuildCourseWorld()
    {
        if (sound) sound.StopActions();
        originalArt.ClearCourseScenery();
        if (courseWorld)
        {
            // Destroy is deferred to the end of the frame, so the old course is hidden
            // immediately.
            courseWorld.gameObject.SetActive(false);
            HashSet<Material> materials = new HashSet<Material>();
            foreach (MeshRenderer renderer in courseWorld.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material material in renderer.sharedMaterials) if (material) materials.Add(material);
            // Materials owned by shared scenery classes outlive a rebuild; only the rest are
            // destroyed.
            foreach (Material material in materials) if (!RashTrafficSignals.OwnsMaterial(material) && !RashRouteWarning.OwnsMaterial(material) && !RashFleet3D.OwnsMaterial(material) && !RashRoadster3D.OwnsMaterial(material) && !RashBrazilScenery3D.OwnsMaterial(material) && !RashWorldRampDetail.OwnsMaterial(material) && !RashAlpineRampDetail.OwnsMaterial(material)) Destroy(material);
            Destroy(courseWorld.gameObject);
        }
        foreach (Mesh mesh in courseMeshes) if (mesh) Destroy(mesh);
        courseMeshes.Clear();
        if (treeMat) Destroy(treeMat);
        // Cleared before the course is rebuilt so no obstacle or actor from the old track
        // survives.
        obstacles.Clear(); collisionCount = -1; roadActors.Actors.Clear(); actorModels.Clear(); trafficModels.Clear(); crossTrafficModels.Clear();
        traffic.SetCountry(trackIndex); crossTraffic.Configure(); CreateCourseRoot(); CreateRoad(); CreateRaceMarkers(); CreateEnvironment(); CreateBrazilTestLandscape(); ApplySharedStagePopulation();
        // The existing race keeps its state and only takes the new course length.
        if (race == null) race = new RashRaceState(RashCourse.FinishDistance, inventory); else race.SetCourseLength(RashCourse.FinishDistance);
        if (sound) sound.SetCountry(trackIndex);
    }
}
