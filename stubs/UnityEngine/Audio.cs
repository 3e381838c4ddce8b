// Stand-in for Unity's UnityEngine audio types (the engine, not rebuilt here): clips keep their samples,
// sources keep their settings; nothing is ever played.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) _data[offsetSamples * channels + i] = data[i];
            return true;
        }

        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) data[i] = _data[offsetSamples * channels + i];
            return true;
        }

        protected override void OnCopied() { _data = (float[])_data.Clone(); }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        public void Stop() => isPlaying = false;
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) { }
    }
}
