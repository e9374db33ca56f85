using UnityEngine;

/// <summary>
/// The bike's final-world explosion: a centered pixel explosion with fragments.
/// </summary>
public sealed class RashBikeExplosion : MonoBehaviour
{
    private readonly Sprite[] frames = new Sprite[16];
    private readonly Sprite[] fragmentSprites = new Sprite[8];
    private readonly SpriteRenderer[] fragments = new SpriteRenderer[8];
    private readonly Vector3[] fragmentPositions = new Vector3[8];
    private readonly SpriteRenderer[] clouds = new SpriteRenderer[11];
    private readonly Vector3[] cloudOffsets = new Vector3[11];
    private readonly Sprite[] smokeFrames = new Sprite[16];
    private readonly ParticleSystem.Particle[] flecks = new ParticleSystem.Particle[40];
    private ParticleSystem embers;
    private Material smokeMaterial;
    private Material emberMaterial;
    private Light flash;
    private Mesh scorchMesh;
    private MeshRenderer scorch;
    private Material scorchMaterial;
    private SpriteRenderer image;
    private Material fragmentMaterial;
    private MaterialPropertyBlock fragmentProperties;
    private bool activeLast;
    private bool meshBurst;
    private float effectTime;
    public Color DebrisColor { get; private set; } = Color.green;
    const int FlameJets = 3;

    public bool Visible => image && image.enabled;
    public int VisibleFragments { get; private set; }
    internal bool ScorchVisible => scorch && scorch.enabled;
    internal bool LightsGround => flash && flash.enabled && flash.intensity > 0f;
    internal int VisibleSmoke { get; private set; }

    public void SetAppearance(RashRiderPixels rider)
    {
        // Without a custom rider appearance, debris uses a fixed green.
        DebrisColor = rider && rider.HasCustomAppearance ? rider.Appearance.BikeLight : new Color(0.15f, 1f, 0.06f);
        fragmentProperties.SetColor("_BikeColor", DebrisColor);
        foreach (SpriteRenderer renderer in fragments) if (renderer) renderer.SetPropertyBlock(fragmentProperties);
    }

    /// <summary>
    /// The last smoke cloud in SampleMeshBurst ends near 3.08 s, just inside this.
    /// </summary>
    internal const float MeshWreckSeconds = 3.1f;

    public void Initialize(bool withMeshBurst = true)
    {
        fragmentProperties = new MaterialPropertyBlock();
        image = gameObject.AddComponent<SpriteRenderer>();
        image.sortingOrder = 5;
        Texture2D sheet = Resources.Load<Texture2D>("Remaster/Effects/bike_explosion");
        for (int i = 0; i < 16; i++)
            frames[i] = Sprite.Create(sheet, new Rect((i % 4) * 512f, (3 - i / 4) * 512f, 512, 512),
                                  new Vector2(0.5f, 0.055f), 73.14286f);
        image.enabled = false;
        if (withMeshBurst) InitializeMeshBurst();

        fragmentMaterial = new Material(Shader.Find("Rash/Bike Debris"));
        using RashApprovedRiderArt art = new RashApprovedRiderArt();
        RashApprovedRiderArt.Entry entry = art.Find("01-RIDING-01");
        Sprite source = art.SpriteFor(entry);
        // Approved 01-RIDING-01 part rectangles, expressed in Unity atlas coordinates.
        Rect[] parts = { new Rect(206, 320, 91, 135), new Rect(171, 307, 28, 83), new Rect(310, 307, 28, 83),
                         new Rect(208, 220, 84, 36), new Rect(194, 258, 34, 35), new Rect(280, 260, 28, 35),
                         new Rect(215, 277, 78, 22), new Rect(180, 360, 18, 44) };
        for (int i = 0; i < fragments.Length; i++)
        {
            Rect part = parts[i];
            // Cell rectangles are measured from the top of each 512-pixel cell, but Unity rects
            // run bottom-up, so y is flipped inside the cell. For example, cell 5 with y 320 and
            // height 135 becomes x offset 512 and y 1024 + 512 - 320 - 135 = 1081.
            part.x += (entry.cell % 4) * 512f; part.y = (3 - entry.cell / 4) * 512f + 512f - part.y - part.height;
            fragmentSprites[i] = Sprite.Create(source.texture, part, new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            var holder = new GameObject("Wreck fragment " + i);
            holder.transform.SetParent(transform, false);
            fragments[i] = holder.AddComponent<SpriteRenderer>();
            fragments[i].sharedMaterial = fragmentMaterial;
            fragments[i].sprite = fragmentSprites[i];
            fragments[i].sortingOrder = 6;
            fragments[i].enabled = false;
        }
    }

    private void InitializeMeshBurst()
    {
        Texture2D smokeSheet = Resources.Load<Texture2D>("Remaster/Brazil/smoke");
        float smokeCell = smokeSheet.width / 4f;
        for (int i = 0; i < 16; i++)
            smokeFrames[i] = Sprite.Create(smokeSheet, new Rect((i % 4) * smokeCell, (3 - i / 4) * smokeCell, smokeCell, smokeCell), new Vector2(0.5f, 0.5f), smokeCell);
        smokeMaterial = new Material(Shader.Find("Rash/HD Smoke"));
        for (int i = 0; i < clouds.Length; i++)
        {
            var holder = new GameObject(i < FlameJets ? "Fuel flare" : "Wreck smoke");
            holder.transform.SetParent(transform, false);
            SpriteRenderer cloud = clouds[i] = holder.AddComponent<SpriteRenderer>();
            // Flame jets keep the default sprite material and draw over the smoke.
            if (i >= FlameJets) cloud.sharedMaterial = smokeMaterial;
            cloud.sortingOrder = i < FlameJets ? 5 : 4;
            cloud.enabled = false;
        }

        var lamp = new GameObject("Wreck flash"); lamp.transform.SetParent(transform, false);
        flash = lamp.AddComponent<Light>();
        flash.type = LightType.Point; flash.shadows = LightShadows.None;
        flash.color = new Color(1f, 0.42f, 0.105f); flash.range = 17f; flash.renderMode = LightRenderMode.ForcePixel;
        flash.enabled = false;

        var emberHolder = new GameObject("Hot wreck fragments"); emberHolder.transform.SetParent(transform, false);
        embers = emberHolder.AddComponent<ParticleSystem>(); embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = embers.main;
        main.playOnAwake = false; main.maxParticles = flecks.Length;
        // Speed 0 stops the system from moving or ageing particles itself. Every fleck is placed
        // by hand through SetParticles, and maxParticles equals the fleck buffer size.
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.simulationSpeed = 0f;
        var emission = embers.emission; emission.enabled = false;
        var particleRenderer = emberHolder.GetComponent<ParticleSystemRenderer>();
        particleRenderer.renderMode = ParticleSystemRenderMode.Stretch; particleRenderer.lengthScale = 1.3f;
        particleRenderer.velocityScale = 0.035f; particleRenderer.sortingOrder = 6;
        emberMaterial = new Material(Shader.Find("Sprites/Default"));
        particleRenderer.sharedMaterial = emberMaterial;
    }

    private void PlaceScorch(Vector2 at, Vector3 origin)
    {
        if (!scorch)
        {
            var scar = new GameObject("Terminal wreck scorch");
            scorchMesh = new Mesh(); scorchMesh.name = "Scorch following the road surface";
            scar.AddComponent<MeshFilter>().sharedMesh = scorchMesh;
            scorch = scar.AddComponent<MeshRenderer>(); scorch.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; scorch.receiveShadows = false;
            scorchMaterial = new Material(Shader.Find("Rash/Wreck Scorch")); scorch.sharedMaterial = scorchMaterial;
            scorchMaterial.mainTexture = Resources.Load<Texture2D>("Remaster/Effects/WreckResidue");
        }
        const int resolution = 15; const float radius = 9f;
        Vector3[] points = new Vector3[resolution * resolution];
        Vector2[] uvs = new Vector2[points.Length]; int[] triangles = new int[(resolution - 1) * (resolution - 1) * 6];
        int next = 0;
        for (int row = 0; row < resolution; row++) for (int column = 0; column < resolution; column++)
            {
                // A 15x15 grid gives 225 vertices and 14*14*2 triangles (1176 indices). It spans
                // ±9 units around the point, with at.x as lane and at.y as distance.
                int i = row * resolution + column; uvs[i] = new Vector2(column, row) / (resolution - 1);
                Vector2 footprint = at + (uvs[i] * 2f - Vector2.one) * radius;
                Vector3 surface = RashRoadGeometry.RidingSurface(footprint.y, footprint.x);
                // Near a junction the scorch is raised to 0.045 above the course point so the
                // junction surface does not cover it. The Germany test course lowers that lift by
                // 0.01 per unit of lane.
                if (!KickstandIsleOfMan.IsActive && RashCourse.NearIntersection(footprint.y, RashRoadGeometry.HalfJunction))
                    surface.y = Mathf.Max(surface.y, RashCourse.Point(footprint.y, footprint.x).y + 0.045f - (RashCourse.IsGermanyTest ? Mathf.Abs(footprint.x) * 0.01f : 0f));
                // Vertices are stored relative to origin, and the object is moved to origin below.
                // The 0.025 lift keeps the mark from fighting the road for depth.
                points[i] = surface - origin + Vector3.up * 0.025f;
                if (column != resolution - 1 && row != resolution - 1)
                {
                    triangles[next++] = i; triangles[next++] = i + resolution; triangles[next++] = i + 1;
                    triangles[next++] = i + 1; triangles[next++] = i + resolution; triangles[next++] = i + resolution + 1;
                }
            }
        scorch.transform.position = origin; scorchMesh.vertices = points; scorchMesh.uv = uvs;
        scorchMesh.triangles = triangles; scorchMesh.RecalculateBounds();
        // Derives a repeatable seed in [0, 40) from where the wreck happened.
        scorchMaterial.SetFloat("_Seed", Mathf.Repeat(at.x * .38f + at.y * .17f, 40f));
    }

    private void SampleMeshBurst(Vector3 origin, float time)
    {
        VisibleSmoke = 0;
        if (!embers) return;
        // Fades to zero at 1.2 s with a ±8% flicker. For example, at 0.6 s the base is 0.5^1.4 ≈
        // 0.38, so intensity is about 2.6.
        float flashAmount = meshBurst ? Mathf.Pow(Mathf.Clamp01(1f - time / 1.2f), 1.4f) * (0.92f + 0.08f * Mathf.Cos(time * 31f)) : 0f;
        flash.enabled = flashAmount > 0.001f;
        if (flash.enabled) { flash.transform.position = origin + Vector3.up * 1.9f; flash.intensity = 7f * flashAmount; }
        if (scorch)
        {
            scorch.enabled = meshBurst;
            scorchMaterial.SetFloat("_Flare", 1.25f * flashAmount); scorchMaterial.SetFloat("_Burn", Mathf.SmoothStep(0f, 1f, time / 0.38f));
        }
        for (int i = 0; i < clouds.Length; i++)
        {
            bool flame = i < FlameJets;
            int part = flame ? i : i - FlameJets;
            // Flames start at 0.045, 0.14 and 0.235 s. The eight smoke clouds start 0.077 s apart,
            // so the last one starts at 0.649 s, lives 2.435 s and ends near 3.08 s.
            float start = (flame ? .045f + part * .095f : .11f + part * .077f);
            float lifetime = flame ? .67f + part * .09f : 2.05f + part * .055f;
            float local = time - start; var cloud = clouds[i];
            cloud.enabled = meshBurst && local >= 0f && local < lifetime;
            if (!cloud.enabled) continue;
            // 2.39996 rad is the golden angle, so successive parts never line up around the wreck.
            float progress = local / lifetime; float around = part * 2.39996f + .6f;
            Vector3 across = new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around));
            if (flame)
            {
                cloud.sprite = frames[Mathf.Min(15, (int)(progress * 16f))];
                cloudOffsets[i] = across * (0.7f + 2f * progress) + Vector3.up * (0.18f + progress * 0.85f);
                cloud.transform.localScale = Vector3.one * (.55f + .24f * progress);
                cloud.color = new Color(1f, 0.92f, .76f, 1f - Mathf.SmoothStep(0f, 1f, progress));
            }
            else
            {
                VisibleSmoke++;
                cloud.sprite = smokeFrames[Mathf.Min(15, (int)(progress * 16f))];
                cloudOffsets[i] = across * (0.32f + progress * (1.3f + part * .1f)) + new Vector3(progress * progress * 1.4f, .9f + progress * (3.6f + part * .18f), 0f);
                cloud.transform.localScale = Vector3.one * (1.15f + 2.7f * progress);
                cloud.color = Color.Lerp(new Color(.17f, .135f, .115f, .94f), new Color(.37f, .36f, .35f, 0f), progress * progress);
            }
        }
        int count = 0;
        for (int i = 0; meshBurst && i < flecks.Length; i++)
        {
            // Flecks start in eight staggers 0.012 s apart and live 0.45 to 1.13 s.
            float local = time - .012f * (i % 8), lifetime = .45f + (i % 9) * .085f;
            if (local < 0f || local >= lifetime) continue;
            float around = i * 2.39996f, outward = 4.5f + (i % 7) * 1.05f;
            var pixelVelocity = new Vector3(Mathf.Cos(around) * outward, 3f + (i % 6) * 1.05f, Mathf.Sin(around) * outward);
            Vector3 point = origin + Vector3.up * .52f + local * pixelVelocity + Vector3.down * (6.5f * local * local);
            // Flecks that would sink under the road are dropped for this sample, not clamped.
            if (point.y < origin.y + .04f) continue;
            // The velocity is the time derivative of the position above: 6.5t² gives 13t. Velocity
            // drives the stretched rendering, so change both together.
            flecks[count++] = new ParticleSystem.Particle { position = point, velocity = pixelVelocity + Vector3.down * (13f * local),
                startSize = .035f + .009f * (i % 4), startColor = Color.Lerp(new Color(1f, .91f, .44f), new Color(.91f, .25f, .04f, 0f), local / lifetime), startLifetime = 1f, remainingLifetime = 1f };
        }
        embers.SetParticles(flecks, count);
    }

    private float TimeForSpin() { return effectTime; }

    public void Show(Vector3 origin, float time, bool active, bool showFragments = true, Vector2? course = null)
    {
        // Once hidden, repeated inactive calls have nothing to turn off.
        if (!image || (!active && !activeLast)) return;
        bool demolished = active && !showFragments;
        // The scorch is built only on the step into demolition and only when a course point is
        // given.
        if (demolished && !meshBurst && course.HasValue) PlaceScorch(course.Value, origin);
        // This must be computed before the fields below are overwritten. Sampling runs only when
        // something changed.
        bool changed = activeLast != active || meshBurst != demolished || effectTime != time;
        activeLast = active; meshBurst = demolished; effectTime = time;
        image.enabled = active && time < 1.2f; VisibleFragments = 0;
        transform.localScale = Vector3.one * (demolished ? 1.35f : 1f);
        if (active) transform.position = origin + Vector3.up * 0.06f;
        if (changed) SampleMeshBurst(origin, time);
        // Fragments are all hidden first, so every early return below leaves them off.
        foreach (SpriteRenderer renderer in fragments) if (renderer) renderer.enabled = false;
        if (!image.enabled) return;
        transform.position = origin + Vector3.up * 0.06f;
        // Sixteen frames over 1.2 s, 0.075 s each. Min keeps the index at 15 at the very end.
        image.sprite = frames[Mathf.Min(15, Mathf.FloorToInt(time / 1.2f * 16))];
        // Opaque until 0.9 s, then fades out over the last 0.3 s.
        image.color = new Color(1f, 1f, 1f, time < 0.9f ? 1f : Mathf.Clamp01((1.2f - time) / 0.3f));
        if (!showFragments) return;
        for (int i = 0; i < fragments.Length; i++)
        {
            var renderer = fragments[i]; renderer.enabled = time > 0.035f; VisibleFragments += renderer.enabled ? 1 : 0;
            float angle = i * 2.39996f, spread = 2.6f + i * 0.37f;
            // Height follows a throw under 4.9 (half of 9.8) and rests at 0.07 above origin once
            // it lands.
            fragmentPositions[i] = origin + new Vector3(Mathf.Cos(angle) * spread * time, Mathf.Max(0.07f, 0.65f + (4.5f + i * 0.35f) * time - 4.9f * time * time), Mathf.Sin(angle) * spread * time);
            renderer.transform.position = fragmentPositions[i];
            renderer.color = new Color(0.75f, 0.75f, 0.75f, Mathf.Clamp01((1.2f - time) / 0.22f));
        }
    }

    private void OnEnable()
    {
        Camera.onPreCull += Prepare;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= Prepare;
        // This works only because activeLast is still set. The inactive call hides the sprite and
        // fragments and resamples with meshBurst false, which turns off clouds, flash and scorch.
        Show(Vector3.zero, 0f, false);
    }

    private void Prepare(Camera camera)
    {
        if (!activeLast) return;
        // Turns only about y, so the sprite stays upright while facing the camera.
        if (image && image.enabled) transform.rotation = Quaternion.Euler(0f, camera.transform.eulerAngles.y, 0f);
        // Cloud positions are reapplied here from stored offsets because the root may move between
        // sampling and culling.
        if (meshBurst) for (int i = 0; i < clouds.Length; i++) { var cloud = clouds[i]; if (cloud && cloud.enabled) cloud.transform.SetPositionAndRotation(transform.position + cloudOffsets[i], Quaternion.LookRotation(camera.transform.forward, camera.transform.up)); }
        for (int i = 0; i < fragments.Length; i++)
        {
            if (!fragments[i] || !fragments[i].enabled) continue;
            fragments[i].transform.position = fragmentPositions[i];
            // Spin comes from effect time: even fragments turn 340°/s, odd ones -270°/s.
            fragments[i].transform.rotation = Quaternion.Euler(0f, camera.transform.eulerAngles.y, TimeForSpin() * (i % 2 == 0 ? 340 : -270));
        }
    }

    private void OnDestroy()
    {
        if (scorch) Destroy(scorch.gameObject);
        if (scorchMesh) Destroy(scorchMesh);
        if (scorchMaterial) Destroy(scorchMaterial);
        if (fragmentMaterial) Destroy(fragmentMaterial);
        if (smokeMaterial) Destroy(smokeMaterial);
        if (emberMaterial) Destroy(emberMaterial);
        foreach (Sprite frame in smokeFrames) if (frame) Destroy(frame);
        foreach (Sprite frame in frames) if (frame) Destroy(frame);
        foreach (Sprite sprite in fragmentSprites) if (sprite) Destroy(sprite);
    }
}

public sealed class RashBikeShadow : MonoBehaviour
{
    private SpriteRenderer rider;
    private MeshRenderer image;
    private Mesh mesh;
    private Material material;
    private GameObject surface;
    private float distance;
    private float lane;
    private bool placed;
    private bool modelGround;
    private float lean;
    private float airborne;
    private bool recovering;
    private readonly Vector3[] vertices = new Vector3[9];
    private readonly Vector2[] uv = new Vector2[9];
    private Vector2 forward = Vector2.up;
    private int surfaceFrame = -1;
    private MeshRenderer partner;
    private MaterialPropertyBlock overlap;
    private float surfaceDistance;
    private float surfaceLane;
    private bool surfaceModelGround;

    public void Initialize(SpriteRenderer source)
    {
        rider = source;
        surface = new GameObject("Motorcycle ground shadow");
        surface.layer = source.gameObject.layer;
        mesh = new Mesh { name = "Ground-conforming motorcycle blob" };
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        image = surface.AddComponent<MeshRenderer>();
        material = new Material(Shader.Find("Rash/Bike Blob Shadow"));
        image.sharedMaterial = material;
        image.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        image.receiveShadows = false;
        // A 3x3 vertex grid makes 2x2 quads: 8 triangles, 24 indices.
        int[] triangles = new int[24]; int triangle = 0;
        for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++)
            {   // Winding needed by Unity's default front-face culling for a terrain-facing upward sheet.
                int lower = y * 3 + x, higher = lower + 3;
                foreach (int i in new[] { lower, higher, lower + 1, lower + 1, higher, higher + 1 }) triangles[triangle++] = i;
            }
        for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++) uv[y * 3 + x] = new Vector2(x * .5f, y * .5f);
        // Vertices stay zero until UpdateSurface fills them, and the renderer stays off until
        // then.
        mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
        image.enabled = false;
    }

    public void SetGround(float courseDistance, float courseLane)
    {
        // SetModelGround and SetRecoveryGround call this first and then set their own flags, so
        // the reset here must stay ahead of them.
        distance = courseDistance; lane = courseLane; placed = true; modelGround = false; recovering = false;
        forward = Vector2.up; lean = 0f; partner = null;
    }

    public void SetModelGround(float courseDistance, float courseLane)
    {
        SetGround(courseDistance, courseLane);
        modelGround = true;
    }

    public void SetRecoveryGround(Vector2 center, Vector2 direction, float tilt, float air, MeshRenderer riderContact)
    {
        SetModelGround(center.y, center.x);
        // A near-zero direction falls back to straight along the course.
        forward = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector2.up;
        // Tilt below 0.12 gives no lean and 1 gives full lean, which widens the blob by up to
        // 0.35.
        lean = Mathf.InverseLerp(.12f, 1f, tilt); recovering = true;
        airborne = air; partner = riderContact;
    }

    private void OnEnable()
    {
        Camera.onPreCull += Prepare;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= Prepare;
        if (image) image.enabled = false;
    }

    private void Prepare(Camera camera)
    {
        if (!image || !rider) return;
        string frame = !modelGround && rider.sprite ? rider.sprite.texture.name : "";
        // && binds tighter than ||, so rider visibility and frame-name checks apply only to sprite
        // ground. Frames named run_, pickup_, fallen_ or throw_ get no shadow.
        image.enabled = RashRemaster.Enabled && placed
            && (modelGround || (rider.enabled && !rider.forceRenderingOff && rider.gameObject.activeInHierarchy)
                && !frame.StartsWith("run_") && !frame.StartsWith("pickup_") && !frame.StartsWith("fallen_")
                && !frame.StartsWith("throw_"));
        if (!image.enabled) return;
        surface.layer = rider.gameObject.layer;
        // The mesh holds world positions, so its transform must stay at identity.
        surface.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        // With several cameras in one frame, the surface is sampled once unless the ground point
        // or mode changes.
        if (surfaceFrame != Time.frameCount || surfaceDistance != distance || surfaceLane != lane || surfaceModelGround != modelGround)
        {
            UpdateSurface();
            surfaceFrame = Time.frameCount; surfaceDistance = distance; surfaceLane = lane; surfaceModelGround = modelGround;
        }
        float courseY = KickstandIsleOfMan.IsActive ? KickstandIsleSurface.Point(distance, lane).y : RashCourse.Elevation(distance);
        // While recovering, the given air height is used. Otherwise it is the rider's height above
        // the course.
        float air = recovering ? airborne
            : Mathf.Max(0f, transform.position.y - courseY);
        // Example: sprite ground at 1 unit of air gives 0.34 / 1.6 ≈ 0.21.
        float alpha = (modelGround ? .57f : .34f) / (1f + air * .6f);
        material.color = new Color(.015f, .018f, .022f, alpha);
        if (partner && partner.enabled)
        {   // Blob-space x/z of both world-space edges gives the multiplicative overlap plane directly.
            // a is one step across (vertex 4 to 5) and b one step along (vertex 4 to 7) from the
            // center vertex 4. The rows below are the inverse of that 2x2 matrix, so vertex 5 maps
            // to across 1 and vertex 7 to along 1.
            Vector3 a = vertices[5] - vertices[4], b = vertices[7] - vertices[4];
            float denominator = a.x * b.z - a.z * b.x;
            // A near-zero determinant means a collapsed blob, so the partner keeps its last
            // values.
            if (Mathf.Abs(denominator) > .001f)
            {
                overlap ??= new MaterialPropertyBlock(); partner.GetPropertyBlock(overlap);
                overlap.SetVector("_BikeAcross", new Vector4(b.z / denominator, -b.x / denominator, vertices[4].x, alpha));
                overlap.SetVector("_BikeAlong", new Vector4(-a.z / denominator, a.x / denominator, vertices[4].z, 0f));
                partner.SetPropertyBlock(overlap);
            }
        }
    }

    private void UpdateSurface()
    {
        // Model ground outside recovery centres the blob 1.42 ahead along the course.
        float centerDistance = distance + (modelGround && !recovering ? 1.42f : 0f);
        float lengthRadius = modelGround ? 2.45f : 2.1f, widthRadius = modelGround ? 1.3f + .35f * lean : 1.15f;
        for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++)
            {
                float along = (row - 1) * lengthRadius, across = (column - 1) * widthRadius;
                // Rotates the grid by forward, where x is the lane part and y the distance part.
                // With forward up, d = centre + along and l = lane + across.
                float d = centerDistance + along * forward.y - across * forward.x, l = lane + along * forward.x + across * forward.y;
                vertices[row * 3 + column] = (KickstandIsleOfMan.IsActive ? KickstandIsleSurface.Point(d, l) : RashCourse.Point(d, l)) + Vector3.up * .09f;
            }
        mesh.vertices = vertices; mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        if (surface) Destroy(surface);
        if (mesh) Destroy(mesh);
        if (material) Destroy(material);
    }
}
