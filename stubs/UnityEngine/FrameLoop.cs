// Stand-in for the engine's player loop: the host drives frames; MonoBehaviour messages are called by name.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Not part of Unity's API: the host and tests call Frame() to run one engine frame.</summary>
    public static class FrameLoop
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly List<Coroutine> s_coroutines = new();
        private static readonly List<(MonoBehaviour B, string M, float At)> s_invokes = new();

        /// <summary>Calls a message method by name, as Unity does; exceptions are logged and the loop goes on.</summary>
        public static void Send(Behaviour b, string message, params object[] args)
        {
            for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, Any | BindingFlags.DeclaredOnly);
                if (m == null || m.GetParameters().Length != args.Length) continue;
                try { m.Invoke(b, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
        }

        internal static void Awake(Behaviour b)
        {
            if (b.m_awoken) return;
            b.m_awoken = true;
            Send(b, "Awake");
            if (b.enabled && !b.m_destroyed) Send(b, "OnEnable");
        }

        internal static void Destroyed(Behaviour b)
        {
            if (b.m_awoken && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
            if (b.m_awoken) Send(b, "OnDestroy");
            s_coroutines.RemoveAll(c => c.Owner == b);
        }

        private static IEnumerable<Behaviour> Running()
            => Object.s_live.OfType<Behaviour>().ToArray().Where(b => !b.m_destroyed && b.isActiveAndEnabled);

        /// <summary>One frame: time advances, then Start, Update, coroutines, LateUpdate, and each enabled camera renders.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var b in Running()) if (!b.m_started && b.m_awoken) { b.m_started = true; Send(b, "Start"); }
            foreach (var b in Running()) if (b.m_started) Send(b, "Update");
            RunCoroutines();
            RunInvokes();
            foreach (var b in Running()) if (b.m_started) Send(b, "LateUpdate");
            foreach (var cam in Running().OfType<Camera>()) Render(cam);
            Input.EndFrame();
        }

        /// <summary>Not Unity's API: the next level's scene load, destroying every root object not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (var g in Object.s_live.OfType<GameObject>().ToArray())
                if (!g.m_destroyed && g.transform.parent == null && !g.m_keepOnLoad) Object.Destroy(g);
        }

        /// <summary>Camera messages for one rendered frame: OnPreCull, then OnRenderImage on the camera's components,
        /// with the frame's source and destination taken from the temporary pool and given back after.</summary>
        public static void Render(Camera cam)
        {
            foreach (var b in cam.gameObject.m_components.OfType<Behaviour>().ToArray()) if (b.isActiveAndEnabled) Send(b, "OnPreCull");
            var src = RenderTexture.GetTemporary(Screen.width, Screen.height, 0, RenderTextureFormat.Default);
            var dst = RenderTexture.GetTemporary(Screen.width, Screen.height, 0, RenderTextureFormat.Default);
            foreach (var b in cam.gameObject.m_components.OfType<Behaviour>().ToArray())
                if (b.isActiveAndEnabled) Send(b, "OnRenderImage", src, dst);
            RenderTexture.ReleaseTemporary(src);
            RenderTexture.ReleaseTemporary(dst);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator r)
        {
            var c = new Coroutine(owner, r);
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void RunCoroutines()
        {
            foreach (var c in s_coroutines.ToArray())
                if (!c.Done && Time.time >= c.WaitUntil && c.Owner) Step(c);
            s_coroutines.RemoveAll(c => c.Done || !c.Owner);
        }

        private static void Step(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Done = true; return; }
                if (!more) { c.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.WaitUntil = Time.time + w.Seconds; return;
                    case IEnumerator nested: c.Stack.Push(nested); continue;
                    default: return; // null, WaitForEndOfFrame: next frame
                }
            }
            c.Done = true;
        }

        internal static void Invoke(MonoBehaviour b, string method, float delay) => s_invokes.Add((b, method, Time.time + delay));
        private static void RunInvokes()
        {
            foreach (var i in s_invokes.ToArray())
                if (Time.time >= i.At) { s_invokes.Remove(i); if (i.B) Send(i.B, i.M); }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale; time += deltaTime;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new(), s_down = new(), s_up = new();
        private static readonly HashSet<int> s_mouse = new(), s_mouseDown = new();

        /// <summary>Not Unity's API: the host or a test presses a key (down for the next frame, held until released).</summary>
        public static void Press(KeyCode k) { s_held.Add(k); s_down.Add(k); }
        /// <summary>Not Unity's API: releases a held key (up this frame).</summary>
        public static void Release(KeyCode k) { if (s_held.Remove(k)) s_up.Add(k); }
        internal static void EndFrame() { s_down.Clear(); s_up.Clear(); s_mouseDown.Clear(); }

        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        public static bool GetMouseButton(int b) => s_mouse.Contains(b);
    }
}
