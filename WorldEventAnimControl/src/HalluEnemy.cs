/*
 * Spawns fake copies of real enemies near the local player, makes them react like sleeping
 * enemies, and can log how a real enemy behaves for comparison. Make clones an enemy prefab,
 * strips it down to its bones, animator, meshes and material handler, then copies its visible
 * parts, animator controller, sound IDs, glow colours and size from game data and a live enemy of
 * the same type. SpawnSleeper and SpawnRunner place a fake on the NavMesh and start it in Sleep,
 * and Tick is called every frame to move each fake through Sleep, Wake and Run. Tick also removes
 * a fake when the player touches it, when the player holds the fire button while aiming at it, or
 * when it times out. WatchStart and WatchTick are a separate diagnostic: they follow the nearest
 * real enemy for a set time and log its state changes, hibernation values, glow and every sound it
 * posts. The static list s_fakes is the state shared by Make, Tick, Remove and Clear.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AK;
using CellSound;
using Enemies;
using Agents;
using Player;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using ShaderValueAnimation;
using Il2CppInterop.Runtime.InjectedTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using GameData;

namespace WorldEventAnimControl
{
    /// <summary>
    /// All members are static, so there is only one set of fakes and one watch per process.
    /// </summary>
    internal static class HalluEnemy
    {
        /// <summary>
        /// Inactive parent for fresh clones, so a clone stays inactive in the hierarchy while its
        /// components are stripped. Make creates it when needed and Clear destroys it.
        /// </summary>
        private static GameObject s_holder;
        /// <summary>
        /// Every fake that is currently alive. Make appends to it, Tick walks it backwards, and
        /// Remove and Clear take from it.
        /// </summary>
        private static readonly List<Fake> s_fakes = new List<Fake>();

        /// <summary>
        /// One shared generator, used for every random choice: pose, size, yaw, timings and wake
        /// rolls.
        /// </summary>
        private static readonly System.Random s_rng = new System.Random();

        /// <summary>
        /// Enemy IDs whose animator parameters have already been logged. HashSet.Add returns false
        /// on a repeat, so the log appears once per type.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<uint> s_paramLogged = new System.Collections.Generic.HashSet<uint>();

        /// <summary>
        /// Shader property ID of the inner glow colour. SetGlow writes it when there is no
        /// game-style animator, and WatchTick reads it.
        /// </summary>
        private static readonly int ID_GLOW = Shader.PropertyToID("_InnerGlowColor");

        /// <summary>
        /// Shader property ID of the glow settings vector, written and read next to ID_GLOW.
        /// </summary>
        private static readonly int ID_GLOWSET = Shader.PropertyToID("_InnerGlowSettings");

        /// <summary>
        /// Hash of an animator state. Sleep plays it only if the fake's controller has a state with
        /// this hash.
        /// </summary>
        private const int HASH_LOOP = 1879013610;

        /// <summary>
        /// Number of live fakes, read by code outside this class.
        /// </summary>
        internal static int Count { get { return s_fakes.Count; } }

        // F10의 추적 결과를 들고 다니는 그릇
        private static EnemyAgent s_watch;
        /// <summary>
        /// s_watchEnd is when the watch stops, s_watchT0 is the zero point for the "+N.NNs" log
        /// stamps, and s_watchGlowAt is the earliest time the glow is sampled again.
        /// </summary>
        private static float s_watchEnd, s_watchT0, s_watchGlowAt;
        /// <summary>
        /// The last logged locomotion text, clip name and value signature. WatchTick writes a line
        /// only when the new value differs from these.
        /// </summary>
        private static string s_wLoc = "", s_wClip = "", s_wSig = "";
        /// <summary>
        /// Last logged animator state short-name hash on layer 0.
        /// </summary>
        private static int s_wHash;
        /// <summary>
        /// Last logged glow colour and glow settings. A new glow line needs a large enough change
        /// from these.
        /// </summary>
        private static Vector4 s_wGlow, s_wSet;
        /// <summary>
        /// Earliest time the next value-signature line may be written.
        /// </summary>
        private static float s_wSigAt;
        /// <summary>
        /// True once the first value line of a watch has carried the extra hibernation colours.
        /// </summary>
        private static bool s_wOnce;
        /// <summary>
        /// Last time each sound ID was logged. PreSound uses it to drop repeats inside 0.15 s, and
        /// each new watch clears it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<uint, float> s_soundSeen = new System.Collections.Generic.Dictionary<uint, float>();
        /// <summary>
        /// True once the sound hooks are installed. They are installed at most once per process.
        /// </summary>
        private static bool s_soundPatched;
        /// <summary>
        /// Sound ID to name map, built by reflection on the first WatchStart and kept afterwards.
        /// </summary>
        private static System.Collections.Generic.Dictionary<uint, string> s_akNames;

        // 플레이어의 이동 속도 계산용
        private static Vector3 s_lastPP;
        /// <summary>
        /// Time of the last position sample. While it is zero the first speed reading is 0, because
        /// there is no earlier sample.
        /// </summary>
        private static float s_lastPPt;
        /// <summary>
        /// The player's horizontal speed in metres per second. Sleep mode compares it with
        /// DetectMoveSpeed.
        /// </summary>
        private static float s_playerSpeed;

        /// <summary>
        /// Picks the alive enemy closest to the local player by squared distance and restarts the
        /// watch on it. Calling it again during a watch replaces the target and the timer. The
        /// return value is a status line: "no player", "no enemy" or a summary.
        /// </summary>
        internal static string WatchStart(float seconds)
        {
            PlayerAgent p;
            if (!PlayerManager.TryGetLocalPlayerAgent(out p) || p == null) return "no player";
            EnemyAgent best = null;
            // Start value that any real distance beats. It holds a squared distance, so the
            // message takes its root, for example 25 gives 5 m.
            float bd = 1e9f;
            foreach (EnemyAgent e in PerfExp.AllEnemies())
            {
                // The try sits around each enemy, so one enemy that fails is skipped and the scan
                // goes on.
                try
                {
                    if (e == null || !e.Alive) continue;
                    float d = (e.Position - p.Position).sqrMagnitude;
                    if (d < bd) { bd = d; best = e; }
                }
                catch { }
            }
            if (best == null) return "no enemy";
            s_watch = best;
            s_watchT0 = Time.time;
            s_watchEnd = Time.time + seconds;
            // Clearing the last logged values makes the first WatchTick log a full line at once.
            s_wLoc = ""; s_wClip = ""; s_wHash = 0;
            s_wGlow = s_wSet = Vector4.zero;
            s_soundSeen.Clear();
            s_wSig = ""; s_wOnce = false;

            // 소리 이름표를 한 번만 만든다
            if (s_akNames == null)
            {
                s_akNames = new System.Collections.Generic.Dictionary<uint, string>();
                try
                {
                    // Collects every public static uint property and field of the sound event
                    // class. If two names share an ID, the one read later keeps the slot.
                    Type ek = typeof(AK.EVENTS);
                    System.Reflection.BindingFlags fl = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static;
                    foreach (System.Reflection.PropertyInfo pi in ek.GetProperties(fl))
                    {
                        try { if (pi.PropertyType == typeof(uint)) s_akNames[(uint)pi.GetValue(null)] = pi.Name; } catch { }
                    }
                    foreach (System.Reflection.FieldInfo fi in ek.GetFields(fl))
                    {
                        try { if (fi.FieldType == typeof(uint)) s_akNames[(uint)fi.GetValue(null)] = fi.Name; } catch { }
                    }
                }
                catch { }
            }

            // 소리 재생 전부에 한 줄씩 거는 달라붙기. 첫 인자가 uint인 Post를 모두 찾아서 붙임
            if (!s_soundPatched)
            {
                try
                {
                    // The prefix is found by its name. Its parameter is named __0, so Harmony
                    // passes it the first argument of the patched method whatever that argument is
                    // called.
                    HarmonyLib.HarmonyMethod pre = new HarmonyLib.HarmonyMethod(typeof(HalluEnemy).GetMethod("PreSound",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
                    Type td = typeof(CellSoundPlayer);
                    int n = 0;
                    // Only public instance overloads named Post whose first parameter is a uint
                    // are patched. Each is patched on its own, and one that fails is skipped and
                    // not counted in n.
                    foreach (System.Reflection.MethodInfo m in td.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        if (m.Name != "Post") continue;
                        System.Reflection.ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == 0) continue;
                        if (ps[0].ParameterType != typeof(uint)) continue;
                        try { EntryPoint.H.Patch(m, prefix: pre); n++; } catch { }
                    }
                    // Set even when n is 0, so a failed attempt is not repeated on the next watch.
                    s_soundPatched = true;
                    EntryPoint.L.LogInfo($"HALLUWATCH 소리 기록 연결 {n}개, 소리 이름 {s_akNames.Count}개");
                }
                catch (Exception ex) { EntryPoint.L.LogWarning("HALLUWATCH 소리 연결 실패: " + ex.Message); }
            }
            // The distance is the square root of bd, which is a squared distance.
            return $"watching enemy {best.EnemyDataID} at {Mathf.Sqrt(bd):0.#} m for {seconds:0} s";
        }

        /// <summary>
        /// Runs before every patched Post call and returns nothing, so the sound still plays. It
        /// logs only while a watch is running. The same ID is logged at most once in 0.15 s, and an
        /// ID with no known name is shown as a number.
        /// </summary>
        private static void PreSound(uint __0)
        {
            if (s_watch == null) return;
            try
            {
                float t = Time.time;
                float last;
                if (s_soundSeen.TryGetValue(__0, out last) && t - last < 0.15f) return; // 연달아 같은 소리는 한 번만
                s_soundSeen[__0] = t;
                string name;
                // The empty branch is on purpose: TryGetValue has already filled name.
                if (s_akNames != null && s_akNames.TryGetValue(__0, out name)) { }
                else name = __0.ToString();
                EntryPoint.L.LogInfo($"HALLUWATCH +{t - s_watchT0:0.00}s 소리 {name}");
            }
            catch { }
        }

        /// <summary>
        /// Called every frame. It does nothing until WatchStart sets s_watch, and it clears s_watch
        /// when time runs out, when the enemy or its locomotion is gone, or when anything throws.
        /// Each frame it can write three kinds of change-driven lines: state and clip, hibernation
        /// values, and material glow.
        /// </summary>
        internal static void WatchTick()
        {
            if (s_watch == null) return;
            float t = Time.time;
            try
            {
                // The end time is checked before the enemy is touched, so an ended watch logs only
                // its closing line.
                if (t >= s_watchEnd) { EntryPoint.L.LogInfo("HALLUWATCH 끝"); s_watch = null; return; }
                EnemyAgent e = s_watch;
                if (e == null || e.Locomotion == null) { EntryPoint.L.LogInfo($"HALLUWATCH +{t - s_watchT0:0.00}s 적이 사라짐"); s_watch = null; return; }
                // Joins the locomotion state, the AI mode ("?" without AI) and "/dead" into one
                // string, so a change in any of them counts as a state change.
                string loc = e.Locomotion.CurrentStateEnum + "/" + (e.AI != null ? e.AI.Mode.ToString() : "?") + (e.Alive ? "" : "/dead");
                Animator an = e.Locomotion.m_animator;
                int hash = 0;
                string clip = "";
                if (an != null)
                {
                    // Only animator layer 0 is read, here and for the clip.
                    hash = an.GetCurrentAnimatorStateInfo(0).shortNameHash;
                    var info = an.GetCurrentAnimatorClipInfo(0);
                    if (info != null && info.Length > 0) { if (info[0].clip != null) clip = info[0].clip.name; }
                }
                // A line is written only when the state text, the state hash or the clip name
                // changes, not every frame.
                if (loc != s_wLoc || hash != s_wHash || clip != s_wClip)
                {
                    s_wLoc = loc; s_wHash = hash; s_wClip = clip;
                    Vector3 pp = e.Position;
                    float fwd = 0f;
                    // Has its own try, so a missing Forward parameter gives 0 and the line is
                    // still logged.
                    try { fwd = an != null ? an.GetFloat(EnemyLocomotion.s_hashForward) : 0f; } catch { }
                    EntryPoint.L.LogInfo($"HALLUWATCH +{t - s_watchT0:0.00}s 상태 {loc} 애니 hash {hash} clip {clip} 앞으로 {fwd:0.##} 위치 ({pp.x:F1},{pp.y:F1},{pp.z:F1})");
                }

                // 버틸 때 마음 상태 값들
                try
                {
                    // Each value falls back to zero or false when the enemy has no hibernation
                    // state.
                    ES_Hibernate h = e.Locomotion.Hibernate;
                    float fw = an != null ? an.GetFloat(EnemyLocomotion.s_hashForward) : 0f;
                    float det = h != null ? h.m_detectionCurrent : 0f;
                    float target = h != null ? h.m_detectionTarget : 0f;
                    bool hb = h != null && h.m_heartbeatActive;
                    Color col = new Color();
                    try { if (e.Appearance != null) col = e.Appearance.m_glowColor; } catch { }
                    Vector4 gl = h != null ? h.m_detectingColorVec : new Vector4();
                    // The signature is rounded to one decimal, so small drifts do not count as
                    // changes. Together with the 0.1 s gate below, this gives at most about ten
                    // value lines per second.
                    string sig = $"{fw:0.0}|{det:0.0}|{target:0.0}|{hb}|{col.r:0.0},{col.g:0.0},{col.b:0.0}|{gl.x:0.0},{gl.y:0.0},{gl.z:0.0},{gl.w:0.0}";
                    if (sig != s_wSig && t >= s_wSigAt)
                    {
                        s_wSig = sig; s_wSigAt = t + 0.1f;
                        EntryPoint.L.LogInfo($"HALLUWATCH +{t - s_watchT0:0.00}s 값 앞으로 {fw:0.00} 감지 {det:0.00}->{target:0.00} 박동중 {hb} 빛색 ({col.r:0.##},{col.g:0.##},{col.b:0.##},{col.a:0.##}) 감지빛 ({gl.x:0.##},{gl.y:0.##},{gl.z:0.##},{gl.w:0.##})" +
                            (h != null && !s_wOnce ? $" | 감지색 ({h.m_detectingColorVec.x:0.##},{h.m_detectingColorVec.y:0.##},{h.m_detectingColorVec.z:0.##},{h.m_detectingColorVec.w:0.##}) 설정 ({h.m_detectingSettingsVec.x:0.##},{h.m_detectingSettingsVec.y:0.##},{h.m_detectingSettingsVec.z:0.##},{h.m_detectingSettingsVec.w:0.##}) 박동색 ({h.m_heartbeatColorVec.x:0.##},{h.m_heartbeatColorVec.y:0.##},{h.m_heartbeatColorVec.z:0.##},{h.m_heartbeatColorVec.w:0.##}) 박동간격 {h.m_heartbeatInterval:0.##}" : ""));
                        s_wOnce = true;
                    }
                }
                catch { }

                // s_watchGlowAt moves forward only when a glow change is logged. While nothing
                // changes, the glow is sampled every frame.
                if (t >= s_watchGlowAt)
                {
                    // false leaves out inactive children.
                    var rs = e.GetComponentsInChildren<Renderer>(false);
                    for (int i = 0; i < rs.Length; i++)
                    {
                        Renderer r = rs[i];
                        if (r == null || !r.enabled) continue;
                        Material m = r.sharedMaterial;
                        // Only the first enabled renderer whose shared material has the glow
                        // property is checked, because of the break below.
                        if (m == null || !m.HasProperty(ID_GLOW)) continue;
                        Vector4 gg = m.GetVector(ID_GLOW);
                        Vector4 gs = m.GetVector(ID_GLOWSET);
                        // A new line needs the colour to move by more than 0.25 or the settings by
                        // more than 0.1. For example, a colour going from (0,0,0,0) to (0.2,0,0,0)
                        // is not logged.
                        if ((gg - s_wGlow).magnitude > 0.25f || (gs - s_wSet).magnitude > 0.1f)
                        {
                            s_wGlow = gg; s_wSet = gs;
                            s_watchGlowAt = t + 0.08f;
                            EntryPoint.L.LogInfo($"HALLUWATCH +{t - s_watchT0:0.00}s 빛 ({gg.x:0.##},{gg.y:0.##},{gg.z:0.##},{gg.w:0.##}) 설정 ({gs.x:0.##},{gs.y:0.##},{gs.z:0.##},{gs.w:0.##})");
                        }
                        break;
                    }
                }
            }
            catch (Exception ex) { EntryPoint.L.LogWarning("HALLUWATCH 실패: " + ex.Message); s_watch = null; }
        }

        // 살아 있는 적을 종류·컨트롤러·현재 클립·크기로 나누어 센 실제 표본
        internal static List<string> RealTally()
        {
            // The key is "<id> <controller> clip <clip> size <x-scale>". Enemies with identical
            // keys are counted together.
            Dictionary<string, int> d = new Dictionary<string, int>();
            foreach (EnemyAgent e in PerfExp.AllEnemies())
            {
                try
                {
                    // Enemies without an animator are left out of the count.
                    if (e == null || !e.Alive || e.Locomotion == null || e.Locomotion.m_animator == null) continue;
                    Animator an = e.Locomotion.m_animator;
                    string clip = "?";
                    try
                    {
                        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<AnimatorClipInfo> info = an.GetCurrentAnimatorClipInfo(0);
                        if (info != null && info.Length > 0 && info[0].clip != null) clip = info[0].clip.name;
                    }
                    catch { }
                    string k = $"{e.EnemyDataID} {(an.runtimeAnimatorController != null ? an.runtimeAnimatorController.name : "none")} clip {clip} size {e.transform.localScale.x:0.##}";
                    int n;
                    // If the key is missing, TryGetValue leaves n at 0, so the first hit stores 1.
                    d.TryGetValue(k, out n);
                    d[k] = n + 1;
                }
                catch { }
            }
            List<string> outl = new List<string>();
            foreach (KeyValuePair<string, int> kv in d) outl.Add($"HALLUREAL {kv.Value}x {kv.Key}");
            // A plain string sort, so lines sort by their count text: "10x" comes before "2x".
            outl.Sort();
            return outl;
        }

        /// <summary>
        /// Destroys every fake and the holder. Destroy takes effect at the end of the frame. The
        /// next Make builds a new holder.
        /// </summary>
        internal static void Clear()
        {
            foreach (Fake f in s_fakes)
                try { if (f.Go != null) UnityEngine.Object.Destroy(f.Go); } catch { }
            s_fakes.Clear();
            try { if (s_holder != null) UnityEngine.Object.Destroy(s_holder); } catch { }
            s_holder = null;
        }

        // ---------------- 값 섞기 ----------------

        // 값 두 개짜리 [낮은값, 높은값]. 한 개나 비어 있으면 그 값 하나만 씀
        private static float R(float[] a, float lo, float hi)
        {
            // x is the low end: the first entry, or lo when the array is missing or empty.
            float x = a != null && a.Length > 0 ? a[0] : lo;
            // y is the second entry. With one entry it is that entry again, so the range
            // collapses. With no array it is hi.
            float y = a != null && a.Length > 1 ? a[1] : (a != null && a.Length > 0 ? a[0] : hi);
            // If the range is reversed, it collapses to x. For example {5, 2} always gives 5.
            if (y < x) y = x;
            // Uniform draw from [x, y). For example {2, 5} gives 2 + 3·r, and null with (30, 70)
            // gives a value between 30 and 70.
            return x + (float)s_rng.NextDouble() * (y - x);
        }

        // 이 종류의 살아 있는 적. 없으면 sameIdOnly가 아닐 때 살아 있는 아무 적
        private static EnemyAgent Live(uint id, bool sameIdOnly)
        {
            // The first alive enemy of any type. It is returned only when sameIdOnly is false and
            // no enemy of the asked type turned up.
            EnemyAgent rough = null;
            try
            {
                foreach (EnemyAgent e in PerfExp.AllEnemies())
                {
                    if (e == null || !e.Alive) continue;
                    if (e.EnemyDataID == id) return e;
                    if (rough == null) rough = e;
                }
            }
            catch { }
            // An exception ends the scan early but keeps what was already found.
            return sameIdOnly ? null : rough;
        }

        // ---------------- 가짜 적 하나를 만든다 ----------------

        private static Fake Make(Cfg cfg, uint id, Vector3 pos, float yaw)
        {
            // Builds one fake and registers it in s_fakes. It returns null only when the type has
            // no prefab. The fake starts with its glow off and no mode set, so the spawn methods
            // set M and timers afterwards.
            GameObject prefab = EnemyPrefabManager.GetEnemyPrefab(id);
            if (prefab == null) { EntryPoint.L.LogWarning($"HALLU 가짜 적: 적 {id} 의 모델을 못 찾음"); return null; }
            // The holder is inactive, so a clone made under it stays inactive while it is
            // stripped.
            if (s_holder == null) { s_holder = new GameObject("QuillonHalluHolder"); s_holder.SetActive(false); }

            // The clone is a child of the inactive holder. It is moved to the scene root after it
            // has been configured.
            GameObject go = UnityEngine.Object.Instantiate(prefab, s_holder.transform);
            go.name = "QuillonHallu_" + id;

            // 빛나는 재질이 박자를 탈 때 쓰는 조정기
            ShaderValueAnimatorSetup setup = null;
            // Read before stripping, because EnemyAppearance is not on the keep list and is
            // destroyed below.
            try
            {
                EnemyAppearance ap = go.GetComponent<EnemyAppearance>();
                if (ap != null) setup = ap.m_glowAnimatorSetup;
            }
            catch { }

            // 구조는 진짜 적과 같고 부분만 남기도록, 이름으로 가르지는 않는다
            // 그래서 "적이 아닌 것"만 뗀다: 움직임·재질이 붙은 것과 그 아래 뼈대와 눈에 보이는 부분은 남김
            //   -> 더 뗄 것이 없을 때까지 되풀이
            int skipped = 0;
            // Removes every component outside the keep list, up to six passes. A component that
            // could not be removed yet, for example one another component still needs, may go on a
            // later pass. When a pass finds nothing to remove, the loop stops, and skipped then
            // holds how many were still being tried on the last pass.
            for (int pass = 0; pass < 6; pass++)
            {
                skipped = 0;
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    // TryCast is the interop type test. It returns null when the component is not
                    // of the given type.
                    if (c.TryCast<Transform>() != null) continue;             // 뼈대
                    if (c.TryCast<Animator>() != null) continue;              // 어느 자세로도 끌어갈 수 있음
                    if (c.TryCast<SkinnedMeshRenderer>() != null) continue;   // 진짜 적의 몸 한 겹
                    if (c.TryCast<MeshRenderer>() != null) continue;
                    if (c.TryCast<MeshFilter>() != null) continue;            // 위와 짝
                    if (c.TryCast<CharacterMaterialHandler>() != null) continue; // 빛 재질을 다루는 것 -> 남김
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                    skipped++;
                }
                if (skipped == 0) break;
            }

            // 진짜 적이 그리는 부분 이름표
            EnemyAgent real = Live(id, true);
            Dictionary<string, bool> realParts = new Dictionary<string, bool>();
            if (real != null)
            {
                // Includes inactive parts. Each renderer's object name maps to whether the real
                // enemy is drawing it now, and when two renderers share a name the last one wins.
                Renderer[] rs = real.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                    if (rs[i] != null) realParts[rs[i].gameObject.name] = (rs[i].enabled && rs[i].gameObject.activeInHierarchy);
            }

            int parts = 0;
            Fake fk = new Fake { Go = go, Id = id, Born = Time.time };
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string rn = r.gameObject.name;
                bool on;
                // With a live sample, a part is shown only if a part of the same name is drawn on
                // the real enemy. Without one, a fixed list of body and head names is used.
                if (realParts.Count > 0) on = realParts.TryGetValue(rn, out bool b) && b;
                else on = (rn == "g_body" || rn == "g_body_shadow" || rn == "g_shooter" || rn == "g_shadow" || rn == "g_bullrush_head" || rn == "g_rapid_fire_head");
                // These names stay hidden in both cases.
                if (rn.StartsWith("ellipse") || rn.Contains("LiquidSnake") || rn.Contains("AppearanceSphere")) on = false;
                r.enabled = on;
                if (on)
                {
                    parts++;
                    // Renderer.materials gives this renderer its own material copies. The ones
                    // with the glow property are kept for the direct glow path in SetGlow.
                    try { foreach (Material m in r.materials) if (m != null && m.HasProperty(ID_GLOW)) fk.Mats.Add(m); }
                    catch { }
                }
            }

            // 움직임: 종류마다 가능한 것 중에서 하나를 무작위로 고름
            Animator an = go.GetComponent<Animator>();
            // Log text that says where the controller came from. It is overwritten on success or
            // failure.
            string pl = "프리팹 그대로";
            if (an != null)
            try
            {
                // AnimationControllers는 EnemyMovementDataBlock에 있음
                RuntimeAnimatorController rac = null;
                EnemyDataBlock db = GameDataBlockBase<EnemyDataBlock>.GetBlock(id);
                EnemyMovementDataBlock mdb = db != null ? GameDataBlockBase<EnemyMovementDataBlock>.GetBlock(db.MovementDataId) : null;
                if (mdb != null)
                {
                    // AnimationControllers is a bit mask. Only bits 0 to 23 that are also defined
                    // values of the handle enum are allowed. For example, mask 5 allows values 1
                    // and 4 if both are defined.
                    int bits = (int)mdb.AnimationControllers;
                    List<int> allowed = new List<int>();
                    for (int b = 0; b < 24; b++)
                    {
                        int val = 1 << b;
                        if ((bits & val) != 0 && Enum.IsDefined(typeof(EnemyLocomotion.AnimatorControllerHandleName), (EnemyLocomotion.AnimatorControllerHandleName)val)) allowed.Add(val);
                    }
                    // 자세를 정해 준 적은 그 자세만 씀
                    List<string> pose;
                    // Poses is keyed by the enemy ID as a decimal string. Names are trimmed and
                    // matched to the enum ignoring case.
                    if (cfg.Poses != null && cfg.Poses.TryGetValue(id.ToString(), out pose) && pose != null && pose.Count > 0)
                    {
                        List<int> only = new List<int>();
                        for (int i = 0; i < pose.Count; i++)
                        {
                            string nm = (pose[i] ?? "").Trim();
                            EnemyLocomotion.AnimatorControllerHandleName got;
                            if (Enum.TryParse(nm, true, out got)) only.Add((int)got);
                            else EntryPoint.L.LogWarning($"HALLU Poses {id}: 모르는 자세 이름 '{pose[i]}'");
                        }
                        // If no configured name parsed, the full allowed list from the data block
                        // is kept.
                        if (only.Count > 0) allowed = only;
                    }

                    // Up to eight random tries. A value whose handle has no controller is removed,
                    // so later tries pick a different one.
                    for (int tries = 0; tries < 8 && rac == null && allowed.Count > 0; tries++)
                    {
                        int val = allowed[s_rng.Next(allowed.Count)];
                        EnemyLocomotion.AnimatorControllerHandleName nm = (EnemyLocomotion.AnimatorControllerHandleName)val;
                        EnemyLocomotion.AnimatorControllerHandle hd = null;
                        string why = "";
                        try { hd = EnemyLocomotion.GetAnimationControllerHandle(nm); } catch (Exception ex) { why = ex.Message; }
                        // Builds a new handle when the lookup fails or gives no controller. The
                        // error texts of both attempts go into the log.
                        if (hd == null || hd.AnimatorController == null) { try { hd = new EnemyLocomotion.AnimatorControllerHandle(nm); } catch (Exception ex) { why += " / " + ex.Message; } }
                        if (hd != null && hd.AnimatorController != null) { rac = hd.AnimatorController; pl = $"{nm} / 허용 {allowed.Count}종"; }
                        else { allowed.Remove(val); pl = $"실패 {nm} {why}"; }
                    }
                }
                // 못 고르면 진짜 적이 쓰는 컨트롤러를 그대로
                if (rac == null && real != null && real.Locomotion != null && real.Locomotion.m_animator != null)
                {
                    // Fallback when the data block is missing or no try worked: the real enemy's
                    // current controller.
                    rac = real.Locomotion.m_animator.runtimeAnimatorController;
                    pl = "진짜 적";
                }
                // If nothing was found, the prefab's own controller stays.
                if (rac != null) an.runtimeAnimatorController = rac;
            }
            catch (Exception ex) { pl = "실패 " + ex.Message; }

            if (an != null)
            {
                // Root motion is off so that only Tick moves the transform. With
                // CullUpdateTransforms the animator stops updating transforms while the fake is
                // not visible.
                an.enabled = true;
                an.applyRootMotion = false;
                an.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            fk.An = an;
            // The controller name is stored as the pose. The crawl check below and the spawn
            // messages use it.
            try { fk.Pose = an != null && an.runtimeAnimatorController != null ? an.runtimeAnimatorController.name : ""; } catch { }

            try
            {
                // Sound IDs come from the enemy's SFX data block. Any ID left at 0 is never
                // played, because every play call checks for 0 first.
                EnemyDataBlock adb = GameDataBlockBase<EnemyDataBlock>.GetBlock(id);
                EnemySFXDataBlock sfx = adb != null ? GameDataBlockBase<EnemySFXDataBlock>.GetBlock(adb.SFXDataId) : null;
                if (sfx != null)
                {
                    fk.SfxWalk = sfx.SFX_ID_walk; fk.SfxRun = sfx.SFX_ID_run;
                    fk.SfxBeat = sfx.SFX_ID_heartbeatPulse;
                    fk.SfxIdle = sfx.SFX_ID_hibernateIdle;
                    fk.SfxWake = sfx.SFX_ID_hibernateWakeUp;
                    fk.SfxDetect = sfx.SFX_ID_hibernateDetectionStart;
                }
            }
            catch { }

            // 갈 때 쓰는 움직임은 자세에 맞게 고름
            {
                // A controller name that contains "Crawl" picks crawl speed, Forward target 1.9
                // and the walk sound. Anything else picks run speed, 3.8 and the run sound.
                bool crawl = fk.Pose.IndexOf("Crawl", StringComparison.OrdinalIgnoreCase) >= 0;
                fk.Speed = crawl ? cfg.CrawlSpeed : cfg.RunSpeed;
                fk.Fwd = crawl ? 1.9f : 3.8f;
                fk.SfxStep = crawl ? fk.SfxWalk : fk.SfxRun;
            }

            // 진단: 내가 쓰는 자세가 어떤 변수를 갖는지, 진짜 적은 그 변수에 어떤 값을 갖는지 (종류마다 한 번만 기록)
            try
            {
                // Add is false for a type already logged, so the parameter dump happens once per
                // enemy type per process.
                if (an != null && s_paramLogged.Add(id))
                {
                    var sb = new System.Text.StringBuilder();
                    Animator re = (real != null && real.Locomotion != null) ? real.Locomotion.m_animator : null;
                    int np = an.parameterCount;
                    for (int pi = 0; pi < np; pi++)
                    {
                        AnimatorControllerParameter ap = an.GetParameter(pi);
                        if (ap == null) continue;
                        string val = "";
                        if (re != null)
                        {
                            try
                            {
                                // Reads the real enemy's values through the fake's parameter
                                // hashes. A type that is not Float, Int or Bool is listed without
                                // a value.
                                if (ap.type == AnimatorControllerParameterType.Float) val = "=" + re.GetFloat(ap.nameHash).ToString("0.##");
                                else if (ap.type == AnimatorControllerParameterType.Int) val = "=" + re.GetInteger(ap.nameHash).ToString();
                                else if (ap.type == AnimatorControllerParameterType.Bool) val = "=" + re.GetBool(ap.nameHash).ToString();
                            }
                            catch { }
                        }
                        sb.Append($" {ap.name}:{ap.type}{val}");
                    }
                    string reSt = "";
                    try
                    {
                        if (re != null)
                        {
                            var rs = re.GetCurrentAnimatorStateInfo(0);
                            reSt = $" | 진짜 적 상태 hash {rs.shortNameHash} t {rs.normalizedTime:0.##} (HibernationIn {EnemyLocomotion.s_hashHibernationIn})";
                            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<AnimatorClipInfo> info = re.GetCurrentAnimatorClipInfo(0);
                            if (info != null && info.Length > 0 && info[0].clip != null) reSt += " clip " + info[0].clip.name;
                        }
                    }
                    catch { }
                    EntryPoint.L.LogInfo($"HALLU 적 {id} 애니메이터 변수:{sb}{reSt}");
                }
            }
            catch (Exception ex) { EntryPoint.L.LogWarning("HALLU 변수 기록 실패: " + ex.Message); }

            float[] gc = cfg.GlowColor;
            // Each missing colour component takes its own default. For example GlowColor {2} gives
            // (2, 1.25, 0.95, 1).
            fk.Glow = new Vector4(gc != null && gc.Length > 0 ? gc[0] : 1.6f, gc != null && gc.Length > 1 ? gc[1] : 1.25f, gc != null && gc.Length > 2 ? gc[2] : 0.95f, gc != null && gc.Length > 3 ? gc[3] : 1f);
            float[] sc = cfg.StageColor;
            // StageColor needs at least three entries, otherwise the stage colour is the same as
            // Glow. Alpha defaults to 1.
            fk.StageCol = (sc != null && sc.Length >= 3) ? new Vector4(sc[0], sc[1], sc[2], sc.Length > 3 ? sc[3] : 1f) : fk.Glow;
            string glowSrc = "설정값";
            float[] gs = cfg.GlowSettings;
            // Missing settings components default to (0, 0, 0, 1).
            fk.GlowSet = new Vector4(gs != null && gs.Length > 0 ? gs[0] : 0f, gs != null && gs.Length > 1 ? gs[1] : 0f, gs != null && gs.Length > 2 ? gs[2] : 0f, gs != null && gs.Length > 3 ? gs[3] : 1f);
            try
            {
                // Falls back to a live enemy of any type, so the real glow can still be logged or
                // used when this type is not present.
                EnemyAgent re = real != null ? real : Live(id, false);
                ES_Hibernate ess = (re != null && re.Locomotion != null) ? re.Locomotion.Hibernate : null;
                if (ess != null)
                {
                    Vector4 hc = ess.m_heartbeatColorVec, hs = ess.m_heartbeatSettingsVec;
                    glowSrc = $"진짜 적 값 색({hc.x:0.###},{hc.y:0.###},{hc.z:0.###},{hc.w:0.###}) 설정({hs.x:0.###},{hs.y:0.###},{hs.z:0.###},{hs.w:0.###})";
                    // The real heartbeat colour replaces the configured one only when GlowFromReal
                    // is on and the colour is not near zero, meaning the sum of its absolute
                    // components is above 0.01.
                    if (cfg.GlowFromReal && (Mathf.Abs(hc.x) + Mathf.Abs(hc.y) + Mathf.Abs(hc.z) + Mathf.Abs(hc.w)) > 0.01f)
                    {
                        fk.Glow = hc;
                        fk.GlowSet = hs;
                        glowSrc += " 사용";
                    }
                }
            }
            catch { }

            // 진짜 적이 그리는 부분 이름을 남긴다
            if (realParts.Count > 0)
            {
                List<string> onP = new List<string>();
                foreach (KeyValuePair<string, bool> kv in realParts) if (kv.Value) onP.Add(kv.Key);
                EntryPoint.L.LogInfo($"HALLU 진짜 적 {id} 이 그리는 부분: {string.Join(",", onP)}");
            }

            // Moves the clone to the scene root. false keeps its local values, which are set as
            // world values right after.
            go.transform.SetParent(null, false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // 크기는 종류별 SizeRange 안에서 무작위로 고름
            float ss = 1f;
            try
            {
                EnemyDataBlock sdb = GameDataBlockBase<EnemyDataBlock>.GetBlock(id);
                ModelData md = sdb != null && sdb.ModelDatas != null && sdb.ModelDatas.Count > 0 ? sdb.ModelDatas[0] : null;
                if (md != null)
                {
                    Vector2 sr = md.SizeRange;
                    float lo = Mathf.Min(sr.x, sr.y), hi = Mathf.Max(sr.x, sr.y);
                    // Scale is uniform between the two ends of the model's SizeRange, in either
                    // order. When the lower end is 0.05 or less, the scale stays 1. For example
                    // (0.9, 1.2) gives 0.9 + 0.3·r.
                    if (lo > 0.05f) ss = lo + (float)s_rng.NextDouble() * (hi - lo);
                }
            }
            catch { }
            go.transform.localScale = Vector3.one * ss;
            go.SetActive(true);

            // 빛: 진짜 적과 같은 ShaderValueAnimator로 값을 바꾼다
            // MakeUnique로 분신마다 재질을 따로 만든 뒤 값을 넣는다
            string glowMode = "재질 값 직접";
            try
            {
                // The game-style glow path needs the material handler, the glow animator setup
                // read before stripping, and the material references. Without them, SetGlow writes
                // the materials in Mats directly.
                CharacterMaterialHandler cmh = go.GetComponentInChildren<CharacterMaterialHandler>(true);
                if (cmh != null && setup != null && cmh.m_materialRefs != null)
                {
                    fk.Holders = new Il2CppSystem.Collections.Generic.List<ISVA_MaterialHolder>();
                    Il2CppSystem.Collections.Generic.List<MaterialRef>.Enumerator rit = cmh.m_materialRefs.GetEnumerator();
                    while (rit.MoveNext()) { MaterialRef mr = rit.Current; if (mr == null) continue;
                        // Each reference is made unique so this fake's glow does not change
                        // materials shared with other enemies.
                        try { mr.MakeUnique(); } catch { }
                        fk.Holders.Add(mr.Cast<ISVA_MaterialHolder>()); }
                    fk.Sva = new ShaderValueAnimator(setup);
                    // Starts from a zero colour with this fake's glow settings.
                    fk.Sva.ResetValues(fk.Holders, Vector4.zero, fk.GlowSet);
                    glowMode = $"게임 방식 (재질 {fk.Holders.Count}개)";
                }
                else glowMode = $"재질 값 직접 (handler {cmh != null}, setup {setup != null})";
            }
            catch (Exception ex) { fk.Sva = null; glowMode = "게임 방식 실패: " + ex.Message; }
            EntryPoint.L.LogInfo($"HALLU 가짜 적 {id} 빛: {glowMode}");

            // 처음에는 빛을 꺼 둠
            SetGlow(fk, 0f, 0f);
            // The fake is only now visible to Tick.
            s_fakes.Add(fk);
            EntryPoint.L.LogInfo($"HALLU 가짜 적 {id} 만듦 @ ({pos.x:F1},{pos.y:F1},{pos.z:F1}) 크기 x{go.transform.localScale.x:0.##}: 그리는 부분 {parts}개 ({(realParts.Count > 0 ? "진짜 적과 같게" : "추정")}), 못 뗀 부품 {skipped}, 애니메이터 {(an != null ? (an.runtimeAnimatorController != null ? an.runtimeAnimatorController.name + " (" + pl + ")" : "컨트롤러 없음") : "없음")}, 빛 재질 {fk.Mats.Count}개 색 ({fk.Glow.x:0.##},{fk.Glow.y:0.##},{fk.Glow.z:0.##},{fk.Glow.w:0.##}) {glowSrc}");
            return fk;
        }

        // ---------------- 공통 동작 ----------------

        // k: 강도 0에서 1. stage가 참이면 1차 펄스용 밝기를 사용
        private static void SetGlow(Fake f, float k, float time, bool stage = false)
        {
            // stage picks the softer stage colour. The colour is then scaled by k, so k = 0.5 on
            // (1.6, 1.25, 0.95, 1) gives (0.8, 0.625, 0.475, 0.5).
            Vector4 src = stage ? f.StageCol : f.Glow;
            Vector4 c = new Vector4(src.x * k, src.y * k, src.z * k, src.w * k);
            // 진짜 적과 같은 함수를 쓰면 값의 기준이 달라 보이는 일이 없음
            if (f.Sva != null && f.Holders != null)
            {
                // The transition time is clamped to at least 0.01. If the call throws, Sva is
                // cleared, so this fake uses direct material writes from then on.
                try { f.Sva.SetTransition(f.Holders, Mathf.Max(0.01f, time), c, f.GlowSet); return; }
                catch { f.Sva = null; }
            }
            // Fallback path. It sets the colour instantly, with no transition, and writes the
            // settings only when the glow is on.
            foreach (Material m in f.Mats)
                try { if (m != null) { m.SetVector(ID_GLOW, c); if (k > 0f) m.SetVector(ID_GLOWSET, f.GlowSet); } }
                catch { }
        }

        /// <summary>
        /// Cross-fades on layer 0 only when the hash is non-zero and the controller has that state,
        /// so unknown states are ignored.
        /// </summary>
        private static void State(Fake f, int hash, float fade)
        {
            try { if (f.An != null && hash != 0 && f.An.HasState(0, hash)) f.An.CrossFadeInFixedTime(hash, fade); } catch { }
        }

        /// <summary>
        /// Returns a random element, or 0 when the array is empty, missing or fails to read.
        /// </summary>
        private static int Pick(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> a)
        {
            try { return a != null && a.Length > 0 ? a[s_rng.Next(a.Length)] : 0; }
            catch { return 0; }
        }


        // 지금 이 적의 애니메이터에 있는 심장박동 모션 중 하나. 없는 상태는 건너뜀
        // 바로 앞에 쓴 것은 되도록 다시 쓰지 않음
        private static int PickBeat(Fake f)
        {
            // The game's own heartbeat state hashes. Only those present in this fake's controller
            // can be chosen.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> bs = EnemyLocomotion.s_hashHearbeats;
            // 0 means "no beat motion", and State ignores it.
            if (bs == null || bs.Length == 0 || f.An == null) return 0;
            List<int> can = new List<int>();
            for (int i = 0; i < bs.Length; i++)
            {
                int h = bs[i];
                if (h != 0 && f.An.HasState(0, h)) can.Add(h);
            }
            if (can.Count == 0) return 0;
            // The last used motion is left out only when there is another choice, so a single
            // motion still repeats.
            if (can.Count > 1) can.Remove(f.LastBeatAnim);
            int pick = can[s_rng.Next(can.Count)];
            if (!f.BeatLogged)
            {
                f.BeatLogged = true;
                // Logged once per fake. The count adds one back for the motion that was just left
                // out.
                EntryPoint.L.LogInfo($"HALLU 가짜 적 {f.Id} 심장박동 모션 {can.Count + (f.LastBeatAnim != 0 ? 1 : 0)}가지 사용 가능 (게임 전체 {bs.Length}가지)");
            }
            f.LastBeatAnim = pick;
            return pick;
        }

        /// <summary>
        /// Looks for the nearest NavMesh point within r of want. On failure p stays at want and
        /// false is returned.
        /// </summary>
        private static bool Floor(Vector3 want, float r, out Vector3 p)
        {
            p = want;
            try { NavMeshHit hit; if (NavMesh.SamplePosition(want, out hit, r, NavMesh.AllAreas)) { p = hit.position; return true; } }
            catch { }
            return false;
        }

        // 빛의 세기를 바꾼다. 앞과 거의 같은 값이면 다시 보내지 않음
        private static void Level(Fake f, float level, float time, bool stage = false)
        {
            // Skips the call when the strength moved by less than 0.02 and the stage flag is the
            // same. For example 0.50 then 0.51 sends nothing, which avoids restarting the
            // transition every frame.
            if (Mathf.Abs(level - f.LastGlow) < 0.02f && stage == f.LastStage) return;
            f.LastGlow = level;
            f.LastStage = stage;
            SetGlow(f, level, time, stage);
        }

        // 잠든 자세로 시작: 루프 상태가 있으면 무작위 시점부터, 없으면 HibernationIn
        private static void Sleep(Fake f)
        {
            try
            {
                if (f.An != null)
                {
                    // A random normalised start time keeps several sleepers from moving in step.
                    if (f.An.HasState(0, HASH_LOOP)) f.An.Play(HASH_LOOP, 0, (float)s_rng.NextDouble());
                    else State(f, EnemyLocomotion.s_hashHibernationIn, 0f);
                    // Forward drives the detection motion in Sleep. Starting at 0 shows no
                    // reaction.
                    f.An.SetFloat(EnemyLocomotion.s_hashForward, 0f);
                }
            }
            catch { }
        }

        // 자고 있는 분신 하나: 가까이서 움직이거나 비추면 반응하고, 가끔 스스로도 반응함
        internal static string SpawnSleeper(Cfg cfg, PlayerAgent a, Vector3? at = null)
        {
            // EnemyIDs must not be empty.
            if (cfg == null || a == null || cfg.EnemyIDs.Count == 0) return "no config";
            // Camera forward, flattened to the ground. When looking straight up or down, world
            // forward is used instead.
            Vector3 fwd = a.FPSCamera != null ? a.FPSCamera.transform.forward : a.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;

            Vector3 p;
            // An explicit position replaces the spot SleeperAhead metres ahead. Either way it is
            // snapped to the NavMesh within 4 m.
            if (!Floor(at ?? (a.Position + fwd * cfg.SleeperAhead), 4f, out p)) return "그 자리에 걸을 수 있는 바닥이 없음";
            uint id = cfg.EnemyIDs[s_rng.Next(cfg.EnemyIDs.Count)];
            // Random facing, full circle.
            Fake f = Make(cfg, id, p, (float)s_rng.NextDouble() * 360f);
            if (f == null) return "모델 없음";
            f.M = Mode.Sleep;
            // First spontaneous reaction, after a RandomDetectEvery delay (30 to 70 s by default).
            f.NextRandom = Time.time + R(cfg.RandomDetectEvery, 30f, 70f);
            // Ignores the player for 2 s, so moving during the spawn does not set it off at once.
            f.Cooldown = Time.time + 2f;
            Sleep(f); // 눈에 보이는 자리에서 서 있는 모습이 보이지 않게 바로 자세를 잡음
            return $"적 {f.Id}  자세 {f.Pose}";
        }

        /// <summary>
        /// Spawns a fake that will always wake and run at the player. It starts asleep, so it first
        /// goes through the glow and heartbeat stages.
        /// </summary>
        internal static string SpawnRunner(Cfg cfg, PlayerAgent a)
        {
            if (cfg == null || a == null || cfg.EnemyIDs.Count == 0) return "no config";
            // 오는 자리: 먼저 여섯 번은 등 뒤 ±60도, 그 뒤는 아무 방향. 8m보다 가까운 자리는 버림
            Vector3 fwd = a.FPSCamera != null ? a.FPSCamera.transform.forward : a.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            Vector3 start = a.Position;
            bool got = false;
            // Twelve tries. Each takes a direction, a RunFrom distance (16 to 24 m by default) and
            // snaps the point to the NavMesh within 5 m. It keeps the first point farther than 8 m
            // from the player.
            for (int i = 0; i < 12 && !got; i++)
            {
                // The first six directions lie within 60° of straight behind the view, between
                // 120° and 240°. The rest can point anywhere.
                float yaw = i < 6 ? 180f + ((float)s_rng.NextDouble() * 2f - 1f) * 60f : (float)s_rng.NextDouble() * 360f;
                Vector3 dir = Quaternion.AngleAxis(yaw, Vector3.up) * fwd;
                if (Floor(a.Position + dir * R(cfg.RunFrom, 16f, 24f), 5f, out start) && (start - a.Position).magnitude > 8f) got = true;
            }
            if (!got) return "달려올 자리를 못 찾음";
            Vector3 away = a.Position - start;
            away.y = 0f;
            Fake f = Make(cfg, cfg.EnemyIDs[s_rng.Next(cfg.EnemyIDs.Count)], start,
                away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away).eulerAngles.y : 0f);
            if (f == null) return "모델 없음";
            f.M = Mode.Sleep;
            // Spontaneous reactions never come due. ForceWake alone makes it want to react from
            // the first Tick.
            f.NextRandom = float.MaxValue;
            f.ForceWake = true; // 박동 뒤 반드시 깨어남
            Sleep(f);
            return $"적 {f.Id}  자세 {f.Pose}  {(start - a.Position).magnitude:0} m 에서 깨어남";
        }

        /// <summary>
        /// Takes one fake out and logs how many are left. Destroy takes effect at the end of the
        /// frame.
        /// </summary>
        private static void Remove(Fake f, string why)
        {
            try { if (f.Go != null) UnityEngine.Object.Destroy(f.Go); } catch { }
            s_fakes.Remove(f);
            EntryPoint.L.LogInfo($"HALLU 가짜 적 {f.Id} 사라짐 ({why}), 남은 {s_fakes.Count}");
        }

        /// <summary>
        /// Advances every fake by one frame. It does nothing when there are no fakes or no local
        /// player.
        /// </summary>
        internal static void Tick(Cfg cfg)
        {
            if (s_fakes.Count == 0 || cfg == null) return;
            PlayerAgent a;
            if (!PlayerManager.TryGetLocalPlayerAgent(out a) || a == null) return;
            float now = Time.time, dt = Time.deltaTime;
            Vector3 pp = a.Position;
            // 플레이어의 이동 속도: 0.15초마다 한 번만 구함
            if (now - s_lastPPt > 0.15f)
            {
                // Horizontal speed over the sample interval. For example, 0.9 m in 0.15 s is 6
                // m/s.
                Vector3 dm = pp - s_lastPP; dm.y = 0f;
                s_playerSpeed = s_lastPPt > 0f ? dm.magnitude / Mathf.Max(0.01f, now - s_lastPPt) : 0f;
                s_lastPP = pp; s_lastPPt = now;
            }

            // 시선/손전등: 플레이어가 실제로 쓰는 것
            Vector3 eye = pp + Vector3.up * 1.5f, dirV = Vector3.forward;
            bool shooting = false, flash = false;
            try
            {
                if (a.FPSCamera != null) { eye = a.FPSCamera.transform.position; dirV = a.FPSCamera.transform.forward; }
                // Holding the left mouse button counts as shooting, whatever is in the player's
                // hands.
                shooting = Input.GetMouseButton(0); // 쏘기: 왼쪽 버튼을 누르고 있는 동안
                // This is the flashlight the player wants on, not a check that light reaches the
                // fake.
                flash = a.Inventory != null && a.Inventory.WantsFlashlightEnabled;
            }
            catch { }

            // Walks backwards so that Remove and RemoveAt can drop the current entry without
            // skipping the next one.
            for (int i = s_fakes.Count - 1; i >= 0; i--)
            {
                Fake f = s_fakes[i];
                // A fake whose object was destroyed elsewhere is dropped without a log line.
                if (f.Go == null) { s_fakes.RemoveAt(i); continue; }

                Vector3 pos = f.Go.transform.position;
                Vector3 d = pp - pos;
                d.y = 0f;
                float dist = d.magnitude;

                // 플레이어에게 닿거나 도착하면 사라짐
                if (dist < cfg.TouchDist && Mathf.Abs(pp.y - pos.y) < 2.5f)
                {
                    Remove(f, f.M == Mode.Run ? "도착" : "닿음");
                    continue;
                }

                // 쏘고 있고, 30m 안이고, 조준선이 적의 몸에 닿으면 사라짐
                Vector3 to = pos + Vector3.up * 0.9f - eye;
                float toDist = to.magnitude;
                float ang = toDist > 0.01f ? Vector3.Angle(dirV, to) : 0f;
                // The aim cone is the angle a 0.7 m radius fills at the given distance, clamped to
                // between 2° and 25°. At 10 m that is about 4°, at 1 m about 35° clamped to 25°,
                // and at 30 m or more it is never checked.
                if (shooting && toDist < 30f && ang < Mathf.Clamp(Mathf.Atan2(0.7f, toDist) * Mathf.Rad2Deg, 2f, 25f))
                {
                    Remove(f, "조준하고 공격");
                    continue;
                }

                switch (f.M)
                {
                    case Mode.Sleep:
                        {
                            // A MaxLife of 0 or less means sleepers never time out.
                            if (cfg.MaxLife > 0f && now - f.Born > cfg.MaxLife) { Remove(f, "시간"); break; }
                            // provoked needs the player to be inside DetectDist and moving faster
                            // than DetectMoveSpeed. lit needs the flashlight on, the fake inside
                            // FlashDist and within 16° of the view centre.
                            bool provoked = (dist < cfg.DetectDist && s_playerSpeed > cfg.DetectMoveSpeed);
                            bool lit = (flash && toDist < cfg.FlashDist && ang < 16f);
                            // Nothing counts as a real stimulus during Cooldown.
                            bool target = (now >= f.Cooldown) && (provoked || lit);
                            // 자극이 없는 동안 가끔 저절로 반응함: 1차만, 또는 심장박동까지
                            if (!target && !f.ForceWake && now >= f.NextRandom && now >= f.VirtUntil)
                            {
                                f.NextRandom = now + R(cfg.RandomDetectEvery, 30f, 70f);
                                // SelfHeartbeatChance picks the long window (6 to 10 s), which
                                // usually lasts long enough to reach the heartbeat stage.
                                // Otherwise it picks the short window (1.5 to 3.5 s).
                                bool full = s_rng.NextDouble() < cfg.SelfHeartbeatChance;
                                f.VirtUntil = now + (full ? R(cfg.SelfLong, 6f, 10f) : R(cfg.SelfShort, 1.5f, 3.5f));
                                EntryPoint.L.LogInfo($"HALLU 가짜 적 {f.Id} 저절로 반응 ({(full ? "심장박동까지" : "1차만")} {f.VirtUntil - now:0.0}초)");
                            }
                            // wants is true during a stimulus, a spontaneous window or a forced
                            // wake.
                            bool wants = target || now < f.VirtUntil || f.ForceWake;
                            // 감지하면 진짜처럼 일어남: 1차(빛) -> 2차(펄스) -> 깨어남
                            if (target) f.Provoked = true;
                            // On the rising edge only: play the idle sound and set when the
                            // heartbeat stage may start.
                            if (wants && !f.WasTarget)
                            {
                                // A reaction that starts with no stimulus is not counted as
                                // provoked, even if an earlier one was.
                                if (!target) f.Provoked = false;
                                if (f.SfxIdle != 0) Hallucination.PlayAtId(f.SfxIdle, pos + Vector3.up * 0.8f, 6f);
                                f.HbAt = now + R(cfg.HeartbeatAfter, 2f, 4.5f);
                                if (target) EntryPoint.L.LogInfo($"HALLU 가짜 적 {f.Id} 1차 펄스 ({(provoked ? "가까이서 움직임" : "손전등")})");
                            }
                            // On the falling edge, a fake in the heartbeat stage keeps beating 1
                            // or 2 more times. Otherwise it stops at once.
                            if (!wants && f.WasTarget) f.BeatsAfter = f.Burst ? 1 + s_rng.Next(2) : 0;
                            f.WasTarget = wants;
                            // Det moves toward 1 while wanting and toward 0 otherwise, at a rate
                            // of 1.2 per second. From 0 it passes 0.9 after about 1.9 s.
                            f.Det = Mathf.Clamp01(f.Det + 1.2f * ((wants ? 1f : 0f) - f.Det) * dt);
                            try { if (f.An != null) f.An.SetFloat(EnemyLocomotion.s_hashForward, f.Det); } catch { } // 감지 모션이 감지량을 따라감
                            // 2차 펄스: 감지가 거의 찼고 정한 시간이 지나면 심장박동 시작
                            if (!f.Burst && wants && f.Det > 0.9f && now >= f.HbAt)
                            {
                                f.Burst = true;
                                f.Beats = 0;
                                f.NextBeat = now;
                                // The first beat is now, and the first beat motion follows 0.24 s
                                // later.
                                f.NextAnim = now + 0.24f;
                                // 정한 박동 수가 지나면 깨어날지 주사위
                                f.WakeRolled = false;
                                // The wake roll comes after this many beats. The range is rounded,
                                // and the minimum is 2.
                                f.WakeAt = Mathf.Max(2, (int)Mathf.Round(R(cfg.WakeAfterBeats, 6f, 10f)));
                                if (f.SfxDetect != 0) Hallucination.PlayAtId(f.SfxDetect, pos + Vector3.up * 0.8f, 5f);
                                EntryPoint.L.LogInfo($"HALLU 가짜 적 {f.Id} 2차 펄스 (심장박동 시작)");
                            }
                            bool wake = false;
                            if (f.Burst && now >= f.NextBeat)
                            {
                                // BeatsAfter is decremented after the test. With 1, one more beat
                                // plays, then the next check sees 0 and ends the stage. With 0, it
                                // ends at once.
                                if (!wants && f.BeatsAfter-- <= 0) f.Burst = false; // 남은 박동이 끝나면 멈춤
                                else
                                {
                                    if (f.SfxBeat != 0) Hallucination.PlayAtId(f.SfxBeat, pos + Vector3.up * 0.8f, 3f);
                                    f.Beats++;
                                    f.FlashUntil = now + 0.14f;
                                    // Each beat flashes at full strength with a 0.06 s transition.
                                    // FlashUntil then holds that flash for 0.14 s before the stage
                                    // glow takes over again.
                                    Level(f, 1f, 0.06f, false);
                                    // 박동 사이 간격: 빠름(0.42~0.50) 위주, 느림(0.70~1.20) 네 번에 한 번쯤
                                    f.NextBeat = now + (s_rng.NextDouble() < 0.25 ? R(null, 0.7f, 1.2f) : R(null, 0.42f, 0.5f));
                                    // The roll happens only once per heartbeat stage, and only
                                    // while the fake still wants to react.
                                    if (wants && !f.WakeRolled && f.Beats >= f.WakeAt)
                                    {
                                        f.WakeRolled = true;
                                        // A forced wake always succeeds. Otherwise the chance is
                                        // WakeChanceProvoked when a real stimulus started or
                                        // joined this reaction, and WakeChance when it did not.
                                        wake = f.ForceWake || s_rng.NextDouble() < (f.Provoked ? cfg.WakeChanceProvoked : cfg.WakeChance);
                                        // 자극 없이 반응하던 적이 깨어나지 않으면 반응을 끝냄
                                        if (!wake && !target) f.VirtUntil = 0f;
                                    }
                                    // 박동이 길어지면 마음을 놓고 한동안 쉼
                                    if (!wake && f.Beats >= 16) { f.VirtUntil = 0f; f.Cooldown = now + Mathf.Max(1f, cfg.CalmTime); }
                                }
                            }
                            // 박동 모션은 1.1~1.6초마다
                            if (f.Burst && !wake && now >= f.NextAnim)
                            {
                                f.NextAnim = now + R(null, 1.1f, 1.6f);
                                try { int bh = PickBeat(f); State(f, bh, 0.12f); } catch { }
                            }
                            // Waking stops the heartbeat, fades the glow out over 1 s and starts
                            // running 0.25 s later.
                            if (wake)
                            {
                                f.M = Mode.Wake; f.Next = now + 0.25f; f.Burst = false;
                                if (f.SfxWake != 0) Hallucination.PlayAtId(f.SfxWake, pos + Vector3.up * 0.8f, 6f);
                                Level(f, 0f, 1.0f);
                                EntryPoint.L.LogInfo($"HALLU 가짜 적 {f.Id} 깨어남 (박동 {f.Beats}번 뒤, {(f.ForceWake ? "시험 키" : f.Provoked ? "계속 자극" : "저절로")})");
                            }
                            else if (now >= f.FlashUntil) Level(f, f.Det * cfg.StageGlow, 0.30f, true);
                            break;
                        }

                    case Mode.Wake:
                        {
                            // Waits out the 0.25 s set when the fake woke.
                            if (now < f.Next) break;
                            f.M = Mode.Run;
                            f.RunT0 = now;
                            // NextPath of 0 makes the first Run tick compute a path at once.
                            f.NextPath = 0f; // 강제 재계산
                            f.NextStep = now;
                            f.RunFwd = 0f;
                            f.GetUpUntil = now + R(null, 0.3f, 1.3f); // 일어나는 시간
                            try
                            {
                                // Cross-fades to the ground movement state with Forward and Right
                                // at zero. Run then ramps Forward up.
                                State(f, EnemyLocomotion.s_hashMoveOnGround, 0.25f);
                                if (f.An != null) { f.An.SetFloat(EnemyLocomotion.s_hashForward, 0f); f.An.SetFloat(EnemyLocomotion.s_hashRight, 0f); }
                            }
                            catch { }
                            break;
                        }

                    case Mode.Run:
                        {
                            // A runner is removed 30 s after it starts running, whatever MaxLife
                            // says.
                            if (now - f.RunT0 > 30f) { Remove(f, "시간"); break; }
                            // 일어나는 동안은 플레이어 쪽으로 돌기만 함
                            Vector3 away = pp - pos;
                            away.y = 0f;
                            if (now < f.GetUpUntil)
                            {
                                // Only turns toward the player while getting up, and does not
                                // move.
                                if (away.sqrMagnitude > 0.01f) f.Go.transform.rotation = Quaternion.Slerp(f.Go.transform.rotation, Quaternion.LookRotation(away), Mathf.Clamp01(dt * 6f));
                                break;
                            }

                            // Forward climbs at 8 per second. Reaching 3.8 takes about 0.48 s, and
                            // reaching 1.9 about 0.24 s.
                            f.RunFwd = Mathf.MoveTowards(f.RunFwd, f.Fwd, 8f * dt);
                            try { if (f.An != null) f.An.SetFloat(EnemyLocomotion.s_hashForward, f.RunFwd); } catch { }

                            // 경로: 0.4초마다 다시 구하고 모서리를 따라 감
                            if (now >= f.NextPath)
                            {
                                // The path is rebuilt every 0.4 s toward where the player is now.
                                // corners[0] is the current position, so following starts at
                                // corner 1.
                                f.NextPath = now + 0.4f;
                                f.Path = null;
                                f.Corner = 0;
                                try
                                {
                                    NavMeshPath np = new NavMeshPath();
                                    if (NavMesh.CalculatePath(pos, pp, NavMesh.AllAreas, np) && np.corners != null && np.corners.Length > 1)
                                    {
                                        f.Path = (Vector3[])np.corners;
                                        f.Corner = 1;
                                    }
                                }
                                catch { }
                            }

                            // Without a path, or past its last corner, the fake heads straight at
                            // the player.
                            Vector3 target = (f.Path != null && f.Corner < f.Path.Length) ? f.Path[f.Corner] : pp;
                            Vector3 dv = target - pos;
                            // The step grows with the Forward ramp. For example Speed 6.5, RunFwd
                            // 1.9 of 3.8 and dt 0.02 give 0.065 m.
                            float stepLen = f.Speed * (f.Fwd > 0.01f ? (f.RunFwd / f.Fwd) : 1f) * dt;
                            // When the current corner is within one step, the fake aims at the
                            // next corner, but never past the last one.
                            if (dv.magnitude <= stepLen && f.Path != null && f.Corner < f.Path.Length - 1)
                            {
                                f.Corner++;
                                dv = f.Path[f.Corner] - pos;
                            }
                            if (dv.sqrMagnitude > 0.0001f)
                            {
                                // The step is capped at the remaining distance, so the fake does
                                // not overshoot the corner.
                                f.Go.transform.position = pos + dv.normalized * Mathf.Min(stepLen, dv.magnitude);
                                Vector3 fl = dv;
                                fl.y = 0f;
                                if (fl.sqrMagnitude > 0.001f)
                                    f.Go.transform.rotation = Quaternion.Slerp(f.Go.transform.rotation, Quaternion.LookRotation(fl), Mathf.Clamp01(dt * 10f));
                            }

                            // 발소리: 0.16초마다
                            if (now >= f.NextStep && f.SfxStep != 0)
                            {
                                f.NextStep = now + 0.16f;
                                Hallucination.PlayAtId(f.SfxStep, pos, 2f);
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Settings object passed into the spawn methods and Tick. Range-valued arrays are read
        /// through R, where an empty or missing array falls back to the defaults given at each use.
        /// </summary>
        internal class Cfg
        {
            /// <summary>
            /// One of these IDs is picked uniformly for each spawn.
            /// </summary>
            public List<uint> EnemyIDs { get; set; }
            public float[] PulseEvery { get; set; }
            public float PulseLength { get; set; }
            public float[] GlowColor { get; set; }
            public float[] GlowSettings { get; set; }
            public bool GlowFromReal { get; set; }
            public string PulseSound { get; set; }
            public float TouchDist { get; set; }
            public float[] RunFrom { get; set; }
            public float RunSpeed { get; set; }
            public float WakeTime { get; set; }
            public string WakeSound { get; set; }
            public string StepSound { get; set; }
            public float StepGap { get; set; }
            public float SleeperAhead { get; set; }
            /// <summary>
            /// Key is the enemy ID as a decimal string. Value is a list of animator controller
            /// handle names; Make matches them ignoring case and keeps only those that parse.
            /// </summary>
            public Dictionary<string, List<string>> Poses { get; set; }
            public float[] IdleSoundEvery { get; set; }
            public float DetectDist { get; set; }
            public float DetectMoveSpeed { get; set; }
            public float FlashDist { get; set; }
            public float[] RandomDetectEvery { get; set; }
            public float[] Beats { get; set; }
            public float BeatGap { get; set; }
            public float CalmTime { get; set; }
            public float WakeChance { get; set; }
            public float WakeChanceProvoked { get; set; }
            /// <summary>
            /// Multiplier on Det for the glow between heartbeat flashes.
            /// </summary>
            public float StageGlow { get; set; }
            public float[] StageColor { get; set; }
            public float[] HeartbeatAfter { get; set; }
            /// <summary>
            /// Range for how many beats happen before the wake roll.
            /// </summary>
            public float[] WakeAfterBeats { get; set; }
            public float SelfHeartbeatChance { get; set; }
            public float[] SelfShort { get; set; }
            public float[] SelfLong { get; set; }
            public float CrawlSpeed { get; set; }
            public float MaxLife { get; set; }
        }

        /// <summary>
        /// Runtime state of one fake. Make fills the model, animator, sound and glow fields, the
        /// spawn methods set the first mode and timers, and Tick advances the rest.
        /// </summary>
        private class Fake
        {
            public GameObject Go;
            public Animator An;
            public uint Id;
            /// <summary>
            /// Current stage. Tick's switch handles Sleep, Wake and Run.
            /// </summary>
            public Mode M;
            /// <summary>
            /// Spawn time, compared with MaxLife while sleeping.
            /// </summary>
            public float Born;
            public float Next;
            public float NextStep;
            public float NextPath;
            public float NextIdle;
            public float NextRandom;
            /// <summary>
            /// Until this time, stimuli do not count.
            /// </summary>
            public float Cooldown;
            public float NextBeat;
            public float NextAnim;
            public float GlowK;
            public float RunT0;
            public int BeatsLeft;
            public bool WillWake;
            public uint SfxWalk;
            public uint SfxRun;
            public uint SfxBeat;
            public uint SfxIdle;
            public uint SfxWake;
            public uint SfxDetect;
            public uint SfxStep;
            /// <summary>
            /// Game-style glow animator and the unique materials it drives. When Sva is null,
            /// SetGlow falls back to Mats.
            /// </summary>
            public ShaderValueAnimator Sva;
            public Il2CppSystem.Collections.Generic.List<ISVA_MaterialHolder> Holders;
            /// <summary>
            /// Detection amount from 0 to 1. It drives Forward and the stage glow.
            /// </summary>
            public float Det;
            public float StageEnd;
            /// <summary>
            /// End of the current spontaneous reaction window. 0 ends it.
            /// </summary>
            public float VirtUntil;
            /// <summary>
            /// Earliest time the heartbeat stage may start.
            /// </summary>
            public float HbAt;
            /// <summary>
            /// End of the current beat flash.
            /// </summary>
            public float FlashUntil;
            /// <summary>
            /// Last strength Level sent, together with LastStage.
            /// </summary>
            public float LastGlow;
            public float GetUpUntil;
            public float RunFwd;
            public Vector4 StageCol;
            public bool LastStage;
            public bool BeatLogged;
            /// <summary>
            /// Last beat motion hash. PickBeat avoids repeating it.
            /// </summary>
            public int LastBeatAnim;
            public bool Reactive;
            public bool Escalate;
            /// <summary>
            /// Whether the fake wanted to react last frame. Tick uses it to detect the rising and
            /// falling edges.
            /// </summary>
            public bool WasTarget;
            /// <summary>
            /// True while the heartbeat stage runs.
            /// </summary>
            public bool Burst;
            public bool WakeRolled;
            /// <summary>
            /// Whether a real stimulus started or joined this reaction. It chooses the wake chance.
            /// </summary>
            public bool Provoked;
            /// <summary>
            /// Set only by SpawnRunner. The fake reacts, beats and then always wakes.
            /// </summary>
            public bool ForceWake;
            public int Beats;
            /// <summary>
            /// Beats still to play after the stimulus ends.
            /// </summary>
            public int BeatsAfter;
            /// <summary>
            /// Beat count at which the wake roll happens.
            /// </summary>
            public int WakeAt;
            public Vector4 Glow;
            public Vector4 GlowSet;
            /// <summary>
            /// NavMesh corners toward the player, and the index of the corner being followed.
            /// </summary>
            public Vector3[] Path;
            public int Corner;
            /// <summary>
            /// Defaults until Make replaces them with the crawl or run values.
            /// </summary>
            public float Speed = 6.5f;
            public float Fwd = 3.8f;
            /// <summary>
            /// Glow-capable material copies from the visible parts, used when there is no
            /// game-style animator.
            /// </summary>
            public readonly List<Material> Mats = new List<Material>();
            public string Pose = "";
        }

        /// <summary>
        /// Stages a fake moves through: asleep and reacting, waking, then running at the player.
        /// </summary>
        private enum Mode
        {
            Sleep = 0,
            Detect = 1,
            Wake = 2,
            Run = 3,
        }
    }
}
