using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Swaps placeholder bikes, scenery and sky for the original sprite art,
/// keeps billboards facing the camera and draws the native HUD.
/// </summary>
public sealed class RashOriginalArt : MonoBehaviour
{
    public const float RiderHeight = 3.8f;
    private readonly List<GameObject> originalBikes = new List<GameObject>();
    private readonly List<GameObject> spriteBikes = new List<GameObject>();
    private readonly List<GameObject> originalScenery = new List<GameObject>();
    private readonly List<GameObject> spriteScenery = new List<GameObject>();
    private readonly List<Transform> billboards = new List<Transform>();
    private readonly List<Sprite> courseSprites = new List<Sprite>();
    private readonly List<Sprite> ownedSprites = new List<Sprite>();
    // Material instances created by this component are destroyed with the
    // component so RefreshRemaster does not accumulate native-art materials.
    private readonly List<Material> ownedMaterials = new List<Material>();
    // Every bike view shares this one mirror material; it is not per-bike
    // and is released with this component.
    private Material mirrorRiderMaterial;
    private readonly Dictionary<Transform, RashRiderPixels> bikePixels = new Dictionary<Transform, RashRiderPixels>();
    private readonly List<RashBikeView> bikeViews = new List<RashBikeView>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private readonly List<CameraSky> skies = new List<CameraSky>();
    private Camera worldCamera, mirrorLeft, mirrorRight;
    private GameObject backdrop;
    private Material horizonMaterial;
    private Material cloudsMaterial;
    // Steering shifts the skyline and clouds slightly so they follow the
    // road's yaw rather than staying locked to the screen centre.
    private float steeringParallax;
    private const int SkyMask = 1 << 27 | 1 << 28 | 1 << 29;
    /// <summary>
    /// The road view fills the top 152 of the 224 native rows, and the HUD strip is drawn below it.
    /// At 720 pixels high, the road ends at about 488.6.
    /// </summary>
    public const float RoadViewFraction = 152f / 224f;
    private bool countryMatches;
    private Transform courseRoot;
    private bool enabledArt = true;
    private Transform playerSprite;
    private readonly Dictionary<Transform, RashRiderAnimation> bikeAnimations =
        new Dictionary<Transform, RashRiderAnimation>();
    private readonly Dictionary<Transform, SpriteRenderer> bikeImages =
        new Dictionary<Transform, SpriteRenderer>();
    private readonly Dictionary<Transform, RashWeaponVisual> bikeWeapons =
        new Dictionary<Transform, RashWeaponVisual>();
    private readonly Dictionary<Transform, RashBikeShadow> bikeShadows =
        new Dictionary<Transform, RashBikeShadow>();
    private RashRiderAnimation riderAnimation;
    private readonly List<RashFlagAnimation> flags = new List<RashFlagAnimation>();
    private float launchWheelie;
    private RashHudGraphics nativeHud;
    private float nextHudUpdate;
    public Texture RearView;
    public Texture RightRearView;
    public bool HasHud => enabledArt && Texture("hud_base") != null;
    private Texture2D Texture(string name)
    {
        if (textures.TryGetValue(name, out Texture2D cached))
            return cached;
        // Misses are cached as null too, so a missing texture is looked up only once. Point
        // filtering keeps the pixel art sharp.
        cached = Resources.Load<Texture2D>("RoadRash3/" + name);
        if (cached)
            cached.filterMode = FilterMode.Point;
        textures[name] = cached;
        return cached;
    }

    private GameObject SpriteObject(string name, Texture2D texture, float height, Vector3 position,
        bool scenery = true)
    {
        GameObject root = new GameObject(name);
        // Bottom-centre pivot, with pixels per unit chosen so the sprite is exactly height units
        // tall: a 96-pixel texture at 3.8 gives about 25.3.
        Sprite sprite = Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0f), texture.height / height);
        ownedSprites.Add(sprite);
        if (scenery)
            courseSprites.Add(sprite);
        root.AddComponent<SpriteRenderer>().sprite = sprite;
        root.AddComponent<RashRegisteredSprite>();
        root.transform.position = position;
        billboards.Add(root.transform);
        return root;
    }

    public void RegisterBike(Transform root, bool isPlayer)
    {
        Texture2D straight = Texture("rider_straight");
        if (!straight)
            return;
        // Children are collected before the sprite child is added, so the sprite is never in
        // originalBikes and is never hidden along with the placeholder parts.
        foreach (Transform child in root)
            originalBikes.Add(child.gameObject);
        GameObject sprite = SpriteObject("Original rider - straight frame", straight,
            RiderHeight, root.position, false);
        sprite.transform.SetParent(root, false);
        sprite.transform.localPosition = Vector3.zero;
        spriteBikes.Add(sprite);
        RashRiderAnimation anim = sprite.AddComponent<RashRiderAnimation>();
        anim.Initialize(RiderHeight);
        anim.SwingSound += (weapon, ready) =>
        {
            RashAudio audio = GetComponent<RashAudio>();
            // No swing sound plays before SetCamera has run.
            if (!audio || !worldCamera)
                return;
            audio.SwingAt(weapon, ready, root.position);
        };
        bikeAnimations[root] = anim;
        bikeImages[root] = sprite.GetComponent<SpriteRenderer>();
        RashRiderPixels pixels = sprite.AddComponent<RashRiderPixels>();
        // The player and "Brazil police" skip the opponent palette. A name missing from
        // RashCombat.Names passes -1 to ForRival.
        pixels.Initialize(!isPlayer && root.name != "Brazil police");
        bikePixels[root] = pixels;
        if (pixels.OpponentPalette)
            pixels.SetAppearance(RashRiderAppearance.ForRival(System.Array.IndexOf(RashCombat.Names, root.name)));
        bikeWeapons[root] = sprite.AddComponent<RashWeaponVisual>();
        bikeWeapons[root].SizeScale = 1f;
        // The ground blob stays off until the race places it with BikeShadow(root).SetGround.
        bikeShadows[root] = sprite.AddComponent<RashBikeShadow>();
        bikeShadows[root].Initialize(bikeImages[root]);
        if (!mirrorRiderMaterial)
        {
            // Created once and reused by every bike; released in OnDestroy.
            mirrorRiderMaterial = new Material(Shader.Find("Rash/MirrorRider"));
            ownedMaterials.Add(mirrorRiderMaterial);
        }
        RashBikeView view = sprite.AddComponent<RashBikeView>();
        view.Initialize(root, mirrorRiderMaterial);
        // Bikes made after SetMirrorCameras, such as waiting police, get the mirrors here.
        if (mirrorLeft) view.SetMirrors(mirrorLeft, mirrorRight);
        bikeViews.Add(view);
        sprite.AddComponent<RashLaunchExhaust>().Initialize(root);
        sprite.AddComponent<RashProdSparks>().Initialize(anim);
        if (isPlayer)
        {
            playerSprite = sprite.transform;
            riderAnimation = anim;
        }
        RefreshVisibility();
    }

    public void RegisterScenery(GameObject original, Vector3 position, float height, bool hut)
    {
        // Every third 12-unit slot along z uses "tree_brazil". SceneryHalfWidth repeats this
        // choice and must stay identical to it.
        bool bush = !hut && Mathf.RoundToInt(position.z / 12f) % 3 == 0;
        Texture2D texture = Texture(hut ? BuildingName(position.z) :
            (bush ? "tree_brazil" : "palm"));
        if (!texture)
            return;
        originalScenery.Add(original);
        GameObject sprite = SpriteObject(hut ? "Original roadside hut" :
            (bush ? "Original Brazil bush" : "Original palm"), texture, height, position, true);
        sprite.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(sprite);
    }

    public float SceneryHalfWidth(float z, float height, bool hut)
    {
        Texture2D texture = Texture(hut ? BuildingName(z) : (Mathf.RoundToInt(z / 12f) % 3 == 0 ? "tree_brazil" : "palm"));
        // Half the rendered width: a 64x128 texture at height 6 gives 1.5. Without the texture,
        // height is returned.
        return texture ? height * texture.width / texture.height * 0.5f : height;
    }

    private static string BuildingName(float z)
    {
        // 13 slots (156 units) share one building kind. z 1872 gives 156 / 13 = 12, % 3 = 0, so
        // hut; z 2028 gives 13, % 3 = 1, so villa. Negative z yields -1 or -2, and both map to
        // cottage.
        int kind = Mathf.RoundToInt(z / 12f) / 13 % 3;
        return kind == 1 ? "building_villa" : kind == 0 ? "hut" : "building_cottage";
    }

    public void RegisterTraffic(Transform root, bool crossStreet = false, int variant = 0)
    {
        // Traffic placeholders count as scenery, so they follow countryMatches as well.
        foreach (Transform child in root)
            originalScenery.Add(child.gameObject);

        GameObject sprite = new GameObject("Original traffic-car front/rear sprites",
            typeof(SpriteRenderer));
        sprite.transform.SetParent(root, false);
        spriteScenery.Add(sprite);
        RashTrafficVisual visual = sprite.AddComponent<RashTrafficVisual>();
        visual.Initialize(root, variant);
        // Cross-street cars only show their side view.
        visual.SideViewOnly = crossStreet;
    }

    public GameObject RegisterProp(GameObject original, string textureName, float height, Vector3 position,
        bool flip = false)
    {
        Texture2D texture = Texture(textureName);
        if (!texture)
            return null;
        originalScenery.Add(original);
        GameObject sprite = SpriteObject(textureName, texture,
            height, position, true);
        sprite.GetComponent<SpriteRenderer>().flipX = flip;
        sprite.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// Renders every catalogued final render at its catalogued pivot.
    /// Replacing the source silhouette without this pivot would move
    /// scenery away from the original course position.
    /// </summary>
    public GameObject RegisterCourseProp(GameObject fallback, RashCourse.Model model, float height, Vector3 position, bool flip)
    {
        // The width estimate uses the model's aspect ratio, with at least 1 pixel of height to
        // avoid dividing by zero and a floor of 2 units. A blocked prop hides its fallback and
        // yields null.
        if (RashCoveredScenerySafety.Blocks(
                model.id, position,
                Mathf.Max(2f, height * model.width / Mathf.Max(1, model.height))))
        {
            if (fallback)
                fallback.SetActive(false);
            return null;
        }
        string assetPath = model.id == 145 || model.id == 146 ||
            model.id == 147 || model.id == 441 ? "Branding/cyclone_billboard" :
            RashCourse.AssetRoot + "/Scenery/model_" + model.id;
        GameObject root = RegisterProp(fallback, assetPath, height, position, flip);
        if (!root)
            return null;
        SpriteRenderer renderer = root.GetComponent<SpriteRenderer>();
        Texture2D texture = renderer.sprite.texture;
        // Sprites are created bottom-up while pivotY is measured from the top, hence the flip:
        // pivotY 120 on a 128-pixel texture gives 0.0625. Pixels per unit keeps the sprite exactly
        // height units tall.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
            new Vector2((float)model.pivotX / texture.width,
                1f - (float)model.pivotY / texture.height), texture.height / height);
        // The bottom-centred sprite from RegisterProp stays in both lists, so ClearCourseScenery
        // and OnDestroy release both of them.
        ownedSprites.Add(sprite);
        courseSprites.Add(sprite);
        renderer.sprite = sprite;
        root.name = model.category == "building" ? "Original roadside hut" :
            (model.category == "tree" ? "Original palm" :
                (model.category == "sign" ? "Original course sign" :
                    "Original Brazil bush"));
        // Signs keep the rotation they were placed with instead of turning to face the camera.
        if (model.category == "sign")
            billboards.Remove(root.transform);
        if (RashBrazilScenery3D.Supports(model))
            root.AddComponent<RashBrazilScenery3D>().Initialize(model, height, position, flip);
        return root;
    }

    public void RegisterRoadSign(GameObject fallback, string texture, float height, Vector3 position, RashRoadObstacle obstacle, bool flip = false)
    {
        GameObject native = RegisterProp(fallback, texture, height, position, flip);
        if (native)
        {
            billboards.Remove(native.transform);
            native.AddComponent<RashRoadSignVisual>().Initialize(obstacle, position, true);
        }
        // fallback must be non-null. It gets its own visual whether or not native art exists.
        fallback.AddComponent<RashRoadSignVisual>().Initialize(obstacle, position, false);
    }

    public void AdvanceFlags(float dt, bool start, bool finish)
    {
        for (int index = 0; index < flags.Count; index++)
        {
            RashRoadActorVisual visual = flags[index].GetComponent<RashRoadActorVisual>();
            // && binds tighter than ||, so every flag after the first is always a finish flag,
            // while a lone flag counts as one only on Isle of Man tier 5 and only while finish is
            // true.
            bool finishFlag = index > 0 || (flags.Count == 1 && KickstandIsleOfMan.IsActive && KickstandIsleOfMan.Tier == 5) && finish;
            if (visual && visual.IsDown)
                continue;
            flags[index].Step(dt, finishFlag ? finish : start, finishFlag);
        }
    }

    public GameObject RegisterFlagGirl(Vector3 position, RashRoadActors.Actor actor = null)
    {
        Texture2D texture = Texture("flag_girl");
        if (!texture)
            return null;
        // 3.4 units tall.
        GameObject roadside = SpriteObject("Original flag girl", texture, 2f * 1.7f, position, true);
        roadside.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(roadside);
        RashFlagAnimation animation = roadside.AddComponent<RashFlagAnimation>();
        animation.Initialize();
        flags.Add(animation);
        if (actor != null)
        {
            billboards.Remove(roadside.transform);
            roadside.AddComponent<RashRoadActorVisual>().Initialize(actor);
        }
        return roadside;
    }

    public GameObject RegisterRoadActor(RashRoadActors.Actor actor, Vector3 position)
    {
        if (actor.Type == RashRoadActors.Kind.FlagGirl)
            return RegisterFlagGirl(position, actor);
        string textureName = "Population/" + (actor.Type == RashRoadActors.Kind.Pedestrian ? "pedestrian_" + actor.Variant : actor.Type == RashRoadActors.Kind.SmallAnimal ? "animal_small" : "animal_large") + "_idle";
        // Large animals are 2.8 units. A positive WorldHeight overrides these, and the pedestrian
        // factor still applies afterwards: 2.97 becomes about 3.42.
        float height = actor.Type == RashRoadActors.Kind.Pedestrian ? 2.97f : actor.Type == RashRoadActors.Kind.SmallAnimal ? 1.4f : 0.7f * 2f * 2f;
        if (actor.WorldHeight > 0f)
            height = actor.WorldHeight;
        if (actor.Type == RashRoadActors.Kind.Pedestrian)
            height *= 1.1503121f;
        // NativeIdle changes only the texture; the object keeps the name textureName.
        Texture2D texture = Texture(actor.NativeIdle ?? textureName);
        if (!texture)
            return null;
        GameObject roadside = SpriteObject(textureName, texture, height, position, true);
        roadside.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(roadside);
        billboards.Remove(roadside.transform);
        roadside.AddComponent<RashRoadActorVisual>().Initialize(actor);
        return roadside;
    }

    public void SetCamera(Camera camera)
    {
        worldCamera = camera;
        CameraSky main = RegisterSky(camera, 27);
        if (main != null)
        {
            backdrop = main.Root;
            horizonMaterial = main.Horizon;
            cloudsMaterial = main.Clouds;
        }
        RefreshVisibility();
    }

    public void SetMirrorCameras(Camera left, Camera right)
    {
        mirrorLeft = left; mirrorRight = right;
        foreach (RashBikeView view in bikeViews)
            view.SetMirrors(left, right);
        RegisterSky(left, 28);
        RegisterSky(right, 29);
        RefreshVisibility();
    }

    private CameraSky RegisterSky(Camera camera, int layer)
    {
        if (!Texture("horizon_brazil"))
            return null;
        CameraSky sky = new CameraSky
        {
            Camera = camera,
            Root = new GameObject("Original Brazil panorama"),
            PreviousYaw = camera.transform.eulerAngles.y,
            Heading = camera.transform.eulerAngles.y,
        };
        sky.Root.transform.SetParent(camera.transform, false);
        sky.Root.layer = layer;
        // Clear all three sky layers first, then add this camera's own, so each camera (27 main,
        // 28 left mirror, 29 right mirror) renders only its own panorama.
        camera.cullingMask = (camera.cullingMask & ~SkyMask) | (1 << layer);
        // Strips sit at 280 units or 88% of the far plane, whichever is nearer, so they stay
        // inside it. Far 200 gives 176. Every layout number is authored for 280.
        float distance = Mathf.Min(280f, camera.farClipPlane * 0.88f);
        // Scale the strips with the camera's field of view relative to 65 degrees.
        float fieldOfViewScale = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) /
                                 Mathf.Tan(Mathf.PI * 65f / 360f);
        sky.Horizon = BackdropStrip(sky.Root.transform, layer, distance, "Horizon",
            Texture("PacingSkies/horizon_brazil"),
            42f * fieldOfViewScale, 106.25f * fieldOfViewScale);
        float cloudHeight = 210.9375f * fieldOfViewScale;
        // At 280 units, 280 * tan(half FOV) is the half view height. Clouds sit 8% above that,
        // lowered by 35% of their height: at 65 degrees, about 192.6 - 73.8 = 118.8.
        float cloudY = 280f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.08f - cloudHeight * 0.35f;
        sky.Clouds = BackdropStrip(sky.Root.transform, layer, distance, "Clouds",
            Texture("PacingSkies/clouds_brazil"), cloudY, cloudHeight);
        // Matches BackdropStrip's y * ratio so SetTrack can restore the base height.
        sky.CloudBaseY = cloudY * distance / 280f;
        skies.Add(sky);
        return sky;
    }

    public void AdvanceSky(float dt, float steering)
    {
        // The target is at most 0.035 texture widths, approached at 0.06 per second, so a full
        // swing from centre takes about 0.58 s.
        steeringParallax = Mathf.MoveTowards(steeringParallax,
            Mathf.Clamp(steering, -1f, 1f) * 0.035f, dt * 0.06f);
    }

    private Material BackdropStrip(Transform parent, int layer, float distance, string name,
        Texture2D texture, float y, float height)
    {
        GameObject strip = GameObject.CreatePrimitive(PrimitiveType.Quad);
        strip.name = name;
        // The sky quad needs no collider.
        Destroy(strip.GetComponent<Collider>());
        strip.layer = layer;
        strip.transform.SetParent(parent, false);
        float ratio = distance / 280f;
        strip.transform.localPosition = new Vector3(0f, y * ratio, distance);
        strip.transform.localScale = new Vector3((name == "Horizon" ? 1700f : 2700f) * ratio *
            Mathf.Tan(parent.GetComponentInParent<Camera>().fieldOfView * 0.5f * Mathf.Deg2Rad) /
            Mathf.Tan(Mathf.PI * 65f / 360f),
            height * ratio, 1f);
        Material material = new Material(Shader.Find("Rash/OriginalBackdrop"));
        material.mainTexture = texture;
        material.SetFloat("_CloudRepeat", name == "Clouds" ? 1 : 0);
        // This wrap mode is set on the cached Resources texture, so it applies to every user of
        // that texture. Repeat is what lets the scrolling offsets wrap.
        texture.wrapMode = TextureWrapMode.Repeat;
        strip.GetComponent<MeshRenderer>().sharedMaterial = material;
        ownedMaterials.Add(material);
        return material;
    }

    public void SetTrack(int trackIndex)
    {
        countryMatches = trackIndex == RashCourse.CountryIndex;
        if (countryMatches)
        {
            foreach (CameraSky sky in skies)
            {
                sky.Horizon.mainTexture = Texture("PacingSkies/horizon_" + RashCountryCatalog.Get(trackIndex).key);
                sky.Clouds.mainTexture = Texture("PacingSkies/clouds_" + RashCountryCatalog.Get(trackIndex).key);
                // Relies on the strip name given in BackdropStrip.
                Transform cloudStrip = sky.Root.transform.Find("Clouds");
                Vector3 position = cloudStrip.localPosition;
                // Track 4's panorama needs the clouds raised.
                position.y = sky.CloudBaseY + (trackIndex == 4 ?
                    position.z * Mathf.Tan(sky.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.44f : 0f);
                cloudStrip.localPosition = position;
                sky.Horizon.mainTexture.wrapMode = sky.Clouds.mainTexture.wrapMode = TextureWrapMode.Repeat;
                sky.Root.name = "Original " + RashCountryCatalog.Get(trackIndex).name + " panorama";
            }
        }
        RefreshVisibility();
    }

    public void SetCourseRoot(Transform root)
    {
        courseRoot = root;
    }

    /// <summary>
    /// Sprites are deactivated, not destroyed. originalScenery is dropped without re-enabling
    /// anything, so placeholders keep their last active state. Bikes are untouched.
    /// </summary>
    public void ClearCourseScenery()
    {
        RashHdPresentation presentation = GetComponent<RashHdPresentation>();
        if (presentation)
            presentation.Invalidate();  // Presenter sees these units disappear.
        foreach (GameObject sprite in spriteScenery)
            if (sprite)
            {
                billboards.Remove(sprite.transform);
                sprite.SetActive(false);
            }
        foreach (Sprite sprite in courseSprites)
            if (sprite)
            {
                // Removed from ownedSprites so OnDestroy does not destroy it a second time.
                ownedSprites.Remove(sprite);
                Destroy(sprite);
            }
        courseSprites.Clear();
        spriteScenery.Clear();
        originalScenery.Clear();
        flags.Clear();
    }

    /// <summary>
    /// Turns on the remastered mode and the original sprite art.
    /// </summary>
    public void Toggle()
    {
        RashRemaster.Enabled = true;
        enabledArt = true;
        RefreshVisibility();
    }

    /// <summary>
    /// Placeholders and sprites are exact complements. Bikes depend only on enabledArt, while
    /// scenery and sky also need countryMatches.
    /// </summary>
    private void RefreshVisibility()
    {
        foreach (GameObject bike in originalBikes)
            if (bike)
                bike.SetActive(!enabledArt);
        foreach (GameObject bike in spriteBikes)
            if (bike)
                bike.SetActive(enabledArt);
        foreach (GameObject original in originalScenery)
            if (original)
                original.SetActive(!enabledArt || !countryMatches);
        foreach (GameObject sprite in spriteScenery)
            if (sprite)
                sprite.SetActive(enabledArt && countryMatches);
        foreach (CameraSky sky in skies)
            if (sky.Root)
                sky.Root.SetActive(enabledArt && countryMatches);
    }

    public void SetLaunchWheelie(float amount)
    {
        launchWheelie = Mathf.Clamp01(amount);
        if (riderAnimation)
            riderAnimation.SetWheelie(launchWheelie);
    }

    public void PlayAttack(string name, bool left)
    {
        if (riderAnimation && enabledArt)
            riderAnimation.Play(name, left);
    }

    public void AdvanceRiderAnimation(float dt)
    {
        if (enabledArt)
            foreach (RashRiderAnimation animation in bikeAnimations.Values)
                if (animation)
                    animation.Step(dt);
        if (enabledArt)
            foreach (RashWeaponVisual weapon in bikeWeapons.Values)
                if (weapon)
                    weapon.Step(dt);
    }

    public void StepBikeMotion(Transform root, float dt, float speed, bool riding,
        Pose? model = null, float scale = 1f, Vector3[] outlets = null, bool damaged = false)
    {
        if (bikePixels.TryGetValue(root, out RashRiderPixels pixels) && pixels)
            pixels.Step(dt, speed, riding, model, scale, outlets, damaged);
    }

    public void ResetRiderAnimation()
    {
        steeringParallax = 0f;
        foreach (RashRiderPixels pixels in bikePixels.Values)
            if (pixels)
                pixels.Step(0, 0, false);
        foreach (RashRiderAnimation animation in bikeAnimations.Values)
            if (animation)
                animation.ResetPose();
        foreach (RashWeaponVisual weapon in bikeWeapons.Values)
            if (weapon)
                weapon.StopSwing();
        foreach (RashFlagAnimation flag in flags)
            flag.ResetPose();
    }

    /// <summary>Rival AI punches use the same registered sprite animation clips
    /// as the player so their fist and heavier body motion cannot become rigid.</summary>
    public void PlayRivalAttack(Transform root, bool left, RashWeapon weapon = RashWeapon.None)
    {
        if (weapon != RashWeapon.None)
        {
            PlayArmedAttack(root, weapon, left);
            return;
        }
        if (enabledArt && bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.Play("punch", left);
    }

    public void PlayWeaponReady(Transform root, RashWeapon weapon, bool left)
    {
        if (enabledArt && bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.PlayReady(weapon, left);
    }

    public void PlayArmedAttack(Transform root, RashWeapon weapon, bool left)
    {
        if (enabledArt && bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.PlayWeapon(weapon, left);
        SwingWeapon(root, weapon, left);
    }

    public void SetBikeSignals(Transform root, bool braking, bool policeLights, float clock, bool automatic = false)
    {
        if (bikePixels.TryGetValue(root, out RashRiderPixels pixels))
            pixels.SetSignals(braking || (automatic && pixels.AutomaticBraking), policeLights, clock);
    }

    public void SetBikeLean(Transform root, float amount)
    {
        if (bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.SetLean(amount);
    }

    public void SetBikeRampFlight(Transform root, float remaining)
    {
        if (bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.SetRampFlight(remaining);
    }

    public void SetBikeWheelie(Transform root, float amount)
    {
        if (bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.SetWheelie(amount);
    }

    public void SetBikeCelebration(Transform root, bool active, float time)
    {
        if (bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.SetCelebrating(active, time);
    }

    public void SetBikeStun(Transform root, float remaining, bool electric = true)
    {
        if (bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.SetStunned(remaining, electric);
        // Only an active stun cancels a swing.
        if (remaining > 0f && bikeWeapons.TryGetValue(root, out RashWeaponVisual weapon))
            weapon.StopSwing();
    }

    public void SwingWeapon(Transform root, RashWeapon weapon, bool left)
    {
        if (bikeWeapons.TryGetValue(root, out RashWeaponVisual visual))
        {
            visual.SetWeapon(weapon);
            visual.PlaySwing(left);
        }
    }

    public RashBikeShadow BikeShadow(Transform root)
    {
        return bikeShadows.TryGetValue(root, out RashBikeShadow shadow) ? shadow : null;
    }

    public bool WeaponSwinging(Transform root)
    {
        return bikeWeapons.TryGetValue(root, out RashWeaponVisual visual) && visual.Swinging;
    }

    public void StopBikeAnimation(Transform root)
    {
        if (bikeAnimations.TryGetValue(root, out RashRiderAnimation anim))
            anim.ResetPose();
        if (bikeWeapons.TryGetValue(root, out RashWeaponVisual weapon))
            weapon.StopSwing();
    }

    public void SetBikeHitFlash(Transform root, float strength)
    {
        if (bikeImages.TryGetValue(root, out SpriteRenderer image))
            image.color = Color.Lerp(Color.white, new Color(1f, 0.45f, .35f), Mathf.Clamp01(strength));
    }

    public void SetBikeWeapon(Transform root, RashWeapon weapon)
    {
        if (bikeWeapons.TryGetValue(root, out RashWeaponVisual visual))
            visual.SetWeapon(weapon);
    }

    public void SetBikeDown(Transform root, bool down, float remaining)
    {
        if (bikeAnimations.TryGetValue(root, out RashRiderAnimation animation))
        {
            animation.SetDown(down);
            // remaining counts down from 2.8, and over the first 0.5 s tumble goes from 0 to 1. At
            // 2.55 the offset is 0.75 sideways and forward and 1.1 up, the peak of the arc; from
            // 2.3 on it rests at 1.5, 0, 1.5.
            float tumble = down ? Mathf.Clamp01((2.8f - remaining) / 0.5f) : 0f;
            animation.transform.localPosition = new Vector3(tumble * 1.5f, down ? Mathf.Sin(tumble * Mathf.PI) * 1.1f : 0f, tumble * 1.5f);
        }
    }

    void LateUpdate()
    {
        using (RashPerformanceAudit.Measure(
            RashPerformanceAudit.Area.Billboards))
        {
            LateUpdateAuditedCore();
        }
    }

    void LateUpdateAuditedCore()
    {
        if (!worldCamera)
            return;
        // Yaw only, so billboards stay upright when the camera pitches.
        Quaternion facing = Quaternion.Euler(0f, worldCamera.transform.eulerAngles.y, 0f);
        // In this mode every registered sprite except riders is turned, and the billboards list is
        // ignored, so removing signs or actors from that list has no effect here.
        if (RashCourse.IsOriginalTest)
            foreach (SpriteRenderer sprite in RashRenderRegistry.Candidates(worldCamera))
            {
                if (!sprite || !sprite.enabled || !sprite.gameObject.activeInHierarchy ||
                    sprite.GetComponent<RashRiderPixels>())
                    continue;
                // Registered sprites other than riders take the camera's
                // horizontal yaw.
                sprite.transform.rotation = facing;
            }
        else
            foreach (Transform tracked in billboards)
            {
                if (!tracked || !tracked.gameObject.activeInHierarchy)
                    continue;
                tracked.rotation = facing;
            }
        foreach (GameObject bike in spriteBikes)
            if (bike)
                bike.transform.rotation = Quaternion.Euler(0f, worldCamera.transform.eulerAngles.y, bike.transform.parent.eulerAngles.z);
        foreach (CameraSky sky in skies)
        {
            float heading = sky.Camera.transform.eulerAngles.y;
            // Accumulating DeltaAngle unwraps the 0/360 seam of eulerAngles: a yaw going from 359
            // to 1 adds +2, not -358, so the texture offset never jumps.
            sky.Heading += Mathf.DeltaAngle(sky.PreviousYaw, heading);
            sky.PreviousYaw = heading;
            // One full camera turn scrolls one texture width. Clouds move at 0.8 of that and take
            // 1.35 times the steering shift, giving a slower layer with stronger sway.
            sky.Horizon.mainTextureOffset = new Vector2(-0.34f + sky.Heading / 360f + steeringParallax, 0f);
            sky.Clouds.mainTextureOffset = new Vector2(-0.34f + sky.Heading / 360f * 0.8f + steeringParallax * 1.35f, 0f);
        }
    }

    public Texture2D BuildNativeHud(float speed, float elapsed, int place, float health, float bikeHealth, float miles, RashRaceState.Rival nearest,
        int nitro = -1, bool boosting = false, string playerName = "PLAYER A", float maxSpeed = 58f)
    {
        if (nativeHud == null)
            nativeHud = new RashHudGraphics();
        return nativeHud.Build(speed, elapsed, place, health, bikeHealth, miles,
            nearest, nitro, boosting, playerName, maxSpeed);
    }

    public void DrawHud(float width, float height,  float speed, float elapsed, int place, float health, float bikeHealth, float miles, RashRaceState.Rival nearest,
        int nitro = -1, bool boosting = false, string playerName = "PLAYER A", float maxSpeed = 58f)
    {
        if (RashRemaster.Enabled)
        {
            RashRemaster.Hud(width, height, speed, elapsed, place, health, bikeHealth, miles, nearest,
                nitro, boosting, playerName, maxSpeed, RearView, RightRearView);
            return;
        }

        // Rebuilding the native HUD is a fixed-size pixel pass. Doing it for
        // every Game View repaint measurably reduced real-time smoothness, so
        // keep a small fixed cadence while retaining the restored instruments.
        if (nativeHud == null || Time.unscaledTime >= nextHudUpdate)
        {
            BuildNativeHud(speed, elapsed, place, health, bikeHealth, miles, nearest,
                nitro, boosting, playerName, maxSpeed);
            nextHudUpdate = Time.unscaledTime + 1f / 30f;
        }
        float roadBottom = height * RoadViewFraction;
        // The native screen is 320x224, so HUD coordinates are scaled per axis.
        float sx = width / 320f, sy = height / 224f;
        GUI.DrawTexture(new Rect(0, roadBottom, width, height - roadBottom), nativeHud.Texture,
            ScaleMode.StretchToFill);
        if (RearView)
        {
            // Each mirror is 64x35 native pixels, placed 5 rows below the road. The right one sits
            // at x 256 (320 - 64). A tex-coord width of -1 flips the image like a mirror. The
            // right mirror falls back to RearView, and neither is drawn without RearView.
            GUI.DrawTextureWithTexCoords(new Rect(0f, roadBottom + 5f * sy, 64f * sx, 35f * sy), RearView,
                new Rect(1, 0, -1, 1));
            GUI.DrawTextureWithTexCoords(new Rect(256f * sx, roadBottom + 5f * sy, 64f * sx, 35f * sy),
                RightRearView ? RightRearView : RearView, new Rect(1, 0, -1, 1));
        }
    }

    void OnDestroy()
    {
        RashConceptHud.Release();
        if (nativeHud != null)
            nativeHud.Dispose();
        foreach (Sprite sprite in ownedSprites)
            if (sprite)
                Destroy(sprite);
        // ownedMaterials contains only material assets allocated via
        // new Material(...) in this component. Shader.Find results and
        // textures loaded from Resources are deliberately absent.
        foreach (Material material in ownedMaterials)
            if (material)
                Destroy(material);
    }

    private sealed class CameraSky
    {
        public Camera Camera;
        public GameObject Root;
        public Material Horizon;
        public Material Clouds;
        public float CloudBaseY;
        public float PreviousYaw;
        public float Heading;
    }
}
