using UnityEngine;

/// Scales audio samples by a gain multiplier on the audio thread.
public sealed class RashMusicGain : MonoBehaviour
{
    /// <summary>
    /// Read on the audio thread in OnAudioFilterRead. Volatile so main-thread writes are seen
    /// there.
    /// </summary>
    public volatile float Multiplier = 1f;

    public static void Apply(float[] samples, float gain)
    {
        // A gain of 1 skips the loop. Samples are interleaved, so the channel count does not
        // matter.
        if (gain == 1f)
            return;
        for (int i = 0; i < samples.Length; i++)
            samples[i] *= gain;
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        Apply(data, Multiplier);
    }
}
