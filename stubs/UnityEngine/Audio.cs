// A plain stand-in of the Unity engine's audio: sources and clips keep their state; there is no sound output.
using System;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine
{

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
            if (stream || pcmreadercallback == null) return clip;
            // A clip that is not streamed is filled at once by the reader, a block at a time.
            pcmsetpositioncallback?.Invoke(0);
            for (int at = 0; at < clip.data.Length; at += 4096 * channels)
            {
                var block = new float[Math.Min(4096 * channels, clip.data.Length - at)];
                pcmreadercallback(block);
                Array.Copy(block, 0, clip.data, at, block.Length);
            }
            return clip;
        }

        // Reads and writes wrap around the end of the clip, as the engine's do.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }

        // Contract with Resources.Load: reads a .wav file (PCM 8/16/24/32-bit or 32-bit float).
        internal static AudioClip LoadWav(string file)
        {
            var b = File.ReadAllBytes(file);
            if (b.Length < 12 || BitConverter.ToUInt32(b, 0) != 0x46464952 || BitConverter.ToUInt32(b, 8) != 0x45564157) return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = Math.Min(BitConverter.ToInt32(b, at + 4), b.Length - at - 8);
                int body = at + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, body); channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data" && channels > 0)
                {
                    int width = bits / 8, count = size / width;
                    var data = new float[count - count % channels];
                    for (int i = 0; i < data.Length; i++)
                    {
                        int p = body + i * width;
                        data[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, p) : bits switch
                        {
                            8 => (b[p] - 128) / 128f,
                            16 => BitConverter.ToInt16(b, p) / 32768f,
                            24 => (b[p] << 8 | b[p + 1] << 16 | b[p + 2] << 24) / 2147483648f,
                            32 => BitConverter.ToInt32(b, p) / 2147483648f,
                            _ => 0f
                        };
                    }
                    return new AudioClip { name = Path.GetFileNameWithoutExtension(file), channels = channels, frequency = rate, samples = data.Length / channels, data = data };
                }
                at = body + size + (size & 1);
            }
            return null;
        }
    }

    // Playback is tracked against the audio clock (AudioSettings.dspTime), which follows game time.
    public class AudioSource : Behaviour
    {
        AudioClip current;
        float pitchValue = 1f;
        bool playing, paused;
        double start, stopAt = double.MaxValue, synced, oneShotsEnd;
        double position;

        public AudioClip clip { get => current; set { if (current != value) { playing = paused = false; position = 0; current = value; } } }
        public float volume { get; set; } = 1f;
        public float pitch { get => pitchValue; set { Sync(); pitchValue = value; } }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool ignoreListenerPause { get; set; }
        public float time { get { Sync(); return (float)position; } set { Sync(); position = current ? Math.Clamp(value, 0, current.length) : 0; } }
        public int timeSamples { get => current ? (int)(time * current.frequency) : 0; set => time = current ? value / (float)current.frequency : 0; }
        public bool isPlaying => isActiveAndEnabled && (Sync() || oneShotsEnd > AudioSettings.dspTime);

        // Brings the playback position up to the audio clock; returns whether the clip is still playing.
        bool Sync()
        {
            double now = AudioSettings.dspTime;
            if (!playing) { synced = now; return false; }
            double from = Math.Max(synced, start), to = Math.Min(now, stopAt);
            if (!paused && !(AudioListener.pause && !ignoreListenerPause) && to > from) position += (to - from) * Math.Abs(pitchValue);
            synced = now;
            double length = current.length;
            if (now >= stopAt || (!loop && position >= length)) { playing = paused = false; position = 0; }
            else if (loop && position >= length) position = length > 0 ? position % length : 0;
            return playing;
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);
        // Playing again restarts from the start, or from where time was set while stopped.
        public void PlayScheduled(double time)
        {
            if (!current || !isActiveAndEnabled) return;
            if (Sync()) position = 0;
            playing = true; paused = false;
            start = synced = time; stopAt = double.MaxValue;
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored in this stub, while Unity scales the one-shot's loudness by it;
        /// here only the time the last one-shot ends is kept, for isPlaying.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip && isActiveAndEnabled) oneShotsEnd = Math.Max(oneShotsEnd, AudioSettings.dspTime + clip.length / Math.Abs(pitchValue)); }
        public void Stop() { playing = paused = false; position = 0; oneShotsEnd = 0; }
        public void Pause() { Sync(); paused = playing; }
        public void UnPause() { Sync(); paused = false; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }

    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
}
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}
