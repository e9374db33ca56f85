using System;
using UnityEngine;

/// <summary>
/// The shared weather sky for all countries: a skybox on the three cameras, drifting cloud
/// cover, cloud shadows and sun lighting.
/// </summary>
public sealed class RashBrazilSky : MonoBehaviour {
    public static bool Enabled = true;
    Camera[] cameras; Skybox[] boxes; Renderer[] oldClouds; Renderer[] oldHorizons;
    Material sky;
    Texture2D shadowNoise;
    public int CloudTriangles { get { return 0; } }
    public bool CloudsVisible { get { return sky && Enabled && RashRemaster.Enabled; } }
    public float CloudPhase { get { return cloudPhase; } }
    public float CloudCover { get; private set; } = .35f;
    float weatherTarget = .65f;

    public void RandomizeWeather() {
        // The global Random state is saved so a fixed weather seed does not change the sequence
        // seen by other systems.
        var map = KickstandGermany2Map.Settings?.environment; var rng = UnityEngine.Random.state;
        if (map != null && !map.randomizeWeather) UnityEngine.Random.InitState(map.weatherSeed);
        weatherAge = 0f;
        var profile = KickstandWeatherProfiles.Get(RashCourse.CountryIndex);
        // The target and the starting cover are drawn independently from the profile range.
        weatherTarget = UnityEngine.Random.Range(profile.minimum, profile.maximum);
        SetCloudCover(UnityEngine.Random.Range(profile.minimum, profile.maximum));
        cloudPhase = UnityEngine.Random.Range(0f, 600f);
        if (map != null && !map.randomizeWeather) UnityEngine.Random.state = rng;
    }
    public void SetCloudCover(float amount) { CloudCover = Mathf.Clamp01(amount); }
    void AdvanceWeather(float dt) {
        if (!Enabled || !RashRemaster.Enabled || RashCourse.CountryIndex < 0) return;
        var profile = KickstandWeatherProfiles.Get(RashCourse.CountryIndex);
        // While snow or rain mode is active, those systems own the cloud cover.
        if ((profile.snow && KickstandAlpineWeather.Mode != 0) ||
            (profile.rain && KickstandRainWeather.Mode != 0)) return;
        dt = Mathf.Max(0, dt); weatherAge += dt;
        if (weatherAge > 75f) {
            weatherAge = 0; weatherTarget = UnityEngine.Random.Range(profile.minimum, profile.maximum);
        }
        // Clamping pulls an old target into a new country's range.
        weatherTarget = Mathf.Clamp(weatherTarget, profile.minimum, profile.maximum);
        // At 0.0035 per second, moving from 0.35 to 0.65 takes about 86 s.
        SetCloudCover(Mathf.MoveTowards(CloudCover, weatherTarget, dt * .0035f));
    }

    void LateUpdate() {
        AdvanceWeather(Time.deltaTime);
        bool world = Enabled && RashRemaster.Enabled;
        // Max(1) keeps the fade range above zero. With shadow distance 100, the fade runs from 60
        // to 97.
        float shadowDistance = Mathf.Max(1, QualitySettings.shadowDistance);
        Shader.SetGlobalVector("_KickstandShadowFade",
            new Vector4(shadowDistance * .6f, shadowDistance * .97f, 0f, 0f));
        Light directional = RenderSettings.sun;
        if (directional) {
            bool castShadow = world && !RashHdGrade.NightStage;
            directional.shadows = castShadow ? LightShadows.Hard : LightShadows.None;
            // Cloud weakens shadows, from 0.74 when clear to 0.32 when overcast.
            directional.shadowStrength = Mathf.Lerp(.74f, .32f, CloudCover);
            if (castShadow) {
                directional.intensity = Mathf.Lerp(1.06f, .67f, CloudCover);
                directional.color = Color.Lerp(new Color(1f, .93f, .8f), new Color(.88f, .92f, 1f),
                    CloudCover * CloudCover);
            } else { directional.intensity = .88f; directional.color = new Color(1f, .94f, .84f); }
        }
        // The phase keeps advancing even while the world sky is off.
        cloudPhase += Time.deltaTime * KickstandWeatherProfiles.Get(RashCourse.CountryIndex).drift;
        Shader.SetGlobalVector("_RashCloudShadow",
            world ? new Vector4(cloudPhase * 17f, cloudPhase * 5f,
                Mathf.Lerp(.12f, .45f, CloudCover) * (KickstandGermany2Map.Settings?.environment.shadowStrength ?? 1f), 0f)
                : Vector4.zero);
        Shader.SetGlobalVector("_RashWeather", world ? new Vector4(CloudCover, 1f, 0f, 0f) : Vector4.zero);
    }

    public void Initialize(Camera main, Camera left, Camera right) {
        // Linear, mipmapped texture.
        shadowNoise = new Texture2D(128, 128, TextureFormat.RGBA32, true, true) {
            name="Shared tileable cloud-shadow field", wrapMode=TextureWrapMode.Repeat, filterMode=FilterMode.Trilinear };
        var pixels=new Color[128*128];
        for(int y=0;y<128;y++) for(int x=0;x<128;x++){
            float u=x/128f, v=y/128f;
            // Four samples offset by one tile (4 noise units) are blended by u and v, so opposite
            // edges match and the texture repeats without seams.
            float a=Mathf.PerlinNoise(u*4f+17f,v*4f+31f), b=Mathf.PerlinNoise((u-1f)*4f+17f,v*4f+31f);
            float c=Mathf.PerlinNoise(u*4f+17f,(v-1f)*4f+31f), d=Mathf.PerlinNoise((u-1f)*4f+17f,(v-1f)*4f+31f);
            float n=Mathf.Lerp(Mathf.Lerp(a,b,u),Mathf.Lerp(c,d,u),v);
            pixels[y*128+x]=new Color(n,n,n,1f);
        }
        // Apply(true, true) rebuilds the mipmaps and drops the CPU copy, so the pixels cannot be
        // changed afterwards.
        shadowNoise.SetPixels(pixels); shadowNoise.Apply(true,true);
        Shader.SetGlobalTexture("_RashCloudTexture", shadowNoise);
        // The three cameras index the parallel box, cloud and horizon arrays by slot.
        cameras = new[] { main, left, right }; boxes = new Skybox[3]; oldClouds = new Renderer[3];
        oldHorizons = new Renderer[3];
        sky = new Material(Resources.Load<Shader>("Remaster/SharedWeather/Sky")) { name = "Regional weather sky" };
        for (int i = 0; i < 3; i++) {
            boxes[i] = cameras[i].GetComponent<Skybox>();
            if (!boxes[i]) boxes[i] = cameras[i].gameObject.AddComponent<Skybox>();
            boxes[i].material = sky;
            var old = cameras[i].transform.Find("Original Brazil panorama/Clouds");
            if (old) oldClouds[i] = old.GetComponent<Renderer>();
            var horizon = cameras[i].transform.Find("Original Brazil panorama/Horizon");
            if (horizon) oldHorizons[i] = horizon.GetComponent<Renderer>();
        }
        gameObject.AddComponent<KickstandAlpineWeather>().Initialize(main, this);
        gameObject.AddComponent<KickstandRainWeather>().Initialize(main, this, GetComponent<RashPrototype>());
    }
    void OnEnable() { Camera.onPreCull += Prepare; Camera.onPostRender += Restore; }
    void OnDisable() {
        // Restores a camera left prepared if the sky is disabled mid-frame.
        Camera.onPreCull -= Prepare; Camera.onPostRender -= Restore; Restore(null);
        if (boxes != null) foreach (var box in boxes) if (box) box.enabled = false;
    }

    void Prepare(Camera camera) {
        if (cameras == null) return;
        int slot = Array.IndexOf(cameras, camera); if (slot < 0) return;
        // Only one camera's saved state is held, so the previous camera is restored before another
        // is overwritten.
        Restore(null);
        bool world = Enabled && RashRemaster.Enabled;
        boxes[slot].enabled = world;
        if (!world) return;
        var profile = KickstandWeatherProfiles.Get(RashCourse.CountryIndex);
        // At night the sky colours drop to 20%.
        float grade=RashHdGrade.NightStage?.2f:1f;
        sky.SetColor("_Top", profile.top*grade); sky.SetColor("_Horizon", profile.horizon*grade);
        sky.SetColor("_CloudTint", profile.cloud*grade);
        sky.SetFloat("_Wind", cloudPhase * .006f);
        sky.SetVector("_SkySun", RenderSettings.sun ? -RenderSettings.sun.transform.forward : Vector3.up);
        current = camera; oldClear = camera.clearFlags;
        camera.clearFlags = CameraClearFlags.Skybox;
        if (oldClouds[slot]) { restoreCloud = oldClouds[slot].enabled; oldClouds[slot].enabled = false; }
        if (oldHorizons[slot]) restoreHorizon = oldHorizons[slot].enabled;
        if (oldHorizons[slot]) {
            // The horizon is hidden only for country 0, the Germany test and Isle of Man. Other
            // countries keep it.
            if (RashCourse.CountryIndex == 0 || RashCourse.IsGermanyTest ||
                KickstandIsleOfMan.IsActive) {
                restoreHorizon = oldHorizons[slot].enabled;
                oldHorizons[slot].enabled = false;
            }
        }
    }

    /// <summary>
    /// Ignores its argument and restores whichever camera was last prepared.
    /// </summary>
    void Restore(Camera camera) {
        if (!current) return;
        int slot = Array.IndexOf(cameras, current);
        current.clearFlags = oldClear;
        if (slot >= 0 && oldClouds[slot]) oldClouds[slot].enabled = restoreCloud;
        if (slot >= 0 && oldHorizons[slot]) oldHorizons[slot].enabled = restoreHorizon;
        current = null;
    }
    Camera current;
    CameraClearFlags oldClear;
    bool restoreCloud;
    bool restoreHorizon;
    float cloudPhase;
    float weatherAge;

    void OnDestroy() {
        // Zeroing the globals stops shaders from keeping weather after the sky is gone.
        Shader.SetGlobalVector("_RashCloudShadow", Vector4.zero);
        Shader.SetGlobalVector("_RashWeather", Vector4.zero);
        if (shadowNoise) Destroy(shadowNoise);
        if (sky) Destroy(sky);
    }
}
