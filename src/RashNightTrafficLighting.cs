using UnityEngine;

/// Night lamp data for shaders. The nearest cars feed headlight and rear-lamp
/// positions, nearby course props feed a bounded group of street lamps with glow halos.
public sealed class RashNightTrafficLighting : MonoBehaviour
{
    public static bool Enabled = true;

    /// <summary>
    /// Zero means the prop and vehicle lists must be rescanned on the next Prepare.
    /// </summary>
    float refresh;
    Sprite halo;
    Texture2D tex;
    Material material;
    Mesh glowQuad;
    RashPrototype owner;
    UnityEngine.Transform cachedWorld;
    int cachedCountry = -1, cachedLevel = -1;
    RashPoliceVehicleVisual[] policeCars = new RashPoliceVehicleVisual[0];
    RashTrafficVisual[] cars = new RashTrafficVisual[0];
    RashCourseProp[] props = new RashCourseProp[0];
    /// <summary>
    /// Every array has four slots, matching the shader arrays, and is kept nearest-first.
    /// </summary>
    readonly Vector4[] fronts = new Vector4[4];
    readonly Vector4[] tails = new Vector4[4];
    readonly Vector4[] streets = new Vector4[4];
    readonly Vector4[] lampWidths = new Vector4[4];
    readonly float[] distances = new float[4];
    readonly RashCourseProp[] selected = new RashCourseProp[4];
    readonly Vector3[] bulbPoints = new Vector3[4];
    readonly bool[] bulbVisible = new bool[4];
    readonly SpriteRenderer[] halos = new SpriteRenderer[4];
    public int ActiveCars { get; private set; }
    public int ActiveStreetLights { get; private set; }

    void Awake()
    {
        owner = GetComponent<RashPrototype>();
    }

    void Initialize()
    {
        tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        var pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            float d = new Vector2((x - 31.5f) / 32f, (y - 31.5f) / 32f).magnitude;
            // Alpha is (1 - d)^3 * 0.95. At the centre it is about 0.89, at half radius 0.125 *
            // 0.95 ≈ 0.12, and at the corners (d ≥ 1) it is zero.
            float a = Mathf.Pow(Mathf.Clamp01(1f - d), 3f);
            pixels[y * 64 + x] = new Color(1f, .53f, .085f, a * .95f);
        }
        tex.SetPixels(pixels);
        tex.Apply();
        // 64 pixels per unit makes the sprite one world unit wide.
        halo = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64f);
        material = new Material(Resources.Load<Shader>("Remaster/LayeredMenus/LampGlow"));
        material.mainTexture = tex;
        glowQuad = new Mesh();
        glowQuad.vertices = new[]
        {
            new Vector3(-.5f,-.5f), new Vector3(.5f,-.5f),
            new Vector3(-.5f,.5f), new Vector3(.5f,.5f)
        };
        glowQuad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        // The vertices run bottom-left, bottom-right, top-left, top-right. Both triangles use the
        // same winding.
        glowQuad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        glowQuad.RecalculateBounds();
        for (int i = 0; i < 4; i++)
        {
            var go = new GameObject("Street lamp aura");
            go.transform.SetParent(transform);
            halos[i] = go.AddComponent<SpriteRenderer>();
            halos[i].sprite = halo;
            halos[i].sharedMaterial = material;
            halos[i].sortingOrder = 4;
            halos[i].enabled = false;
        }
    }

    /// <summary>
    /// Prefers the scenery's own world bulb. Otherwise the bulb is a per-model UV on the sprite,
    /// with HD sprites using different UVs.
    /// </summary>
    public static Vector3 BulbWorldPoint(SpriteRenderer image, int model)
    {
        if (!image)
            return Vector3.zero;
        var placement = image.GetComponent<RashBrazilScenery3D>();
        if (placement && placement.ActiveModel && placement.HasWorldBulb)
            return placement.WorldBulb;
        if (!image.sprite)
            return image.transform.position;
        var s = image.sprite;
        bool hd = s.name.StartsWith("HD ");
        var uv = hd && model == 455 ? new Vector2(.3203f, .8809f)
            : hd && model == 122 ? new Vector2(.475f, .909f)
            : hd ? new Vector2(.51f, .851f)
            : model == 455 ? new Vector2(.073f, .958f)
            : model == 122 ? new Vector2(.22f, .958f)
            : new Vector2(.5f, .91f);
        // UV scaled by the rect size gives pixels. Subtracting the pivot and dividing by
        // pixelsPerUnit gives local units. Example: UV (.5, .91) on a 64x128 sprite, pivot (32,
        // 0), 32 ppu, gives (0, 3.64).
        Vector2 local = Vector2.Scale(uv, s.rect.size) - s.pivot;
        local /= s.pixelsPerUnit;
        // Flips mirror the offset so the bulb stays on the drawn lamp.
        if (image.flipX)
            local.x = -local.x;
        if (image.flipY)
            local.y = -local.y;
        return image.transform.TransformPoint(new Vector3(local.x, local.y, 0f));
    }

    public void Prepare(Camera camera)
    {
        if (!halo)
            Initialize();
        // Counts and halos are cleared before any early return, so a skipped frame leaves nothing
        // lit. The global flag is still written, so shaders see lamps switched off.
        ActiveCars = ActiveStreetLights = 0;
        foreach (var image in halos)
            image.enabled = false;
        for (int i = 0; i < 4; i++)
            bulbVisible[i] = false;
        Shader.SetGlobalFloat("_RashTrafficLampsEnabled", Enabled ? 1f : 0f);
        if (!Enabled || !RashRemaster.Enabled || (!RashHdGrade.NightStage && !RashCourse.IsSwitchback))
            return;
        var world = owner ? owner.SceneryRoot : null;
        // The prop list is rebuilt when the scenery root, country or level changes, or on the
        // first call. Resetting refresh to 0 forces the vehicle rescan below in the same call.
        if (cachedWorld != world || cachedCountry != RashCourse.CountryIndex || cachedLevel != RashCourse.Level || refresh == 0f)
        {
            cachedWorld = world;
            cachedCountry = RashCourse.CountryIndex;
            cachedLevel = RashCourse.Level;
            props = System.Array.FindAll(RashObjectLookup.All<RashCourseProp>(FindObjectsInactive.Exclude),
                p => p && (p.Model == 122 || p.Model == 123 || p.Model == 453 || p.Model == 454 || p.Model == 455));
            refresh = 0f;
        }
        if (Time.unscaledTime >= refresh)
        {
            // Vehicles are rescanned every 2 s of unscaled time. Between scans, destroyed ones are
            // skipped by the null checks.
            cars = RashObjectLookup.All<RashTrafficVisual>(FindObjectsInactive.Exclude);
            policeCars = RashObjectLookup.All<RashPoliceVehicleVisual>(FindObjectsInactive.Exclude);
            refresh = Time.unscaledTime + 2f;
        }
        for (int i = 0; i < fronts.Length; i++)
        {
            fronts[i] = tails[i] = streets[i] = lampWidths[i] = Vector4.zero;
            // MaxValue lets any candidate fill an empty slot.
            distances[i] = float.MaxValue;
        }
        foreach (var car in cars)
        {
            if (!car || !car.VehicleRoot || !car.gameObject.activeInHierarchy) continue;
            var anchor = car.VehicleRoot;
            float dSq = (anchor.position - camera.transform.position).sqrMagnitude;
            // Squared distance is compared with 160 squared. Outside night stages, car lamps show
            // only where the tunnel lights them.
            if (dSq > 160f * 160f || !RashHdGrade.NightStage && !RashTunnelWorld.LightsAt(anchor.position)) continue;
            var flat = Vector3.ProjectOnPlane(anchor.forward, Vector3.up).normalized;
            // Default lamps sit 8.36 * 0.45 = 3.762 units ahead and behind the root.
            Vector3 front = anchor.position + flat * 8.36f * .45f;
            Vector3 rear = anchor.position - flat * 8.36f * .45f;
            float forwardWidth = .72f;
            float rearWidth = .8f;
            if (car.Fleet && car.Fleet.ActiveModel)
                car.Fleet.LampAnchors(out front, out rear, out forwardWidth, out rearWidth);
            else if (car.Roadster && car.Roadster.ActiveModel)
                car.Roadster.LampAnchors(out front, out rear, out forwardWidth, out rearWidth);
            // Sorted insertion: farther entries shift down and the fourth falls off. On a tie, the
            // earlier entry keeps its slot.
            for (int i = 0; i < 4; i++)
            {
                if (dSq >= distances[i]) continue;
                for (int j = 3; j > i; j--)
                {
                    distances[j] = distances[j - 1];
                    fronts[j] = fronts[j - 1];
                    tails[j] = tails[j - 1];
                    lampWidths[j] = lampWidths[j - 1];
                }
                distances[i] = dSq;
                // The shader gets flat x,z for both position and heading.
                fronts[i] = new Vector4(front.x, front.z, flat.x, flat.z);
                tails[i] = new Vector4(rear.x, rear.z, flat.x, flat.z);
                lampWidths[i] = new Vector4(forwardWidth, rearWidth, 0f, 0f);
                break;
            }
        }
        // Police vehicles compete with traffic for the same four slots by distance.
        foreach (var car in policeCars)
        {
            if (!car || car.Helicopter || !car.VehicleRoot || !car.gameObject.activeInHierarchy || !car.Fleet || !car.Fleet.ActiveModel)
                continue;
            var anchor = car.VehicleRoot;
            float dSq = (anchor.position - camera.transform.position).sqrMagnitude;
            if (dSq > 160f * 160f || !RashHdGrade.NightStage && !RashTunnelWorld.LightsAt(anchor.position))
                continue;
            var flat = Vector3.ProjectOnPlane(anchor.forward, Vector3.up).normalized;
            if (!car.Fleet.LampAnchors(out Vector3 front, out Vector3 rear, out float forwardWidth, out float rearWidth))
                continue;
            for (int i = 0; i < 4; i++)
            {
                if (dSq >= distances[i]) continue;
                for (int j = 3; j > i; j--)
                {
                    distances[j] = distances[j - 1];
                    fronts[j] = fronts[j - 1];
                    tails[j] = tails[j - 1];
                    lampWidths[j] = lampWidths[j - 1];
                }
                distances[i] = dSq;
                fronts[i] = new Vector4(front.x, front.z, flat.x, flat.z);
                tails[i] = new Vector4(rear.x, rear.z, flat.x, flat.z);
                lampWidths[i] = new Vector4(forwardWidth, rearWidth, 0f, 0f);
                break;
            }
        }
        for (int i = 0; i < 4; i++)
        {
            // A slot counts only with a non-zero heading. Empty slots stay zero, and so does a car
            // whose forward points straight up.
            if (fronts[i].z != 0f || fronts[i].w != 0f)
                ActiveCars++;
            // Distances are reset so the lamp search below starts from empty slots.
            distances[i] = float.MaxValue;
        }
        for (int i = 0; i < 4; i++)
            selected[i] = null;
        foreach (var prop in props)
        {
            if (!prop)
                continue;
            if (prop.Model != 122 && prop.Model != 123 && prop.Model != 455 && prop.Model != 453 && prop.Model != 454)
                continue;
            float dSq = (prop.transform.position - camera.transform.position).sqrMagnitude;
            if (dSq > 160f * 160f) continue;
            for (int i = 0; i < 4; i++)
            {
                if (dSq >= distances[i]) continue;
                for (int j = 3; j > i; j--) { selected[j] = selected[j - 1]; distances[j] = distances[j - 1]; }
                selected[i] = prop;
                distances[i] = dSq;
                break;
            }
        }
        for (int i = 0; i < 4; i++)
        {
            var prop = selected[i];
            if (!prop)
                continue;
            ActiveStreetLights++;
            var image = prop.GetComponent<SpriteRenderer>();
            Vector3 source = image
                ? BulbWorldPoint(image, prop.Model)
                : prop.transform.position + Vector3.up * 6f;
            bulbPoints[i] = source;
            bulbVisible[i] = true;
            Vector3 point = source;
            point.y = RashCourse.Elevation(prop.Distance);
            streets[i] = new Vector4(point.x, point.z, 15f, 1f);
            halos[i].enabled = false;
            var proxy = halos[i].transform;
            proxy.position = source;
            proxy.rotation = camera.transform.rotation;
            proxy.localScale = Vector3.one * 1.4f;
        }
        // Always four entries per array. Unused slots are zero.
        Shader.SetGlobalVectorArray("_RashCarLampWidths", lampWidths);
        Shader.SetGlobalVectorArray("_RashCarFront", fronts);
        Shader.SetGlobalVectorArray("_RashCarRear", tails);
        Shader.SetGlobalVectorArray("_RashStreetLamps", streets);
    }

    void OnEnable()
    {
        // Runs after every camera renders, using the bulbs from the last Prepare.
        Camera.onPostRender += DrawHalos;
    }

    void OnDisable()
    {
        Camera.onPostRender -= DrawHalos;
    }

    void DrawHalos(Camera camera)
    {
        if (!Enabled || !RashRemaster.Enabled || (!RashHdGrade.NightStage && !RashCourse.IsSwitchback)
            || !material || !glowQuad)
            return;
        // The finally keeps the GL matrix stack balanced even if a draw throws.
        GL.PushMatrix();
        try
        {
            for (int i = 0; i < bulbVisible.Length; i++)
            {
                if (!bulbVisible[i])
                    continue;
                // A wide dim falloff, then a small brighter core.
                material.SetFloat("_GlowStrength", 1.5f);
                material.SetPass(0);
                Graphics.DrawMeshNow(glowQuad, Matrix4x4.TRS(
                    bulbPoints[i], camera.transform.rotation, Vector3.one * 4.2f));
                material.SetFloat("_GlowStrength", 3.4f);
                material.SetPass(0);
                Graphics.DrawMeshNow(glowQuad, Matrix4x4.TRS(
                    bulbPoints[i], camera.transform.rotation, Vector3.one * .48f));
            }
        }
        finally
        {
            GL.PopMatrix();
        }
    }

    void OnDestroy()
    {
        // Frees everything Initialize created.
        foreach (var image in halos)
            if (image) Destroy(image.gameObject);
        if (glowQuad) Destroy(glowQuad);
        if (halo) Destroy(halo);
        if (tex) Destroy(tex);
        if (material) Destroy(material);
    }
}

public static class RashObjectLookup
{
    public static T Any<T>() where T : Object
    {
        return Object.FindAnyObjectByType<T>();
    }

    public static T[] All<T>(FindObjectsInactive inactive = FindObjectsInactive.Exclude) where T : Object
    {
        return Object.FindObjectsByType<T>(inactive);
    }
}
