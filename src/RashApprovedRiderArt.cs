using System;
using System.Collections.Generic;
using UnityEngine;

// Loads the approved rider sheets and their manifest, selects the authored cell
// for a rider's current pose and facing, and binds the shader data for that cell.
public sealed class RashApprovedRiderArt : IDisposable
{
    [Serializable] public class Entry
    {
        public string id, source, role, side, view, bank;
        public bool mounted, bike, bird;
        public int sheet, cell, leanStage;
        public float anchorX, anchorY, bodyHeight, worldHeight, visualHeight;
        public float[] tire, wheel0, wheel1, chain;
    }
    [Serializable] class Manifest { public int tileSize, columns, rows; public Entry[] entries; }
    private readonly Dictionary<string, Entry> byId = new Dictionary<string, Entry>();
    private readonly Dictionary<string, Entry> byPose = new Dictionary<string, Entry>();
    private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    private readonly Dictionary<int, Texture2D> sheets = new Dictionary<int, Texture2D>();
    /// <summary>
    /// These riding sources are matched by name in TrySelect even when the manifest lists none of
    /// them.
    /// </summary>
    private readonly HashSet<string> knownSources = new HashSet<string>(StringComparer.Ordinal)
    {
        "rider_straight", "lean_static", "airborne_tucked", "wheelie_00", "wheelie_01", "frame_00",
    };
    private Manifest manifest;
    private static readonly RashRiderAppearance DefaultAppearance = RashRiderAppearance.ForPlayer(0, 0);

    public int Count { get { return byId.Count; } }
    public RashApprovedRiderArt()
    {
        var asset = Resources.Load<TextAsset>("Remaster/ApprovedRiders/manifest");
        // Without a manifest, Count is 0 and every lookup returns null or false.
        if (!asset) return;
        manifest = JsonUtility.FromJson<Manifest>(asset.text);
        foreach (var e in manifest.entries)
        {
            byId[e.id] = e;
            knownSources.Add(e.source);
            // Riding and view cells are picked by id in TrySelect, so they stay out of the pose
            // lookup. A later entry with the same key overwrites an earlier one.
            if (e.bank != "01-riding" && e.bank != "02-views")
                byPose[Key(e.role, e.source, e.side)] = e;
        }
    }
    private static string Key(string role, string source, string side)
    {
        return role + "/" + source + "/" + side;
    }

    public void Prewarm()
    {
        if (manifest == null) return;
        // Creating every sprite up front avoids per-frame sprite allocations.
        foreach (var e in manifest.entries) SpriteFor(e);
    }
    public Entry Find(string id) { Entry e; return byId.TryGetValue(id, out e) ? e : null; }
    public Sprite SpriteFor(Entry e)
    {
        if (e == null || manifest == null) return null;
        Sprite existing;
        // Sprites are cached per id, so each cell is created once and reused until Dispose.
        if (sprites.TryGetValue(e.id, out existing)) return existing;
        Texture2D tex;
        if (!sheets.TryGetValue(e.sheet, out tex))
        {
            tex = Resources.Load<Texture2D>("Remaster/ApprovedRiders/sheet_" + e.sheet.ToString("00"));
            // A missing sheet is cached as null, so it is not loaded again on each call.
            sheets[e.sheet] = tex;
        }
        if (!tex) return null;
        // Mounted sprites scale by their body height over a fixed world height;
        // the others use their own visual and world heights.
        float tile = manifest.tileSize;
        float visual = e.mounted ? e.bodyHeight : e.visualHeight;
        float world = e.mounted ? 3.8f : e.worldHeight;
        // The cell index runs row by row from the top, but texture rects start at the bottom, so
        // the row is flipped. For example, with 4 columns and 4 rows, cell 5 sits at x = 1 tile
        // and y = (4-1-1) = 2 tiles. The pivot's y is flipped the same way because anchorY is
        // measured from the top. Pixels per unit is visual over world height, so a mounted
        // bodyHeight of 380 gives 100 and the body spans 3.8 units.
        Sprite s = Sprite.Create(tex, new Rect(e.cell % manifest.columns * tile,
                (manifest.rows - 1 - e.cell / manifest.columns) * tile, tile, tile),
                new Vector2(e.anchorX / tile, 1f - e.anchorY / tile),
                Mathf.Max(1f, visual) / Mathf.Max(0.05f, world), 0, SpriteMeshType.FullRect);
        s.name="Approved " + e.id;
        sprites[e.id] = s;
        return s;
    }

    // Returns true only for authored ApprovedRiders cells. Pose itself is still
    // driven by RashRiderAnimation; this is a pure atlas-cell selector.
    public bool TrySelect(SpriteRenderer image, Camera camera, out Entry entry, out Sprite sprite)
    {
        entry = null; sprite = null;
        if (!image || !image.sprite || manifest == null ||
            image.GetComponent<RashBikeExplosion>()) return false;
        // Selection keys off the texture name of the sprite currently shown.
        string sourceName = image.sprite.texture.name;
        string source = sourceName;
        if (!knownSources.Contains(source) && !source.StartsWith("weapon_") &&
            !source.StartsWith("prep_") && !source.StartsWith("bike_") &&
            !source.StartsWith("police_")) return false;
        RashRiderAnimation anim = image.GetComponent<RashRiderAnimation>();
        bool police = source.StartsWith("police_") || (anim && anim.IsPolice);
        string role = police ? "police" : "racer";
        bool reach = image.flipX;

        RashBikeView bikeView;
        if (police && anim && anim.Stunned)
        {
            entry = Find(anim.ElectricStun
                ? (source == "stun_01" ? "25-POLICE-STUN-03" : "25-POLICE-STUN-04")
                : (source == "stun_02" ? "25-POLICE-STUN-01" : "25-POLICE-STUN-02"));
        }
        else if (anim && anim.HitReacting && !source.StartsWith("throw_") &&
            !source.StartsWith("fallen_") && !source.StartsWith("run_") &&
            !source.StartsWith("pickup_"))
        {
            entry = Find((police ? "18-POLICE-HIT-" : "18-RACER-HIT-") +
                (anim.HitSide < 0f ? "LEFT" : "RIGHT"));
        }
        else if (!police && (source == "bike_fallen" || source.StartsWith("bike_crash_")))
        {
            entry = Find(source == "bike_crash_00" ? "17-BIKE-01"
                : source == "bike_crash_01" ? "17-BIKE-02"
                : source == "bike_crash_02" ? "17-BIKE-03"
                : (reach ? "17-BIKE-04" : "17-BIKE-03"));
        }
        else if (!police && (source == "frame_00" || source == "rider_straight" || source == "lean_static" ||
            source == "wheelie_00" || source == "wheelie_01" || source == "airborne_tucked"))
        {
            float lean = anim ? anim.PresentationLean : 0f;
            bool tilted = anim && anim.IsRidingPose;
            if (source == "wheelie_00") entry = Find("01-RIDING-09");
            else if (source == "wheelie_01") entry = Find("01-RIDING-10");
            else if (source == "airborne_tucked") entry = Find("01-RIDING-11");
            else if (tilted && Mathf.Abs(lean) > 0.12f)
            {
                // A lean of 0.12 to 0.4 gives stage 1, up to 0.75 gives stage 2, and above that
                // stage 3. Negative leans map to 02 through 04 and positive leans to 06 through
                // 08, so a lean of -0.5 gives 01-RIDING-03.
                int stage = Mathf.Abs(lean) > 0.75f ? 3 : Mathf.Abs(lean) > 0.4f ? 2 : 1;
                int n = (lean < 0f ? 1 : 5) + stage;
                entry = Find("01-RIDING-" + n.ToString("00"));
            }
            else if (source == "lean_static" && !tilted)
                entry = Find(reach ? "01-RIDING-04" : "01-RIDING-08");
            else
            {
                entry = Find("01-RIDING-01");

                bikeView = image.GetComponent<RashBikeView>();
                if (tilted && camera && bikeView && bikeView.BikeRoot)
                {
                    Vector3 from = camera.transform.position - bikeView.BikeRoot.position;
                    from.y = 0f;
                    if (from.sqrMagnitude > 0.001f)
                    {
                        // This is the camera's bearing around the bike: 0 means in front, 90 means
                        // to the right. It is rounded to 45-degree steps, and % 8 folds 360 back
                        // to 0, so 350 degrees rounds to 8 and becomes 0. View 4 is the camera
                        // directly behind.
                        int view = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(
                            Vector3.Dot(from, bikeView.BikeRoot.right),
                            Vector3.Dot(from, bikeView.BikeRoot.forward)) * Mathf.Rad2Deg, 360f) / 45f) % 8;
                        // Map the eight-way camera direction onto the view bank;
                        // the straight-on direction keeps the neutral frame.
                        int[] order = { 5, 6, 7, 8, 1, 2, 3, 4 };
                        if (view != 4) entry = Find("02-VIEWS-" + order[view].ToString("00"));
                    }
                }
            }
        }
        else
        {
            if (anim && anim.WeaponBackhand && source.StartsWith("weapon_")) source = "upper_" + source;
            string side = police ? (reach ? "opposite" : "neutral") : (reach ? "left" : "right");
            // Racers look up left or right, police look up opposite or neutral. Misses fall back
            // to neutral, except racer run_side_ cells, which fall back by reach.
            if (!byPose.TryGetValue(Key(role, source, side), out entry))
            {
                if (!police && source.StartsWith("run_side_"))
                    byPose.TryGetValue(Key(role, source, reach ? "opposite" : "neutral"), out entry);
                else
                    byPose.TryGetValue(Key(role, source, "neutral"), out entry);
            }
        }

        // This runs after the pose branches, so chain and nunchuk sources replace whatever entry
        // was chosen there. It uses sourceName because source may already carry the "upper_"
        // prefix.
        if (!police && anim)
        {
            if (sourceName.StartsWith("weapon_chain_") || sourceName.StartsWith("prep_chain_"))
            {
                string side = anim.AttackLeft ? "LEFT" : "RIGHT";
                // While preparing, the loop runs 12 frames per clock unit over 8 cells, so a clock
                // of 0.9 gives floor(10.8) % 8 = 2.
                int frame = anim.PreparingWeapon
                    ? Mathf.FloorToInt(anim.WeaponVisualClock * 12f) % 8
                    : ChainWhipStage(anim.AttackElapsed);
                entry = Find((anim.PreparingWeapon ? "26-CHAIN-LOOP-" : "27-CHAIN-WHIP-") + side + "-" + frame.ToString("00"));
            }
            else if (sourceName.StartsWith("weapon_nunchuks_"))
            {
                string side = anim.AttackLeft ? "LEFT" : "RIGHT";
                if (!anim.WeaponBackhand)
                    entry = Find("28-NUNCHUCKS-DOWN-" + side + "-" + WhipStage(anim.AttackElapsed).ToString("00"));
                else entry = Find("24-NUNCHUKS-BACKHAND-" + side + "-" + Mathf.Min(5, Mathf.FloorToInt(anim.AttackElapsed / 0.14f)).ToString("00"));
            }
        }

        // Mounted cells seen from the front switch to the dedicated front-facing set.
        bikeView = image.GetComponent<RashBikeView>();
        if (entry != null && entry.mounted && camera && bikeView && bikeView.BikeRoot)
        {
            Vector3 to = camera.transform.position - bikeView.BikeRoot.position;
            to.y = 0f;
            float facing = Vector3.Dot(bikeView.BikeRoot.forward, to.normalized);
            // This switches only when the camera is in front of the bike, within about 80 degrees
            // of its forward. A zero offset normalizes to zero and keeps the earlier pick.
            if (facing > 0.18f)
            {
                float lean = anim ? anim.PresentationLean : 0f;
                if (police)
                {
                    entry = Find(Mathf.Abs(lean) > 0.2f
                        ? (lean < 0f ? "22-POLICE-FRONT-02" : "22-POLICE-FRONT-03")
                        : "22-POLICE-FRONT-01");
                }
                else
                {
                    float yaw = Mathf.Atan2(Vector3.Dot(to, bikeView.BikeRoot.right),
                        Vector3.Dot(to, bikeView.BikeRoot.forward)) * Mathf.Rad2Deg;
                    entry = Find(yaw > 27f ? "02-VIEWS-06" : yaw < -27f ? "02-VIEWS-04"
                        : "02-VIEWS-05");
                }
            }
        }

        sprite = SpriteFor(entry);
        // The implicit Sprite-to-bool conversion means a found entry whose sheet failed to load
        // still returns false.
        return sprite;
    }

    public static int ChainWhipStage(float t)
    {
        // Thresholds are seconds since the attack started. Anything past the last one holds the
        // final stage, 7.
        return t < 0.10f ? 0 : t < 0.22f ? 1 : t < 0.4166667f ? 2 : t < 0.54f ? 3
            : t < 0.64f ? 4 : t < 0.70f ? 5 : t < 0.74f ? 6 : 7;
    }
    public static int WhipStage(float t)
    {
        return t < 0.07f ? 0 : t < 0.17f ? 1 : t < 0.28f ? 2 : t < 0.4166667f ? 3
            : t < 0.51f ? 4 : t < 0.62f ? 5 : t < 0.71f ? 6 : 7;
    }

    // Slightly magnifies upright racer rear views as the camera moves behind
    // the bike; side views remain neutral.
    public static float RearPerspectiveScale(
        Entry e, SpriteRenderer image, Camera camera)
    {
        if (e.role != "racer" || !e.mounted || e.view != "rear") return 1f;
        var view = image.GetComponent<RashBikeView>();
        var animation = image.GetComponent<RashRiderAnimation>();
        if (!view || !view.BikeRoot || !camera) return 1f;
        var to = camera.transform.position - view.BikeRoot.position;
        to.y = 0f;
        if (to.sqrMagnitude < 0.001f) return 1f;
        // This reaches 1 when the camera is nearly straight behind the bike (negated dot of 0.94
        // or more). The largest scale is 1.05, at full rear and zero lean. A lean of 0.4 or more
        // removes it.
        float rear = Mathf.SmoothStep(
            0f, 1f, Mathf.InverseLerp(0.60f, 0.94f,
            -Vector3.Dot(view.BikeRoot.forward, to.normalized)));
        float tilt = animation ? Mathf.Abs(animation.PresentationLean) : 0f;
        float upright = 1f - Mathf.SmoothStep(
            0f, 1f, Mathf.Clamp01(tilt / 0.4f));
        return 1f + 0.05f * rear * upright;
    }

    // Riding cells bank through the screen roll, minus the bank already baked
    // into the selected source cell. Other banks stay level.
    public static float BankCorrection(
        Entry e, RashRiderAnimation animation)
    {
        if (!animation || !animation.IsRidingPose) return 0;
        float sourceRoll = 0;
        if (e.bank == "01-riding")
        {
            int stage = Mathf.Abs(e.leanStage);
            // leanStage holds the lean already drawn into the cell. Its sign gives the direction,
            // and stages above 2 count as 32 degrees. For example, PresentationLean 0.5 on a
            // stage-2 cell gives -16 + 23 = 7 degrees.
            float sourceBank = stage == 2 ? 23f
                : stage == 1 ? 12f : stage == 0 ? 0f : 32f;
            sourceRoll = -Mathf.Sign(e.leanStage) * sourceBank;
        }
        else return 0;
        float extra = CurveLabExtraBank(animation.PresentationLean,
                !animation.Airborne && e.role == "racer");
        return -animation.PresentationLean * 32f - sourceRoll + extra;
    }

    // Extra bank for hard leans, eased in smoothly.
    public static float CurveLabExtraBank(float lean, bool enabled)
    {
        if (!enabled) return 0f;
        // This is zero below a lean of 0.55 and reaches the full 26 degrees at 1. A lean of 0.775
        // gives 13 degrees.
        float t = Mathf.SmoothStep(0f, 1f,
            Mathf.InverseLerp(0.55f, 1.0f, Mathf.Abs(lean)));
        return -Mathf.Sign(lean) * 26.0f * t;
    }

    // Converts a cell-local band into sheet coordinates.
    public static Vector4 AtlasBand(Entry e, float[] band)
    {
        // The position is computed as 4 columns of 512 px with rows counted from the top, not from
        // the manifest's columns or tileSize. For example, cell 6 with band (10, 20) gives (1034,
        // 532).
        return band != null && band.Length >= 4
            ? new Vector4(e.cell % 4 * 512 + band[0], e.cell / 4 * 512 + band[1],
                           band[2], band[3])
            : Vector4.zero;
    }
    public static bool SharedCombatBike(Entry e)
    {
        // ApprovedRiders records were cut from different bikes, so none of them
        // uses the shared combat chassis.
        return false;
    }
    private Vector4 SharedBand(Entry e, Entry bike, float[] band)
    {
        if (band == null || band.Length < 4) return Vector4.zero;
        // This rescales a band measured on the bike cell about its anchor into this cell's pixel
        // space.
        float scale = e.bodyHeight / bike.bodyHeight;
        return AtlasBand(e, new[] {
            e.anchorX + (band[0] - bike.anchorX) * scale,
            e.anchorY + (band[1] - bike.anchorY) * scale,
            band[2] * scale, band[3] * scale });
    }

    // Side views keep the full tire band; the rear view narrows it to the
    // visible center of the wheel.
    private static Vector4 WholeTire(Vector4 band, string view)
    {
        if (band.z <= 0f || view == "left" || view == "right") return band;
        if (view == "rear")
        {
            // Both edits keep the band's center. A width of 100 becomes x + 22 and width 56, and
            // 22 + 28 = 50. A z of zero or less, including an empty band, passes through
            // unchanged.
            band.x += band.z * 0.22f;
            band.z *= 0.56f;
        }
        return band;
    }

    // Per-cell shader bindings: wheel and guard rectangles, mattes, lights,
    // paint and wheel motion.
    public void Configure(SpriteRenderer image, Entry e, MaterialPropertyBlock block)
    {
        bool police = e.role == "police";
        RashSpriteCutouts.Configure(block, e.id, SpriteFor(e), "");
        Vector4 t0 = Vector4.zero, t1 = Vector4.zero,
            fork = Vector4.zero, exhaust = Vector4.zero, caliper = Vector4.zero,
            chain = Vector4.zero;
        switch (e.id)
        {
            case "02-VIEWS-03": // front-right three-quarter
                t0 = new Vector4(80, 390, 51, 57);
                t1 = new Vector4(374, 390, 53, 57);
                fork = new Vector4(80, 390, 114, 301);
                exhaust = new Vector4(310, 394, 392, 365);
                caliper = new Vector4(108, 371, 10, 0);
                chain = new Vector4(330, 414, 400, 410);
                break;
            case "02-VIEWS-07": // front-left three-quarter
                t0 = new Vector4(433, 388, 51, 56);
                t1 = new Vector4(133, 391, 53, 57);
                fork = new Vector4(433, 388, 399, 300);
                exhaust = new Vector4(117, 370, 203, 389);
                caliper = new Vector4(407, 368, 10, 0);
                break;
            case "02-VIEWS-04": // rear-right three-quarter
                t0 = new Vector4(234, 370, 32, 65);
                t1 = new Vector4(448, 370, 27, 58);
                fork = new Vector4(234, 370, 263, 278);
                exhaust = new Vector4(401, 370, 484, 337);
                caliper = new Vector4(263, 348, 8, 0);
                break;
            case "02-VIEWS-06": // rear-left three-quarter
                t0 = new Vector4(251, 370, 32, 65);
                t1 = new Vector4(66, 369, 27, 58);
                fork = new Vector4(251, 370, 228, 275);
                exhaust = new Vector4(25, 333, 106, 374);
                caliper = new Vector4(223, 348, 8, 0);
                break;
        }
        block.SetFloat("_SpokeDirection",
            e.id=="02-VIEWS-03"||e.id=="02-VIEWS-04" ? -1 : 1);
        block.SetVector("_SpokeWheel0", t0);
        block.SetVector("_SpokeWheel1", t1);
        block.SetVector("_ForkGuard", fork);
        block.SetVector("_ExhaustGuard", exhaust);
        block.SetVector("_CaliperGuard", caliper);
        block.SetVector("_ChainGuard", chain);
        Vector4 gaps = Vector4.zero;
        switch (e.id)
        {
            case "02-VIEWS-03": gaps = new Vector4(240, 222, 38, 25); break;
            case "02-VIEWS-07": gaps = new Vector4(234, 222, 37, 24); break;
            case "02-VIEWS-04": gaps = new Vector4(307, 164, 32, 23); break;
            case "02-VIEWS-06": gaps = new Vector4(167, 164, 33, 22); break;
        }
        block.SetVector("_RiderGap", gaps);
        Vector4 n = Vector4.zero, f = Vector4.zero;
        switch (e.id)
        {
            case "02-VIEWS-02":
                n = new Vector4(131, 395, 62, 48);
                f = new Vector4(72, 415, 116, 30);
                break;
            case "02-VIEWS-08":
                n = new Vector4(316, 395, 62, 48);
                f = new Vector4(328, 415, 116, 30);
                break;
            case "02-VIEWS-03":
                n = new Vector4(158, 424, 135, 18);
                break;
            case "02-VIEWS-07":
                n = new Vector4(344 - 145, 425, 145, 18);
                break;
        }
        block.SetVector("_LowerMatte0", n);
        block.SetVector("_LowerMatte1", f);

        // Maps this cell onto the neutral riding cell, which serves as the
        // stable bike reference.
        bool shared = SharedCombatBike(e);
        Entry bike = Find("01-RIDING-01");
        Sprite chassis = SpriteFor(bike);
        // This maps pixels of this cell onto 01-RIDING-01 as bikeAnchor + (p - anchor) * scale.
        // Configure needs that entry in the manifest with a loadable sheet, because bike and
        // chassis are dereferenced without checks.
        float scale = bike.bodyHeight / Mathf.Max(1f, e.bodyHeight);
        Vector2 anchor = new Vector2(e.cell % 4 * 512 + e.anchorX, e.cell / 4 * 512 + e.anchorY);
        block.SetTexture("_StableBikeTex", chassis.texture);
        block.SetVector("_StableBikeMap", new Vector4(scale,
            bike.cell % 4 * 512 + bike.anchorX - anchor.x * scale,
            bike.cell / 4 * 512 + bike.anchorY - anchor.y * scale, shared ? 1f : 0f));
        block.SetVector("_PoseAnchor", new Vector4(anchor.x, anchor.y,
            e.bodyHeight, police ? 1 : 0));
        var state = image.GetComponent<RashRiderPixels>();
        // Tail lights show at night or under tunnel lighting, and never on front views.
        block.SetFloat("_TailActive", (RashHdGrade.NightStage
            || RashTunnelWorld.LightsAt(image.transform.position))
            && e.mounted && !e.view.StartsWith("front") ? 1 : 0);
        block.SetFloat("_CoverActive", 0);
        block.SetFloat("_BrakeActive",
            state && state.Braking && e.mounted ? 1 : 0);
        block.SetFloat("_PoliceSignals",
            police && e.mounted && state && state.PoliceSignals ? 1 : 0);
        block.SetFloat("_SignalClock", state ? state.SignalClock : 0);
        var normal = DefaultAppearance;
        // Recolor only when the rider has a custom appearance that differs from
        // the default palette, or uses an opponent palette.
        bool bikePaint = !police && state && state.HasCustomAppearance &&
            (state.OpponentPalette ||
             Vector4.Distance((Vector4)state.Appearance.BikeLight,
            (Vector4)normal.BikeLight) > 0.05f);
        bool suitPaint = !police && state && state.HasCustomAppearance &&
            (state.OpponentPalette ||
             Vector4.Distance((Vector4)state.Appearance.OutfitLight,
            (Vector4)normal.OutfitLight) > 0.05f);
        var animation = image.GetComponent<RashRiderAnimation>();
        bool electricStun = animation && animation.Stunned && animation.ElectricStun;
        block.SetFloat("_ElectricStun", electricStun ? 1 : 0);
        block.SetFloat("_BikeRecolor", bikePaint ? 1 : 0);
        block.SetFloat("_SuitRecolor", suitPaint && !electricStun ? 1 : 0);
        block.SetVector("_ApprovedTire0", WholeTire(
            shared ? SharedBand(e, bike, bike.tire) : AtlasBand(e, e.wheel0 ?? e.tire),
            e.view));
        block.SetVector("_ApprovedTire1", WholeTire(
            AtlasBand(e, e.wheel1),
            e.view));
        block.SetVector("_ApprovedChain", shared ? SharedBand(e, bike, bike.chain) : AtlasBand(e, e.chain));
        block.SetFloat("_WheelDirection",
            e.view.StartsWith("front") || e.view=="right" ? -1 : 1);
        block.SetFloat("_SideWheels", e.view == "left" || e.view == "right" ? 1 : 0);
        block.SetFloat("_RearQuarter", e.view.StartsWith("rear_") ? 1 : 0);
        block.SetFloat("_QuarterSide", e.view == "rear_left" ? -1 : 1);
        var view = image.GetComponent<RashBikeView>();
        block.SetFloat("_MirrorView", view && view.HidingTailLight &&
            !e.view.StartsWith("front") ? 1 : 0);
        block.SetFloat("_ApprovedRoll", state ? state.VisualWheelTurns : 0);
        block.SetFloat("_ApprovedSpeed", state ? state.WheelSpeed : 0);
        block.SetFloat("_ApprovedMoving", state && state.WheelMoving ? 1 : 0);
    }

    public void Dispose()
    {
        // Only the created sprites are destroyed; sheet textures stay loaded.
        foreach (var s in sprites.Values) if (s) UnityEngine.Object.Destroy(s);
        sprites.Clear();
    }
}

public sealed class RashArcadeHandling
{
    private float yaw, rate; private bool ready;
    public float Yaw { get { return yaw; } }
    public void Reset(float roadYaw) { yaw = roadYaw; rate = 0; ready = true; }
    public float Offset(float roadYaw)
    {
        // Signed difference in the range -180 to 180, positive when the bike yaw is clockwise of
        // the road.
        return Mathf.DeltaAngle(roadYaw, yaw);
    }
    public Vector2 Step(float dt, float speed, float input, float roadYaw,
        RashBikeCatalog.Stats stats, float grip)
    {
        // Near standstill the turn rate is cleared and no displacement is produced.
        if (!ready) Reset(roadYaw); if (speed < .1f) {Reset(roadYaw); return Vector2.zero;}
        // Treat only a small residual turn rate as neutral so the bike recenters
        // after the input is released.
        const float arcTolerance=1f;
        float roll=RashPrototype.SteeringRoll(speed);
        // Steering authority rises from 26% at rest to full at speed 18.
        float resolve=Mathf.Lerp(.26f,1f,Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,18,speed)));
        // For example, full input at speed 18 with Steering, grip and roll all 1 targets 38 /
        // 1.45, about 26 degrees per second.
        float target = input*resolve*38/(1+speed*.025f)*stats.Steering*grip*roll;
        rate = Mathf.MoveTowards(rate,target,dt*resolve*
            (Mathf.Abs(input) > .05f ? 70*stats.Response : 90*stats.Centering));
        yaw += rate*dt;
        float off = Offset(roadYaw);
        // Drift back toward the road heading starts only once the input is released and the turn
        // rate has settled below arcTolerance.
        if(Mathf.Abs(input) < .05f && Mathf.Abs(rate) < arcTolerance)
            off *= Mathf.Exp(-dt*.22f*stats.Centering);
        // The heading is rebuilt from the road yaw, so the bike follows road curves and never
        // points more than 24 degrees off them.
        off=Mathf.Clamp(off,-24,24); yaw=roadYaw+off;
        float rad=off*Mathf.Deg2Rad;
        // x is sideways travel, damped to 70%, and y is forward travel for this step. At 24
        // degrees off, the sideways share is about 0.41 * 0.7 of speed.
        return new Vector2(Mathf.Sin(rad)*speed*.7f*dt,Mathf.Cos(rad)*speed*dt);
    }
}
