using UnityEngine;

// A quiet, low-cut road wind loop whose volume follows the rider's speed.
public sealed class RashBrazilWind : MonoBehaviour
{
    AudioSource wind; AudioClip clip; float target;
    /// <summary>
    /// Silent below speed 8 and at 0.19 from 65 up. At 36.5, InverseLerp and SmoothStep both give
    /// 0.5, so the target is 0.095.
    /// </summary>
    public void SetSpeed(float speed) { target = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8f, 65f, speed)) * 0.19f; }
    void Awake()
    {
        // 88200 samples at 22050 Hz make a 4 s loop. The fixed seed gives the same noise every
        // run.
        var samples = new float[88200]; var random = new System.Random(73012); float low = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float white = (float)random.NextDouble() * 2f - 1f; low = low * 0.94f + white * 0.06f;
            // A 660-sample (about 30 ms) fade at both ends hides the loop seam.
            float edge = Mathf.Min(1f, Mathf.Min(i, samples.Length - 1 - i) / 660f);
            samples[i] = (0.65f * low + 0.035f * white) * edge;
        }
        clip = AudioClip.Create("KICKSTAND subtle road wind", samples.Length, 1, 22050, false); clip.SetData(samples, 0);
        var go = new GameObject("Road wind audio"); go.transform.SetParent(transform, false); wind = go.AddComponent<AudioSource>(); go.AddComponent<RashCategoryGain>();
        wind.clip = clip; wind.loop = true; wind.playOnAwake = false; wind.volume = 0f; wind.spatialBlend = 0f; wind.priority = 180;
    }
    void Update()
    {
        if (!wind) return;
        var resolved = KickstandGermanyTestAudio.Resolve("road_wind", clip);
        if (wind.clip != resolved) { wind.Stop(); wind.clip = resolved; }
        // Unscaled time keeps fading while paused. At 0.25 per second, a full 0.19 fade takes
        // about 0.76 s.
        wind.volume = Mathf.MoveTowards(wind.volume, target, Time.unscaledDeltaTime * 0.25f);
        if (wind.volume > 0.001f && !wind.isPlaying) wind.Play(); else if (wind.volume <= 0.001f && wind.isPlaying) wind.Stop();
    }
    void OnDestroy()
    { if (wind) Destroy(wind.gameObject); if (clip) Destroy(clip); }
}
