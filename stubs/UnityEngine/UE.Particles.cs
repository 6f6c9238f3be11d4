// Stand-in for UnityEngine.ParticleSystem: play/pause state is kept; nothing is simulated.
namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        private bool m_playing, m_paused;
        public ParticleSystem() { }
        public ParticleSystem(IntPtr p) : base(p) { }
        public bool isPlaying => m_playing && !m_paused;
        /// <summary>Live particles; nothing is simulated, so it holds what the host sets.</summary>
        public int particleCount { get; set; }

        public void Play(bool withChildren) { foreach (var ps in Systems(withChildren)) { ps.m_playing = true; ps.m_paused = false; } }
        public void Pause(bool withChildren) { foreach (var ps in Systems(withChildren)) if (ps.m_playing) ps.m_paused = true; }
        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}
