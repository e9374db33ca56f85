using UnityEngine;
using UnityEngine.Rendering;

// Alpine weather control: AUTO leaves the cloud cover to the world and snows
// only under heavy cloud, CLEAR thins the cloud cover, OVERCAST keeps the
// mountain sky grey-white indefinitely, and SNOW creates local particles
// wherever the current country's weather profile allows snow.
[DefaultExecutionOrder(100)]
public sealed class KickstandAlpineWeather : MonoBehaviour
{
    Camera eye;
    RashBrazilSky sky;
    ParticleSystem snow;
    Material paint;
    Texture2D flake;
    bool active;
    public static int Mode { get; private set; }
    public static string Label
    {
        get
        {
            // Mode stays in 0..3 because Cycle wraps it modulo 4, so this index is always in
            // range.
            return new[] { "AUTO", "CLEAR", "OVERCAST", "SNOW" }[Mode];
        }
    }
    public static void Cycle()
    {
        Mode = (Mode + 1) % 4;
    }
    /// <summary>
    /// Resets the static Mode at each play start, since a static field can otherwise keep its value
    /// between runs.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetMode()
    {
        Mode = 0;
    }
    public bool SnowVisible
    {
        // False until Build has run, which only happens on the first frame snow falls.
        get { return snow && snow.isEmitting; }
    }
    public void Initialize(Camera camera, RashBrazilSky clouds)
    {
        eye = camera;
        sky = clouds;
    }
    void Build()
    {
        flake = new Texture2D(16, 16, TextureFormat.RGBA32, false)
        {
            name = "Soft snowflake",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        Color[] pixels = new Color[16 * 16];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // d is the texel centre's distance from the texture centre in half-widths. Corner
                // texels exceed 1 and get alpha 0; the texel at (7.5, 7.5) has d ≈ 0.09 and alpha
                // ≈ 0.86.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(8, 8)) / 8f;
                pixels[y * 16 + x] = new Color(0.92f, 0.95f, 1, Mathf.Pow(Mathf.Clamp01(1 - d), 1.6f));
            }
        flake.SetPixels(pixels);
        // Apply with makeNoLongerReadable frees the CPU copy, so the pixels cannot be read or
        // changed afterwards.
        flake.Apply(false, true);
        paint = new Material(Resources.Load<Shader>("Remaster/GermanyLab/Snow")) { name = "Alpine soft snowfall" };
        paint.SetTexture("_MainTex", flake);
        GameObject emitter = new GameObject("Local Alpine snowfall");
        emitter.transform.SetParent(transform, false);
        emitter.layer = 27;
        snow = emitter.AddComponent<ParticleSystem>();
        // Starts idle; LateUpdate plays it only when snow should fall.
        snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = snow.main;
        main.loop = true;
        main.playOnAwake = false;
        // World simulation leaves flakes where they spawned while the emitter follows the camera.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = 5f;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
        main.maxParticles = 700;
        main.startColor = new Color(0.92f, 0.95f, 1f, 0.8f);
        // Keeps simulating while the renderer is switched off between cameras.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.ShapeModule shape = snow.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(38, 14, 65);
        ParticleSystem.VelocityOverLifetimeModule drift = snow.velocityOverLifetime;
        drift.enabled = true;
        drift.space = ParticleSystemSimulationSpace.World;
        drift.x = new ParticleSystem.MinMaxCurve(0.6f);
        drift.y = new ParticleSystem.MinMaxCurve(-4);
        drift.z = new ParticleSystem.MinMaxCurve(0.2f);
        ParticleSystem.EmissionModule emission = snow.emission;
        emission.rateOverTime = 140;
        ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = paint;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Subscribed only once, because Build only runs while snow is null.
        Camera.onPreCull += Prepare;
        Camera.onPostRender += Restore;
    }
    void LateUpdate()
    {
        // Also read by Prepare, so the renderer stays off whenever this is false.
        active = eye && sky && RashRemaster.Enabled && KickstandWeatherProfiles.Get(RashCourse.CountryIndex).snow;
        if (!active)
        {
            if (snow) snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return;
        }
        if (Mode != 0)
        {
            // CLEAR heads to 0.08, OVERCAST to 0.88 and SNOW to 0.98, at 0.25 per second. Going
            // from 0.08 to 0.98 takes 3.6 s.
            float target = Mode == 1 ? 0.08f : Mode == 2 ? 0.88f : 0.98f;
            sky.SetCloudCover(Mathf.MoveTowards(sky.CloudCover, target, Time.deltaTime * 0.25f));
        }
        bool falling = Mode == 3 || (Mode == 0 && sky.CloudCover > 0.78f);
        // No snow where the camera's cover is 0.2 or more.
        falling &= RashTunnelWorld.CoverAt(eye.transform.position) < 0.2f;
        if (falling && !snow) Build();
        if (!snow) return;
        // The 38×14×65 emitter box is centred 20 ahead of and 10 above the camera.
        snow.transform.position = eye.transform.position + eye.transform.forward * 20 + Vector3.up * 10;
        // Keeps the box axis-aligned whatever the parent's rotation.
        snow.transform.rotation = Quaternion.identity;
        if (falling && !snow.isPlaying) snow.Play();
        else if (!falling) snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    // Only the active eye renders the particles.
    void Prepare(Camera camera)
    {
        // Enabled for the active eye's cull only; Restore turns it off after each render, so other
        // cameras never draw it.
        if (snow) snow.GetComponent<ParticleSystemRenderer>().enabled = active && camera == eye;
    }
    void Restore(Camera camera)
    {
        if (snow) snow.GetComponent<ParticleSystemRenderer>().enabled = false;
    }
    void OnDestroy()
    {
        Camera.onPreCull -= Prepare;
        Camera.onPostRender -= Restore;
        if (snow) Destroy(snow.gameObject);
        if (paint) Destroy(paint);
        if (flake) Destroy(flake);
    }
}
