using UnityEngine;

/// <summary>
/// Up to four looping sources follow the nearest rivals, plus an active motorcycle cop. If Step
/// stops arriving for 0.12 s, Update fades the voices out.
/// </summary>
public sealed class RashRivalEngineVoices : MonoBehaviour
{
    public int AudibleVoices { get; private set; }
    public const int VoiceLimit = 4;
    static readonly float[] gearLimits = { 0, .13f, .26f, .42f, .6f, .8f, 1 };
    sealed class Voice { public AudioSource source; public AudioLowPassFilter filter;
        public int rider = -1; public float pitch = .7f; }
    readonly Voice[] voices = new Voice[VoiceLimit];
    /// <summary>
    /// Rivals are capped at 31, which leaves index 31 free for the cop.
    /// </summary>
    readonly Vector3[] positions = new Vector3[32], previous = new Vector3[32], velocities = new Vector3[32];
    readonly int[] wanted = new int[VoiceLimit];
    readonly RashRaceState.Rival[] riders = new RashRaceState.Rival[32];
    Vector3 lastPlayer;
    bool ready;
    AudioClip loop;
    float requestedAt;

    /// <summary>
    /// Gain is full up to 4 m and zero at 100 m. At 52 m: (1-0.5)^2 / (1+48*0.035) = 0.25/2.68 ≈
    /// 0.093.
    /// </summary>
    public static float DistanceGain(float metres)
    { var falloff = Mathf.Clamp01((metres - 4) / 96); var closeness = 1 - falloff;
        return closeness * closeness / (1 + Mathf.Max(0, metres - 4) * .035f); }
    /// <summary>
    /// 343 m/s is the speed of sound. A positive radial velocity means moving apart, which lowers
    /// pitch. At -50 the ratio 1.17 is clamped to 1.12.
    /// </summary>
    public static float Doppler(float radialVelocity)
    { return Mathf.Clamp(343 / (343 + Mathf.Clamp(radialVelocity, -50, 50)), .9f, 1.12f); }
    public static float CountdownRpm(float time, int rider)
    {
        float idle = 0.22f, pulse = 0.56f;
        return idle + pulse
            * Mathf.Pow(Mathf.Max(0, Mathf.Sin(time * 5.5f + rider * 2.13f)), 2);
    }
    /// <summary>
    /// The gear is chosen from gearLimits, and within a gear RPM rises to 0.75 from 0.16 (first
    /// gear) or 0.43. A ratio of 0.34 is gear 3, halfway from .26 to .42, giving 0.59.
    /// </summary>
    public static float EngineRpm(float speed, float top)
    {
        float ratio = Mathf.Clamp01(speed / Mathf.Max(1, top));
        int gear = 1;
        while (gear < 6 && ratio >= gearLimits[gear]) gear++;
        return Mathf.Lerp(gear == 1 ? 0.16f : 0.43f, 0.75f,
            Mathf.InverseLerp(gearLimits[gear - 1], gearLimits[gear], ratio));
    }

    public void Initialize(AudioClip clip)
    {
        // Only the first valid clip builds the voices; any later call does nothing.
        if (loop || !clip) return; loop = clip;
        for (int i = 0; i < VoiceLimit; i++)
        {
            var g = new GameObject("Nearby rival engine " + i); g.transform.SetParent(transform, false);
            g.AddComponent<RashCategoryGain>().Group = RashCategoryGain.Engines;
            var source = g.AddComponent<AudioSource>(); source.clip = clip; source.loop = true; source.playOnAwake = false;
            // The sources are 2D, so pan, Doppler and distance filtering are all computed here by
            // hand.
            source.spatialBlend = 0; source.dopplerLevel = 0; source.volume = 0; source.priority = 150;
            var filter = g.AddComponent<AudioLowPassFilter>(); filter.cutoffFrequency = 8000;
            voices[i] = new Voice { source = source, filter = filter };
        }
    }

    public void Step(float dt, bool active, RashRaceState race, Vector3 playerPosition, Vector3 playerForward,
        float top, RashPolice motorcycleCop = null, RashEngineVoice bank = null, int playerBike = 0)
    {
        if (!loop) return;
        requestedAt = Time.unscaledTime;
        // Marking the frame as driven stops Update's fallback fade. dt is capped so that a hitch
        // cannot jump the fades or inflate velocities.
        dt = Mathf.Clamp(dt, 0, .1f); AudibleVoices = 0;
        // Velocity comes from the last sample, but only if that sample was valid and under 20 m
        // away (sqr 400). A jump yields zero instead of a spike.
        var playerVelocity = ready && dt > 1e-4f && (playerPosition - lastPlayer).sqrMagnitude < 400
            ? (playerPosition - lastPlayer) / dt : Vector3.zero;
        int count = race == null ? 0 : Mathf.Min(race.Rivals.Length, positions.Length - 1);
        for (int rider = 0; rider < count; rider++) riders[rider] = race.Rivals[rider];
        // The cop takes the index after the rivals, and that index later selects bike 15.
        if (motorcycleCop != null && motorcycleCop.Active) riders[count++] = motorcycleCop.Rider;
        for (int rider = 0; rider < count; rider++)
        { var state = riders[rider]; positions[rider] = RashCourse.Point(state.Distance, state.Lane) + Vector3.up * .7f;
            velocities[rider] = ready && dt > 1e-4f && (positions[rider] - previous[rider]).sqrMagnitude < 400
                ? (positions[rider] - previous[rider]) / dt : Vector3.zero; previous[rider] = positions[rider]; }
        // Each slot greedily takes the nearest rider that no earlier slot took, skipping riders
        // who are down or finished. best starts at 10000 (100 m squared), so only riders within
        // 100 m qualify.
        for (int slot = 0; slot < VoiceLimit; slot++)
        {
            wanted[slot] = -1; float best = 10000;
            if (active) for (int rider = 0; rider < count; rider++)
            {
                var state = riders[rider]; if (state.Down > 0 || state.Finished) continue;
                var held = false;
                for (int previous = 0; previous < slot; previous++) held |= wanted[previous] == rider;
                if (held) continue;
                var distance = (positions[rider] - playerPosition).sqrMagnitude;
                if (distance < best) { best = distance; wanted[slot] = rider; }
            }
        }
        // A voice already on a wanted rider keeps it, so its loop is not restarted. Marking the
        // match -2 stops it being assigned twice.
        for (int slot = 0; slot < VoiceLimit; slot++)
        {
            var voice = voices[slot]; bool keep = false;
            for (int wanted = 0; wanted < VoiceLimit; wanted++) if (this.wanted[wanted] == voice.rider && voice.rider >= 0)
            { this.wanted[wanted] = -2; keep = true; break; }
            if (!keep) voice.rider = -1;
        }
        // Freed voices pick up whichever wanted riders are left.
        for (int slot = 0; slot < VoiceLimit; slot++) if (voices[slot].rider < 0)
            for (int wanted = 0; wanted < VoiceLimit; wanted++) if (this.wanted[wanted] >= 0)
            { voices[slot].rider = this.wanted[wanted]; this.wanted[wanted] = -2; break; }
        // Forward is flattened, with a fallback for when it points straight up or down.
        playerForward.y = 0; playerForward = playerForward.sqrMagnitude > .001f ? playerForward.normalized : Vector3.forward;
        var right = Vector3.Cross(Vector3.up, playerForward);
        for (int slot = 0; slot < VoiceLimit; slot++)
        {
            var voice = voices[slot]; float wantedGain = 0, wantedPitch = .7f;
            if (active && voice.rider >= 0)
            {
                int rider = voice.rider; var delta = positions[rider] - playerPosition;
                var metres = delta.magnitude; var gain = DistanceGain(metres);
                var radial = metres > 1 ? Vector3.Dot(velocities[rider] - playerVelocity, delta / metres) : 0;
                if (bank)
                {
                    int bike = rider >= race.Rivals.Length
                        ? RiderAssets.PatrolBike : RashPrototype.RivalBikeModel(playerBike, rider);
                    var loop = bank.BikeLoop(bike);
                    if (voice.source.clip != loop)
                    {
                        voice.source.Stop();
                        voice.source.clip = loop;
                    }
                }
                var rpm = race.State == RashRaceState.Phase.Countdown
                    ? CountdownRpm(Time.unscaledTime, rider)
                    : EngineRpm(riders[rider].Speed, RashCurveLab.Active ? top : RashCampaignRules.Top(riders[rider].NativePerformanceClass, false));
                wantedPitch = (bank
                    ? bank.BikePitch(voice.source.clip, rpm, 10000)
                    : RashEngineVoice.PlaybackPitch(rpm))
                    * Doppler(radial) * (1 + (rider % 5 - 2) * .008f);
                wantedGain = .0525f * gain;
                // Dividing by at least 8 m keeps close riders from panning hard; the pan is capped
                // at ±0.75.
                voice.source.panStereo = Mathf.Clamp(Vector3.Dot(delta, right) / Mathf.Max(8, metres), -.75f, .75f);
                voice.source.transform.position = positions[rider];
                voice.filter.cutoffFrequency = Mathf.Lerp(1800, 10000, gain);
            }
            // Pitch slews by 2 per second and volume by 0.18 per second, so a full 0.0525 fades in
            // about 0.3 s.
            voice.pitch = Mathf.MoveTowards(voice.pitch, wantedPitch, dt * 2); voice.source.pitch = voice.pitch;
            voice.source.volume = Mathf.MoveTowards(voice.source.volume, wantedGain, dt * .18f);
            if (voice.source.volume > .001f)
            {
                AudibleVoices++;
                // The start offset is staggered by slot so voices sharing a clip do not begin in
                // phase.
                if (!voice.source.isPlaying) { voice.source.time = slot * .173f % Mathf.Max(.01f, voice.source.clip.length); voice.source.Play(); }
            }
            else if (voice.source.isPlaying) voice.source.Stop();
        }
        // An inactive frame invalidates the position samples, so the next velocity reads zero.
        lastPlayer = playerPosition; ready = active;
    }

    void Update()
    {
        if (Time.unscaledTime - requestedAt <= .12f) return;
        FadeUnrequested(Time.unscaledDeltaTime);
    }

    // An update-owned callback can outlive a broken per-frame caller.
    void FadeUnrequested(float dt)
    {
        AudibleVoices = 0;
        foreach (var voice in voices)
        {
            if (voice == null) continue;
            voice.source.volume = Mathf.MoveTowards(voice.source.volume, 0,
                Mathf.Max(0, dt) * .18f);
            if (voice.source.volume <= .001f) voice.source.Stop();
            else AudibleVoices++;
        }
        ready = false;
    }

    void OnDisable()
    {
        foreach (var voice in voices) if (voice != null) { voice.source.Stop(); voice.source.volume = 0; }
        ready = false; AudibleVoices = 0;
    }

    void OnDestroy()
    {
        foreach (var voice in voices) if (voice != null && voice.source) Destroy(voice.source.gameObject);
    }
}
