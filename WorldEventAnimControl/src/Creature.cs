/*
 * Gives configured enemies a leap-and-cling attack on players, and shows warden intel when
 * configured enemies spawn. EnemyLatch keeps one tracker per matching enemy, created in OnSpawn.
 * On the host, Tick starts a leap when the enemy's target player is close and in sight, and sends
 * a begin packet. Step then moves the enemy behind the victim, latches on, bites on a timer and
 * lets go for several reasons. Clients copy begin and end from host packets, and each session
 * applies its local player slow and the head shake itself. EnemySpawnIntel hooks enemy setup and
 * matches the rules loaded by Reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WorldEventAnimControl;

internal static class EnemyLatch
{
    /// <summary>
    /// Event name used to send and receive latch packets; every session must register this same
    /// string for begin and end packets to reach it.
    /// </summary>
    private const string NET = "Bridetia.Latch.v1";

    /// <summary>
    /// One tracker per enemy that matched a latch rule; Tick removes an entry only once its enemy
    /// reference is null, and Clear empties the list.
    /// </summary>
    private static readonly List<T> s_list = new();
    /// <summary>
    /// Set after a successful registration so repeated Register calls do nothing.
    /// </summary>
    private static bool s_reg;

    public static void Register()
    {
        if (s_reg) return;
        try
        {
            GTFO.API.NetworkAPI.RegisterEvent<pLatch>(NET, OnPacket);
            s_reg = true;
        }
        catch (Exception e) { EntryPoint.L.LogError("CREATURE latch register: " + e.Message); }
    }

    public static void Clear()
    {
        s_list.Clear();
        // Puts player speed back to 1 if a latch slow is active, so the modifier does not outlive
        // the trackers.
        if (s_slowed) { SpeedMods.Set("latch", 1f); s_slowed = false; }
    }

    /// <summary>
    /// Matches by native pointer and returns on the first match: true while that enemy is leaping
    /// or latched, false if it is free or not tracked.
    /// </summary>
    public static bool Busy(Enemies.EnemyAgent e)
    {
        foreach (var t in s_list)
            if (t.E != null && t.E.Pointer == e.Pointer) return t.Phase >= 0;
        return false;
    }

    public static void OnSpawn(Enemies.EnemyAgent e)
    {
        var c = CreatureShared.Cfg;
        if (!c.Enabled || c.Latch == null) return;

        CreatureShared.LatchRule rule = null;
        // The first rule whose EnemyIDs contains the enemy's data id wins; later matching rules
        // are ignored.
        foreach (var r in c.Latch)
            if (r.EnemyIDs != null && r.EnemyIDs.Contains(e.EnemyDataID)) { rule = r; break; }
        if (rule == null) return;
        // An enemy that is already tracked is not added again, so repeated spawn calls do not
        // create duplicates.
        foreach (var x in s_list)
            if (x.E != null && x.E.Pointer == e.Pointer) return;

        // The first leap is held back for FirstDelay seconds after spawn; LastY seeds the vertical
        // value that MoveEnemy carries between frames.
        var t = new T { E = e, R = rule, NextAllowed = Time.time + rule.FirstDelay, LastY = e.Position.y };
        try { t.Nav = e.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true); }
        catch { }
        // Head stays null if no bone with that key is found, and LateTick then skips the shake for
        // this enemy.
        CreatureShared.Bones(e).TryGetValue("Head", out t.Head);
        CreatureShared.EnsureStandStill(e);
        s_list.Add(t);
        CreatureShared.Say($"latch {rule.Name} on enemy {e.EnemyDataID} #{e.GlobalID} (leaps {rule.Range} m, bites {rule.TickDamage} every {rule.TickTime} s, player speed x{rule.SlowMulti})");
    }

    // ------------------------------------------------------------- tick

    public static void Tick()
    {
        float now = Time.time;
        bool host = SNetwork.SNet.IsMaster;
        // Stays -1 without a local player; free trackers also hold slot -1 but are in phase -1, so
        // they never add a slow.
        int localSlot = -1;
        try { var p = Player.PlayerManager.GetLocalPlayerAgent(); if (p != null) localSlot = p.PlayerSlotIndex; }
        catch { }
        // Starts at 1 (no slow) and drops to the smallest SlowMulti of any latch currently holding
        // the local player.
        float slow = 1f;

        // Walks backwards so RemoveAt does not skip the entry that moves into the freed index.
        for (int i = s_list.Count - 1; i >= 0; i--)
        {
            var t = s_list[i];
            if (t.E == null) { s_list.RemoveAt(i); continue; }
            bool alive = false;
            try { alive = t.E.Alive; } catch { }
            if (!alive)
            {
                // A dead enemy ends locally without a packet; its tracker stays in the list but
                // cannot start again while dead.
                if (t.Phase >= 0) End(t, "dead", false);
                continue;
            }
            if (t.Phase < 0)
            {
                // Only the host chooses when to leap; clients wait for the begin packet.
                if (host) TryStart(t, now);
            }
            else
            {
                Step(t, now, host);
                if (t.Phase == 1 && t.Slot == localSlot) slow = Mathf.Min(slow, t.R.SlowMulti);
            }
        }

        // Writes the modifier while a slow is active, plus one more time after the last latch ends
        // to set it back to 1.
        if (slow < 0.999f || s_slowed)
        {
            SpeedMods.Set("latch", slow);
            s_slowed = slow < 0.999f;
        }
    }

    private static void TryStart(T t, float now)
    {
        // Checks run at most every 0.15 s and not before the cooldown set by End or the first
        // delay set by OnSpawn.
        if (now < t.NextAllowed || now < t.NextCheck) return;
        t.NextCheck = now + 0.15f;

        var e = t.E;
        var r = t.R;
        if (!CreatureShared.Awake(e) || EnemyCharge.Busy(e) || EnemyLightShy.IsFrozen(e)) return;
        var loco = e.Locomotion;
        if (loco == null || loco.CurrentStateEnum != Enemies.ES_StateEnum.InCombat) return;

        Player.PlayerAgent victim = null;
        try
        {
            var tg = e.AI.Target != null ? e.AI.Target.m_agent : null;
            victim = tg != null ? tg.TryCast<Player.PlayerAgent>() : null;
        }
        catch { }
        if (victim == null || !victim.Alive) return;
        try { if (victim.Locomotion != null && victim.Locomotion.m_currentStateEnum == Player.PlayerLocomotion.PLOC_State.Downed) return; }
        catch { }

        var off = victim.Position - e.Position;
        // The victim must be within 1.2 m vertically and within Range on the ground plane; with
        // Range 4, a player 3 m away and 1 m higher qualifies, one 1.5 m higher does not.
        if (Mathf.Abs(off.y) > 1.2f) return;
        off.y = 0f;
        if (off.magnitude > r.Range) return;
        // The line is cast half a metre above both feet positions; any explosion blocker in
        // between cancels the leap for this check.
        if (Physics.Linecast(e.Position + Vector3.up * 0.5f, victim.Position + Vector3.up * 0.5f,
                LayerManager.MASK_EXPLOSION_BLOCKERS))
            return;

        // Counts enemies already leaping at or clinging to this player; with MaxPerPlayer 1, a
        // second enemy waits until the first lets go.
        int busy = 0;
        foreach (var x in s_list) if (x.Phase >= 0 && x.Slot == victim.PlayerSlotIndex) busy++;
        if (busy >= r.MaxPerPlayer) return;

        var m = new pLatch
        {
            Enemy = e.GlobalID,
            Phase = 0,
            Slot = (byte)victim.PlayerSlotIndex,
            X = e.Position.x,
            Y = e.Position.y,
            Z = e.Position.z
        };
        // The begin packet goes out first, and the host starts locally even if sending throws.
        try { GTFO.API.NetworkAPI.InvokeEvent(NET, m, SNetwork.SNet_ChannelType.GameOrderCritical); }
        catch { }
        Begin(t, m);
    }

    private static void Begin(T t, pLatch m)
    {
        var e = t.E;
        var r = t.R;
        var loco = e.Locomotion;

        // Rank is the number of other enemies already on this slot. Side becomes 0 for the first,
        // then +1, -1, +1 … for ranks 1, 2, 3.
        int rank = 0;
        foreach (var x in s_list)
            if (!ReferenceEquals(x, t) && x.Phase >= 0 && x.Slot == m.Slot) rank++;

        t.Phase = 0;
        t.Slot = m.Slot;
        t.From = new Vector3(m.X, m.Y, m.Z);
        t.Start = Time.time;
        t.Side = rank == 0 ? 0 : (rank % 2 == 1 ? 1 : -1);
        CreatureShared.EnsureStandStill(e);
        try
        {
            // Saved here and restored by End, so the enemy's ability setting comes back as it was.
            t.PrevTrigger = e.Abilities.CanTriggerAbilities;
            e.Abilities.CanTriggerAbilities = false;
        }
        catch { }
        if (SNetwork.SNet.IsMaster) CreatureShared.StopNav(t.Nav);

        // Stunned keeps the enemy's own AI from moving it; Step treats any later state other than
        // Stunned or Sleeping as being knocked off.
        try { loco.ChangeState(Enemies.ES_StateEnum.Stunned); }
        catch { }
        try
        {
            var anim = loco.m_animator;
            t.PrevRoot = anim.applyRootMotion;
            anim.applyRootMotion = false;
            // Only a speed above 0.05 is saved, so a paused animator is not restored as frozen.
            if (anim.speed > 0.05f) t.PrevSpeed = anim.speed;
        }
        catch { }

        CreatureShared.Play(e, r.LeapAnim, 1f, 0.08f);
        if (r.LeapSound != 0) { try { e.TryPostSound(r.LeapSound); } catch { } }
        CreatureShared.Say($"#{e.GlobalID} leaps at player slot {m.Slot}");
    }

    /// Where the warden should be when it arrives: behind the victim,
    /// directly or to one side for further wardens on the same player.
    private static Vector3 Spot(T t, Player.PlayerAgent p)
    {
        var f = p.transform.forward;
        f.y = 0f;
        // Falls back to world forward when the player looks almost straight up or down and the
        // flattened vector is near zero.
        if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
        f.Normalize();
        var side = Vector3.Cross(Vector3.up, f);
        // Cross(up, forward) points to the player's right; with BehindDist 0.6 and Side -1 the
        // spot is 0.6 m behind and 0.32 m to the left.
        return p.Position - f * t.R.BehindDist + side * (t.Side * 0.32f);
    }

    private static void Step(T t, float now, bool host)
    {
        var e = t.E;
        var r = t.R;

        var v = CreatureShared.PlayerBySlot(t.Slot);
        if (v == null || !v.Alive)
        {
            // Clients only stop here; they keep the tracker active until the host's end packet
            // arrives.
            if (host) End(t, "victim gone", true);
            return;
        }
        bool victimDown = false;
        try { victimDown = v.Locomotion != null && v.Locomotion.m_currentStateEnum == Player.PlayerLocomotion.PLOC_State.Downed; }
        catch { }
        if (host && victimDown) { End(t, "victim down", true); return; }

        // Recomputed every frame so the enemy keeps following a moving player.
        var target = Spot(t, v);
        if (t.Phase == 0)
        {
            // Leap progress from 0 to 1 over LeapTime (at least 0.05 s); with LeapTime 0.4, 0.2 s
            // after Start the enemy is halfway from From to the spot.
            float p = Mathf.Clamp01((now - t.Start) / Mathf.Max(0.05f, r.LeapTime));
            var pos = Vector3.Lerp(t.From, target, p);
            CreatureShared.MoveEnemy(e, t.Nav, pos, host, ref t.LastY);
            var dir = v.Position - e.Position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
                e.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
            if (p >= 1f)
            {
                t.Phase = 1;
                // The first bite lands after half a TickTime, then once every full TickTime.
                t.NextTick = now + r.TickTime * 0.5f;
                // Health at the moment of latching; damage taken after this is compared against
                // ShakeOffDamage.
                try { t.Hp0 = e.Damage.Health; }
                catch { t.Hp0 = 0f; }
                CreatureShared.Play(e, r.LatchAnim, 1f, 0.1f);
                try
                {
                    var anim = e.Locomotion.m_animator;
                    anim.SetFloat(Enemies.EnemyLocomotion.s_hashForward, 0f);
                    anim.SetFloat(Enemies.EnemyLocomotion.s_hashRight, 0f);
                }
                catch { }
                CreatureShared.Say($"#{e.GlobalID} clings to player slot {t.Slot}");
            }
            return;
        }

        // ---- latched
        CreatureShared.MoveEnemy(e, t.Nav, target, host, ref t.LastY);
        var look = v.Position - e.Position;
        look.y = 0f;
        if (look.sqrMagnitude > 0.01f)
            e.transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
        if (!host) return;   // the host finishes this

        try
        {
            var loco = e.Locomotion;
            // Any state other than Stunned or Sleeping means another system changed the enemy's
            // state during the latch.
            if (loco.CurrentStateEnum != Enemies.ES_StateEnum.Stunned && loco.CurrentStateEnum != Enemies.ES_StateEnum.Sleeping)
            {
                End(t, "knocked off (" + loco.CurrentStateEnum + ")", true);
                return;
            }
        }
        catch { }

        float hp = 0f;
        try { hp = e.Damage.Health; }
        catch { }
        // For example, Hp0 100, ShakeOffDamage 30 and current health 65 means 35 damage, so the
        // enemy is shot off.
        if (t.Hp0 - hp >= r.ShakeOffDamage)
        {
            End(t, $"shot off ({t.Hp0 - hp:F0} damage)", true);
            return;
        }
        // A MaxTime of 0 or less means no time limit; the time is counted from the leap start, so
        // the leap itself is included.
        if (r.MaxTime > 0f && now - t.Start > r.MaxTime) { End(t, "let go", true); return; }

        if (now >= t.NextTick)
        {
            // The next bite is scheduled from now, so a late frame delays the following bites
            // instead of firing them in a burst.
            t.NextTick = now + r.TickTime;
            try
            {
                v.Damage.MeleeDamage(r.TickDamage, e, v.Position + Vector3.up * 0.25f,
                    (v.Position - e.Position).normalized, 0f, 1f, 1f, 1f, 1f, false,
                    default(DamageNoiseLevel), 0u);
            }
            catch (Exception ex) { CreatureShared.Warn("bite: " + ex.Message); }
            if (r.BiteSound != 0) { try { e.TryPostSound(r.BiteSound); } catch { } }
        }
    }

    private static void End(T t, string why, bool send)
    {
        var e = t.E;
        // Returns early for free trackers, so repeated End calls from several paths do nothing.
        if (t.Phase < 0) return;
        // Only the host broadcasts the end; clients that call End locally stay silent.
        if (send && SNetwork.SNet.IsMaster)
        {
            try
            {
                GTFO.API.NetworkAPI.InvokeEvent(NET, new pLatch
                {
                   Enemy = e.GlobalID,
                   Phase = 1,
                   Slot = (byte)Mathf.Max(0, t.Slot)
                }, SNetwork.SNet_ChannelType.GameOrderCritical);
            }
            catch { }
        }

        t.Phase = -1;
        t.Slot = -1;
        // A new leap is blocked for Cooldown seconds from the moment of letting go.
        t.NextAllowed = Time.time + t.R.Cooldown;
        try { e.Abilities.CanTriggerAbilities = t.PrevTrigger; }
        catch { }
        try
        {
            var loco = e.Locomotion;
            var anim = loco.m_animator;
            anim.applyRootMotion = t.PrevRoot;
            // Falls back to normal speed when no usable speed was saved.
            anim.speed = t.PrevSpeed > 0.05f ? t.PrevSpeed : 1f;
            // The enemy goes back to combat only if it is still stunned and not frozen by the
            // light-shy logic, so a state set by another system is left alone.
            if (e.Alive && loco.CurrentStateEnum == Enemies.ES_StateEnum.Stunned && !EnemyLightShy.IsFrozen(e))
            {
                loco.ChangeState(Enemies.ES_StateEnum.InCombat);
                CreatureShared.ResumeNav(t.Nav);
            }
        }
        catch { }
        CreatureShared.Say($"#{e.GlobalID} lets go: {why}");
    }

    // ------------------------------------------------------------- remote

    public static void LateTick()
    {
        // The latched warden shakes when it bites (all sessions, cosmetic).
        foreach (var t in s_list)
        {
            if (t.Phase != 1 || t.E == null || t.Head == null) continue;
            // p counts bite cycles since Start; the cubed positive half of the sine gives one
            // short jerk per TickTime, up to 22 degrees at a quarter cycle.
            float p = (Time.time - t.Start) / Mathf.Max(0.1f, t.R.TickTime);
            float bite = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(p * Mathf.PI * 2f)), 3f);
            // Perlin noise is seeded with the enemy's GlobalID, adding about ±4 degrees of jitter
            // that differs from enemy to enemy.
            float shake = bite * 22f + (Mathf.PerlinNoise(Time.time * 13f, (float)t.E.GlobalID) - 0.5f) * 8f;
            try { t.Head.rotation = Quaternion.AngleAxis(shake, t.E.transform.right) * t.Head.rotation; }
            catch { }
        }
    }

    private static void OnPacket(ulong sender, pLatch m)
    {
        try
        {
            if (SNetwork.SNet.IsMaster) return;
            // Packets are accepted only from the current master; the host ignores them because it
            // already ran the change locally.
            if (!SNetwork.SNet.HasMaster || SNetwork.SNet.Master == null || SNetwork.SNet.Master.Lookup != sender) return;

            T t = null;
            foreach (var x in s_list)
                if (x.E != null && x.E.GlobalID == m.Enemy) { t = x; break; }
            // The enemy must already be tracked in this session through OnSpawn, or the packet is
            // dropped.
            if (t == null) return;

            if (m.Phase == 0)
            {
                // Ending an active latch first restores its saved animator and ability values, so
                // Begin saves clean values again.
                if (t.Phase >= 0) End(t, "restart", false);
                Begin(t, m);
            }
            else End(t, "host", false);
        }
        catch (Exception e) { CreatureShared.Warn("latch packet: " + e.Message); }
    }

    /// <summary>
    /// Network message for one latch change; X, Y and Z give the leap start so clients move from
    /// the same point, and end packets leave them at zero.
    /// </summary>
    public struct pLatch
    {
        public ushort Enemy;

        public byte Phase;   // 0 begin / 1 end

        public byte Slot;

        public float X, Y, Z;
    }

    private class T
    {
        public Enemies.EnemyAgent E;
        public CreatureShared.LatchRule R;
        public UnityEngine.AI.NavMeshAgent Nav;
        public Transform Head;
        public int Phase = -1;   // -1 free / 0 leaping / 1 latched
        public int Slot = -1;
        public int Side;         // which side, for further wardens on the same player
        public Vector3 From;
        /// <summary>
        /// All time fields are in Time.time seconds; LastY is passed by reference to MoveEnemy.
        /// </summary>
        public float Start, NextTick, NextAllowed, NextCheck, Hp0, LastY;
        public bool PrevTrigger = true, PrevRoot = true;
        public float PrevSpeed = 1f;
    }

    /// <summary>
    /// True while this code has set the latch speed modifier below 1.
    /// </summary>
    private static bool s_slowed;
}

/// <summary>
/// Shows a warden intel message when a configured enemy spawns.
///
/// Config: WorldEventAnimControl/EnemySpawnIntel.json beside the plugin. One rule:
///   { "levelLayout": 3228588104,
///     "enemyIDs": [3333021363],
///     "includeHibernate": false,
///     "wardenIntel": "WardenIntel_EnemyAppearance",
///     "cooldown": 5 }
/// `enemyIDs` are enemy persistent ids; a `levelLayout` of 0 matches any level.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Enemies.EnemyAgent), nameof(Enemies.EnemyAgent.Setup))]
internal static class EnemySpawnIntel
{
    /// <summary>
    /// One JSON rule; the property names bind to the camelCase keys because the serializer options
    /// ignore case.
    /// </summary>
    internal class Rule
    {
        public uint LevelLayout { get; set; }

        public List<uint> EnemyIDs { get; set; } = new();

        public bool IncludeHibernate { get; set; } = false;

        public string WardenIntel { get; set; } = "";

        public float Cooldown { get; set; } = 5f;
    }

    private class Config
    {
        public List<Rule> Rules { get; set; } = new();
    }

    /// <summary>
    /// Allows comments and trailing commas in the hand-edited config file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Resolves next to the plugin assembly; with no directory, the path is built relative to the
    /// working directory.
    /// </summary>
    private static string ConfigPath =>
        Path.Combine(Path.GetDirectoryName(typeof(EnemySpawnIntel).Assembly.Location) ?? "",
            "WorldEventAnimControl", "EnemySpawnIntel.json");

    /// <summary>
    /// Replaced as a whole by Reload, and empty when the file is missing or fails to parse, which
    /// makes Run do nothing.
    /// </summary>
    private static List<Rule> s_rules = new();

    /// <summary>
    /// Keyed by intel text, so different rules that show the same text share one cooldown.
    /// </summary>
    private static readonly Dictionary<string, float> s_lastShown = new();

    public static void Reload()
    {
        // Cooldowns reset on reload so edited rules can fire at once.
        s_lastShown.Clear();
        try
        {
            if (!File.Exists(ConfigPath))
            {
                s_rules = new();
                return;
            }

            // A null document or a missing Rules list gives an empty rule list instead of null.
            s_rules = System.Text.Json.JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json)
                ?.Rules ?? new List<Rule>();
            EntryPoint.L.LogInfo($"EnemySpawnIntel: {s_rules.Count} rule(s) loaded");
        }
        catch (Exception e)
        {
            s_rules = new();
            EntryPoint.L.LogError($"EnemySpawnIntel: 설정 읽기 실패 ({ConfigPath}): {e.Message}");
        }
    }

    /// <summary>
    /// Limits the setup errors that get logged to three, so a failing hook does not flood the log
    /// each time an enemy spawns.
    /// </summary>
    private static int s_errLogs;

    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Enemies.EnemyAgent __instance, Enemies.pEnemySpawnData spawnData)
    {
        try { Run(__instance, spawnData); }
        catch (Exception e)
        {
            if (s_errLogs++ < 3) EntryPoint.L.LogError($"EnemySpawnIntel 실패: {e.Message}");
        }
    }

    private static void Run(Enemies.EnemyAgent __instance, Enemies.pEnemySpawnData spawnData)
    {
        if (s_rules.Count == 0 || __instance == null || __instance.EnemyData == null) return;
        // Spawns outside the InLevel state, such as during level setup, are ignored.
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel) return;

        var expedition = RundownManager.ActiveExpedition;
        if (expedition == null) return;
        uint layout = expedition.LevelLayoutData;
        uint enemyID = __instance.EnemyData.persistentID;
        // Hibernating (sleeping) spawns are skipped unless the rule opts in with IncludeHibernate.
        bool isHibernate = spawnData.mode == Agents.AgentMode.Hibernate;

        // Only the first matching rule counts: if its text is on cooldown the method returns
        // without trying later rules.
        foreach (var rule in s_rules)
        {
            if (rule.LevelLayout != 0 && rule.LevelLayout != layout) continue;
            if (!rule.EnemyIDs.Contains(enemyID)) continue;
            if (isHibernate && !rule.IncludeHibernate) continue;

            float now = Time.time;
            if (s_lastShown.TryGetValue(rule.WardenIntel, out float last) && now - last < rule.Cooldown)
                return;
            // The time is stored before the intel is shown, so the cooldown applies even if
            // displaying it throws.
            s_lastShown[rule.WardenIntel] = now;

            WardenObjectiveManager.DisplayWardenIntel(LevelGeneration.LG_LayerType.MainLayer,
                Loc.Make(rule.WardenIntel));
            EntryPoint.L.LogInfo($"EnemySpawnIntel: enemy {enemyID} spawned -> intel");
            return;
        }
    }
}
