// Stand-in for the Unity engine (AudioClip, AudioSource, AudioListener): keep clips and playback state; no sound.
namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }

    public sealed class AudioClip : Object
    {
        float m_Length;
        public float length => m_Length;
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }
        /// <summary>
        /// GetData leaves the array untouched and SetData ignores it, and both return true; Unity
        /// copies samples out of or into the clip.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples) => true;
        public bool SetData(float[] data, int offsetSamples) => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, frequency > 0 ? lengthSamples / (float)frequency : 0f);
        internal static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, float length)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Length = length };
    }

    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        double m_StartedAt = -1;
        bool m_Paused;
        float m_PausedTime;
        public AudioClip clip { get => m_Clip; set { m_Clip = value; m_StartedAt = -1; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        // Playback position follows the game clock; a non-looping clip stops at its end.
        public float time
        {
            get
            {
                if (m_Paused) return m_PausedTime;
                if (m_StartedAt < 0 || m_Clip == null) return 0f;
                float t = (float)(Time.unscaledTimeAsDouble - m_StartedAt) * MathF.Abs(pitch);
                return loop && m_Clip.length > 0 ? t % m_Clip.length : MathF.Min(t, m_Clip.length);
            }
            set { if (m_StartedAt >= 0) m_StartedAt = Time.unscaledTimeAsDouble - value; m_PausedTime = value; }
        }
        public int timeSamples { get => (int)(time * (m_Clip?.frequency ?? 44100)); set => time = value / (float)(m_Clip?.frequency ?? 44100); }
        public bool isPlaying
        {
            get
            {
                if (m_StartedAt < 0 || m_Paused || m_Clip == null) return false;
                if (loop) return true;
                return (Time.unscaledTimeAsDouble - m_StartedAt) * MathF.Abs(pitch) < m_Clip.length || m_Clip.length <= 0f;
            }
        }
        public void Play() { m_StartedAt = Time.unscaledTimeAsDouble; m_Paused = false; }
        /// <summary>
        /// The delay is ignored here, as is the time given to PlayDelayed and PlayScheduled, and
        /// playback starts at once; Unity starts after the delay.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        public void Stop() { m_StartedAt = -1; m_Paused = false; }
        public void Pause() { if (m_StartedAt >= 0 && !m_Paused) { m_PausedTime = time; m_Paused = true; } }
        public void UnPause() { if (m_Paused) { m_Paused = false; m_StartedAt = Time.unscaledTimeAsDouble - m_PausedTime; } }
        /// <summary>
        /// PlayOneShot and PlayClipAtPoint do nothing here; Unity plays the clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();
        /// <summary>
        /// Any name is accepted and stored, and GetFloat only finds names set before; Unity
        /// succeeds only for the mixer's exposed parameters.
        /// </summary>
        public bool SetFloat(string name, float value) { m_Values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Values.TryGetValue(name, out value);
        public bool ClearFloat(string name) => m_Values.Remove(name);
    }
}
