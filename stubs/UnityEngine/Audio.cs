// Stand-in for Unity's UnityEngine audio types (the engine, not rebuilt here): clips and sources take their data and
// settings but keep none (nothing reads them back); nothing is ever played.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples) => true;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { set { } }
        public bool loop { set { } }
        public bool playOnAwake { set { } }
        public float spatialBlend { set { } }
        public float minDistance { set { } }
        public float maxDistance { set { } }
        public float volume { set { } }
        public AudioRolloffMode rolloffMode { set { } }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) { }
    }
}
