// Stand-in for UnityEngine audio: clips hold their samples, sources and filters keep their settings; nothing is heard.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        internal float[] m_data = Array.Empty<float>();
        public AudioClip() { }
        public AudioClip(IntPtr p) : base(p) { }
        internal int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored, so the clip always holds all its samples in m_data. In
        /// Unity, stream asks for a clip that is filled as it plays.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[(long)lengthSamples * channels] };

        /// <summary>Copies interleaved samples in from the given sample-frame offset; false if they do not fit.</summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || (long)offsetSamples * channels + data.Length > m_data.Length) return false;
            Array.Copy(data.ToArray(), 0, m_data, (long)offsetSamples * channels, data.Length);
            return true;
        }
    }

    /// <summary>Plays nothing; a playing source counts as playing until its clip's length has passed in game time (or forever when looping).</summary>
    public partial class AudioSource : Behaviour
    {
        private bool m_playing;
        private float m_playEnd, m_oneShotEnd = float.NegativeInfinity;
        public AudioSource() { }
        public AudioSource(IntPtr p) : base(p) { }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public bool isPlaying => (m_playing && (loop || Time.time < m_playEnd)) || Time.time < m_oneShotEnd;
        public void Play() { m_playing = clip != null; m_playEnd = Time.time + Duration(clip); }
        public void Stop() { m_playing = false; m_oneShotEnd = float.NegativeInfinity; }
        /// <summary>
        /// volumeScale is ignored in this stub. Unity multiplies the source volume by it for this
        /// one shot.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            m_oneShotEnd = Math.Max(m_oneShotEnd, Time.time + Duration(clip));
        }
        private static float Duration(AudioClip c) => c == null ? 0f : c.length;
    }

    public partial class AudioListener : Behaviour { public AudioListener() { } public AudioListener(IntPtr p) : base(p) { } }

    public partial class AudioLowPassFilter : Behaviour
    {
        public AudioLowPassFilter() { }
        public AudioLowPassFilter(IntPtr p) : base(p) { }
    }

    public enum AudioReverbPreset
    {
        Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar, CarpetedHallway,
        Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe, Underwater, Drugged, Dizzy, Psychotic, User,
    }

    public partial class AudioReverbFilter : Behaviour
    {
        public AudioReverbFilter() { }
        public AudioReverbFilter(IntPtr p) : base(p) { }
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float reverbLevel { get; set; }
        public float reflectionsLevel { get; set; }
    }
}
