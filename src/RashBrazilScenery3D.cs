using System.Collections.Generic;
using UnityEngine;

// Geometry kit, sector registry, spawning and per-frame visibility for
// Brazil three-dimensional scenery.
public sealed partial class RashBrazilScenery3D : MonoBehaviour {
    public static bool BakeReadable;
    private static Material alpineTreePaint, paint, shadow;
    private static Mesh shadowQuad, foundationCube;
    private static bool subscribed, sourceMode;
    private static RashPrototype sceneOwner;
    private const int GermanyCellRadius = 5;
    private RashCourse.Model definition;
    private SpriteRenderer source;
    private Transform modelRoot;
    private MeshRenderer body, contact, face, canopy;
    private RashSceneShade shade;
    private Vector3 origin;
    private float originalHeight;
    private bool flip;
    private MaterialPropertyBlock block, foundationBlock;
    private MeshRenderer foundation;
    public bool Decorative;
    public float DressingHeight;
    private MaterialPropertyBlock lodNearBlock, lodFarBlock;
    private MeshFilter hdBodyFilter;
    private bool placementCached;
    private float courseDistance, courseLane;
    private Quaternion baseRotation;
    private RashRoadSignVisual signState;
    private Mesh bodyMesh;
    private Color cachedTint;
    private bool hdKnown, hdValue;
    private bool coverChecked, coverBlocked;
    private RashRecoveryNavigation.Box? walkFootprint;

    public static Mesh BuildAlpineRamp(int id, bool low) {
        Builder b = new Builder(id);
        b.PreserveUnitHeight = true;
        Color plank = new Color(0.34f, 0.23f, 0.13f), steel = new Color(0.16f, 0.17f, 0.16f), paint = new Color(0.72f, 0.49f, 0.1f);
        int segments = low ? 10 : 20;
        for (int i = 0; i < segments; i++) {
            // The deck runs from z -2 to 2 and rises 0.25 per unit, so it goes from 0 to 1 high.
            // Each plank covers 97% of its step: 20 segments give 0.2 steps with 0.194 planks.
            float z0 = -2f + i * 4f / segments, z1 = z0 + 4f * 0.97f / segments, h0 = (z0 + 2f) * .25f, h1 = (z1 + 2f) * .25f;
            // Every third plank is lighter to break up the surface.
            b.Quad(new Vector3(-1, h0, z0), new Vector3(-1, h1, z1), new Vector3(1, h1, z1), new Vector3(1, h0, z0), plank * (i % 3 == 0 ? 1.18f : 1f), 2);
            // A dark riser 0.075 deep closes the step under each plank's leading edge.
            b.Quad(new Vector3(-1, h0 - .075f, z0), new Vector3(-1, h0, z0), new Vector3(1, h0, z0), new Vector3(1, h0 - .075f, z0), plank * .65f, 2);
            b.Beam(new Vector3(-.99f, h0 - .025f, z0), new Vector3(.99f, h0 - .025f, z0), .035f, steel, 7);
        }
        foreach (int side in new[] { -1, 1 }) {
            float runoutX = side * .96f;
            b.Beam(new Vector3(runoutX, .025f, -2f), new Vector3(runoutX, 1.025f, 2f), .035f, paint, 7);
            for (int local = 0; local < 3; local++) {
                // Three supports per side at z 0.2, 1.05 and 1.9. Each stops 0.03 below the deck
                // above it.
                float runoutZ = .2f + local * .85f, runoutH = (runoutZ + 2f) * .25f;
                b.Beam(new Vector3(runoutX, .015f, runoutZ), new Vector3(runoutX, runoutH - .03f, runoutZ), .055f, steel, 7);
            }
            b.Beam(new Vector3(runoutX, .02f, .1f), new Vector3(runoutX, .94f, 1.85f), .04f, steel, 7);
        }
        // The lip sits across the top edge of the deck.
        b.Box(new Vector3(0, .95f, 1.98f), new Vector3(2, .15f, .12f), plank * .7f, 2);
        return b.Finish("Alpine open timber jump " + id + (low ? " far" : " near"));
    }

    private static HashSet<int> sharedHdIds;
    private static bool SharedHdModel(int id) {
        if (sharedHdIds == null) {
            sharedHdIds = new HashSet<int>();
            TextAsset catalog = Resources.Load<TextAsset>("Remaster/BrazilHD/art");
            if (catalog) {
                // Ids from 900 up are debris (see HdDebrisMesh), so they are never treated as
                // shared.
                foreach (Art item in JsonUtility.FromJson<ArtLibrary>(catalog.text).entries) if (item.id < 900) sharedHdIds.Add(item.id);
            }
        }
        return sharedHdIds.Contains(id);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the Germany ranges apply only on that test course. Id
    /// 137 never gets an HD model.
    /// </summary>
    private static bool HighResolutionModel(int id) { return RashCourse.IsGermanyTest && id >= 152 && id <= 156 || RashCourse.IsGermanyTest && id >= 308 && id <= 314 || id != 137 && id < 900 && ArtInfo(id)?.highResolution == true; }

    private static Mesh LoadHdModel(RashCourse.Model d, bool distant) {
        // Ids listed in the shared BrazilHD catalog always use source 0, so every country reuses
        // one mesh for them.
        int source = SharedHdModel(d.id) ? 0 : Mathf.Max(0, RashCourse.CountryIndex);
        // Cache key packs country, id and near/far into one int: source 3, id 120, far gives
        // ((3*1024+120)*2)+1 = 6385. Ids must stay below 1024 or keys from different countries
        // collide.
        int key = ((source * 1024 + d.id) * 2) + (distant ? 1 : 0);
        Mesh hd;
        // The truth test also rejects a cached mesh that has been destroyed, so it is rebuilt
        // instead of being returned.
        if (hdModels.TryGetValue(key, out hd) && hd) return hd;
        if (RashCourse.IsGermanyTest && d.category == "tree" && d.id >= 308 && d.id <= 314) {
            hd = KickstandAlpineTrees.Build(d.id, !distant);
            hdModels[key] = hd;
            return hd;
        }
        if (RashCourse.IsGermanyTest && d.id >= 152 && d.id <= 156) {
            hd = BuildAlpineRamp(d.id, distant);
            hdModels[key] = hd;
            return hd;
        }
        hd = Resources.Load<Mesh>((source == 0 ? "Remaster/BrazilHD/Models/" : "Remaster/WorldHD/Models/" + source + "/") + d.id + (distant ? "-far" : ""));
        if (!hd) hd = BuildHdModel(d, distant);
        // Near tree meshes are tracked so Reset can destroy them.
        if (d.category == "tree" && !distant) detailedTrees.Add(hd);
        hdModels[key] = hd;
        return hd;
    }

    public static Mesh BuildHdModel(RashCourse.Model d, bool distant = false) {
        Builder b = new Builder(d.id);
        if (d.id == 132) {
            b.Box(new Vector3(0, 0.28f, -0.025f), new Vector3(0.035f, 0.56f, 0.04f), new Color(0.30f, 0.18f, 0.09f));
        } else if (d.id >= 152 && d.id <= 156) {
            BuildWorldRamp(b, d.id, distant);
        } else if (ReferenceVegetation(d)) {
            Kit.ReferenceTree(b, d, distant);
        } else if (SolidBuilding(d)) {
            Kit.ReferenceBuilding(b, d, distant);
            b.Stretch(new Vector3(1.1f, 1, 1.5f));
        } else if (!Kit.ReferenceProp(b, d, distant)) {
            if (RashCourse.CountryIndex > 0 && !SharedHdModel(d.id)) {
                if (!Kit.CampaignBuild(b, d)) {
                    if (d.category == "building") Kit.HdBuilding(b, d.id, distant);
                    else if (d.category == "tree") Kit.HdTree(b, d.id, distant);
                    else if (d.category == "sign") Kit.Sign(b, d);
                    else Kit.Prop(b, d.id);
                }
                // Campaign buildings are stretched deeper than reference buildings (1.85 against
                // 1.5).
                if (SolidBuilding(d)) b.Stretch(new Vector3(1.15f, 1, 1.85f));
            } else {
                Kit.HdBuild(b, d, distant);
            }
        }
        return b.Finish("Brazil HD " + d.id + (distant ? " far" : " near"));
    }

    /// <summary>
    /// Debris ids are 900+type, so type must stay below 124 to keep the id under 1024 for the cache
    /// key.
    /// </summary>
    public static Mesh HdDebrisMesh(int type, bool distant = false) { return LoadHdModel(new RashCourse.Model() { id = 900 + type, category = "prop", kind = -1 }, distant); }

    public static Mesh BuildPropertyFence() {
        Builder b = new Builder(44221);
        b.PreserveUnitHeight = true;
        Color timber = new Color(0.30f, 0.24f, 0.13f);
        // Posts are 2.5 apart from x -5 to 5. The 10.2-wide rails reach just past the outer posts.
        for (int i = -2; i <= 2; i++) b.Box(new Vector3(i * 2.5f, 0.55f, 0), new Vector3(.15f, 1.10f, .15f), timber);
        foreach (float y in new[] { 0.35f, 0.78f }) b.Box(new Vector3(0, y, 0), new Vector3(10.2f, .12f, .09f), timber * 1.15f);
        return b.Finish("Rural timber property boundary");
    }

    private static bool artLoaded;
    private static bool ArtFor(int id, out Texture2D texture, out Vector4 rect) {
        if (!artLoaded) {
            artLoaded = true;
            TextAsset all = Resources.Load<TextAsset>("Remaster/WorldScenery/art");
            // Load order matters because later entries overwrite earlier ones. BrazilHD entries
            // are keyed by bare id, which is also the key for country 0, and WorldHD overrides the
            // world entries.
            if (all) foreach (Art item in JsonUtility.FromJson<ArtLibrary>(all.text).entries) artwork[item.country * 1024 + item.id] = item;
            TextAsset active = Resources.Load<TextAsset>("Remaster/BrazilHD/art");
            if (active) foreach (Art item in JsonUtility.FromJson<ArtLibrary>(active.text).entries) artwork[item.id] = item;
            TextAsset high = Resources.Load<TextAsset>("Remaster/WorldHD/art");
            if (high) foreach (Art item in JsonUtility.FromJson<ArtLibrary>(high.text).entries) artwork[item.country * 1024 + item.id] = item;
        }
        texture = null; rect = Vector4.zero;
        Art art; if (!artwork.TryGetValue(CacheKey(id), out art)) return false;
        if (!textures.TryGetValue(art.path, out texture)) { texture = Resources.Load<Texture2D>(art.path); textures[art.path] = texture; }
        if (!texture) return false;
        // High-resolution entries give their rect in the pixel space of the source art rather than
        // the loaded texture. A rect x of 64 on a 256-wide source gives 0.25.
        float sourceWidth = art.highResolution ? art.sourceWidth : texture.width, sourceHeight = art.highResolution ? art.sourceHeight : texture.height;
        rect = new Vector4(art.rect[0] / sourceWidth, art.rect[1] / sourceHeight, art.rect[2] / sourceWidth, art.rect[3] / sourceHeight);
        return true;
    }
    /// <summary>
    /// Id 42 is keyed without a country, so all countries share its artwork and mesh. Other ids get
    /// country*1024+id, e.g. country 2, id 17 gives 2065.
    /// </summary>
    private static int CacheKey(int id) { return id == 42 ? id : Mathf.Max(0, RashCourse.CountryIndex) * 1024 + id; }
    private static Art ArtInfo(int id) {
        Vector4 unused;
        Texture2D unused2;
        ArtFor(id, out unused2, out unused);
        Art art;
        return artwork.TryGetValue(CacheKey(id), out art) ? art : null;
    }

    private static bool SolidBuilding(RashCourse.Model d) { return d.category == "building" || d.id == 259 || d.id == 297 || d.id == 298 || d.id == 387; }
    private static bool PalmType(int id) { return id == 106 || id >= 230 && id <= 235; }
    private static bool GroundFoliage(int id) { return id >= 5 && id <= 10 || id >= 14 && id <= 16 || id == 20 || id >= 29 && id <= 32 || id == 111 || id == 112 || id == 237 || id == 21 || id >= 33 && id <= 36 || id == 110 || id >= 271 && id <= 278 || id == 432; }
    private static bool Foliage(int id) { return GroundFoliage(id) || ArtInfo(id) != null && ArtInfo(id).category == "tree" && id != 316; }

    private bool HasHdModel {
        get {
            // Worked out once per instance. The first call loads the art catalogs through ArtInfo.
            if (!hdKnown) { hdValue = HighResolutionModel(definition.id); hdKnown = true; }
            return hdValue;
        }
    }
    public bool ActiveModel { get { return modelRoot && modelRoot.gameObject.activeSelf; } }
    public int ModelId { get { return definition != null ? definition.id : -1; } }
    public Transform ModelRoot { get { return modelRoot; } }

    /// <summary>
    /// Runs before the first scene loads, which clears static caches and the camera hook when
    /// domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() {
        if (alpineTreePaint) Destroy(alpineTreePaint);
        alpineTreePaint = null;
        // Unhook so PrepareAll is never registered twice.
        if (subscribed) Camera.onPreCull -= PrepareAll;
        subscribed = false;
        live.Clear(); buildings.Clear(); ResidentModelCount = 0;
        germanyBuckets.Clear(); germanyWindow = new Vector2Int(int.MinValue, int.MinValue);
        // window = int.MinValue guarantees the next Window call cannot match the old range.
        routeBuckets.Clear(); nearby.Clear(); bucketDirty = true; window = int.MinValue;
        sceneOwner = null;
        // Meshes that are also held in hdModels are skipped here. Detailed tree meshes are
        // destroyed separately below.
        foreach (Mesh m in meshes.Values) if (m && !hdModels.ContainsValue(m)) Destroy(m);
        foreach (Mesh m in faces.Values) if (m) Destroy(m);
        foreach (Material m in signs.Values) if (m) Destroy(m);
        if (paint) Destroy(paint);
        if (shadow) Destroy(shadow);
        if (shadowQuad) Destroy(shadowQuad);
        if (foundationCube) Destroy(foundationCube);
        foreach (Mesh m in foliageMeshes.Values) if (m) Destroy(m);
        foreach (Material m in foliageMaterials.Values) if (m) Destroy(m);
        foliageMeshes.Clear(); foliageMaterials.Clear();
        artwork.Clear(); textures.Clear(); artLoaded = false;
        meshes.Clear(); faces.Clear(); signs.Clear(); shadow = null; paint = null; foundationCube = null; shadowQuad = null; Enabled = true;
        foreach (Mesh m in detailedTrees) if (m) Destroy(m);
        detailedTrees.Clear();
        hdModels.Clear();
    }

    public void Initialize(RashCourse.Model m, float height, Vector3 position, bool mirrored) {
        if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2) gameObject.layer = 26;
        block = new MaterialPropertyBlock();
        foundationBlock = new MaterialPropertyBlock();
        definition = m;
        source = GetComponent<SpriteRenderer>();
        origin = position;
        originalHeight = height;
        flip = mirrored;
        shade = GetComponentInParent<RashSceneShade>();
        // One static camera hook serves every instance.
        if (!subscribed) { Camera.onPreCull += PrepareAll; subscribed = true; }
        live.Add(this);
        if (SolidBuilding(m)) RegisterBuilding();
        // A new entry forces the next window update to re-sort all buckets.
        bucketDirty = true;
        // The sprite shows only when models are off or this model is unsupported, and never for
        // decorative entries.
        if (source) source.enabled = (!Enabled || !RashRemaster.Enabled || !Supports(definition)) && !Decorative;
    }

    private static void PrepareAll(Camera camera) {
        if (!RashWorldVisibility.DrawsRoad(camera)) return;
        using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.Scenery)) PrepareAllAuditedCore(camera);
    }

    private static void PrepareAllAuditedCore(Camera camera) {
        bool wantsModels = Enabled && RashRemaster.Enabled;
        // Sprites are toggled only when the mode changes, not every frame.
        if (sourceMode != wantsModels) {
            sourceMode = wantsModels;
            foreach (RashBrazilScenery3D entry in live) if (entry && entry.source) entry.source.enabled = (!wantsModels || !Supports(entry.definition)) && !entry.Decorative;
        }
        if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2) { GermanyWindow(); foreach (RashBrazilScenery3D entry in nearby) if (entry) entry.Prepare(camera); return; }
        if (RashCourse.IsOriginalTest) { Window(); foreach (RashBrazilScenery3D entry in nearby) if (entry) entry.Prepare(camera); return; }
        // Walks backwards so RemoveAt does not skip the next entry. Destroyed entries are pruned
        // as they are met.
        for (int index = live.Count - 1; index >= 0; index--) if (!live[index]) { live.RemoveAt(index); continue; } else live[index].Prepare(camera);
    }

    public static int InstanceCount { get { return live.Count; } }
    public static int CachedModelCount { get { return meshes.Count; } }
    public static int ResidentModelCount { get; private set; }
    public static bool Supports(RashCourse.Model m) { return m != null && m.kind < 0 && m.id != 78 && m.id != 84 && m.id != 90 && m.id != 91 && m.id != 318 && m.id != 326 && m.id != 348 && m.id != 373 && m.id != 423 && (m.category == "building" || m.category == "tree" || m.category == "prop" || m.category == "sign" || m.category == "ramp"); }

    public static int NearbyCount { get { return nearby.Count; } }

    private void ReleaseVisual() {
        if (modelRoot) {
            // Clamped so the count never goes below zero.
            ResidentModelCount = Mathf.Max(0, ResidentModelCount - 1);
            // Destroy is deferred to the end of the frame, so deactivating first hides the model
            // at once and makes ActiveModel false.
            modelRoot.gameObject.SetActive(false);
            Destroy(modelRoot.gameObject);
        }
        modelRoot = null;
        foundation = null;
        body = contact = face = canopy = null;
        hdBodyFilter = null;
        bodyMesh = null;
        lastFall = -2f;
        cachedTint = Color.clear;
        // int.MinValue forces a fresh tint the next time the model is built.
        cachedShadeVersion = int.MinValue;
        tintFrame = -1;
    }

    private static void Window() {
        // The owner lookup is cached and repeated only while none is found.
        if (!sceneOwner) sceneOwner = FindFirstObjectByType<RashPrototype>();
        // The window centre is a 256-unit bucket index: a presentation distance of 1300 gives 5.
        // The fallback of 18 gives bucket 0.
        int range = Mathf.FloorToInt((sceneOwner ? sceneOwner.PresentationDistance : 18f) / 256f);
        // Skipped when no entry was added and the centre bucket is unchanged.
        if (!bucketDirty && range == window) return;
        if (bucketDirty) {
            routeBuckets.Clear();
            foreach (RashBrazilScenery3D item in live) if (item) {
                RashCourseProp prop = item.GetComponent<RashCourseProp>(); RashSceneryDetail detail = item.GetComponent<RashSceneryDetail>();
                item.courseDistance = prop ? prop.Distance : detail ? detail.Distance : item.origin.z;
                int bucket = Mathf.FloorToInt(item.courseDistance / 256f); List<RashBrazilScenery3D> bucketItems;
                if (!routeBuckets.TryGetValue(bucket, out bucketItems)) { bucketItems = new List<RashBrazilScenery3D>(); routeBuckets[bucket] = bucketItems; }
                bucketItems.Add(item);
            }
            bucketDirty = false;
        }
        // Only entries from the previous window are checked. Anything beyond 5 buckets from the
        // centre drops its model before the new list is built.
        foreach (RashBrazilScenery3D entry in nearby) if (entry && Mathf.Abs(Mathf.FloorToInt(entry.courseDistance / 256f) - range) > 5) entry.ReleaseVisual();
        nearby.Clear();
        // Eleven buckets, i.e. 2816 units of course, are kept active.
        for (int bucket = range - 5; bucket <= range + 5; bucket++) {
            List<RashBrazilScenery3D> bucketItems;
            if (routeBuckets.TryGetValue(bucket, out bucketItems)) nearby.AddRange(bucketItems);
        }
        window = range;
    }

    public static bool OwnsMaterial(Material m) {
        if (!m) return false;
        if (m == paint || m == shadow) return true;
        foreach (Material sign in signs.Values) if (m == sign) return true;
        foreach (Material foliage in foliageMaterials.Values) if (m == foliage) return true;
        return false;
    }

    /// <summary>
    /// FloorToInt keeps negative coordinates in their own cell: x = -10 maps to cell -1, not 0.
    /// </summary>
    private static Vector2Int SceneryCell(Vector3 p) { return new Vector2Int(Mathf.FloorToInt(p.x / 256f), Mathf.FloorToInt(p.z / 256f)); }
    /// <summary>
    /// An 11 by 11 block of cells around the centre.
    /// </summary>
    private static bool InGermanyWindow(Vector2Int cell, Vector2Int center) { return Mathf.Abs(cell.x - center.x) <= 5 && Mathf.Abs(cell.y - center.y) <= 5; }
    private static void GermanyWindow() {
        if (!sceneOwner) sceneOwner = FindFirstObjectByType<RashPrototype>();
        Vector2Int cell = SceneryCell(sceneOwner ? sceneOwner.SceneryWindowFocus : Vector3.zero);
        if (!bucketDirty && cell == germanyWindow) return;
        if (bucketDirty) {
            germanyBuckets.Clear();
            foreach (RashBrazilScenery3D entry in live) if (entry) {
                Vector2Int bucket = SceneryCell(entry.origin);
                List<RashBrazilScenery3D> items; if (!germanyBuckets.TryGetValue(bucket, out items)) { items = new List<RashBrazilScenery3D>(); germanyBuckets[bucket] = items; }
                items.Add(entry);
                // On a rebuild every live entry is checked, not just the old nearby list, because
                // new entries have not been sorted into cells yet.
                if (!InGermanyWindow(bucket, cell)) entry.ReleaseVisual();
            }
            bucketDirty = false;
        } else foreach (RashBrazilScenery3D entry in nearby) if (entry && !InGermanyWindow(SceneryCell(entry.origin), cell)) entry.ReleaseVisual();
        nearby.Clear();
        for (int cx = -5; cx <= 5; cx++) for (int cz = -5; cz <= 5; cz++) {
            List<RashBrazilScenery3D> items; if (germanyBuckets.TryGetValue(cell + new Vector2Int(cx, cz), out items)) nearby.AddRange(items);
        }
        germanyWindow = cell;
    }

    private static bool IsRamp(RashCourse.Model d) { return d != null && (d.category == "ramp" || d.id >= 152 && d.id <= 156); }
    /// <summary>
    /// Ramps have a fixed height. Solid buildings are scaled 1.25, or 1.75 for id 259.
    /// </summary>
    public float Height { get { return (IsRamp(definition) ? 1.2f : RashRoadsideRules.Height(definition.id, VisualHeight) * (SolidBuilding(definition) ? (definition.id == 259 ? 1.75f : 1.25f) : 1f)) * PlacementScale; } }
    private float VisualHeight {
        get {
            if (Decorative && DressingHeight > 0) return DressingHeight;
            if (RashCourse.CountryIndex > 0) return CampaignHeight(definition, originalHeight);
            if (definition.category != "building") return originalHeight;
            switch (definition.id) {
                case 260: return 12.5f;
                case 262: case 381: return 15f;
                case 372: return 8f;
                case 40: return 7.2f;
                case 302: return 9.5f;
                default: return 7.8f;
            }
        }
    }
    private bool CoverBlocked() {
        if (!coverChecked) {
            coverChecked = true;
            // Footprint width is the sprite's aspect ratio times its height, at least 2. Height 6
            // with width 40 and height 20 gives 12. Max(1, ...) avoids dividing by zero.
            coverBlocked = RashCoveredScenerySafety.Blocks(definition.id, origin, Mathf.Max(2f, originalHeight * definition.width / Mathf.Max(1, definition.height) * PlacementScale));
        }
        return coverBlocked;
    }
    private void CachePlacement() {
        if (placementCached) return;
        RashCourseProp prop = GetComponent<RashCourseProp>(); RashSceneryDetail detail = GetComponent<RashSceneryDetail>();
        courseDistance = prop ? prop.Distance : detail ? detail.Distance : origin.z;
        courseLane = prop ? prop.Lane : detail ? detail.Lane : origin.x;
        signState = GetComponent<RashRoadSignVisual>();
        // Buildings turn to face the road based on the side of their lane. Signs face back unless
        // 137 is mirrored. Other models get a fixed per-id yaw: id 11 gives 407 % 360 = 47
        // degrees.
        float yaw = RashCourse.Heading(courseDistance) + (IsRamp(definition) ? 0
            : (definition.category == "building" || definition.id == 259 || definition.id == 297 || definition.id == 298 || definition.id == 387 ? (courseLane < 0 ? 90 : -90)
               : definition.category == "sign" ? (definition.id == 137 && flip ? 0 : 180) : (definition.id * 37) % 360));
        // Ramps pitch to the road slope measured over 4 units. A rise of 0.4 gives atan2(0.4, 4)
        // of about 5.7 degrees, negated because positive x rotation tips the front down.
        baseRotation = Quaternion.Euler(IsRamp(definition) ? -Mathf.Atan2(RashCourse.Elevation(courseDistance + 2f) - RashCourse.Elevation(courseDistance - 2f), 4f) * Mathf.Rad2Deg : 0f,
            yaw + (prop ? prop.YawOffset : 0f), 0f);
        placementCached = true;
    }
    private Mesh BodyMesh() {
        int key = CacheKey(definition.id);
        Mesh mesh;
        if (!meshes.TryGetValue(key, out mesh)) {
            // Only the near variant is cached here, under the per-country key.
            mesh = HasHdModel ? LoadHdModel(definition, false) : Kit.Build(definition);
            meshes.Add(key, mesh);
        }
        return mesh;
    }
    private Vector3 MeshOrigin(Bounds bounds) {
        // Solid buildings are moved back along their facing by a share of their scaled depth.
        return origin - (SolidBuilding(definition) ? baseRotation * Vector3.forward * (bounds.size.z * (HasHdModel ? 0.48f : 0.22972974f) * Height) : Vector3.zero);
    }
    private void RegisterBuilding() {
        Vector2Int cell = SceneryCell(origin);
        List<RashBrazilScenery3D> bucket;
        // Buildings are indexed by the same 256-unit cells as the Germany window.
        if (!buildings.TryGetValue(cell, out bucket)) buildings[cell] = bucket = new List<RashBrazilScenery3D>();
        bucket.Add(this);
    }
}
