// Stand-in for Unity's audio: AudioSource/AudioClip/AudioListener/AudioMixerGroup keep state and play time; no sound.

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float m_Length;
        public float length => m_Length;
        /// <summary>
        /// Channels and stream are ignored and no samples are kept. Only the length is derived, for
        /// example 44100 samples at 22050 Hz give 2 seconds.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, m_Length = frequency > 0 ? lengthSamples / (float)frequency : 0f };
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
        internal static void ResetState() { pause = false; volume = 1f; }
    }

    public class AudioSource : Behaviour, IEngineTick
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        // Playback position of the clip in seconds.
        public float time { get; set; }

        bool m_Playing, m_AwakePending = true;

        // Unity stops a source that is disabled or whose object is inactive.
        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) Halt();
                return m_Playing;
            }
        }

        void Halt() { m_Playing = false; time = 0f; }

        public void Play()
        {
            m_AwakePending = false;
            if (!isActiveAndEnabled || clip == null) return;
            m_Playing = true; time = 0f;
        }

        public void Stop() { m_AwakePending = false; Halt(); }

        // Audio runs on real time (not Time.timeScale); a listener pause holds it unless ignored.
        void IEngineTick.EngineTick()
        {
            if (m_AwakePending) { m_AwakePending = false; if (playOnAwake && clip != null) Play(); }
            if (AudioListener.pause && !ignoreListenerPause) return;
            float dt = Time.unscaledDeltaTime;
            if (!m_Playing) return;
            if (clip == null) { m_Playing = false; return; }
            time += dt;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else { m_Playing = false; time = 0f; }
        }

        protected internal override void OnAfterClone()
        {
            m_Playing = false;
            m_AwakePending = true;
            time = 0f;
        }
    }
}
