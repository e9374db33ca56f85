using System;
using UnityEngine;

public sealed class RashTitleIntro : MonoBehaviour
{
    Texture2D[] frames;
    AudioSource effects;
    float elapsed;
    float scheduledCursor;
    double clockOrigin;
    bool paused, running;

    public const float MenuTime = 4.95f;
    public bool MenuReady => elapsed >= MenuTime;
    public int FrameIndex
    {
        get
        {
            if (frames == null || frames.Length == 0) return 0;
            int frame = Mathf.FloorToInt(elapsed * 12);
            // After the first pass, frames loop from index 68 to the end. With 80 frames at 7 s,
            // frame 84 shows 68 + 4 % 12 = 72.
            return frame < frames.Length ? frame : 68 + (frame - frames.Length) % (frames.Length - 68);
        }
    }
    public Texture2D CurrentFrame => frames != null && frames.Length != 0 ? frames[FrameIndex] : null;

    public void Begin()
    {
        if (frames == null)
        {
            frames = Resources.LoadAll<Texture2D>("RoadRash3/Menus/Intro");
            // Ordinal name order fixes the frame sequence, whatever the load order.
            Array.Sort(frames, (a, b) => string.CompareOrdinal(a.name, b.name));
        }
        if (!effects)
        {
            effects = new GameObject("Title action effects").AddComponent<AudioSource>();
            effects.transform.SetParent(transform, false); effects.gameObject.AddComponent<RashCategoryGain>();
            effects.playOnAwake = false; effects.spatialBlend = 0; effects.volume = .75f;
            // The effects clip is used only when no remaster menu loop exists; otherwise the intro
            // runs without it.
            effects.clip = Resources.Load<AudioClip>("Remaster/Audio/Menu/loop")
                ? null : Resources.Load<AudioClip>("RoadRash3/Menus/Intro/effects");
        }
        if (effects.clip) effects.clip.LoadAudioData();
        elapsed = 0; paused = false; running = true;
        ScheduleFromCursor();
    }

    void ScheduleFromCursor()
    {
        bool sound = effects && effects.clip && elapsed < effects.clip.length;
        // A 0.1 s lead lets PlayScheduled start on an exact DSP time. clockOrigin makes elapsed
        // equal the cursor at that instant.
        double at = AudioSettings.dspTime + (sound ? .1 : 0);
        scheduledCursor = elapsed; clockOrigin = at - elapsed;
        if (sound)
        {
            effects.Stop();
            effects.timeSamples = Math.Min(effects.clip.samples - 1, (int)(elapsed * effects.clip.frequency));
            effects.PlayScheduled(at);
        }
    }

    public void Step(float dt)
    {
        // Held at scheduledCursor during the lead-in, so the picture never runs behind the seek
        // point.
        if (running && !paused)
            elapsed = Mathf.Max(scheduledCursor, (float)Math.Max(0, AudioSettings.dspTime - clockOrigin));
    }

    /// <summary>Jump to the animation's sustained attract state.</summary>
    public void Skip()
    {
        // Six seconds is past MenuTime, so the menu becomes ready. Sound is stopped and is not
        // rescheduled.
        elapsed = Mathf.Max(elapsed, 6f); scheduledCursor = elapsed;
        clockOrigin = AudioSettings.dspTime - elapsed;
        if (effects) effects.Stop();
    }

    public void Stop()
    {
        running = false;
        if (effects) effects.Stop();
    }

    public void SetPaused(bool value)
    {
        if (paused == value) return;
        if (value)
        {
            // Step(0) captures the latest time before freezing, so resuming reschedules from that
            // point.
            Step(0); paused = true;
            if (effects) effects.Stop();
        }
        else
        {
            paused = false;
            if (running) ScheduleFromCursor();
        }
    }

    void OnDisable() => Stop();
}
