using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Picks one sprite per frame for a rider. Step puts down, celebration, stun and police reaction
/// ahead of any playing clip, and shows the lean pose when no clip plays.
/// </summary>
public sealed class RashRiderAnimation : MonoBehaviour
{
    [Serializable] public class Frame { public string texture; public float duration; }
    [Serializable] public class Clip { public string name; public Frame[] frames; }
    [Serializable] public class Library { public string idle; public float pixelsPerUnit; public Clip[] clips; }
    public static readonly Vector3 Proportions = new Vector3(0.92f, 1.06f, 1f);
    public bool IsPolice => police;
    public float LeanAmount => lean; public bool RunStrideMirror { get; private set; } public float PresentationLean { get; private set; }

    private SpriteRenderer image;
    private Library library;
    private Library nativeWeapons;
    private Library readyWeapons;
    private bool preparing;
    private RashWeapon playingWeapon;
    private bool swingSoundPlayed;
    public event Action<RashWeapon, bool> SwingSound;
    private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    private Clip current;
    private float elapsed;
    private bool down;
    private float sizeScale = 1f;
    private bool police;
    private float presentationLeanVelocity;
    private float lean;
    private float policeReaction;
    private float wheelie;
    bool electricStun = true;
    private float rampFlight;
    private float stunRemaining;
    public bool IsRidingPose => !down && current == null && !celebrating && stunRemaining <= 0f && policeReaction <= 0f;
    public bool Airborne => rampFlight > 0f;
    public bool HitReacting => hitRemaining > 0f && stunRemaining <= 0f;
    public bool Stunned => stunRemaining > 0f;
    public bool ElectricStun => electricStun;
    public float WeaponVisualClock => preparing ? readyClock : elapsed;
    public float AttackElapsed => elapsed;
    internal float CurrentClipDuration => FrameStart(current?.frames.Length ?? 0);
    /// <summary>
    /// Sums the durations of the frames before index, capped at the frame count, and gives 0 with
    /// no clip. CurrentClipDuration is this sum over every frame.
    /// </summary>
    internal float FrameStart(int index)
    {
        float time = 0f;
        if (current == null) return time;
        for (int i = 0; i < index && i < current.frames.Length; i++) time += current.frames[i].duration;
        return time;
    }
    public RashWeapon AnimatedWeapon => current == null ? RashWeapon.None : playingWeapon;
    public bool AttackLeft { get; private set; } public bool WeaponBackhand { get; private set; }
    public void SetWeaponBackhand(bool value, float preparation = 1f) { WeaponBackhand = value; ReleasePreparation = Mathf.Clamp01(preparation); }
    internal float ReleasePreparation { get; private set; } = 1f;
    bool celebrating;
    public float HitSide { get; private set; } = 1f;
    float celebrationTime;
    float readyClock; float hitRemaining;
    public void SetHitReaction(float remaining, float side)
    {
        hitRemaining = Mathf.Max(0f, remaining); HitSide = side;
    }
    public bool PreparingWeapon => preparing;
    public bool IsPlaying => current != null;
    public string AttackKind => current != null ? current.name : "idle";
    public string CurrentFrame { get; private set; }

    public void Initialize(float height = 3.8f)
    {
        // Sprites use pixelsPerUnit times this scale. The default 3.8 draws at library size, and a
        // height of 1.9 doubles pixels per unit, which halves the sprite.
        sizeScale = 3.8f / height;
        transform.localScale = Proportions;
        image = GetComponent<SpriteRenderer>();
        TextAsset data = Resources.Load<TextAsset>("RoadRash3/Combat/combat_clips");
        // Without combat_clips the library stays null, and Play, ShowLean and ResetPose leave the
        // sprite unchanged.
        if (!data) return;
        library = JsonUtility.FromJson<Library>(data.text);
        TextAsset native = Resources.Load<TextAsset>("RoadRash3/Combat/weapon_clips");
        if (native) nativeWeapons = JsonUtility.FromJson<Library>(native.text);
        readyWeapons = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Combat/prep_clips").text);
        ResetPose();
    }

    Sprite LoadFrame(string name)
    {
        if (sprites.TryGetValue(name, out Sprite found)) return found;
        // Police riders get their own club frames: _00 maps to ready, _02 to strike, and any other
        // to windup. The cache key is still the requested name, so the swap made on first load is
        // what later calls get.
        string asset = police && name.StartsWith("weapon_club_") ? name.EndsWith("_00") ? "police_ready" : name.EndsWith("_02") ? "police_strike" : "police_windup" : name;
        if (police && (name == "wheelie_00" || name == "wheelie_01" || name == "lean_static" || name == "airborne_tucked"))
            asset = name == "lean_static" ? "police_lean_hard" : "police_ready";
        Texture2D texture = Resources.Load<Texture2D>("RoadRash3/Combat/" + asset);
        // A missing texture is not cached, so every request retries the load and Show keeps the
        // previous sprite.
        if (!texture) return null;
        texture.filterMode = FilterMode.Point;
        // The pivot is centred horizontally and sits four texels above the bottom edge.
        found = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 4f / texture.height), library.pixelsPerUnit * sizeScale);
        sprites[name] = found; return found;
    }

    void Show(string name)
    {
        Sprite sprite = LoadFrame(name);
        if (!sprite) return;
        image.sprite = sprite; CurrentFrame = name;
    }

    internal float BackhandReleaseTime { get; set; }

    public void Play(string name, bool left)
    {
        // Weapon state is cleared before the lookup, so an unknown name still drops it while any
        // current clip keeps playing.
        AttackLeft = left; BackhandReleaseTime = 0f; WeaponBackhand = false; preparing = false; playingWeapon = RashWeapon.None;
        if (library == null || library.clips == null) return;
        foreach (var clip in library.clips)
        {
            if (clip.name != name || clip.frames == null || clip.frames.Length == 0) continue;
            current = clip; elapsed = 0f; image.flipX = left; Show(clip.frames[0].texture);
            return;
        }
    }

    public void Step(float dt)
    {
        // Smoothed on every step whatever the pose, so the presentation lean never jumps when a
        // state ends.
        if (dt > 0f) PresentationLean = Mathf.SmoothDamp(PresentationLean, lean, ref presentationLeanVelocity, 0.13f, 10f, dt);
        if (down) { Show("fallen_static"); return; }
        if (celebrating) { Show(celebrationTime % 0.6f < 0.3f ? "celebrate_high" : "celebrate_low"); return; }
        if (stunRemaining > 0f) { ShowStun(); return; }
        if (police && policeReaction > 0f)
        {
            image.flipX = false;
            Show(Mathf.FloorToInt(policeReaction * 18f) % 2 == 0 ? "police_hit" : "police_idle");
            return;
        }
        if (current == null) { ShowLean(); return; }
        // Swings that are not preparing run 1.5 times faster, so the 0.7334 s fallback crowbar
        // clip ends in about 0.49 s.
        elapsed += Mathf.Max(0f, dt) * ((playingWeapon != RashWeapon.None && !preparing) ? RashCombat.WeaponAnimationSpeed : 1f);
        if (preparing) readyClock += Mathf.Max(0f, dt);
        if (preparing)
        {
            float total = 0f; foreach (var frame in current.frames) total += frame.duration;
            if (elapsed >= total) swingSoundPlayed = false;
            // The ready clip loops. Each wrap re-arms the swing sound, and the 0.001 floor keeps a
            // zero-length clip from a modulo by zero.
            elapsed %= Mathf.Max(0.001f, total);
        }
        // The sound fires once per swing, or once per loop while preparing, after 1/3 s of clip
        // time (0.367 s for the mace). Crowbar and mace stay silent while preparing.
        if ((playingWeapon == RashWeapon.Chain || playingWeapon == RashWeapon.Nunchuks || (playingWeapon == RashWeapon.Crowbar && !preparing) || (playingWeapon == RashWeapon.Mace && !preparing)) && !swingSoundPlayed &&
            elapsed >= (playingWeapon == RashWeapon.Mace ? 5.5f / 15f : 5f / 15f)) { swingSoundPlayed = true; SwingSound?.Invoke(playingWeapon, preparing); }
        float cursor = 0f;
        foreach (var frame in current.frames)
        {
            cursor += frame.duration;
            if (elapsed < cursor) { Show(frame.texture); return; }
        }
        // Past the last frame the clip ends and the rider returns to idle.
        ResetPose();
    }

    /// <summary>
    /// Clears lean and ramp flight but not the wheelie amount, so the next lean pose still shows an
    /// earlier wheelie.
    /// </summary>
    public void ResetPose()
    {
        transform.localPosition = Vector3.zero;
        WeaponBackhand = preparing = false; playingWeapon = RashWeapon.None; swingSoundPlayed = false;
        lean = 0f; rampFlight = 0f;
        down = false;
        policeReaction = hitRemaining = 0f;
        PresentationLean = 0f; presentationLeanVelocity = 0f; RunStrideMirror = false;
        stunRemaining = 0f;
        celebrating = false;
        current = null; elapsed = 0f;
        if (image) image.flipX = false;
        if (library != null && image) Show(library.idle);
    }

    public void SetPoliceReaction(float remaining)
    {
        policeReaction = Mathf.Max(0f, remaining);
        // Only police drop the playing clip here. Other riders keep it and just store the timer.
        if (police && policeReaction > 0f) current = null;
    }

    public void SetLean(float amount)
    {
        lean = Mathf.Clamp(amount, -1f, 1f);
        if (current == null && !down) ShowLean();
    }

    void ShowLean()
    {
        if (!image || library == null) return;
        if (stunRemaining > 0f) { ShowStun(); return; }
        if (rampFlight > 0f) { image.flipX = false; Show("airborne_tucked"); return; }
        // Police have three lean frames, at 0.12, 0.4 and 0.75; other riders have one, at 0.45. A
        // negative lean mirrors the sprite.
        if (police && Mathf.Abs(lean) > 0.12f)
        {
            image.flipX = lean < 0f;
            Show(Mathf.Abs(lean) > 0.75f ? "police_lean_hard" : Mathf.Abs(lean) > 0.4f ? "police_lean_medium" : "police_lean_mild");
        }
        else if (Mathf.Abs(lean) > 0.45f) { image.flipX = lean < 0f; Show("lean_static"); }
        else { image.flipX = false; Show(wheelie > 0.08f ? (wheelie > 0.55f ? "wheelie_01" : "wheelie_00") : library.idle); }
    }
    public void SetRampFlight(float remaining)
    {
        rampFlight = remaining;
        // Leaving the ground cancels only the gesture clip, so attacks keep playing in the air.
        if (remaining > 0f && current != null && current.name == "gesture") current = null;
        if (!down && current == null) ShowLean();
    }

    public void SetWheelie(float amount)
    {
        wheelie = amount;
        if (!down && current == null) ShowLean();
    }

    public void ShowRecovery(string frame, bool flip = false)
    { RunStrideMirror = false; if (image) image.flipX = flip; Show(frame); }
    public void ShowRunningRecovery(string direction, float time, bool facingLeft, bool moving)
    {
        bool remaster = RashRemaster.Enabled;
        // Classic mode cycles frames 0 to 2 at 10 per second, so time 0.25 shows
        // run_<direction>_02. Remaster holds frame 0 and, while moving, mirrors it every eighth of
        // a second.
        ShowRecovery("run_" + direction + "_0" + (remaster ? 0 : Mathf.FloorToInt(time * 10f) % 3), facingLeft);
        RunStrideMirror = remaster && moving && (Mathf.FloorToInt(time * 8f) & 1) != 0;
    }

    public void SetCelebrating(bool active, float time)
    {
        celebrating = active; celebrationTime = time;
        if (active) { current = null; down = false; stunRemaining = 0f; image.flipX = false; Show(time % 0.6f < 0.3f ? "celebrate_high" : "celebrate_low"); }
    }

    public void SetStunned(float remaining, bool electric = true)
    {
        bool ended = stunRemaining > 0f && remaining <= 0f;
        stunRemaining = Mathf.Max(0f, remaining); electricStun = electric;
        // While the rider is down the stun is stored, but the fallen frame stays.
        if (down) return;
        if (stunRemaining > 0f) { current = null; elapsed = 0f; image.flipX = false; ShowStun(); }
        else if (ended) ShowLean();
    }

    void ShowStun()
    {
        // The clock runs up from a three-second stun; a longer remaining time holds it at 0. For
        // example, remaining 2.9 gives time 0.1: floor(1.2) is odd and floor(0.8) picks the first
        // entry, so the frame is "stun_02".
        float time = Mathf.Clamp(RashCombat.StunDuration - stunRemaining, 0f, RashCombat.StunDuration);
        string frame = electricStun
            ? Mathf.FloorToInt(time * 12f) % 2 == 0 ? "stun_01" : ("stun_0" + (new[] { 2, 3, 5, 4 })[Mathf.FloorToInt(time * 8f) % 4])
            : Mathf.FloorToInt(time * 8f) % 2 == 0 ? "stun_02" : "stun_05";
        Show(frame);
    }

    public void PlayReady(RashWeapon weapon, bool left)
    {
        readyClock = 0f;
        // With no weapon the backhand clip stands in, and preparing is set only if that clip was
        // found.
        if (weapon == RashWeapon.None) { Play("backhand", left); preparing = current != null && current.name == "backhand"; return; }
        AttackLeft = left; WeaponBackhand = false;
        // Looks up "prep_" plus the weapon name. Without a match, the previous clip stays and only
        // AttackLeft and WeaponBackhand change.
        if (readyWeapons != null) foreach (var clip in readyWeapons.clips) if (clip.name == "prep_" + weapon)
            {
                current = clip; elapsed = 0f; preparing = true; playingWeapon = weapon; swingSoundPlayed = false; image.flipX = left; Show(clip.frames[0].texture); return;
            }
    }

    public void PlayWeapon(RashWeapon weapon, bool left)
    {
        AttackLeft = left; WeaponBackhand = false; preparing = false; playingWeapon = weapon; swingSoundPlayed = false;
        if (nativeWeapons != null) foreach (var clip in nativeWeapons.clips) if (clip.name == "weapon_" + weapon)
            { current = clip; elapsed = 0f; image.flipX = police ? !left : left; Show(clip.frames[0].texture); return; }
        // This fallback runs when weapon_clips has no match: frames 0-1-2-1-0 with per-weapon
        // timings.
        string[] nativeFrames;
        float[] nativeDurations;
        switch (weapon)
        {
            case RashWeapon.Crowbar:
                nativeFrames = new[] { "frame_00", "frame_01", "frame_02", "frame_01", "frame_00" };
                nativeDurations = new[] { 1f / 10f, 0.26f, 3f / 25f, 1f / 5f, 0.0534f };
                break;
            case RashWeapon.Chain:
                nativeFrames = new[] { "frame_00", "frame_01", "frame_02", "frame_01", "frame_00" };
                nativeDurations = new[] { 2f / 25f, 0.22f, 0.26f, 3f / 25f, 0.0534f };
                break;
            case RashWeapon.CattleProd:
                nativeFrames = new[] { "frame_00", "frame_01", "frame_02", "frame_01", "frame_00" };
                nativeDurations = new[] { 1f / 10f, 0.22f, 0.28f, 2f / 25f, 0.0534f };
                break;
            default:
                nativeFrames = new[] { "frame_00", "frame_01", "frame_02", "frame_01", "frame_00" };
                nativeDurations = new[] { 2f / 25f, 0.22f, 0.18f, 1f / 5f, 0.0534f };
                break;
        }
        Frame[] nativeSequence = new Frame[nativeFrames.Length];
        for (int i = 0; i < nativeSequence.Length; i++) nativeSequence[i] = new Frame { texture = nativeFrames[i], duration = nativeDurations[i] };
        current = new Clip { name = "weapon_" + weapon, frames = nativeSequence };
        elapsed = 0f; image.flipX = left; Show(nativeFrames[0]);
    }

    public bool HasNativeWeaponClip(RashWeapon weapon)
    {
        if (nativeWeapons != null) foreach (var clip in nativeWeapons.clips) if (clip.name == "weapon_" + weapon) return true;
        return false;
    }

    public void OverrideIdle(string name)
    {
        // Police mode is set only by this exact idle name.
        police = name == "police_idle";
        if (library != null) { library.idle = name; ResetPose(); }
    }

    public void SetDown(bool value)
    {
        // Passing false has an effect only when the rider was down.
        if (value) { preparing = false; down = true; current = null; Show("fallen_static"); }
        else if (down) ResetPose();
    }

    void OnDisable() => ResetPose();
    void OnDestroy()
    {
        // Only the sprites created here are destroyed; the textures come from Resources.
        foreach (Sprite sprite in sprites.Values) if (sprite) Destroy(sprite);
    }
}
