// A plain stand-in of the Unity engine's audio: sources and clips keep their state; there is no sound output.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        // Contract with Resources.Load: reads a .wav file.
        internal static AudioClip LoadWav(string file) => null;
    }
    public class AudioSource : Behaviour { }
    public class AudioLowPassFilter : Behaviour { }
}
namespace UnityEngine.Audio { public class AudioMixerGroup : UnityEngine.Object { } }
