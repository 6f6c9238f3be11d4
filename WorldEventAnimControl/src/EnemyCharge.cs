using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Agents;
using AIGraph;
using Enemies;
using GTFO.API;
using SNetwork;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using UnityEngine.AI;
namespace WorldEventAnimControl
{
// =====================================================================
//  EnemyCharge - an enemy chosen by the config lowers itself, turns
//  towards the player it is after and runs at them in a straight line,
//  ramming and shoving whoever is on the line. Where the walkable
//  ground ends at a wall it crashes and is stunned for a few seconds.
//  The host decides and sends the windup / run / end packets, the
//  clients play them the same way. The crouch (a forward lean on the
//  spine and a hip drop with the legs bent back by IK) is put on in
//  LateTick, after the animator, every frame.
//  *** Register(), Clear(), OnSpawn(), Tick() and LateTick() are
//  *** called by the mod.
//  Config (optional): <plugin folder>\WorldEventAnimControl\EnemyCharge.json
//  Debug (TestKey on, host only): ] or a test key spawns the rule's
//  enemy in front of the local player, further ahead with Shift held.
// =====================================================================
internal static class EnemyCharge
{
    /// <summary>
    /// One charge packet, from the host to the clients. Windup carries the start position, the
    /// windup seconds and the target slot. Go carries the locked line, and end carries the end
    /// position and the stop or stun seconds.
    /// </summary>
    public struct pCharge
    {
        public ushort Enemy;
        public byte Phase;   // 0 winding up, 1 running, 2 end
        public byte Kind;    // running: 1 a wall ahead; end: 0 stop, 1 crash, 2 aborted
        public float X, Y, Z;
        public float DX, DZ;
        public float Len, Speed;
        public float Time;
        public int Target;   // -1 if unknown
    }

    /// <summary>
    /// A shove for the player in Slot. Only the machine whose local player has that slot applies
    /// it.
    /// </summary>
    public struct pPush
    {
        public int Slot;
        public float VX, VY, VZ, Up;
    }

    private const string NET = "Bridetia.EnemyCharge.v1";
    private const string NET_PUSH = "Bridetia.EnemyChargePush.v1";
    /// <summary>
    /// Tracked.Phase uses these values, plus -1 for an enemy not charging.
    /// </summary>
    private const byte PH_WINDUP = 0, PH_GO = 1, PH_END = 2;

    // ---------------- config ----------------
    private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    private static Config s_cfg = new Config { Enabled = false };
    private static DateTime s_time = DateTime.MinValue;
    private static float s_nextReload;
    private static bool s_registered;
    private static int s_logs;
    internal static bool TestKey;
    internal static KeyCode TestKeyCode = KeyCode.RightBracket;
    // Several test keys, each spawning its own enemy id. When any are set the test key
    // above is ignored.
    internal static readonly List<KeyValuePair<KeyCode, uint>> TestKeys = new List<KeyValuePair<KeyCode, uint>>();

    private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(EnemyCharge).Assembly.Location) ?? "", "WorldEventAnimControl", "EnemyCharge.json");

    internal class Rule
    {
        public string Name { get; set; } = "";
        public List<uint> EnemyIDs { get; set; } = new List<uint>();
        public float MinDistance { get; set; } = 7f;         // the target's distance must lie between these, metres from the enemy
        public float MaxDistance { get; set; } = 30f;
        public float ChargeDistance { get; set; } = 26f;     // the line gets cut back where the walkable ground ends
        public float MinRun { get; set; } = 5f;              // below this the charge is called off
        public float Speed { get; set; } = 15f;              // metres a second
        public float AccelTime { get; set; } = 0.35f;        // seconds to reach full speed
        public float WindupTime { get; set; } = 1.5f;
        public float AimLockTime { get; set; } = 0.35f;      // the aim is locked this long before the windup ends
        public float TurnSpeed { get; set; } = 220f;         // degrees a second, on the spot
        public float RecoverTime { get; set; } = 1.3f;       // up on its feet after running
        public float CrashStunTime { get; set; } = 2.6f;     // after a wall
        public float Cooldown { get; set; } = 14f;
        public float FirstDelay { get; set; } = 4f;          // after spawn
        public float StartChance { get; set; } = 0.6f;       // per check, a player has to be in sight and not too close
        public float HitRadius { get; set; } = 1.7f;         // sideways reach of the ram
        public float Damage { get; set; } = 10f;
        public string DamageType { get; set; } = "Melee";    // "Melee" or "Tentacle"
        public float Knockback { get; set; } = 13f;          // push speed on a rammed player
        public float KnockUp { get; set; } = 3.5f;           // upward speed on a rammed player
        public string WindupAnim { get; set; } = "Ability_Fire_In_0";
        public float WindupAnimStart { get; set; } = 1.0f;   // start offset into the windup state
        public float WindupAnimSpeed { get; set; } = 0.45f;
        public string RunAnim { get; set; } = "MoveOnGround"; // the move state, fed the forward parameter below
        public float RunForward { get; set; } = 3f;          // forward parameter while running
        public float RunAnimSpeed { get; set; } = 2.4f;
        // A whole replacement run clip: bundle name (see AssetAPI.GetLoadedAsset), the clip
        // of the controller it swaps out (RunClipReplaces), the state it plays in
        // (RunClipState), its start offset, and the animator speed (1 if 0). The enemy's
        // controller is replaced by an override copy with the swap.
        public string RunClip { get; set; } = "";
        public string RunClipReplaces { get; set; } = "CA_Walk_Fwd_A";
        public string RunClipState { get; set; } = "Ladder_Climb_Up";
        public float RunClipAnimSpeed { get; set; } = 1.4f;
        public float RunClipStartTime { get; set; }
        // A replacement windup clip and/or stop clip, same idea: they play in the
        // WindupAnim / EndAnim states.
        public string WindupClip { get; set; } = "";
        public string WindupClipReplaces { get; set; } = "Monster_TentacleStart";
        public string StopClip { get; set; } = "";
        public string StopClipReplaces { get; set; } = "Monster_TentacleEnd";
        public float WeakspotScale { get; set; } = 1f;       // multiplies each weak limb's damage multiplier...
        public float WeakspotCrashScale { get; set; } = 1f;  // ...and this instead while it is stunned by a crash
        public string EndAnim { get; set; } = "Ability_Fire_Out_0";
        public string CrashAnim { get; set; } = "Hit_Heavy_Fwd_0"; // played on a crash into a wall
        public float CrossFade { get; set; } = 0.15f;
        public float LeanWindup { get; set; } = 38f;          // degrees of forward lean while winding up
        public float LeanSpeed { get; set; } = 240f;          // degrees a second settling into it
        public float CrouchWindup { get; set; } = 0.45f;      // metres of hip drop while winding up
        public float CrouchRun { get; set; } = 0.25f;         // a little higher while running
        public float CrouchSpeed { get; set; } = 2.4f;
        public float LeanRun { get; set; } = 30f;             // while it runs
        public float RunClipLean { get; set; }                // while running on the replacement clip
        public float RunClipCrouch { get; set; }
        public float WindupClipLean { get; set; }             // while winding up on the replacement clip
        public float WindupClipCrouch { get; set; }
        public uint WindupSound { get; set; } = 530125293;
        public uint RunSound { get; set; } = 0;
        public uint CrashSound { get; set; } = 3447853176;
        public uint HitSound { get; set; }
        // A controller asset (bundle name) put on the enemy when it spawns.
        public string Controller { get; set; } = "";
    }

    private class Config
    {
        public bool Enabled { get; set; } = true;
        public bool Log { get; set; } = true;
        public float CheckInterval { get; set; } = 0.25f;
        public List<Rule> Rules { get; set; } = new List<Rule>();
    }

    // ---------------- runtime ----------------
    private class Tracked
    {
        public Enemies.EnemyAgent E;
        public Rule R;
        public int Phase = -1;
        public UnityEngine.AI.NavMeshAgent Nav;
        public Transform Spine, Chest;                        // the lean bones
        public float NextAllowed;
        public float NextCheck;
        public float PhaseEnd;
        public float RunStart;                                // time the run began - the run speed ramps up from it
        public Vector3 Start, Dir, EndPos;
        public float RunLen, RunSpeed;
        public bool HasLine, Crash, GoSent, StateAdded;       // StateAdded: the stand-still state is there to hold the enemy in
        public float LastY;
        public readonly HashSet<int> HitSlots = new HashSet<int>();
        public float Lean, LeanTarget;                         // degrees forward on its spine
        public float Crouch, CrouchTarget;                     // metres of hip drop (need the leg bones)
        public readonly Transform[] LegUp = new Transform[2], LegLo = new Transform[2], Foot = new Transform[2];
        public Transform Hips;
        public bool BonesTried, LegsOk, PoseSet, ClipTried, ClipIn, WindClipIn, StopClipIn;
        public float WindClipLen = 1.5f, StopClipLen = 1f;     // the replacement clips' own length, for matching their speed to the phase
        public bool Stunned;
        public List<Dam_EnemyDamageLimb> WeakLimbs;
        public List<float> WeakOrig;
        public float WeakApplied = 1f;
        public Vector3 LastHipLocal;                           // what this code set (to know when the animator changed them)
        public Quaternion LastSpineLocal;
        public int TargetSlot = -1;
        public bool PrevCanTrigger = true;
        public bool PrevRootMotion = true;
    }

    private static readonly List<Tracked> s_list = new List<Tracked>();

    public static void Register()
    {
        // Only one registration is attempted. After a failure the flag stays false and the next
        // call tries again.
        if (s_registered)
            return;
        try
        {
            NetworkAPI.RegisterEvent<pCharge>(NET, OnReceive);
            NetworkAPI.RegisterEvent<pPush>(NET_PUSH, OnReceivePush);
            s_registered = true;
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError("CHARGE network register failed: " + ex.Message);
        }
    }

    private static void Reload()
    {
        // The file is checked at most once a second of unscaled time.
        if (Time.unscaledTime < s_nextReload)
            return;
        s_nextReload = Time.unscaledTime + 1f;
        try
        {
            var path = ConfigPath;
            // A missing file gives MinValue, the same as the start value of s_time, so the config
            // stays disabled until the file appears.
            var t = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (t == s_time)
                return;
            // The time is stored before parsing, so a broken file is not read again until it
            // changes.
            s_time = t;
            // A file that deserializes to null disables everything.
            s_cfg = t != DateTime.MinValue
                ? JsonSerializer.Deserialize<Config>(File.ReadAllText(path), s_json) ?? new Config { Enabled = false }
                : new Config { Enabled = false };
            // Each config load gets a fresh log budget of 400 lines.
            s_logs = 0;
            EntryPoint.L.LogInfo($"CHARGE config: Enabled {s_cfg.Enabled}, {s_cfg.Rules.Count} rule(s)");
            // re-read the rules of tracked enemies
            foreach (var tr in s_list)
            {
                // An enemy whose id no longer matches any rule keeps its previous rule and stays
                // tracked.
                var r = FindRule(tr.E != null ? tr.E.EnemyDataID : 0);
                if (r != null)
                    tr.R = r;
            }
        }
        catch (Exception ex)
        {
            // Any read or parse error disables every rule.
            s_cfg = new Config { Enabled = false };
            EntryPoint.L.LogWarning("CHARGE config: " + ex.Message);
        }
    }

    private static Rule FindRule(uint id)
    {
        if (!s_cfg.Enabled || s_cfg.Rules == null)
            return null;
        foreach (var r in s_cfg.Rules)
            if (r.EnemyIDs != null && r.EnemyIDs.Contains(id))
                return r;
        return null;
    }

    private static void Say(string s)
    {
        if (s_cfg.Log && s_logs++ < 400)
            EntryPoint.L.LogInfo("CHARGE " + s);
    }

    // ---------------- enemy spawn ----------------

    public static void OnSpawn(Enemies.EnemyAgent e)
    {
        // The throttle is cleared so a freshly spawned enemy is matched against the current file.
        s_nextReload = 0f;
        Reload();
        var r = FindRule(e.EnemyDataID);
        if (r == null)
            return;
        // Native pointers are compared, so a second spawn call for the same enemy is ignored.
        foreach (var tr in s_list)
            if (tr.E != null && tr.E.Pointer == e.Pointer)
                return;
        var tracked = new Tracked { E = e, R = r, NextAllowed = Time.time + r.FirstDelay };
        try
        {
            tracked.Nav = e.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true);
        }
        catch { }
        // the spine bones for the lean - by name, anywhere under the rig
        try
        {
            foreach (var t in e.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Spine" && tracked.Spine == null)
                    tracked.Spine = t;
                else if (t.name == "Chest" && tracked.Chest == null)
                    tracked.Chest = t;
            }
        }
        catch { }
        // the stand-still state the charge holds the enemy in
        try
        {
            // When this returns false, the charge never forces StandStill, and Step does not check
            // for an interrupting state.
            tracked.StateAdded = CreatureShared.EnsureStandStill(e);
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("CHARGE AddState: " + ex.Message);
        }
        // a controller of its own for this enemy type
        if (!string.IsNullOrEmpty(r.Controller))
        {
            try
            {
                var asset = GTFO.API.AssetAPI.GetLoadedAsset(r.Controller);
                var ctrl = asset?.TryCast<RuntimeAnimatorController>();
                if (ctrl != null)
                {
                    e.Locomotion.m_animator.runtimeAnimatorController = ctrl;
                    Say($"controller {r.Controller} on enemy {e.EnemyDataID}");
                }
                else
                    EntryPoint.L.LogWarning("CHARGE controller not found in the bundles: " + r.Controller);
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogWarning("CHARGE controller: " + ex.Message);
            }
        }
        PutRunClip(tracked);
        s_list.Add(tracked);
        Say($"tracking enemy {e.EnemyDataID} (rule {r.Name}) id {e.GlobalID}, nav {tracked.Nav != null}, spine {tracked.Spine != null}, chest {tracked.Chest != null}, {s_list.Count} tracked");
    }

    // ---------------- host tick ----------------

    public static void Tick()
    {
        if (TestKey)
            TestSpawn();
        if (s_list.Count == 0)
        {
            if (Time.unscaledTime >= s_nextReload)
                Reload();
            return;
        }
        Reload();
        var host = SNet.IsMaster;
        // The loop runs backwards because entries are removed inside it.
        for (var i = s_list.Count - 1; i >= 0; i--)
        {
            var t = s_list[i];
            try
            {
                if (t.E == null)
                {
                    s_list.RemoveAt(i);
                    continue;
                }
                if (!t.E.Alive)
                {
                    // A death mid-charge restores the enemy without sending it back to pathing.
                    if (t.Phase >= 0)
                        Finish(t, false, "dead");
                    s_list.RemoveAt(i);
                    continue;
                }
                // This runs on every machine, because each one holds its own limb multipliers.
                Weakspots(t);
                if (t.Phase < 0)
                {
                    // Only the host starts charges; clients wait for its packets.
                    if (host && s_cfg.Enabled)
                        TryStart(t);
                    continue;
                }
                Step(t, host);
            }
            catch (Exception ex)
            {
                if (s_logs++ < 400)
                    EntryPoint.L.LogWarning("CHARGE tick: " + ex.Message);
                // Any error ends the charge, and the cooldown starts.
                try { Finish(t, false, "error"); } catch { }
            }
        }
    }

    // LateUpdate - after the animator writes the pose, so the lean, the hip drop and the
    // bent legs stay on top of it
    public static void LateTick()
    {
        for (var i = 0; i < s_list.Count; i++)
        {
            var t = s_list[i];
            try
            {
                if (t.E == null)
                    continue;
                var r = t.R;
                // While charging, the lean eases towards its target; otherwise it eases back to 0.
                // The floors keep a config of 0 from freezing it. At 240 degrees a second and 60
                // fps, it moves 4 degrees a frame and reaches 38 degrees in about 0.16 s.
                t.Lean = Mathf.MoveTowards(t.Lean, t.Phase >= 0 ? t.LeanTarget : 0f, Mathf.Max(10f, r.LeanSpeed) * Time.deltaTime);
                t.Crouch = Mathf.MoveTowards(t.Crouch, t.Phase >= 0 ? t.CrouchTarget : 0f, Mathf.Max(0.1f, r.CrouchSpeed) * Time.deltaTime);
                // Under these amounts the pose counts as neutral. PoseSet is cleared so the pose
                // is applied fresh when it comes back.
                if (t.Lean < 0.1f && t.Crouch < 0.002f)
                {
                    t.PoseSet = false;
                    continue;
                }
                // The leg bones are looked up once, the first time a pose is needed.
                if (!t.BonesTried)
                    FindLegs(t);
                // when the spine and the hips are still as this code left them, the
                // animator has not written them this frame: nothing is applied again,
                // and nothing piles up
                if (t.PoseSet && t.Spine != null && t.Spine.localRotation == t.LastSpineLocal
                    && (t.Hips == null || t.Hips.localPosition == t.LastHipLocal))
                    continue;
                // A turn about the enemy's right axis pitches the spine forward.
                var side = t.E.transform.right;
                if (t.Crouch >= 0.002f && t.LegsOk)
                {
                    // the feet as the animator put them; then the hips drop and the legs
                    // bend back onto them
                    var fp0 = t.Foot[0].position;
                    var fp1 = t.Foot[1].position;
                    var fr0 = t.Foot[0].rotation;
                    var fr1 = t.Foot[1].rotation;
                    t.Hips.position += Vector3.down * t.Crouch;
                    var fwd = t.E.transform.forward;
                    SolveLeg(t.LegUp[0], t.LegLo[0], t.Foot[0], fp0, fr0, fwd);
                    SolveLeg(t.LegUp[1], t.LegLo[1], t.Foot[1], fp1, fr1, fwd);
                }
                if (t.Lean >= 0.1f)
                {
                    if (t.Spine != null)
                        t.Spine.rotation = Quaternion.AngleAxis(t.Lean * 0.6f, side) * t.Spine.rotation;
                    if (t.Chest != null)
                        t.Chest.rotation = Quaternion.AngleAxis(t.Lean * 0.4f, side) * t.Chest.rotation;
                }
                // The values stored are the ones this code left, for the check above on the next
                // frame.
                if (t.Spine != null)
                    t.LastSpineLocal = t.Spine.localRotation;
                if (t.Hips != null)
                    t.LastHipLocal = t.Hips.localPosition;
                t.PoseSet = true;
            }
            catch { }
        }
    }

    // the leg bones, for the hip drop: the humanoid mapping first, then by name
    private static void FindLegs(Tracked t)
    {
        bool ok() => t.Hips != null
            && t.LegUp[0] != null && t.LegLo[0] != null && t.Foot[0] != null
            && t.LegUp[1] != null && t.LegLo[1] != null && t.Foot[1] != null;
        // Set first so a rig without these bones is not searched every frame.
        t.BonesTried = true;
        string how = "humanoid";
        try
        {
            var anim = t.E.Locomotion != null ? t.E.Locomotion.m_animator : null;
            if (anim != null && anim.isHuman)
            {
                t.Hips = anim.GetBoneTransform(HumanBodyBones.Hips);
                t.LegUp[0] = anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                t.LegLo[0] = anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                t.Foot[0] = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                t.LegUp[1] = anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                t.LegLo[1] = anim.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                t.Foot[1] = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            }
        }
        catch { }
        // The name search fills only the bones the humanoid mapping left null.
        if (!ok())
        {
            how = "by name";
            try
            {
                foreach (var tr in t.E.GetComponentsInChildren<Transform>(true))
                {
                    var nm = tr.name;
                    if (nm == "Hips" && t.Hips == null)
                        t.Hips = tr;
                    else if (nm == "LeftUpperLeg" && t.LegUp[0] == null)
                        t.LegUp[0] = tr;
                    else if (nm == "LeftLowerLeg" && t.LegLo[0] == null)
                        t.LegLo[0] = tr;
                    else if (nm == "LeftFoot" && t.Foot[0] == null)
                        t.Foot[0] = tr;
                    else if (nm == "RightUpperLeg" && t.LegUp[1] == null)
                        t.LegUp[1] = tr;
                    else if (nm == "RightLowerLeg" && t.LegLo[1] == null)
                        t.LegLo[1] = tr;
                    else if (nm == "RightFoot" && t.Foot[1] == null)
                        t.Foot[1] = tr;
                }
            }
            catch { }
        }
        t.LegsOk = ok();
        Say($"crouch bones of enemy {t.E.EnemyDataID}: {(t.LegsOk ? "found (" + how + ")" : "NOT found - no hip drop, only the bend")}");
    }

    // analytic two-bone IK: the foot pinned where the animator left it
    private static void SolveLeg(Transform up, Transform lo, Transform foot, Vector3 target, Quaternion footRot, Vector3 fwd)
    {
        // a runs from the knee to the hip and b from the knee to the foot, so their lengths are
        // the thigh and the shin.
        var a = up.position - lo.position;
        var b = foot.position - lo.position;
        float la = a.magnitude, lb = b.magnitude;
        if (la < 0.0001f || lb < 0.0001f)
            return;
        var d = (target - up.position).magnitude;
        // d is clamped into the reachable range so the cosine stays within [-1, 1]. Without it, a
        // target beyond full stretch or inside the fold would make Acos return NaN.
        d = Mathf.Clamp(d, Mathf.Abs(la - lb) + 0.001f, la + lb - 0.001f);
        // Law of cosines: ka is the knee angle that puts the foot exactly d from the hip. For
        // example, with la = lb = 0.45 and d = 0.7, the cosine is (0.2025 + 0.2025 - 0.49) / 0.405
        // = -0.21, so ka is about 102 degrees.
        float ka = Mathf.Acos(Mathf.Clamp((la * la + lb * lb - d * d) / (2 * la * lb), -1f, 1f)) * Mathf.Rad2Deg;
        float cur = Vector3.Angle(a, b);
        var axis = Vector3.Cross(a, b);
        // |a x b| is la*lb*sin of the knee angle, so this test means the sine is under 0.01, a leg
        // within about half a degree of straight. It has no usable bend axis and is nudged forward
        // to get one.
        if (axis.sqrMagnitude < 0.0001f * la * la * lb * lb)
            axis = Vector3.Cross(a, b - fwd * (0.05f * lb));     // straight leg: bend it forward
        if (axis.sqrMagnitude < 1e-12f)
            return;
        // The shin turns first, by the difference between the wanted and current knee angle,
        // around the knee's own bend axis.
        lo.rotation = Quaternion.AngleAxis(ka - cur, axis.normalized) * lo.rotation;
        // This reads foot.position after the shin has turned, so it must come after the line
        // above. It swings the whole leg so the hip-to-foot line points at the pinned foot.
        up.rotation = Quaternion.FromToRotation(foot.position - up.position, target - up.position) * up.rotation;
        // Both parent bones have turned, so the foot is put back to the rotation the animator gave
        // it.
        foot.rotation = footRot;
    }

    // ---------------- a charge ----------------

    private static Player.PlayerAgent PlayerBySlot(int slot)
    {
        var pl = Player.PlayerManager.PlayerAgentsInLevel;
        if (pl == null)
            return null;
        for (var i = 0; i < pl.Count; i++)
        {
            var p = pl[i];
            if (p != null && p.PlayerSlotIndex == slot)
                return p;
        }
        return null;
    }

    private static void TryStart(Tracked t)
    {
        var now = Time.time;
        // The check interval is counted before the cooldown, so a cooling-down enemy costs one
        // time comparison per check.
        if (now < t.NextCheck)
            return;
        t.NextCheck = now + Mathf.Max(0.05f, s_cfg.CheckInterval);
        var r = t.R;
        var e = t.E;
        if (now < t.NextAllowed)
            return;
        if (e.AI == null || e.AI.Mode != AgentMode.Agressive)
        {
            // An enemy that is not aggressive waits at least min(FirstDelay, 2) s more, so it does
            // not charge the moment it turns aggressive.
            t.NextAllowed = Mathf.Max(t.NextAllowed, now + Mathf.Min(r.FirstDelay, 2f));
            return;
        }
        var loco = e.Locomotion;
        // A charge only starts from the path-move state.
        if (loco == null || loco.CurrentStateEnum != Enemies.ES_StateEnum.PathMove)
            return;
        // never while another thing holds the animator: frozen, or held on a back
        if (EnemyLightShy.IsFrozen(e) || EnemyLatch.Busy(e))
            return;
        var tgt = e.AI.Target;
        var tag = tgt != null ? tgt.m_agent : null;
        var p = tag != null ? tag.TryCast<Player.PlayerAgent>() : null;
        if (p == null || !p.Alive)
            return;
        var ep = e.Position;
        var pp = p.Position;
        var to = pp - ep;
        float height = to.y;
        to.y = 0f;
        var flat = to.magnitude;
        if (flat < r.MinDistance || flat > r.MaxDistance || Mathf.Abs(height) > 2.5f)
            return;
        // it has to have had a clear go at them
        if (Physics.Linecast(ep + Vector3.up * 1.4f, pp + Vector3.up * 1.2f, LayerManager.MASK_EXPLOSION_BLOCKERS))
            return;
        // The walkable ground may end short of the player by up to 1.5 m, such as at a step or a
        // ledge edge.
        if (NavMesh.Raycast(ep, pp, out var navHit, -1) && navHit.distance < flat - 1.5f)
            return;
        // This is rolled at every check. With 0.6 and a 0.25 s interval, a charge usually starts
        // within a second of the conditions holding.
        if (r.StartChance < 1f && UnityEngine.Random.value > r.StartChance)
            return;
        // The target slot is sent so clients turn towards the same player during the windup.
        var msg = new pCharge { Enemy = e.GlobalID, Phase = PH_WINDUP, X = ep.x, Y = ep.y, Z = ep.z, Time = r.WindupTime, Target = p.PlayerSlotIndex };
        Send(msg);
        BeginWindup(t, msg);
        Say($"{r.Name} #{e.GlobalID} windup at ({ep.x:F1},{ep.y:F1},{ep.z:F1}), target slot {p.PlayerSlotIndex} {flat:F1} m away");
    }

    private static void Send(pCharge msg)
    {
        try
        {
            // A lost go packet is covered by the clients' timeout in Step.
            NetworkAPI.InvokeEvent(NET, msg, SNet_ChannelType.GameNonCritical);
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("CHARGE send: " + ex.Message);
        }
    }

    private static void Play(Tracked t, string state, float speed, float offset = 0f)
    {
        var anim = t.E.Locomotion != null ? t.E.Locomotion.m_animator : null;
        if (anim == null)
            return;
        // The speed is set even when no state is given.
        anim.speed = speed;
        if (!string.IsNullOrEmpty(state))
            anim.CrossFadeInFixedTime(Animator.StringToHash(state), Mathf.Max(0f, t.R.CrossFade), -1, Mathf.Max(0f, offset));
    }

    private static void BeginWindup(Tracked t, pCharge m)
    {
        var e = t.E;
        var r = t.R;
        var loco = e.Locomotion;
        t.Phase = PH_WINDUP;
        // Clients take the windup length from the packet, so their timing follows the host's.
        t.PhaseEnd = Time.time + m.Time;
        t.HasLine = false;
        t.GoSent = false;
        t.Crash = false;
        t.TargetSlot = m.Target;
        t.HitSlots.Clear();
        t.LeanTarget = r.LeanWindup;
        t.CrouchTarget = r.CrouchWindup;
        // This is the starting height for the mover used when the nav agent is not available.
        t.LastY = e.Position.y;
        try
        {
            // The previous value is kept so Finish can restore it.
            t.PrevCanTrigger = e.Abilities.CanTriggerAbilities;
            e.Abilities.CanTriggerAbilities = false;
        }
        catch { }
        StopNav(t);
        try
        {
            if (t.StateAdded)
                loco.ChangeState(Enemies.ES_StateEnum.StandStill);
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("CHARGE stand still: " + ex.Message);
        }
        try
        {
            var anim = loco.m_animator;
            t.PrevRootMotion = anim.applyRootMotion;
            // Root motion is off so the animator does not move the enemy while this code places
            // it.
            anim.applyRootMotion = false;
        }
        catch { }
        // This retries when no controller was present at spawn.
        if (!t.ClipTried)
            PutRunClip(t);
        if (t.WindClipIn)
        {
            t.LeanTarget = r.WindupClipLean;
            t.CrouchTarget = r.WindupClipCrouch;
            // The replacement windup clip is stretched over the windup time, within x0.5 to x2. A
            // 1.5 s clip over a 1.5 s windup plays at 1, and a 3 s clip plays at 2.
            Play(t, r.WindupAnim, Mathf.Clamp(t.WindClipLen / Mathf.Max(0.2f, m.Time), 0.5f, 2f), 0f);
        }
        else
            Play(t, r.WindupAnim, r.WindupAnimSpeed > 0f ? r.WindupAnimSpeed : 1f, r.WindupAnimStart);
        if (r.WindupSound != 0)
        {
            try
            {
                e.TryPostSound(r.WindupSound);
            }
            catch { }
        }
    }

    // ---------------- the enemy's weak spots ----------------
    // each weak limb's damage multiplier, scaled from its original value: the crash factor
    // while stunned by a crash, the normal factor otherwise.

    private static void Weakspots(Tracked t)
    {
        var r = t.R;
        // The crash factor applies only in the end phase after a wall; every other moment uses the
        // normal factor.
        float mult = t.Phase == PH_END && t.Stunned ? r.WeakspotCrashScale : r.WeakspotScale;
        // WeakApplied starts at 1, which matches untouched limbs, so with both factors at 1 the
        // limbs are never even collected.
        if (Mathf.Abs(mult - t.WeakApplied) < 0.0005f)
            return;
        // The original multipliers are read once and every later value is scaled from them, so the
        // factors never compound. For example, an original of 3 gives 1.5 at x0.5, 6 while
        // crash-stunned at x2, then 1.5 again.
        if (t.WeakLimbs == null)
        {
            var dmg = t.E.Damage;
            var limbs = dmg != null ? dmg.DamageLimbs : null;
            if (limbs == null || limbs.Length == 0)
                return;
            t.WeakLimbs = new List<Dam_EnemyDamageLimb>();
            t.WeakOrig = new List<float>();
            for (var i = 0; i < limbs.Length; i++)
            {
                var l = limbs[i];
                if (l == null || l.m_type != eLimbDamageType.Weakspot)
                    continue;
                t.WeakLimbs.Add(l);
                t.WeakOrig.Add(l.m_weakspotDamageMulti);
            }
            Say($"weak spots of enemy {t.E.EnemyDataID} #{t.E.GlobalID}: {t.WeakLimbs.Count} limb(s) of {limbs.Length}, multiplier {(t.WeakOrig.Count > 0 ? t.WeakOrig[0] : 0f):F2} -> x{r.WeakspotScale:F2} normally, x{r.WeakspotCrashScale:F2} while stunned by a crash");
        }
        for (var i = 0; i < t.WeakLimbs.Count; i++)
        {
            var limb = t.WeakLimbs[i];
            if (limb != null)
                limb.m_weakspotDamageMulti = t.WeakOrig[i] * mult;
        }
        t.WeakApplied = mult;
    }

    private static void StopNav(Tracked t)
    {
        try
        {
            // The speed and stop flags are only written while the agent is enabled and on the
            // mesh.
            if (t.Nav != null && t.Nav.enabled && t.Nav.isOnNavMesh)
            {
                t.Nav.isStopped = true;
                t.Nav.velocity = Vector3.zero;
            }
        }
        catch { }
    }

    private static void BeginRun(Tracked t)
    {
        var r = t.R;
        var e = t.E;
        t.Phase = PH_GO;
        t.RunStart = Time.time;
        t.LeanTarget = t.ClipIn ? r.RunClipLean : r.LeanRun;
        t.CrouchTarget = t.ClipIn ? r.RunClipCrouch : r.CrouchRun;
        // The 0.05 s of slack lets the distance reach RunLen before the clock runs out, so the end
        // is normally decided by distance.
        t.PhaseEnd = Time.time + RunTime(t.RunLen, t.RunSpeed, r.AccelTime) + 0.05f;
        try
        {
            // It snaps to the locked line as the run begins.
            e.transform.rotation = Quaternion.LookRotation(t.Dir, Vector3.up);
        }
        catch { }
        if (t.ClipIn)
            Play(t, r.RunClipState, r.RunClipAnimSpeed > 0f ? r.RunClipAnimSpeed : 1f, r.RunClipStartTime);
        else
            Play(t, r.RunAnim, r.RunAnimSpeed, 0f);
        try
        {
            // straight ahead in the move state too, if it blends from the directional params
            var an = e.Locomotion.m_animator;
            an.SetFloat(Enemies.EnemyLocomotion.s_hashForward, r.RunForward);
            an.SetFloat(Enemies.EnemyLocomotion.s_hashRight, 0f);
        }
        catch { }
        if (r.RunSound != 0)
        {
            try
            {
                e.TryPostSound(r.RunSound);
            }
            catch { }
        }
    }

    // distance covered `s` seconds in: linear up to the run speed, then the speed itself
    private static float RunDist(float s, float speed, float accel)
    {
        if (accel <= 0.001f)
            return speed * s;
        if (s >= accel)
            return speed * (s - 0.5f * accel);
        return 0.5f * speed * s * s / accel;
    }

    /// <summary>
    /// The inverse of RunDist, giving the seconds needed to cover len. With speed 15 and accel
    /// 0.35, 26 m takes 26/15 + 0.175 = 1.91 s, and 2 m (still inside the 2.625 m ramp) takes
    /// sqrt(2*2*0.35/15) = 0.31 s. A speed of 0.01 or less gives 0.
    /// </summary>
    private static float RunTime(float len, float speed, float accel)
    {
        if (speed <= 0.01f)
            return 0f;
        float ramp = 0.5f * speed * Mathf.Max(0f, accel);
        if (accel <= 0.001f || len >= ramp)
            return len / speed + 0.5f * Mathf.Max(0f, accel);
        return Mathf.Sqrt(2f * len * accel / speed);
    }

    private static void Step(Tracked t, bool host)
    {
        var e = t.E;
        var r = t.R;
        var loco = e.Locomotion;
        var now = Time.time;
        // another state took over: the charge is cut short
        if (t.StateAdded && loco.CurrentStateEnum != Enemies.ES_StateEnum.StandStill)
        {
            // Kind PH_END (2) in an end packet tells the clients the charge was aborted rather
            // than finished.
            if (host)
                Send(new pCharge { Enemy = e.GlobalID, Phase = PH_END, Kind = PH_END, X = e.Position.x, Y = e.Position.y, Z = e.Position.z });
            Finish(t, false, "interrupted by " + loco.CurrentStateEnum);
            return;
        }
        // The host stops the agent every tick so its own pathing does not pull the enemy off the
        // line.
        if (host)
            StopNav(t);
        if (t.Phase == PH_WINDUP)
        {
            if (!t.HasLine)
            {
                // hold the line of sight: it turns in place towards the target
                var p = PlayerBySlot(t.TargetSlot);
                if (p != null)
                {
                    var to = p.Position - e.Position;
                    to.y = 0f;
                    if (to.sqrMagnitude > 0.04f)
                        e.transform.rotation = Quaternion.RotateTowards(e.transform.rotation, Quaternion.LookRotation(to.normalized, Vector3.up), r.TurnSpeed * Time.deltaTime);
                }
                if (host && !t.GoSent && now >= t.PhaseEnd - Mathf.Max(0f, r.AimLockTime))
                    LockAim(t, p);
            }
            // The phase is checked again because LockAim may just have called the charge off.
            if (t.Phase == PH_WINDUP && t.HasLine && now >= t.PhaseEnd)
                BeginRun(t);
            else if (t.Phase == PH_WINDUP && !host && !t.HasLine && now > t.PhaseEnd + 1.5f)
                Finish(t, true, "no go packet");
            return;
        }
        if (t.Phase == PH_GO)
        {
            // Position is taken from the start point plus the distance for the elapsed time, not
            // built up frame by frame. A slow frame jumps further along the same line instead of
            // drifting off it.
            float travel = Mathf.Min(t.RunLen, RunDist(now - t.RunStart, t.RunSpeed, r.AccelTime));
            if (t.ClipIn)
            {
                try
                {
                    var rampFrac = r.AccelTime > 0.01f ? Mathf.Clamp01((now - t.RunStart) / r.AccelTime) : 1f;
                    // During the acceleration the replacement clip speeds up from 45% to its full
                    // speed along with the body.
                    e.Locomotion.m_animator.speed = (r.RunClipAnimSpeed > 0f ? r.RunClipAnimSpeed : 1f) * Mathf.Lerp(0.45f, 1f, rampFrac);
                }
                catch { }
            }
            var goal = t.Start + t.Dir * travel;
            var before = e.Position;
            MoveTo(t, goal, host);
            // Only the host tests hits, against the stretch covered this frame.
            if (host)
                HitPlayers(t, before, e.Position);
            if (travel >= t.RunLen - 0.001f || now >= t.PhaseEnd)
            {
                // A client stays at the end of the line until the host's end packet arrives.
                if (!host)
                    return;
                bool crash = t.Crash;
                var pos = e.Position;
                float stun = crash ? r.CrashStunTime : r.RecoverTime;
                var end = new pCharge { Enemy = e.GlobalID, Phase = PH_END, Kind = (byte)(crash ? 1 : 0), X = pos.x, Y = pos.y, Z = pos.z, Time = stun };
                Send(end);
                BeginEnd(t, end);
                Say($"{r.Name} #{e.GlobalID} {(crash ? "CRASHED into a wall" : "stopped")} after {travel:F1} m at ({pos.x:F1},{pos.y:F1},{pos.z:F1}), hit {t.HitSlots.Count} player(s)");
            }
            return;
        }
        // recovery: up on its feet
        if (t.Phase == PH_END)
        {
            // Clients ease at 12 m/s towards the host's end point instead of snapping there.
            if ((e.Position - t.EndPos).sqrMagnitude > 0.01f && !host)
                MoveTo(t, Vector3.MoveTowards(e.Position, t.EndPos, 12f * Time.deltaTime), false);
            if (now >= t.PhaseEnd)
                Finish(t, true, "done");
        }
    }

    // the host locks the aim shortly before the windup ends: the walkable length of
    // ground straight ahead is taken from here (its end cuts the run back)
    private static void LockAim(Tracked t, Player.PlayerAgent p)
    {
        var e = t.E;
        var r = t.R;
        var start = e.Position;
        // aim at the target now; with no target, or one right on top of it, the current
        // heading stays
        var aim = e.transform.forward;
        aim.y = 0f;
        if (p != null)
        {
            var to = p.Position - start;
            to.y = 0f;
            if (to.sqrMagnitude > 0.04f)
                aim = to;
        }
        aim.Normalize();
        float len = r.ChargeDistance;
        bool walled = false;
        // NavMesh.Raycast returns true where the walkable mesh ends along the line. The run is cut
        // back to that point.
        if (NavMesh.Raycast(start, start + aim * r.ChargeDistance, out var hit, -1))
        {
            len = hit.distance;
            walled = true;                                   // the mesh ends there - an edge, or a wall
        }
        // where the walkable ground ends, a blocker just past that point makes it a wall
        // rather than an edge
        bool blocked = false;
        if (walled)
            blocked = Physics.Raycast(start + aim * len + Vector3.up * 1.2f - aim * 0.5f, aim, 3f, LayerManager.MASK_EXPLOSION_BLOCKERS);
        // This is set before either branch so the aim is locked only once per windup, even when
        // the charge is called off here.
        t.GoSent = true;
        if (len < r.MinRun)
        {
            Send(new pCharge { Enemy = e.GlobalID, Phase = PH_END, Kind = PH_END, X = start.x, Y = start.y, Z = start.z });
            Finish(t, true, $"only {len:F1} m of free line");
            // This has to come after Finish, which has just set the full cooldown. A line too
            // short only delays the next try by at most 4 s.
            t.NextAllowed = Time.time + Mathf.Min(4f, r.Cooldown);
            return;
        }
        // This is the rest of the windup. The go packet's Time is the wait until the run starts,
        // not the run's length, and ApplyGo turns it back into PhaseEnd.
        float run = Mathf.Max(0f, t.PhaseEnd - Time.time);
        var msg = new pCharge { Enemy = e.GlobalID, Phase = PH_GO, Kind = (byte)(blocked ? 1 : 0), X = start.x, Y = start.y, Z = start.z, DX = aim.x, DZ = aim.z, Len = len, Speed = r.Speed, Time = run };
        Send(msg);
        ApplyGo(t, msg);
        Say($"{r.Name} #{e.GlobalID} aim locked: {len:F1} m{(walled ? (blocked ? " up to a wall" : " up to the edge of the walkable ground") : "")}, speed {r.Speed}, run in {run:F2} s");
    }

    private static void ApplyGo(Tracked t, pCharge m)
    {
        t.Start = new Vector3(m.X, m.Y, m.Z);
        // Only the flat direction is sent, so it is rebuilt and normalized here.
        t.Dir = new Vector3(m.DX, 0f, m.DZ).normalized;
        t.RunLen = m.Len;
        t.RunSpeed = m.Speed;
        t.Crash = m.Kind == 1;
        t.HasLine = true;
        t.PhaseEnd = Time.time + m.Time;
        try
        {
            t.E.transform.rotation = Quaternion.LookRotation(t.Dir, Vector3.up);
        }
        catch { }
    }

    // the stop or the crash stun at the end point
    private static void BeginEnd(Tracked t, pCharge m)
    {
        var r = t.R;
        t.Phase = PH_END;
        t.EndPos = new Vector3(m.X, m.Y, m.Z);
        t.PhaseEnd = Time.time + m.Time;
        t.LeanTarget = 0f;
        t.CrouchTarget = 0f;
        // Stunned switches the weak spots to the crash factor.
        t.Stunned = m.Kind == 1;
        bool crashed = m.Kind == 1;            // kind carries this: crashed, or a plain stop
        // a plain stop with a replacement stop clip plays it at the speed that fits the
        // recover time; a crash keeps its own hit-react pose
        if (!crashed && t.StopClipIn)
            Play(t, r.EndAnim, Mathf.Clamp(t.StopClipLen / Mathf.Max(0.3f, m.Time), 0.6f, 1.6f));
        else
            Play(t, crashed ? r.CrashAnim : r.EndAnim, 1f);
        if (crashed && r.CrashSound != 0)
        {
            try
            {
                t.E.TryPostSound(r.CrashSound);
            }
            catch { }
        }
    }

    private static void MoveTo(Tracked t, Vector3 want, bool host)
    {
        var e = t.E;
        var cur = e.Position;
        if (host && t.Nav != null && t.Nav.enabled && t.Nav.isOnNavMesh)
        {
            var d = want - cur;
            // Nav.Move slides the agent along the walkable mesh, so the host's enemy stops at its
            // edge.
            d.y = 0f;                                        // height comes from the ground below
            t.Nav.Move(d);
            e.Position = e.transform.position;
        }
        else
        {
            // without the nav agent: placed directly, its height eased towards the
            // walkable ground near the last height
            float nextY = t.LastY;
            // Clients always take this path. The ground is sampled within 2.5 m around the last
            // height, and the height eases at 6 m/s instead of snapping to each sample.
            if (NavMesh.SamplePosition(new Vector3(want.x, t.LastY + 0.3f, want.z), out var nh, 2.5f, -1))
                nextY = nh.position.y;
            t.LastY = Mathf.MoveTowards(t.LastY, nextY, 6f * Time.deltaTime);
            var p = new Vector3(want.x, t.LastY, want.z);
            e.transform.position = p;
            e.Position = p;
        }
        try
        {
            var culler = e.MovingCuller;
            // The culler is given the new position so the enemy's culling follows it.
            if (culler != null)
                culler.UpdatePosition(e.DimensionIndex, e.Position);
        }
        catch { }
    }

    private static void HitPlayers(Tracked t, Vector3 from, Vector3 to)
    {
        var r = t.R;
        var e = t.E;
        var plist = Player.PlayerManager.PlayerAgentsInLevel;
        if (plist == null)
            return;
        for (var i = 0; i < plist.Count; i++)
        {
            var p = plist[i];
            // Each player is hit at most once per charge; HitSlots is cleared at every windup.
            if (p == null || !p.Alive || t.HitSlots.Contains(p.PlayerSlotIndex))
                continue;
            var pos = p.Position;
            if (Mathf.Abs(pos.y - to.y) > 2.4f)
                continue;
            var a = new Vector2(from.x, from.z);
            var b = new Vector2(to.x, to.z);
            var c = new Vector2(pos.x, pos.z);
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            // seg is where the player falls along this frame's stretch, from 0 to 1. A stretch of
            // zero length uses its start point.
            float seg = len2 > 0.000001f ? Mathf.Clamp01(Vector2.Dot(c - a, ab) / len2) : 0f;
            if ((c - (a + ab * seg)).magnitude > r.HitRadius)
                continue;
            t.HitSlots.Add(p.PlayerSlotIndex);
            try
            {
                if (r.Damage > 0f)
                {
                    if (string.Equals(r.DamageType, "Tentacle", StringComparison.OrdinalIgnoreCase))
                        p.Damage.TentacleAttackDamage(r.Damage, e, pos);
                    else
                        p.Damage.MeleeDamage(r.Damage, e, pos + Vector3.up, t.Dir, 0f, 1f, 1f, 1f, 1f, false);
                }
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogWarning("CHARGE damage: " + ex.Message);
            }
            // shove off the line it ran
            var away = c - (a + ab * seg);
            // The shove is 0.75 forward plus 0.45 away from the line, normalized and then scaled.
            // For a player off to the side with Knockback 13, that is about 11.1 m/s forward and
            // 6.7 m/s sideways. A player right on the line has a zero side part and goes straight
            // forward.
            var shove = t.Dir * 0.75f;
            var aside = new Vector3(away.x, 0f, away.y);
            shove = (shove + aside.normalized * 0.45f).normalized * r.Knockback;
            var push = new pPush { Slot = p.PlayerSlotIndex, VX = shove.x, VY = 0f, VZ = shove.z, Up = r.KnockUp };
            try
            {
                NetworkAPI.InvokeEvent(NET_PUSH, push, SNet_ChannelType.GameNonCritical);
            }
            catch { }
            // The push is also applied here for the host's own player, because the host ignores
            // push packets.
            ApplyPush(push);
            if (r.HitSound != 0)
            {
                try
                {
                    e.TryPostSound(r.HitSound);
                }
                catch { }
            }
            Say($"{r.Name} #{e.GlobalID} rammed player slot {p.PlayerSlotIndex}: {r.Damage} damage, shove {r.Knockback}");
        }
    }

    // ---------------- replacement clips ----------------
    // An AnimatorOverrideController copy of the enemy's controller, cached per controller
    // and clip set, with each configured clip swapped in. An enemy whose controller is
    // already an override controller keeps its own clips.
    private class AocEntry
    {
        public AnimatorOverrideController Aoc;
        public readonly HashSet<string> Got = new HashSet<string>();
        public readonly Dictionary<string, float> Len = new Dictionary<string, float>();
    }

    private static readonly Dictionary<string, AocEntry> s_aoc = new Dictionary<string, AocEntry>();

    private static void PutRunClip(Tracked t)
    {
        // each part: which source clip of the controller the replacement replaces
        var r = t.R;
        var parts = new List<(string What, string Orig, string File, string State)>
        {
            ("run", r.RunClipReplaces, r.RunClip, r.RunClipState),
            ("windup", r.WindupClipReplaces, r.WindupClip, r.WindupAnim),
            ("stop", r.StopClipReplaces, r.StopClip, r.EndAnim),
        };
        // Once any clip is in, or when no replacement file is configured, there is nothing to do.
        // ClipTried is set so BeginWindup does not try again.
        if (t.ClipIn || t.WindClipIn || t.StopClipIn || parts.TrueForAll(x => string.IsNullOrEmpty(x.File)))
        {
            t.ClipTried = true;
            return;
        }
        try
        {
            var anim = t.E.Locomotion != null ? t.E.Locomotion.m_animator : null;
            var ctrl = anim != null ? anim.runtimeAnimatorController : null;
            // ClipTried stays false here, so the next windup tries again once the enemy has a
            // controller.
            if (ctrl == null)
                return;
            t.ClipTried = true;        // tried once per enemy - the copy per controller is cached in s_aoc
            // The key holds the controller instance and every file>clip pair. Rules with different
            // clip sets on the same controller each get their own copy.
            var key = ctrl.GetInstanceID() + "|" + string.Join("|", parts.ConvertAll(x => x.File + ">" + x.Orig));
            if (!s_aoc.TryGetValue(key, out var e) || e == null || e.Aoc == null)
            {
                // An override controller is left as it is rather than wrapped in a second one.
                if (ctrl.TryCast<AnimatorOverrideController>() != null)
                {
                    EntryPoint.L.LogWarning("CHARGE clips: the controller is already an override controller (the enemy's own clips are used)");
                    return;
                }
                var clips = new Dictionary<string, AnimationClip>();
                var names = new List<string>();
                try
                {
                    // Only the first clip of each name is kept. The controller can list the same
                    // clip under several states.
                    foreach (var c in ctrl.animationClips)
                        if (c != null && !clips.ContainsKey(c.name))
                        {
                            clips[c.name] = c;
                            names.Add(c.name);
                        }
                }
                catch { }
                e = new AocEntry { Aoc = new AnimatorOverrideController(ctrl) };
                e.Aoc.name = ctrl.name + " bridetia charge";
                foreach (var part in parts)
                {
                    if (string.IsNullOrEmpty(part.File))
                        continue;
                    var asset = GTFO.API.AssetAPI.GetLoadedAsset(part.File);
                    var clip = asset?.TryCast<AnimationClip>();
                    if (clip == null)
                    {
                        EntryPoint.L.LogWarning($"CHARGE {part.What} clip not found in the bundles: {part.File} (the enemy's own clip is used)");
                        continue;
                    }
                    if (!clips.TryGetValue(part.Orig, out var orig) || orig == null)
                    {
                        EntryPoint.L.LogWarning($"CHARGE {part.What} clip: the controller '{ctrl.name}' has no clip '{part.Orig}' to replace. Its clips: {string.Join(", ", names)}");
                        continue;
                    }
                    e.Aoc[orig] = clip;
                    // The slot is read back to confirm that the swap took. A clip can be named
                    // that the override copy has no slot for.
                    var check = e.Aoc[orig];
                    if (check != null && check.name == clip.name)
                    {
                        e.Got.Add(part.What);
                        e.Len[part.What] = clip.length;
                    }
                    else
                        EntryPoint.L.LogWarning($"CHARGE {part.What} clip: the override of '{part.Orig}' did not take");
                }
                // Entries that swapped nothing are cached too, so later enemies with the same key
                // skip the bundle lookups.
                s_aoc[key] = e;
            }
            // The copy is put on only when at least one clip swapped.
            if (e.Got.Count == 0)
                return;                                       // nothing swapped - the enemy keeps its own clips
            anim.runtimeAnimatorController = e.Aoc;
            var bits = new System.Text.StringBuilder();
            foreach (var part in parts)
            {
                if (!e.Got.Contains(part.What))
                    continue;
                // The controller is already swapped at this point, but a part counts as in only
                // when its state exists on layer 0.
                if (!anim.HasState(0, Animator.StringToHash(part.State)))
                    EntryPoint.L.LogWarning($"CHARGE {part.What} clip: no state '{part.State}' in '{ctrl.name}' (the enemy's own clip is used)");
                else
                {
                    float len = e.Len[part.What];
                    if (part.What == "run")
                        t.ClipIn = true;
                    else if (part.What == "windup")
                    {
                        t.WindClipIn = true;
                        t.WindClipLen = len;
                    }
                    else
                    {
                        t.StopClipIn = true;
                        t.StopClipLen = len;
                    }
                    bits.Append($" {part.What} '{Path.GetFileNameWithoutExtension(part.File)}' ({len:F2} s) for '{part.Orig}' / state '{part.State}';");
                }
            }
            Say($"clips in '{ctrl.name}' (enemy {t.E.EnemyDataID} #{t.E.GlobalID}):{bits}");
        }
        catch (Exception ex)
        {
            t.ClipTried = true;
            EntryPoint.L.LogWarning("CHARGE clips: " + ex.Message + " (the enemy's own clips are used)");
        }
    }

    // ---------------- network ----------------

    private static Tracked Find(ushort id)
    {
        foreach (var t in s_list)
            if (t.E != null && t.E.GlobalID == id)
                return t;
        // on the client a freshly spawned enemy may not be in s_list yet when its first
        // charge packet arrives: find it by its global id and add it on the spot
        try
        {
            // Find falls back to this lookup. OnSpawn adds the enemy only when a rule matches it,
            // so otherwise this returns null.
            SNet_Replication.TryGetReplicator(id, out var rep);
            var sync = rep != null && rep.ReplicatorSupplier != null ? rep.ReplicatorSupplier.TryCast<EnemySync>() : null;
            var ea = sync != null ? sync.m_agent : null;
            if (ea != null)
            {
                OnSpawn(ea);
                foreach (var t in s_list)
                    if (t.E != null && t.E.Pointer == ea.Pointer)
                        return t;
            }
        }
        catch { }
        return null;
    }

    private static void OnReceive(ulong sender, pCharge m)
    {
        try
        {
            // The host's own broadcasts are ignored; it has already applied them.
            if (SNet.IsMaster)
                return;
            // Only packets from the current master are accepted.
            if (!SNet.HasMaster || SNet.Master == null || SNet.Master.Lookup != sender)
                return;
            // The config is reloaded so the client's rules follow the host's timing.
            Reload();
            var t = Find(m.Enemy);
            if (t == null || t.E == null || !t.E.Alive)
                return;
            if (m.Phase == PH_WINDUP)
            {
                // A new windup over one still running first restores the enemy, then starts again.
                if (t.Phase >= 0)
                    Finish(t, false, "restart");
                var pos = new Vector3(m.X, m.Y, m.Z);
                // The enemy is put on the host's start point when it is more than 0.5 m off.
                if ((t.E.Position - pos).sqrMagnitude > 0.25f)
                {
                    t.E.transform.position = pos;
                    t.E.Position = pos;
                }
                BeginWindup(t, m);
            }
            else if (m.Phase == PH_GO)
            {
                // A go without a windup seen, after a missed packet, still sets up the
                // stand-still, the animator and the poses, with no target to turn to.
                if (t.Phase != PH_WINDUP)
                    BeginWindup(t, new pCharge { Enemy = m.Enemy, Time = m.Time, Target = -1 });
                ApplyGo(t, m);
            }
            else
            {
                // An end for an enemy that is not charging is ignored.
                if (t.Phase < 0)
                    return;
                if (m.Kind == PH_END)
                {
                    Finish(t, true, "host aborted");
                    return;
                }
                BeginEnd(t, m);
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("CHARGE receive: " + ex.Message);
        }
    }

    private static void OnReceivePush(ulong sender, pPush m)
    {
        if (SNet.IsMaster)
            return;
        if (!SNet.HasMaster || SNet.Master == null || SNet.Master.Lookup != sender)
            return;
        ApplyPush(m);
    }

    private static void ApplyPush(pPush m)
    {
        try
        {
            var local = Player.PlayerManager.GetLocalPlayerAgent();
            if (local == null || local.PlayerSlotIndex != m.Slot || local.Locomotion == null)
                return;
            var v = new Vector3(m.VX, m.VY, m.VZ);
            local.Locomotion.AddExternalPushForce(v);
            if (m.Up > 0f && local.Alive)
            {
                // The jump state is entered so the vertical velocity takes effect. The horizontal
                // shove is included in that velocity too.
                local.Locomotion.ChangeState(Player.PlayerLocomotion.PLOC_State.Jump, true);
                local.Locomotion.VerticalVelocity = v + Vector3.up * m.Up;
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("CHARGE push: " + ex.Message);
        }
    }

    // ---------------- cleanup ----------------

    private static void Finish(Tracked t, bool resume, string why)
    {
        bool was = t.Phase >= 0;
        t.Phase = -1;
        t.HasLine = false;
        t.LeanTarget = 0f;
        t.CrouchTarget = 0f;
        t.Stunned = false;
        // Every end of a charge starts the cooldown, 10 s when the enemy has no rule.
        t.NextAllowed = Time.time + (t.R != null ? t.R.Cooldown : 10f);
        var e = t.E;
        if (e == null)
            return;
        try
        {
            e.Abilities.CanTriggerAbilities = t.PrevCanTrigger;
        }
        catch { }
        try
        {
            var loco = e.Locomotion;
            var anim = loco.m_animator;
            anim.speed = loco.AnimSpeedOrg > 0.01f ? loco.AnimSpeedOrg : 1f;
            anim.applyRootMotion = t.PrevRootMotion;
            // The enemy returns to pathing only if it is still in the stand-still state; a state
            // that took over is left as it is.
            if (resume && e.Alive && loco.CurrentStateEnum == Enemies.ES_StateEnum.StandStill)
            {
                loco.ChangeState(Enemies.ES_StateEnum.PathMove);
                // Only the host restarts its nav agent.
                if (SNet.IsMaster && t.Nav != null && t.Nav.enabled && t.Nav.isOnNavMesh)
                    t.Nav.isStopped = false;
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("CHARGE finish: " + ex.Message);
        }
        // A normal finish is not logged.
        if (was && why != "done")
            Say($"#{e.GlobalID} charge ended: {why}");
    }

    public static void Clear()
    {
        s_list.Clear();
        // The cached override copies are dropped along with the tracked list.
        s_aoc.Clear();
    }

    // ---------------- queries for the other creature mods ----------------
    // whether this enemy is in a charge right now
    internal static bool Busy(Enemies.EnemyAgent e)
    {
        foreach (var t in s_list)
            if (t.E != null && t.E.Pointer == e.Pointer)
                return t.Phase >= 0;
        return false;
    }

    // end this enemy's charge now, if it has one
    internal static void Abort(Enemies.EnemyAgent e, string why)
    {
        // This ends the charge on this machine only; no packet is sent.
        foreach (var t in s_list)
            if (t.E != null && t.E.Pointer == e.Pointer && t.Phase >= 0)
            {
                Finish(t, false, why);
                return;
            }
    }

    // debug: start a charge now on the idle tracked enemy nearest to the point, turned
    // towards it, with no distance or sight checks (host only)
    internal static string ForceCharge(Vector3 point)
    {
        if (!SNet.IsMaster)
            return "host only";
        Tracked best = null;
        float bestD = 1e9f;
        foreach (var t in s_list)
        {
            if (t.E == null || !t.E.Alive || t.Phase >= 0)
                continue;
            float d = (t.E.Position - point).sqrMagnitude;
            if (d < bestD)
            {
                bestD = d;
                best = t;
            }
        }
        if (best == null)
            return "no idle tracked enemy";
        var e = best.E;
        var dir = point - e.Position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.01f)
            e.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        var pos = e.Position;
        // With no target slot, the heading set above is kept through the windup and used as the
        // aim.
        var msg = new pCharge { Enemy = e.GlobalID, Phase = PH_WINDUP, X = pos.x, Y = pos.y, Z = pos.z, Time = best.R.WindupTime, Target = -1 };
        Send(msg);
        BeginWindup(best, msg);
        return $"#{e.GlobalID} winds up at ({pos.x:F1},{pos.y:F1},{pos.z:F1}) towards ({point.x:F1},{point.y:F1},{point.z:F1})";
    }

    internal static string DebugLine()
    {
        var sb = new System.Text.StringBuilder($"{s_list.Count} charging enemies tracked;");
        foreach (var t in s_list)
        {
            if (t.E == null)
                continue;
            string loco = "?";
            float spd = -1f;
            var pos = Vector3.zero;
            try
            {
                loco = t.E.Locomotion.CurrentStateEnum.ToString();
                spd = t.E.Locomotion.m_animator.speed;
                pos = t.E.Position;
            }
            catch { }
            sb.Append($" [#{t.E.GlobalID} id {t.E.EnemyDataID} phase {t.Phase} loco {loco} clips run {t.ClipIn} windup {t.WindClipIn} stop {t.StopClipIn} anim speed {spd:F2} at ({pos.x:F1},{pos.y:F1},{pos.z:F1})]");
        }
        return sb.ToString();
    }

    // ---------------- debug: spawn an enemy on a key ----------------
    // A test key spawns its own enemy id; with none set, the test key code spawns the
    // first enemy id of the rules. It appears 9 m in front of the local player (22 m with
    // Shift held), on the walkable ground, in the course node found there or else the
    // player's own.
    private static void TestSpawn()
    {
        try
        {
            uint testId = 0;
            foreach (var kv in TestKeys)
                if (Input.GetKeyDown(kv.Key))
                {
                    testId = kv.Value;
                    break;
                }
            // The single test key is used only when no per-enemy keys are set.
            if (testId == 0 && TestKeys.Count == 0 && Input.GetKeyDown(TestKeyCode))
            {
                // The config is reloaded first, so the first enemy id of the current rules is
                // used.
                s_nextReload = 0f;
                Reload();
                if (s_cfg.Rules != null)
                    foreach (var r in s_cfg.Rules)
                        if (r.EnemyIDs != null && r.EnemyIDs.Count > 0)
                        {
                            testId = r.EnemyIDs[0];
                            break;
                        }
            }
            if (testId == 0)
                return;
            if (!SNet.IsMaster)
            {
                EntryPoint.L.LogInfo("CHARGE test spawn: host only");
                return;
            }
            var p = Player.PlayerManager.GetLocalPlayerAgent();
            if (testId == 0 || p == null)
            {
                EntryPoint.L.LogInfo("CHARGE test spawn: no rule / no player");
                return;
            }
            bool ahead = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            var fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            var pos = p.Position + fwd * (ahead ? 22f : 9f);
            if (NavMesh.SamplePosition(pos, out var hit, 6f, -1))
                pos = hit.position;
            var node = p.CourseNode;                          // fallback: the player's own node
            var how = "player's node";
            try
            {
                if (AIG_CourseNode.TryGetCourseNode(p.DimensionIndex, pos, 2f, out var n) && n != null)
                {
                    node = n;
                    how = "position lookup";
                }
            }
            catch { }
            if (node == null)
            {
                EntryPoint.L.LogInfo("CHARGE test spawn: no course node");
                return;
            }
            // The enemy is spawned facing back towards the player.
            var e = Enemies.EnemyAllocator.Current.SpawnEnemy(testId, node, AgentMode.Agressive, pos, Quaternion.LookRotation(-fwd, Vector3.up));
            EntryPoint.L.LogInfo($"CHARGE test spawn: enemy {testId} at ({pos.x:F1},{pos.y:F1},{pos.z:F1}) ({how}) -> {(e != null ? "ok" : "null")}");
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("CHARGE test spawn: " + ex.Message);
        }
    }
}
}
