using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Runs after default-order scripts, so each frame's weather reads owner and sky state already
/// updated that frame.
/// </summary>
[DefaultExecutionOrder(120)]
public sealed class KickstandRainWeather : MonoBehaviour
{
    public static int Mode { get; private set; }
    public static string Label => new[] { "AUTO", "DRY", "LIGHT", "HEAVY" }[Mode];
    public static float Intensity { get; private set; }
    public static float Wetness { get; private set; }
    public static bool PuddleHazards = true;
    /// <summary>
    /// Steps AUTO, DRY, LIGHT, HEAVY and back to AUTO. Label indexes by the same 0..3 value.
    /// </summary>
    public static void Cycle() { Mode = (Mode + 1) % 4; }
    /// <summary>
    /// Statics survive between play sessions when domain reload is skipped, so they are cleared
    /// here before any scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetState() { Mode = 0; PuddleHazards = true; Wetness = Intensity = 0; Shader.SetGlobalVector("_KickstandRain", Vector4.zero); }
    Camera eye;
    RashBrazilSky sky;
    RashPrototype owner;
    ParticleSystem rain, spray;
    Material material;
    Texture2D drop;
    bool region, underCover;
    /// <summary>
    /// Starts at int.MinValue so the first Refresh takes the region-change branch.
    /// </summary>
    int regionKey = int.MinValue;

    public bool RainVisible => rain && rain.isEmitting;
    public bool SprayVisible => spray && spray.isEmitting;
    /// <summary>
    /// Rain and spray are only created together in Build, so checking rain covers both.
    /// </summary>
    public int ParticleLimit => rain ? rain.main.maxParticles + spray.main.maxParticles : 0;

    public void Initialize(Camera camera, RashBrazilSky clouds, RashPrototype prototype) { eye = camera; sky = clouds; owner = prototype; }
    /// <summary>
    /// Renderers stay off except between pre-cull and post-render of the eye camera, so no other
    /// camera draws the particles.
    /// </summary>
    void OnEnable() { Camera.onPreCull += Prepare; Camera.onPostRender += Restore; }
    void OnDisable()
    {
        Camera.onPreCull -= Prepare; Camera.onPostRender -= Restore;
        Wetness = Intensity = 0; Shader.SetGlobalVector("_KickstandRain", Vector4.zero);
        if (rain) rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (spray) spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    void Build()
    {
        // Built lazily, the first time rain should emit. Alpha is (1 - d)^2 from the centre: a
        // centre pixel gives about 0.83, and corner pixels give 0.
        drop = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "Shared soft rain drop", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var pixels = new Color[256];
        for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
        {
            float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(8, 8)) / 8;
            pixels[y * 16 + x] = new Color(.72f, .82f, .89f, Mathf.Pow(Mathf.Clamp01(1 - d), 2));
        }
        // Apply(false, true) drops the CPU copy, so the pixels cannot be rewritten later.
        drop.SetPixels(pixels); drop.Apply(false, true);
        // Must exist before the Pool calls, because Pool assigns this material to both renderers.
        material = new Material(Resources.Load<Shader>("Remaster/GermanyLab/Snow")) { name = "Shared rain and road spray", mainTexture = drop };
        rain = Pool("Camera-local rain", 2400, 1.1f, new Vector3(32, 12, 52));
        var main = rain.main; main.startSize = new ParticleSystem.MinMaxCurve(.018f, .037f); main.startColor = new Color(.75f, .84f, .9f, .72f);
        var velocity = rain.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = -.6f; velocity.y = -25; velocity.z = .3f;
        var shown = rain.GetComponent<ParticleSystemRenderer>();
        shown.renderMode = ParticleSystemRenderMode.Stretch; shown.velocityScale = .028f; shown.lengthScale = 2;
        spray = Pool("Rear tire spray", 400, .45f, new Vector3(.6f, .1f, .5f));
        main = spray.main; main.startSize = new ParticleSystem.MinMaxCurve(.045f, .14f); main.startColor = new Color(.66f, .73f, .77f, .42f); main.gravityModifier = .6f;
    }
    ParticleSystem Pool(string name, int limit, float lifetime, Vector3 bounds)
    {
        var node = new GameObject(name) { layer = 27 };
        node.transform.SetParent(transform, false);
        var ps = node.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = 0; main.startLifetime = lifetime; main.maxParticles = limit;
        // Renderers are disabled most of the time, so visibility-based culling would otherwise
        // freeze the particles.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = bounds;
        var shown = ps.GetComponent<ParticleSystemRenderer>();
        shown.sharedMaterial = material; shown.shadowCastingMode = ShadowCastingMode.Off;
        shown.receiveShadows = false; shown.enabled = false;
        return ps;
    }

    /// <summary>
    /// Delta time is capped at 0.1 s. It is 0 while weather is not running, which makes Run pause
    /// the particles in place.
    /// </summary>
    void LateUpdate() => Refresh(owner && owner.WeatherRunning ? Mathf.Min(Time.deltaTime, .1f) : 0);

    public void Refresh(float dt)
    {
        // The key combines country and the Isle of Man flag: country 3 gives 6 or 7. A change to
        // either resets the weather.
        int key = RashCourse.CountryIndex * 2 + (KickstandIsleOfMan.IsActive ? 1 : 0);
        bool available = KickstandWeatherProfiles.Get(RashCourse.CountryIndex).rain &&
            RashRemaster.Enabled && RashBrazilSky.Enabled;
        if (regionKey != key || region != available)
        {
            regionKey = key; region = available;
            // A new region starts part-wet (0.4 intensity, 0.65 wetness) instead of fading in from
            // dry. DRY mode starts at 0. Old particles are cleared.
            Intensity = region && Mode != 1 ? .4f : 0;
            Wetness = region && Mode != 1 ? .65f : 0;
            if (rain) rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (spray) spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (!region) { Wetness = Intensity = 0; Shader.SetGlobalVector("_KickstandRain", Vector4.zero); return; }
        // Clamped again because Refresh is public and can be called with any dt.
        dt = Mathf.Clamp(dt, 0, .1f);
        if (Mode != 0)
        {
            // Forced modes move cloud cover at 0.2 per second. Going from 0.5 to 0.98 takes 2.4 s.
            float cloud = Mode == 1 ? .76f : Mode == 2 ? .88f : .98f;
            sky.SetCloudCover(Mathf.MoveTowards(sky.CloudCover, cloud, dt * .2f));
        }
        // Cloud cover becomes a wet-road wave, never a binary downpour/dry jump.
        float target = Mode == 1 ? 0 : Mode == 2 ? .32f : Mode == 3 ? 1 :
            Mathf.Lerp(.25f, .8f, Mathf.InverseLerp(.74f, .98f, sky.CloudCover));
        Intensity = Mathf.MoveTowards(Intensity, target, dt * .28f);
        // The target is lerp(0.35, 1, intensity): 0.4 gives 0.61. Wetness rises at 0.09/s and
        // dries more slowly, at 0.065/s.
        Wetness = Mathf.MoveTowards(Wetness,
            Intensity > .01f ? Mathf.Lerp(.35f, 1, Intensity) : 0,
            dt * (Intensity > .01f ? .09f : .065f));
        Shader.SetGlobalVector("_KickstandRain", new Vector4(Wetness, Intensity, 0, 0));
        underCover = RashTunnelWorld.CoverAt(eye.transform.position) > .2f;
        bool emitting = Intensity > .01f && !underCover && owner.WeatherRunning;
        // Only a frame that needs rain creates the systems. Until then nothing below runs.
        if (emitting && !rain) Build();
        if (!rain) return;
        // The box follows the camera, 18 ahead and 9 up. Its rotation stays world-aligned, so the
        // box never tilts with the view.
        rain.transform.position = eye.transform.position + eye.transform.forward * 18 + Vector3.up * 9;
        rain.transform.rotation = Quaternion.identity;
        var rainEmit = rain.emission;
        // At intensity 0.4 this gives 492 drops/s. At 1 it gives 2100, and with a 1.1 s life that
        // is about 2310 live drops, under the 2400 limit.
        rainEmit.rateOverTime = Mathf.Lerp(650, 2100, Intensity) * Intensity;
        Run(rain, emitting, dt);
        bool splash = Wetness > .25f && owner.WeatherSpeed > 6 && !underCover;
        spray.transform.position = owner.WeatherSprayPosition;
        var wash = spray.velocityOverLifetime; wash.enabled = true; wash.space = ParticleSystemSimulationSpace.World;
        Vector3 drift = -owner.WeatherForward * 2.4f + Vector3.up * 1.4f;
        wash.x = drift.x; wash.y = drift.y; wash.z = drift.z;
        var sprayEmit = spray.emission;
        // The rate is capped at 180 from a speed of 60, then scaled by wetness.
        sprayEmit.rateOverTime = Mathf.Min(180, owner.WeatherSpeed * 3) * Wetness;
        Run(spray, splash, dt);
    }
    static void Run(ParticleSystem ps, bool active, float dt)
    {
        // Inactive systems are cleared, not paused.
        if (!active) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); return; }
        if (ps.isPaused) ps.Play();
        if (!ps.isPlaying) ps.Play();
        // Zero dt freezes the particles in place. Playing again on a later frame resumes them.
        if (dt <= 0) ps.Pause();
    }
    void Prepare(Camera camera)
    {
        // Rain is hidden under cover, even for particles that are still alive.
        if (rain) rain.GetComponent<ParticleSystemRenderer>().enabled = region && !underCover && camera == eye;
        if (spray) spray.GetComponent<ParticleSystemRenderer>().enabled = region && camera == eye;
    }
    void Restore(Camera camera)
    {
        // Turned off after every camera, so only the next eye pre-cull turns them back on.
        if (rain) rain.GetComponent<ParticleSystemRenderer>().enabled = false;
        if (spray) spray.GetComponent<ParticleSystemRenderer>().enabled = false;
    }
    void OnDestroy()
    {
        Wetness = Intensity = 0; Shader.SetGlobalVector("_KickstandRain", Vector4.zero);
        if (rain) Destroy(rain.gameObject);
        if (spray) Destroy(spray.gameObject);
        if (material) Destroy(material);
        if (drop) Destroy(drop);
    }
}
