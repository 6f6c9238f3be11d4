// Stand-in for UnityEngine.Video: a VideoPlayer keeps its play state and its loop-point handlers; no video is decoded.
namespace UnityEngine.Video
{
    public partial class VideoPlayer : Behaviour
    {
        public VideoPlayer() { }
        public VideoPlayer(IntPtr p) : base(p) { }

        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;

        /// <summary>Handlers for the end of the video; raised by whoever ends it (the host), as no frames are played here.</summary>
        public EventHandler loopPointReached { get; set; }

        /// <summary>The Il2Cpp delegate type for VideoPlayer events (made by DelegateSupport.ConvertDelegate).</summary>
        public sealed partial class EventHandler : Il2CppSystem.MulticastDelegate
        {
            public EventHandler(IntPtr p) : base(p) { }
            public void Invoke(VideoPlayer source) => DynamicInvoke(source);
            public static EventHandler operator +(EventHandler a, EventHandler b) => (EventHandler)Combine(a, b);
            public static EventHandler operator -(EventHandler a, EventHandler b) => (EventHandler)Remove(a, b);
        }
    }
}
