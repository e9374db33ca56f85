using UnityEngine;

// Your bike, your body, and the explosion cannot be four independent props
// that hope to land together.  This owns every recovery prop and moves them as
// one piece through the world-space fall profile and the recovery pose clips.
public sealed class RashPlayerRecovery : MonoBehaviour
{
    private RashRiderAnimation riderAnimation;
    private SpriteRenderer body;
    private SpriteRenderer bike;
    private RashBikeExplosion explosion;
    private Sprite bikeSprite;
    private readonly Sprite[] crashBikes = new Sprite[4];
    private SpriteRenderer[] sparks = new SpriteRenderer[0];
    private Sprite pixelSprite;
    private RashRiderPixels bodyPixels, bikePixels;
    private float bridgeFallAge, bridgeFallSide;
    internal bool MeshWreck;

    private RashRaceState state;
    private RashRaceState.Rival rivalState;

    private static Vector3 SurfacePoint(float distance, float lane)
    {
        return KickstandIsleOfMan.IsActive ? KickstandIsleSurface.Point(distance, lane)
                                           : RashCourse.Point(distance, lane);
    }

    public void SetBridgeFall(float age, float side)
    {
        bridgeFallAge = age;
        bridgeFallSide = side;
    }

    public Vector3 FallenBikePosition => bike ? bike.transform.position : Vector3.zero;

    public void Initialize(RashRiderAnimation animator, float height = 3.8f,
        bool withExplosion = true)
    {
        riderAnimation = animator;
        body = animator.GetComponent<SpriteRenderer>();
        explosion = new GameObject("HD wreck explosion")
            .AddComponent<RashBikeExplosion>();
        explosion.transform.SetParent(transform, false);
        explosion.Initialize(withExplosion);

        string prefix = animator.IsPolice ? "police_" : "";
        Texture2D source = Resources.Load<Texture2D>(
            $"RoadRash3/Combat/{prefix}bike_fallen");
        // The 64 to height ratio makes 64 pixels span height units, so with 3.8 the 80-pixel frame
        // is about 4.75 units tall.
        bikeSprite = Sprite.Create(source, new Rect(0, 0, 96, 80),
            new Vector2(.5f, .05f), 64f / height);
        for (int i = 0; i < crashBikes.Length; i++)
        {
            var texture = Resources.Load<Texture2D>(
                $"RoadRash3/Combat/{prefix}bike_crash_0{i}");
            if (texture)
                crashBikes[i] = Sprite.Create(texture, new Rect(0, 0, 96, 80),
                    new Vector2(.5f, .05f), 64f / height);
        }

        bike = new GameObject("Separated fallen bike").AddComponent<SpriteRenderer>();
        bike.transform.SetParent(transform, false);
        bike.transform.localScale = RashRiderAnimation.Proportions;
        bike.sprite = bikeSprite;
        bike.enabled = false;
        // The wreck uses the body's paints, not its own.
        var pixels = body.GetComponent<RashRiderPixels>();
        bodyPixels = pixels;
        if (pixels)
        {
            var wreckPixels = bike.gameObject.AddComponent<RashRiderPixels>();
            bikePixels = wreckPixels;
            wreckPixels.Initialize(pixels.OpponentPalette);
            if (pixels.HasCustomAppearance)
                wreckPixels.SetAppearance(pixels.Appearance);
        }
        pixelSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 1, 1),
            new Vector2(.5f, .5f), 1f);
        sparks = new SpriteRenderer[withExplosion ? 24 : 0];
        for (int i = 0; i < sparks.Length; i++)
        {
            sparks[i] = new GameObject("Bike burst pixel")
                .AddComponent<SpriteRenderer>();
            sparks[i].sprite = pixelSprite;
            sparks[i].transform.SetParent(transform, false);
            sparks[i].enabled = false;
            sparks[i].sortingOrder = 4;
        }

        // The right rider, rival bikes, and a moving player can share one
        // animator.  Place every piece while rendering so presentation order
        // never belongs to Update order.
        Camera.onPreCull += Prepare;
    }

    public void Present(RashRaceState race)
    {
        state = race;
        // Exactly one of state and rivalState is set. Every later branch falls back to rivalState
        // when state is null.
        rivalState = null;
        PresentPose(race.PlayerRecovery, race.RecoveryTime, race.RecoveryPhaseTime);
    }

    public void PresentRival(RashRaceState.Rival rival)
    {
        rivalState = rival;
        state = null;
        PresentPose(rival.RecoveryState, rival.RecoveryTime, rival.RecoveryPhaseTime);
    }

    private void PresentPose(RashRaceState.Recovery phase, float t, float phaseTime,
        Camera camera = null)
    {
        // Nothing can be placed before Initialize has run.
        if (!riderAnimation) return;
        if (explosion && phase != RashRaceState.Recovery.Exploding)
            explosion.Show(Vector3.zero, 0, false, true);

        bool down = phase != RashRaceState.Recovery.Riding;
        bool visible = body.gameObject.activeInHierarchy;
        // During Pickup the rider's art already holds the bike, so the separate wreck is hidden.
        bike.enabled = down && visible && phase != RashRaceState.Recovery.Pickup;
        foreach (var spark in sparks) spark.enabled = false;

        // Apply the body's paints to the wreck just before rendering.
        if (down && bodyPixels && bikePixels)
        {
            // A wreck keeps no custom paint that the body has dropped.
            if (bodyPixels.HasCustomAppearance)
                bikePixels.CopyAppearanceFrom(bodyPixels);
            else if (bikePixels.HasCustomAppearance)
                bikePixels.ClearAppearance();
        }
        if (!down)
        {
            // Riding clears any leftover throw lift.
            riderAnimation.transform.localPosition = Vector3.up * 0;
            return;
        }

        // A thrown rider is lifted in an arc.
        bool tossing = phase == RashRaceState.Recovery.Thrown ||
                       phase == RashRaceState.Recovery.Exploding;
        float toss = tossing ? Mathf.Clamp01(phaseTime / 1f) : 0;
        // A low throw lands halfway through; a higher throw gets a longer arc.
        float arcHeight = state != null ? state.PlayerThrowHeight : rivalState.ThrowHeight;
        // The lift is sin(pi * toss / arcEnd) * height. With height 2 the arc ends at toss 0.85
        // and peaks at 2 units around toss 0.425. With height 1 or less it lands at toss 0.5.
        float arcEnd = arcHeight > 1f ? 0.85f : 0.5f;
        riderAnimation.transform.localPosition = Vector3.up *
            (tossing && toss < arcEnd ? Mathf.Sin(Mathf.PI * toss / arcEnd) * arcHeight : 0);

        RashCoastingBike roll = state != null ? state.PlayerCoast : rivalState.Coast;
        // Bike pose: the crash frames while rolling or thrown, otherwise the
        // fallen bike.
        bike.sprite =
            roll.Active ? crashBikes[Mathf.Min(3, Mathf.FloorToInt(roll.Fall * 4))] ?? bikeSprite :
            phase != RashRaceState.Recovery.Thrown || roll.Started ? bikeSprite :
            crashBikes[Mathf.Min(3, Mathf.FloorToInt(toss * 4))] ?? bikeSprite;
        if (tossing)
        {
            int throwFrame = toss < .18f ? 0 : toss < .5f ? 1 : toss < .62f ? 2 :
                toss < .76f ? 3 : toss < .88f ? 4 : 5;
            // The player's own throw only uses frames 0 to 2. Once the race has stopped running,
            // the second half of the throw holds the fallen pose instead of getting up.
            if (state != null && phase == RashRaceState.Recovery.Thrown)
                if (state.GameOverReason == "FELL OFF BRIDGE")
                    riderAnimation.ShowRecovery("throw_02");
                else if (state.State != RashRaceState.Phase.Running && toss >= .5f)
                    riderAnimation.ShowRecovery("fallen_static");
                else
                    riderAnimation.ShowRecovery($"throw_0{(toss < .18f ? 0 : toss < .5f ? 1 : 2)}");
            else
                riderAnimation.ShowRecovery($"throw_0{throwFrame}");
        }
        else if (phase == RashRaceState.Recovery.Prone)
            riderAnimation.ShowRecovery("fallen_static");
        else if (phase == RashRaceState.Recovery.GettingUp)
            riderAnimation.ShowRecovery(phaseTime < .15f ? "throw_04" : "throw_05");
        else if (phase == RashRaceState.Recovery.Dazed)
        {
            riderAnimation.ShowRecovery("run_01");
        }
        else if (phase == RashRaceState.Recovery.Pickup)
        {
            // Picking up the bike is two art views.
            riderAnimation.ShowRecovery(phaseTime < .4f ? "pickup_00" : "pickup_01");
        }
        else
        {
            // The rider is on foot: the animator picks the view from the
            // direction he will walk (front/side/back).
            Vector2 foot = state != null ? state.FootPosition : rivalState.FootPosition;
            // Walk input wins only while it is non-zero (squared length over 0.001). Otherwise the
            // rider faces the bike.
            Vector2 walkInput = state != null && state.WalkInput.sqrMagnitude > .001f ?
                state.WalkInput : (state != null ? state.BikePosition :
                rivalState.BikePosition) - foot;
            float heading = walkInput.x, north = walkInput.y;
            if (camera && walkInput.sqrMagnitude > .001f)
            {
                // SurfacePoint takes distance then lane, so y is distance and x is lane. The step
                // is turned into world space so the chosen view follows the camera rather than the
                // course.
                Vector3 step = SurfacePoint(foot.y + walkInput.y, foot.x + walkInput.x) -
                    SurfacePoint(foot.y, foot.x);
                heading = Vector3.Dot(step, camera.transform.right);
                north = Vector3.Dot(step, camera.transform.forward);
            }
            // The side view needs the sideways part to exceed 1.3 times the forward part. Heading
            // 1.4 against north 1 gives side, and heading 1.2 gives rear.
            bool athwart = Mathf.Abs(heading) > Mathf.Abs(north) * 1.3f;
            riderAnimation.ShowRunningRecovery(
                athwart ? "side" : north >= 0 ? "rear" : "front", t,
                athwart && heading < 0, walkInput.sqrMagnitude > .001f);
        }
        if (phase == RashRaceState.Recovery.Exploding)
        {
            // The blast runs 1.2 s. The bike sprite disappears after 20% (0.24 s), and the sparks
            // after 98%.
            float boom = Mathf.Clamp01(phaseTime / 1.2f);
            bike.enabled = visible && boom < .2f && !RashRemaster.Enabled;
            Vector2 point = state != null ? state.BikePosition : rivalState.BikePosition;
            Vector3 wreckSurface = RashRoadGeometry.RidingSurface(point.y, point.x);
            explosion.SetAppearance(bodyPixels);
            explosion.Show(wreckSurface, phaseTime, visible && RashRemaster.Enabled,
                !MeshWreck, point);
            for (int i = 0; i < sparks.Length; i++)
            {
                var pixel = sparks[i];
                pixel.enabled = visible && boom < .98f && !RashRemaster.Enabled;
                // The golden angle in radians spreads the 24 sparks around the circle without
                // clustering.
                float angle = i * 2.39996f;
                pixel.transform.position = wreckSurface + transform.rotation *
                    new Vector3(Mathf.Cos(angle) * boom * 4,
                        .8f + Mathf.Sin(angle) * boom * 2 +
                        Mathf.Sin(boom * Mathf.PI) * 2, Mathf.Sin(angle) * boom * 2);
                // Sparks shrink from 0.9 to 0.15, and every third one is 1.3 times larger.
                pixel.transform.localScale = Vector3.one * Mathf.Lerp(.9f, .15f, boom) *
                    (i % 3 == 0 ? 1.3f : 1);
                // Sparks alternate yellow and orange and fade to a transparent dark colour.
                pixel.color = Color.Lerp(i % 2 == 0 ? Color.yellow :
                    new Color(1, .2f, 0), new Color(.2f, .15f, .15f, 0), boom);
            }
        }
    }

    private void Prepare(Camera camera)
    {
        // Pieces moved as one wreck must share one orientation.
        if (!bike || (state == null && rivalState == null)) return;
        if (state != null)
            PresentPose(state.PlayerRecovery, state.RecoveryTime,
                state.RecoveryPhaseTime, camera);
        else
            PresentPose(rivalState.RecoveryState, rivalState.RecoveryTime,
                rivalState.RecoveryPhaseTime, camera);
        Vector2 point = state != null ? state.BikePosition : rivalState.BikePosition;
        // A rider who missed the bridge's end drops off it.
        bool fell = state != null && state.GameOverReason == "FELL OFF BRIDGE";
        // Fall time is capped at 3.7 s. Forward travel stops after 1.5 s (7.5 units), and sideways
        // drift is 3.8 units per second times the side. Height 2.6f - 7f² peaks near f = 0.19 s
        // and reaches about -86 units at the cap.
        float fall = Mathf.Min(bridgeFallAge, 3.7f);
        bike.transform.position = fell
            ? SurfacePoint(point.y + Mathf.Min(fall, 1.5f) * 5, point.x + bridgeFallSide * fall * 3.8f) +
              Vector3.up * (2.6f * fall - 7 * fall * fall)
            : SurfacePoint(point.y, point.x);
        RashCoastingBike roll = state != null ? state.PlayerCoast : rivalState.Coast;
        // Only camera yaw is used, so the wreck stays upright while facing the view. The bridge
        // drop tilts 65 degrees per second toward the fall side.
        bike.transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y,
            fell ? bridgeFallSide * fall * 65 :
            roll.Active ? roll.Roll : 0);
        // The body only faces the camera while down. While riding, its rotation is left to other
        // code.
        if ((state != null ? state.PlayerRecovery : rivalState.RecoveryState) !=
            RashRaceState.Recovery.Riding)
            body.transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
        foreach (var spark in sparks)
            spark.transform.rotation = camera.transform.rotation;
    }

    private void OnDestroy()
    {
        Camera.onPreCull -= Prepare;
        // These sprites were made with Sprite.Create here and are freed here.
        if (bikeSprite) Destroy(bikeSprite);
        if (pixelSprite) Destroy(pixelSprite);
        foreach (var b in crashBikes)
            if (b) Destroy(b);
    }
}
