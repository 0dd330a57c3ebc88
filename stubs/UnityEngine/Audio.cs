// Stand-in for the Unity engine's audio (UnityEngine.AudioClip, AudioSource): state only, nothing is
// played; a clip keeps its samples and a source its settings and whether it was told to play.

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] m_data;

        // m_samples counts frames: one sample per channel each.
        private int m_samples;
        private int m_channels;
        private int m_frequency;

        public float length { get { return m_samples / (float)m_frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency,
                m_data = new float[lengthSamples * channels]
            };
        }

        // offsetSamples counts frames; a write past the end wraps to the start, as the engine documents.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data.Length == 0 || offsetSamples < 0 || offsetSamples >= m_samples) return false;
            int start = offsetSamples * m_channels;
            for (int i = 0; i < data.Length; i++) m_data[(start + i) % m_data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float m_volume = 1f;

        public AudioClip clip { get; set; }
        public float volume { get { return m_volume; } set { m_volume = Mathf.Clamp01(value); } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;

        // Nothing is mixed, so a played clip never runs out: it plays until Stop.
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
    }
}
