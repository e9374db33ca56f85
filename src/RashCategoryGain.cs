using System;
using System.Collections.Generic;
using UnityEngine;
#pragma warning disable 1591

public sealed class RashCategoryGain : MonoBehaviour
{
    /// <summary>
    /// Keyed by name, sample count and frequency, so different clips that share a name get separate
    /// gains.
    /// </summary>
    private static readonly Dictionary<(string, int, int), float> gains = new Dictionary<(string, int, int), float>();
    private static Level[] levels;
    // The groups as RashAudioSettings.Gain reads them.
    public const int Music = 0, Effects = 1, Engines = 2;
    public int Group = 1;
    private AudioSource source;
    private float current = 1;
    /// <summary>
    /// Volatile because OnAudioFilterRead reads it on the audio thread while SyncClip writes it
    /// from LateUpdate.
    /// </summary>
    private volatile float clipGain = 1;
    private AudioClip last;

    [Serializable]
    private sealed class Level
    {
        public string name;
        public float seconds;
        public float gain;
        public bool replacement;
    }

    [Serializable]
    private sealed class Table
    {
        public Level[] clips;
    }

    /// <summary>
    /// Clears the static table and cache on each play start, even if statics survive between
    /// sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetLevels()
    {
        levels = null;
        gains.Clear();
    }

    internal void SyncClip(AudioClip clip)
    {
        if (clip == last) return;
        last = clip;
        clipGain = 1;
        // Only group 1 uses per-clip levels; other groups keep a clip gain of 1.
        if (!clip || Group != 1) return;
        var key = (clip.name, clip.samples, clip.frequency);
        if (!gains.TryGetValue(key, out float gain))
        {
            if (levels == null)
            {
                var text = Resources.Load<TextAsset>("Remaster/Effects/race_sfx_levels");
                levels = text ? JsonUtility.FromJson<Table>(text.text).clips : Array.Empty<Level>();
            }
            gain = 1;
            float distance = float.PositiveInfinity;
            foreach (var item in levels)
            {
                if (item.name != clip.name) continue;
                float lengthGap = Mathf.Abs(item.seconds - clip.length);
                if (lengthGap > distance) continue;
                // On equal length distance, the entry whose replacement flag matches
                // KickstandGermanyTestAudio.Active wins.
                if (lengthGap == distance && item.replacement != KickstandGermanyTestAudio.Active) continue;
                distance = lengthGap;
                gain = item.gain;
            }
            gains[key] = gain;
        }
        clipGain = gain;
    }

    private void LateUpdate()
    {
        if (Group != 1) return;
        if (!source) source = GetComponent<AudioSource>();
        if (source) SyncClip(source.clip);
    }

    private void Awake()
    {
        RashAudioSettings.Load();
        current = RashAudioSettings.Gain(Group);
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        float target = RashAudioSettings.Gain(Group);
        for (int frame = 0; frame < data.Length; frame += channels)
        {
            // Ramps at most 0.00035 per frame, so a full 0-to-1 change spreads over about 2857
            // frames instead of clicking.
            current = Mathf.MoveTowards(current, target, 0.00035f);
            // The bound check covers a buffer whose length is not a whole number of frames.
            for (int channel = 0; channel < channels && frame + channel < data.Length; channel++) data[frame + channel] *= current * clipGain;
        }
    }
}
