// Stand-in for Unity's audio: AudioClip holds its samples, AudioSource stores its settings and
// plays nothing (there is no audio output here).
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public sealed class AudioClip : Object
    {
        float[] _samples = new float[0];

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { name = name };
            clip._samples = new float[lengthSamples < 0 ? 0 : lengthSamples * (channels < 1 ? 1 : channels)];
            return clip;
        }

        // Samples past the end of the clip are dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length && offsetSamples + i < _samples.Length; i++) _samples[offsetSamples + i] = data[i];
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        // The global volume every source is heard at; kept, as nothing is heard here.
        public static float volume { get; set; } = 1f;
    }

    public class AudioBehaviour : Behaviour
    {
    }

    public sealed class AudioSource : AudioBehaviour
    {
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }

        // Nothing is heard, so nothing is ever playing.
        public bool isPlaying => false;

        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void Stop()
        {
        }
    }
}
