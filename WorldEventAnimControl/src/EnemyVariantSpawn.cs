/*
 * Hands each enemy to the creature modules (body, charge, blood, light-shy, latch) once its Setup
 * has run, and drives their per-frame Tick and LateTick work from a MonoBehaviour. CreatureShared
 * holds the EnemyCreatures.json config, which the modules read through Cfg; that read triggers a
 * reload at most once per second, and only when the file's write time has changed. Version counts
 * those reloads. CreatureShared also offers the helpers the modules share: bone lookup by name,
 * animation crossfades, moving an enemy through its navmesh agent on the host or by placing the
 * transform on clients, and pausing or resuming navigation.
 */
using GameData;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime;
using Agents;
using Enemies;
using Player;
using SNetwork;
using System.Text.Json;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Hands every enemy to the creature modules once its Setup has run.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAgent), "Setup")]
    static class EnemyVariantSpawnPatch
    {
        /// <summary>
        /// One error counter is shared by all catch blocks, and each block logs only while the
        /// total is below its own cap. After nine errors of any kind, body errors go silent while
        /// latch/light-shy errors still log until twelve.
        /// </summary>
        static int s_err;

        /// <summary>
        /// Each module sits in its own try so one failure does not skip the others. Light-shy and
        /// latch share a block, so a throw from EnemyLightShy skips EnemyLatch for that enemy.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(EnemyAgent __instance)
        {
            // creature modules, each best-effort and independent
            try { if (__instance != null) EnemyBody.OnSpawn(__instance); }
            catch (Exception e) { if (s_err++ < 9) EntryPoint.L.LogError("CREATURE body spawn: " + e.Message); }
            try { if (__instance != null) EnemyCharge.OnSpawn(__instance); }
            catch (Exception e) { if (s_err++ < 3) EntryPoint.L.LogError("CHARGE spawn: " + e.Message); }
            try { if (__instance != null) EnemyBlood.OnSpawn(__instance); }
            catch (Exception e) { if (s_err++ < 6) EntryPoint.L.LogError("ENEMYBLOOD spawn: " + e.Message); }
            try { if (__instance != null) { EnemyLightShy.OnSpawn(__instance); EnemyLatch.OnSpawn(__instance); } }
            catch (Exception e) { if (s_err++ < 12) EntryPoint.L.LogError("CREATURE spawn: " + e.Message); }
        }
    }

    /// <summary>
    /// Runs the per-frame work of the enemy-animation modules.
    /// </summary>
    class EnemyVariantTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop wraps the native object through this pointer constructor.
        /// </summary>
        public EnemyVariantTicker(IntPtr ptr) : base(ptr) { }
        void Update()
        {
            // EnemyCharge.Tick runs outside any try, so an exception from it ends this Update
            // before the creature ticks run.
            long _t0 = Prof.Now();
            EnemyCharge.Tick();
            Prof.Add("EnemyCharge", _t0);
            // Restarting the timer makes the "Creatures" sample cover only the light-shy and latch
            // ticks.
            _t0 = Prof.Now();
            // creature tick is best-effort so one failure cannot stop the work
            try { EnemyLightShy.Tick(); EnemyLatch.Tick(); }
            catch (Exception e) { CreatureShared.Warn("tick: " + e.Message); }
            Prof.Add("Creatures", _t0);
        }
        void LateUpdate()
        {
            // Late ticks run in this order: charge, blood, then body, light-shy and latch. A throw
            // from EnemyBody.LateTick skips the light-shy and latch late ticks for that frame.
            EnemyCharge.LateTick();
            EnemyBlood.LateTick();
            try { EnemyBody.LateTick(); EnemyLightShy.LateTick(); EnemyLatch.LateTick(); }
            catch (Exception e) { CreatureShared.Warn("late tick: " + e.Message); }
        }
    }

    /// <summary>
    /// Config and helpers shared by the enemy-creature modules: the body rule,
    /// the light-shy rule and the latch rule (EnemyCreatures.json).
    /// </summary>
    static class CreatureShared
    {
        /// <summary>
        /// Lets the JSON file carry comments and trailing commas, and match property names
        /// regardless of case.
        /// </summary>
        static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Stays disabled until a readable file is found.
        /// </summary>
        static Config s_cfg = new Config { Enabled = false };
        /// <summary>
        /// Write time of the last file read, or MinValue if there was none. A missing file at
        /// startup equals this, so the disabled default stays.
        /// </summary>
        static DateTime s_time = DateTime.MinValue;
        /// <summary>
        /// Unscaled time before which an unforced Reload returns at once.
        /// </summary>
        static float s_next;
        /// <summary>
        /// Caps for Say and Warn. Only s_logs is reset on reload.
        /// </summary>
        static int s_logs, s_warns;
        internal static int Version;

        /// <summary>
        /// Resolves to a WorldEventAnimControl folder beside the plugin assembly.
        /// </summary>
        static string ConfigPath => System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(typeof(CreatureShared).Assembly.Location) ?? "",
            "WorldEventAnimControl", "EnemyCreatures.json");

        /// <summary>
        /// Keys left out of the JSON keep these defaults. The four head and neck values default to
        /// zero.
        /// </summary>
        internal class BodyRule
        {
            public string Name { get; set; } = "";
            public List<uint> EnemyIDs { get; set; } = new List<uint>();
            public string Holder { get; set; } = "";
            public string BodyRenderer { get; set; } = "g_body";
            public string ShadowRenderer { get; set; } = "g_body_shadow";
            public string GutMaterialFrom { get; set; } = "g_stomache";
            public float StrandGravity { get; set; } = 9.8f;
            public float StrandDamping { get; set; } = 0.93f;
            public float StrandFloor { get; set; } = 0.03f;
            public float NeckBack { get; set; }
            public float HeadBack { get; set; }
            public float HeadRoll { get; set; }
            public float HeadJitter { get; set; }
        }

        /// <summary>
        /// Sound IDs default to zero when omitted.
        /// </summary>
        internal class ShyRule
        {
            public string Name { get; set; } = "";
            public List<uint> EnemyIDs { get; set; } = new List<uint>();
            public uint FreezeSound { get; set; }
            public uint ThawSound { get; set; }
            public float ConeDeg { get; set; } = 17f;
            public float Range { get; set; } = 24f;
            public float LitHold { get; set; } = 0.35f;
            public float ArmorWhileLit { get; set; } = 0.25f;
            public float HeadToLight { get; set; } = 0.75f;
            public float TremorDeg { get; set; } = 2.5f;
        }

        /// <summary>
        /// MaxTime defaults to zero when omitted.
        /// </summary>
        internal class LatchRule
        {
            public string Name { get; set; } = "";
            public List<uint> EnemyIDs { get; set; } = new List<uint>();
            public float Range { get; set; } = 2.3f;
            public float LeapTime { get; set; } = 0.32f;
            public float LeapHeight { get; set; } = 0.45f;
            public float FirstDelay { get; set; } = 1.5f;
            public float Cooldown { get; set; } = 5f;
            public float TickTime { get; set; } = 0.6f;
            public float TickDamage { get; set; } = 0.75f;
            public float SlowMulti { get; set; } = 0.45f;
            public float ShakeOffDamage { get; set; } = 12f;
            public float BehindDist { get; set; } = 0.55f;
            public float MaxTime { get; set; }
            public int MaxPerPlayer { get; set; } = 2;
            public string LeapAnim { get; set; } = "Jump_Air_Crawl";
            public string LatchAnim { get; set; } = "MoveOnGround";
            public string ReleaseAnim { get; set; } = "Jump_Land_crawl";
            public uint LeapSound { get; set; }
            public uint BiteSound { get; set; }
        }

        internal class Config
        {
            /// <summary>
            /// A file that omits Enabled is enabled, unlike the disabled fallbacks used for a
            /// missing, null or unreadable file.
            /// </summary>
            public bool Enabled { get; set; } = true;
            public bool Log { get; set; } = true;
            public List<BodyRule> Bodies { get; set; } = new List<BodyRule>();
            public List<ShyRule> LightShy { get; set; } = new List<ShyRule>();
            public List<LatchRule> Latch { get; set; } = new List<LatchRule>();
        }

        /// <summary>
        /// Every read may reload, so callers see edits within about a second.
        /// </summary>
        internal static Config Cfg { get { Reload(false); return s_cfg; } }

        internal static void Reload(bool force)
        {
            // A call at unscaledTime 10.2 sets s_next to 11.2, and unforced calls before 11.2
            // return without touching the disk.
            if (!force && UnityEngine.Time.unscaledTime < s_next)
                return;
            s_next = UnityEngine.Time.unscaledTime + 1f;
            try
            {
                DateTime t = System.IO.File.Exists(ConfigPath)
                    ? System.IO.File.GetLastWriteTimeUtc(ConfigPath)
                    : DateTime.MinValue;
                // An unchanged write time skips parsing. Deleting the file changes it to MinValue,
                // which swaps in a disabled config and bumps Version.
                if (t == s_time)
                    return;
                // The time and Version are stored before parsing. A file that fails to parse is
                // therefore not retried until it is written again, and Version still rises.
                s_time = t;
                Version++;
                s_cfg = t == DateTime.MinValue
                    ? new Config { Enabled = false }
                    : (JsonSerializer.Deserialize<Config>(System.IO.File.ReadAllText(ConfigPath), s_json)
                       ?? new Config { Enabled = false });
                // Resets the Say budget so each successful reload logs afresh.
                s_logs = 0;
                EntryPoint.L.LogInfo($"CREATURE config: Enabled {s_cfg.Enabled}, bodies {s_cfg.Bodies.Count}, light-shy {s_cfg.LightShy.Count}, latch {s_cfg.Latch.Count}");
            }
            catch (Exception e)
            {
                // Any read or parse error leaves the creature modules disabled.
                s_cfg = new Config { Enabled = false };
                EntryPoint.L.LogWarning("CREATURE config: " + e.Message);
            }
        }

        internal static void Say(string s)
        {
            // Log is checked first, so the counter only advances while logging is on. At most 600
            // lines are logged per reload.
            if (s_cfg.Log && s_logs++ < 600)
                EntryPoint.L.LogInfo("CREATURE " + s);
        }

        /// <summary>
        /// At most 80 warnings for the whole session; reloads do not reset this.
        /// </summary>
        internal static void Warn(string s) { if (s_warns++ < 80) EntryPoint.L.LogWarning("CREATURE " + s); }

        // Puppets do not stand still by themselves, so their Locomotion state machine is
        // swapped for the empty ES_StandStill once and then holds the animation.
        static readonly HashSet<IntPtr> s_standStill = new HashSet<IntPtr>();

        /// <summary>
        /// Keyed by the native pointer. A failed AddState is not recorded, so the next call tries
        /// again.
        /// </summary>
        internal static bool EnsureStandStill(EnemyAgent e)
        {
            if (e == null)
                return false;
            if (s_standStill.Contains(e.Pointer))
                return true;
            try
            {
                e.Locomotion.AddState(ES_StateEnum.StandStill, new ES_StandStill());
                s_standStill.Add(e.Pointer);
                return true;
            }
            catch (Exception ex) { CreatureShared.Warn("AddState: " + ex.Message); return false; }
        }

        /// <summary>
        /// Forgets which enemies already got the state, so the next EnsureStandStill adds it anew.
        /// </summary>
        internal static void Clear() { s_standStill.Clear(); }

        /// <summary>
        /// All transforms under an enemy by name. Body bones are renamed mod-side,
        /// so their scene paths differ with how many twins the model has.
        /// </summary>
        internal static Dictionary<string, Transform> Bones(EnemyAgent e)
        {
            // Inactive children are included. When two transforms share a name, the first one
            // found keeps it.
            var d = new Dictionary<string, Transform>();
            foreach (Transform t in e.GetComponentsInChildren<Transform>(true))
                if (t != null && !d.ContainsKey(t.name))
                    d[t.name] = t;
            return d;
        }

        internal static PlayerAgent PlayerBySlot(int slot)
        {
            // Returns null when the level list is missing or no agent has the slot.
            var players = PlayerManager.PlayerAgentsInLevel;
            if (players == null)
                return null;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p != null && p.PlayerSlotIndex == slot)
                    return p;
            }
            return null;
        }

        internal static void Play(EnemyAgent e, string state, float speed, float fade = 0.12f)
        {
            try
            {
                // Speed is set even when state is empty, so an empty state only changes playback
                // speed. All failures are swallowed.
                Animator a = e.Locomotion != null ? e.Locomotion.m_animator : null;
                if (a == null)
                    return;
                a.speed = speed;
                if (!string.IsNullOrEmpty(state))
                    a.CrossFadeInFixedTime(Animator.StringToHash(state), fade);
            }
            catch { }
        }

        /// <summary>
        /// Conform an enemy to a point. This has to go through the navmesh agent:
        /// writing the transform directly is undone next physics step, and disabling
        /// the agent blocks the writing.
        /// </summary>
        internal static void MoveEnemy(EnemyAgent e, UnityEngine.AI.NavMeshAgent nav, Vector3 want, bool host, ref float lastY)
        {
            Vector3 was = e.Position;
            if (host && nav != null && nav.enabled && nav.isOnNavMesh)
            {
                // Only the horizontal step goes to nav.Move, and the navmesh settles the height.
                // From (0,0,0) toward (1,2,0) the move is (1,0,0).
                Vector3 d = want - was;
                d.y = 0f;
                nav.Move(d);
                // Syncs the agent's cached position to where the navmesh left the transform.
                e.Position = e.transform.position;
            }
            else
            {
                // Client puppets: hold the capture point. The target is a moving
                // bone, and its y wobbles with the animation. Follow the navmesh
                // floor instead, eased, so walking off a ledge still drops.
                float fy = lastY;
                UnityEngine.AI.NavMeshHit hit;
                // Samples from 0.3 above the target within 2.5 units on all areas. With no hit, fy
                // stays at lastY and the height holds.
                if (UnityEngine.AI.NavMesh.SamplePosition(
                        new Vector3(want.x, want.y + 0.3f, want.z), out hit, 2.5f, ~0))
                    fy = hit.position.y;
                // Eases at 6 units per second, which is 0.1 per frame at 60 fps. The caller keeps
                // lastY between frames.
                lastY = Mathf.MoveTowards(lastY, fy, 6f * UnityEngine.Time.deltaTime);
                Vector3 p = new Vector3(want.x, lastY, want.z);
                e.transform.position = p;
                e.Position = p;
            }
            try
            {
                // Keeps the culler in step with the new position; failures are ignored.
                CullingSystem.C_MovingCuller mc = e.MovingCuller;
                if (mc != null)
                    mc.UpdatePosition(e.DimensionIndex, e.Position);
            }
            catch { }
        }

        internal static void StopNav(UnityEngine.AI.NavMeshAgent nav)
        {
            try
            {
                // Zeroing velocity as well as stopping keeps the agent from coasting. An agent
                // that is disabled or off the navmesh is left alone.
                if (nav != null && nav.enabled && nav.isOnNavMesh)
                {
                    nav.isStopped = true;
                    nav.velocity = Vector3.zero;
                }
            }
            catch { }
        }

        internal static void ResumeNav(UnityEngine.AI.NavMeshAgent nav)
        {
            try
            {
                // The host owns the agent; a puppet must not try to move one.
                if (SNetwork.SNet.IsMaster && nav != null && nav.enabled && nav.isOnNavMesh)
                    nav.isStopped = false;
            }
            catch { }
        }

        internal static bool Awake(EnemyAgent e)
        {
            // True only for a living enemy whose AI exists and is in Agressive mode. Any exception
            // reads as false.
            try { return e != null && e.Alive && e.AI != null && e.AI.Mode == AgentMode.Agressive; }
            catch { return false; }
        }
    }
}
