using System;
using UnityEngine;

/// <summary>Pooled synthetic stock engine voices for nearby traffic.</summary>
public sealed class RashTrafficEngineVoices : MonoBehaviour
{
    public enum EngineKind { FourCylinder, UtilityV8, SportV8, PoliceV6, UtilityV6 }
    public static readonly string[] Names = { "Four-cylinder", "Utility V8", "Sport V8", "Police sedan V6", "SUV V6" };
    public const int VoiceLimit = 6;

    private struct Candidate { public object key; public int kind; public Vector3 position, velocity; public float speed; }
    private sealed class Voice { public AudioSource source; public AudioLowPassFilter filter; public object owner; public float pitch = .8f; }
    private readonly Candidate[] candidates = new Candidate[64];
    private readonly Voice[] voices = new Voice[VoiceLimit];
    private readonly int[] wanted = new int[VoiceLimit];
    private readonly AudioClip[] clips = new AudioClip[5];
    private int count;
    private float requestedAt;
    private Vector3 listener;
    public int AudibleVoices { get; private set; }
    public AudioClip ClipFor(EngineKind kind) { return clips[(int)kind]; }

    /// <summary>
    /// Police types other than 16 and 17 give -1, and pack Hybrids carry engine -1; Observe drops
    /// such cars, so they make no engine sound.
    /// </summary>
    public static int KindFor(int type, bool police)
    {
        if (police)
        {
            if (type == 17) return (int)EngineKind.PoliceV6;
            return type == 16 ? (int)EngineKind.UtilityV8 : -1;
        }
        RashTrafficCatalog.Model model = RashTrafficCatalog.PackModel(type);
        if (model != null) return model.engine;
        int family = RashTrafficCatalog.Family(type);
        return family == 1 || family == 5 ? (int)EngineKind.UtilityV8
            : family == 4 ? (int)EngineKind.SportV8
            : family == 3 ? (int)EngineKind.UtilityV6 : (int)EngineKind.FourCylinder;
    }
    /// <summary>
    /// Full gain within 5 m, falling to zero at 130 m, the same cut-off Observe uses. Example: at
    /// 67.5 m, .25 / 2.5625 ≈ .098.
    /// </summary>
    public static float DistanceGain(float distance)
    {
        float range = Mathf.Clamp01((distance - 5f) / 125f);
        return (1f - range) * (1f - range) / (1f + Mathf.Max(0f, distance - 5f) * .025f);
    }
    /// <summary>
    /// Positive radial velocity means the car is moving away and lowers pitch. Example: approaching
    /// at 20 m/s gives 343 / 316 ≈ 1.085.
    /// </summary>
    public static float PassingDoppler(float radialVelocity)
    {
        return Mathf.Clamp(343f / (343f + Mathf.Clamp(radialVelocity, -100f, 100f) * 1.35f), .75f, 1.35f);
    }
    public static float RpmPitch(int kind, float speed)
    {
        float top = kind == (int)EngineKind.UtilityV6 ? 50f : kind == (int)EngineKind.PoliceV6 ? 65f : kind == (int)EngineKind.SportV8 ? 70f : kind == (int)EngineKind.UtilityV8 ? 35f : 45f;
        return Mathf.Lerp(.66f, 1.48f, RashRivalEngineVoices.EngineRpm(Mathf.Abs(speed), top));
    }

    public void Initialize()
    {
        if (clips[0]) return;
        for (int kind = 0; kind < clips.Length; kind++) clips[kind] = Synthesize(kind);
        for (int index = 0; index < voices.Length; index++)
        {
            GameObject child = new GameObject("Nearby traffic engine " + index);
            child.transform.SetParent(transform, false);
            child.AddComponent<RashCategoryGain>().Group = 2;
            AudioSource source = child.AddComponent<AudioSource>();
            // Sources are 2D with Unity doppler off; panning and doppler are applied by hand in
            // EndFrame.
            source.playOnAwake = false; source.loop = true; source.spatialBlend = 0f;
            source.dopplerLevel = 0f; source.priority = 160; source.volume = 0f;
            voices[index] = new Voice { source = source, filter = child.AddComponent<AudioLowPassFilter>() };
        }
    }

    private static AudioClip Synthesize(int kind)
    {
        const int count = 22050;
        System.Random random = new System.Random(8420 + kind);
        // The clip lasts one second, so top is the fundamental in Hz; integer tops, and /3 and /4
        // modulations that still give whole cycles, let the loop join without a step.
        float rough = 0f, top = kind == (int)EngineKind.SportV8 ? 112f : kind == (int)EngineKind.PoliceV6 ? 66f : kind == (int)EngineKind.UtilityV8 ? 72f : kind == (int)EngineKind.FourCylinder ? 52f : 54f;
        float[] data = new float[count];
        for (int i = 0; i < count; i++)
        {
            double phase = i / (double)count * top * Math.PI * 2.0;
            rough = rough * .88f + ((float)random.NextDouble() * 2f - 1f) * .12f;
            double tone = kind == 0 ? Math.Sin(phase) + .4 * Math.Sin(phase * 2) + .11 * Math.Sin(phase * 4 + .3)
                : kind == 1 ? (Math.Sin(phase) + .42 * Math.Sin(phase * 2 + .6) + .18 * Math.Sin(phase * 3)) * (1 + .2 * Math.Sin(phase / 4))
                : kind == 2 ? Math.Sin(phase) + .62 * Math.Sin(phase * 2 + .25) + .3 * Math.Sin(phase * 3) + .16 * Math.Sin(phase * 5)
                : kind == 3 ? Math.Sin(phase) + .28 * Math.Sin(phase * 2) + .26 * Math.Sin(phase * 3 + .5)
                : (Math.Sin(phase) + .46 * Math.Sin(phase * 2 + .8) + .2 * Math.Sin(phase * 3)) * (1 + .12 * Math.Sin(phase / 3));
            // Fades the noise over 220 samples (10 ms) at each end so the loop seam does not
            // click.
            double edge = Math.Min(1, Math.Min(i, count - 1 - i) / (double)220);
            // Tanh soft-clips the tone to ±.38; rough stays within ±1, so samples stay below about
            // .415.
            data[i] = (float)(Math.Tanh(tone * (kind == 2 ? 1.6 : 1.1)) * .38 + rough * .035 * edge);
        }
        AudioClip clip = AudioClip.Create("KICKSTAND " + Names[kind] + " exhaust", count, 1, count, false);
        clip.SetData(data, 0);
        return clip;
    }

    public void BeginFrame(Vector3 player) { count = 0; listener = player; }
    public void Observe(object key, int type, bool police, Vector3 position, Vector3 velocity, float speed)
    {
        int kind = KindFor(type, police);
        if (kind < 0 || count >= candidates.Length || (position - listener).sqrMagnitude > 130f * 130f) return;
        candidates[count++] = new Candidate { key = key, kind = kind, position = position, velocity = velocity, speed = speed };
    }
    public void EndFrame(float dt, bool active, Vector3 playerForward, Vector3 playerVelocity)
    {
        if (!clips[0]) return;
        // Update fades everything out if EndFrame stops arriving for .12 s.
        requestedAt = Time.unscaledTime;
        dt = Mathf.Clamp(dt, 0, .1f); AudibleVoices = 0;
        // Each slot takes the nearest candidate no earlier slot took, giving up to six cars
        // nearest first; when inactive all stay -1, so every voice is released.
        for (int voice = 0; voice < VoiceLimit; voice++)
        {
            wanted[voice] = -1; float best = 130f * 130f;
            if (active)
                for (int candidate = 0; candidate < count; candidate++)
                {
                    bool taken = false;
                    for (int index = 0; index < voice; index++) if (wanted[index] == candidate) taken = true;
                    if (taken) continue;
                    float sqrDistance = (candidates[candidate].position - listener).sqrMagnitude;
                    if (sqrDistance < best) { best = sqrDistance; wanted[voice] = candidate; }
                }
        }
        for (int index = 0; index < VoiceLimit; index++)
        {
            bool same = false;
            // A voice keeps its car if that car is still wanted; -2 marks the want as served so it
            // is not handed out twice, and the source is not restarted.
            for (int voice = 0; voice < VoiceLimit; voice++) if (wanted[voice] >= 0 && voices[index].owner == candidates[wanted[voice]].key) { wanted[voice] = -2; same = true; break; }
            if (!same) voices[index].owner = null;
        }
        for (int index = 0; index < VoiceLimit; index++) if (voices[index].owner == null)
                for (int voice = 0; voice < VoiceLimit; voice++) if (wanted[voice] >= 0)
                    {
                        voices[index].owner = candidates[wanted[voice]].key;
                        wanted[voice] = -2;
                        break;
                    }
        playerForward.y = 0f;
        Vector3 right = Vector3.Cross(Vector3.up, playerForward.sqrMagnitude > .001f ? playerForward.normalized : Vector3.forward);
        for (int index = 0; index < VoiceLimit; index++)
        {
            Voice voice = voices[index]; float volume = 0f, target = .8f; int selected = -1;
            if (active)
                for (int candidate = 0; candidate < count; candidate++)
                    if (voice.owner == candidates[candidate].key) { selected = candidate; break; }
            if (selected >= 0)
            {
                Candidate car = candidates[selected];
                Vector3 offset = car.position - listener;
                float distance = offset.magnitude;
                float gain = DistanceGain(distance);
                float radial = distance > 1 ? Vector3.Dot(car.velocity - playerVelocity, offset / distance) : 0f;
                // Per-slot detune from .988 to 1.018 keeps voices sharing a clip from phasing.
                target = RpmPitch(car.kind, car.speed) * PassingDoppler(radial) * (1f + (index - 2) * .006f);
                volume = (car.kind == (int)EngineKind.UtilityV8 ? .132f : car.kind == (int)EngineKind.SportV8 ? .123f : .105f) * gain;
                // Swapping clips restarts from zero volume so the new engine fades in.
                if (voice.source.clip != clips[car.kind])
                {
                    voice.source.Stop();
                    voice.source.volume = 0f;
                    voice.source.clip = clips[car.kind];
                }
                // Dividing by at least 8 m keeps close cars from swinging hard left or right.
                // Example: 4 m to the right at 5 m gives .5.
                voice.source.panStereo = Mathf.Clamp(Vector3.Dot(offset, right) / Mathf.Max(8f, distance), -.75f, .75f);
                voice.filter.cutoffFrequency = Mathf.Lerp(1600f, 9500f, gain);
                voice.source.transform.position = car.position;
            }
            voice.pitch = Mathf.MoveTowards(voice.pitch, target, dt * 8f);
            voice.source.pitch = voice.pitch;
            voice.source.volume = Mathf.MoveTowards(voice.source.volume, volume, dt * 1.2f);
            if (voice.source.volume > .001f && voice.source.clip)
            {
                AudibleVoices++;
                // Slot-based start offsets keep identical clips from starting in phase.
                if (!voice.source.isPlaying) { voice.source.time = index * .137f % voice.source.clip.length; voice.source.Play(); }
            }
            else if (voice.source.isPlaying) voice.source.Stop();
        }
    }
    /// <summary>
    /// Unscaled time, so the fade still runs while timeScale is zero.
    /// </summary>
    void Update() { if (Time.unscaledTime - requestedAt > .12f) Fade(Time.unscaledDeltaTime); }
    public void Fade(float dt)
    {
        AudibleVoices = 0;
        for (int index = 0; index < voices.Length; index++)
        {
            Voice voice = voices[index];
            if (voice == null) continue;
            voice.source.volume = Mathf.MoveTowards(voice.source.volume, 0f, Mathf.Max(0f, dt) * .2f);
            if (voice.source.volume <= .001f) voice.source.Stop(); else AudibleVoices++;
        }
    }
    void OnDisable() { foreach (Voice voice in voices) if (voice != null) { voice.source.Stop(); voice.source.volume = 0; voice.owner = null; } AudibleVoices = 0; }
    void OnDestroy() { foreach (Voice voice in voices) if (voice != null && voice.source) Destroy(voice.source.gameObject); foreach (AudioClip clip in clips) if (clip) Destroy(clip); }
}
