using System;
using System.IO;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace WorldEventAnimControl;

// Make bullets knock enemies back / into hit reactions.

// Trigger: Dam_EnemyDamageBase.ReceiveBulletDamage(pBulletDamageData data), which
// carries gearCategoryId. data.source is the agent that fired. When the category is
// missing, the shooter's wielded gun is read instead. On a hit we look up the first
// rule whose GearCategoryID or ArchetypeIDs match that gun, then apply its effect:
//   Mode "Heavy"/"Light" : enemy.Locomotion.Hitreact.ActivateState(
//                          ES_HitreactType.*Heavy/*Light, direction away from shooter)
//   Mode "Knockdown"     : enemy.Locomotion.ChangeState(ES_StateEnum.Knockdown)
// A hit reaction only plays if the hit reaction state's CanHitreact allows it.
// Mode "None" just pushes without any reaction.
//
// PushDistance is an extra positional shove over PushTime seconds, pushed away from
// the shooter. On the nav mesh it moves through the NavMeshAgent; elsewhere it moves
// the transform directly and stops on any wall in the way.
//
// ExcludeEnemyIDs lists enemy data ids that the rule must NOT affect.
// Empty = affect everything; add ids to spare, for example, the Big Walker so it
// no longer falls on any hit.
//
// Hitreact cooldown: re-activating a hit reaction before the previous animation
// finishes can glitch the enemy, so HitsPerHitreact makes the hit reaction fire
// only every Nth qualifying hit (counted per enemy, resets after HitCountReset
// seconds of no hits). The push still applies on every hit.
//
// Multiplayer: runs only where SNetwork.SNet.IsMaster, so enemies are moved from
// one place only. Same config file, reload-on-change poll.
internal static class Knockback
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    private class Rule
    {
        public string Name { get; set; } = "";
        public uint GearCategoryID { get; set; }                 // match the gun
        public List<uint> ArchetypeIDs { get; set; } = new();    // or match the gun archetype
        public string Mode { get; set; } = "Heavy";              // Heavy / Light / Knockdown / None
        public float Chance { get; set; } = 1f;                  // 0..1
        public float MaxRange { get; set; }                      // 0 = no limit
        public bool IgnoreBigEnemies { get; set; }
        public float PushDistance { get; set; } = 1.5f;          // extra shove, metres
        public float PushTime { get; set; } = 0.25f;             // seconds
        public List<uint> ExcludeEnemyIDs { get; set; } = new(); // never affect these enemy data ids
        public int HitsPerHitreact { get; set; } = 1;            // hit reaction on every Nth qualifying hit
        public float HitCountReset { get; set; } = 3f;           // seconds without hits before the count restarts
    }

    private class Config
    {
        public bool Enabled { get; set; } = true;
        public bool Log { get; set; } = true;
        public List<Rule> Rules { get; set; } = new();
    }

    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(Knockback).Assembly.Location) ?? "", "WorldEventAnimControl", "Knockback.json");

    /// <summary>
    /// Disabled until the first successful reload.
    /// </summary>
    private static Config s_cfg = new() { Enabled = false };
    private static DateTime s_time = DateTime.MinValue;
    private static float s_next = 0f;
    private static int s_logged = 0, s_unmatched = 0;

    // Timed pushes, moved in Tick.
    private class Push
    {
        public Enemies.EnemyAgent E;
        public NavMeshAgent Nav;
        public Vector3 Dir;
        public float Left, Speed;
    }
    private static readonly List<Push> s_push = new();

    // Dedupe: a burst of bullets into the same enemy the same frame is one reaction.
    private static readonly Dictionary<nint, int> s_lastFrame = new();
    // Hit counters for HitsPerHitreact: pointer -> (hits since last reaction, last hit time).
    private static readonly Dictionary<nint, (int hits, float time)> s_hitCount = new();
    // Cached NavMeshAgent per enemy so the push does not GetComponent every hit.
    private static readonly Dictionary<nint, NavMeshAgent> s_nav = new();

    private static void Reload()
    {
        // Polls the file at most once per second of unscaled time, so it still runs while time is
        // scaled down.
        if (Time.unscaledTime < s_next) return;
        s_next = Time.unscaledTime + 1f;
        try
        {
            DateTime t = File.Exists(ConfigPath) ? File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
            if (t == s_time) return;
            s_time = t;
            // A missing file or a JSON "null" gives a disabled config. s_time is already set, so a
            // file that fails to parse keeps the previous config until the file is written again.
            s_cfg = t == DateTime.MinValue ? new Config { Enabled = false } : JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false };
            // Each reload restarts both log budgets.
            s_logged = 0;
            s_unmatched = 0;
            EntryPoint.L.LogInfo($"KNOCKBACK config: Enabled {s_cfg.Enabled}, {s_cfg.Rules.Count} rules");
        }
        catch (Exception e) { EntryPoint.L.LogWarning("KNOCKBACK config: " + e.Message); }
    }

    // The gun that fired, as data.gearCategoryId and its archetype.
    private static void WieldedGear(Agents.Agent src, out uint cat, out uint arch, out string gun)
    {
        cat = 0; arch = 0; gun = "?";
        try
        {
            // Non-player sources such as sentries cast to null and are reported as "nothing
            // wielded".
            var pa = src.TryCast<Player.PlayerAgent>();
            ItemEquippable w = pa != null && pa.Inventory != null ? pa.Inventory.WieldedItem : null;
            if (w == null) { gun = "nothing wielded"; return; }
            gun = w.name;
            // Separate try blocks, so a failed archetype read still lets the category be read.
            try { if (w.ArchetypeData != null) arch = w.ArchetypeData.persistentID; } catch { }
            try
            {
                var ids = w.GearIDRange;
                if (ids != null) cat = ids.GetCompID(Gear.eGearComponent.GearCategoryData);
            }
            catch { }
        }
        catch (Exception e) { gun = "error " + e.Message; }
    }

    public static void OnBulletDamage(Dam_EnemyDamageBase dam, pBulletDamageData data)
    {
        try
        {
            // Checked before Reload so that clients never touch the file.
            if (!SNet.IsMaster) return;             // one machine drives enemy motion
            Reload();
            if (!s_cfg.Enabled || s_cfg.Rules == null || s_cfg.Rules.Count == 0) return;

            // Who fired.
            Agents.Agent src = null;
            data.source.TryGet(out src);

            uint cat = data.gearCategoryId;
            uint arch = 0;
            string gun = "sentry/other";
            // A gear category of 0 counts as missing. The archetype is only read in that case, so
            // ArchetypeIDs can only match hits that carry no category.
            if (cat == 0 && src != null) WieldedGear(src, out cat, out arch, out gun);

            Rule rule = null;
            // The first matching rule wins, so order in the file matters. A GearCategoryID of 0
            // never matches by category.
            foreach (var r in s_cfg.Rules)
                if ((r.GearCategoryID != 0 && r.GearCategoryID == cat) ||
                    (arch != 0 && r.ArchetypeIDs != null && r.ArchetypeIDs.Contains(arch))) { rule = r; break; }

            if (rule == null)
            {
                // Log the first few non-matching hits so you can read the right ids off
                // the log ("KNOCKBACK no rule for this gun: category X, archetype Y").
                if (s_cfg.Log && s_unmatched++ < 5)
                    EntryPoint.L.LogInfo($"KNOCKBACK no rule for this gun: category {cat}, archetype {arch} ({gun})");
                return;
            }

            var enemy = dam != null ? dam.Owner : null;
            if (enemy == null || !enemy.Alive) return;
            if (rule.ExcludeEnemyIDs != null && rule.ExcludeEnemyIDs.Contains(enemy.EnemyDataID)) return;

            int frame = Time.frameCount;
            // Keyed by native pointer and checked before the Chance roll, so each enemy gets at
            // most one roll and one push per frame.
            if (s_lastFrame.TryGetValue(enemy.Pointer, out int last) && last == frame) return;
            s_lastFrame[enemy.Pointer] = frame;

            if (rule.Chance < 1f && UnityEngine.Random.value > rule.Chance) return;

            // Direction away from the shooter (XZ).
            Vector3 shooter = src != null ? src.Position : enemy.Position - data.direction.Value * 5f;
            if (rule.MaxRange > 0f && (enemy.Position - shooter).magnitude > rule.MaxRange) return;
            Vector3 dir = enemy.Position - shooter;
            dir.y = 0f;
            // When the shooter is level with the enemy in XZ, the bullet's own direction is used
            // so a zero vector is never normalized.
            if (dir.sqrMagnitude < 0.0001f) { dir = data.direction.Value; dir.y = 0f; }
            dir.Normalize();

            string result = "";

            // Hit reaction every Nth qualifying hit (cooldown). The push (below) still
            // applies on every hit.
            bool doReaction = true;
            if (rule.HitsPerHitreact > 1)
            {
                // A missing entry reads as (0 hits, time 0). With HitsPerHitreact 3, hits 1 and 2
                // only push, hit 3 reacts and the count restarts.
                s_hitCount.TryGetValue(enemy.Pointer, out var hc);
                if (Time.time - hc.time > rule.HitCountReset) hc.hits = 0;
                hc.hits++;
                hc.time = Time.time;
                doReaction = hc.hits >= rule.HitsPerHitreact;
                if (doReaction) hc.hits = 0;
                s_hitCount[enemy.Pointer] = hc;
                if (!doReaction) result = $"hit {hc.hits}/{rule.HitsPerHitreact} (no hit reaction yet)";
            }

            var loco = enemy.Locomotion;
            if (loco != null && doReaction)
            {
                if (rule.Mode == "Knockdown")
                {
                    if (loco.Knockdown != null) { loco.ChangeState(Enemies.ES_StateEnum.Knockdown); result = "knockdown"; }
                    else result = "no knockdown state";
                }
                else if (rule.Mode == "Heavy" || rule.Mode == "Light")
                {
                    // Mode is compared case-sensitively. Any other value, including "None", skips
                    // the reaction and leaves only the push.
                    ES_HitreactType t = rule.Mode == "Heavy" ? ES_HitreactType.Heavy : ES_HitreactType.Light;
                    var hr = loco.Hitreact;
                    if (hr != null && hr.CanHitreact(t, true))
                    {
                        hr.ActivateState(t, ES_Hitreact.GetDirection(enemy.transform, dir), true, src, enemy.Position, DamageNoiseLevel.None);
                        result = rule.Mode.ToLowerInvariant() + " hitreact";
                    }
                    else result = "hitreact refused (state " + loco.CurrentStateEnum + ")";
                }
            }

            // Movement push, timed so the enemy walks away a fixed distance.
            if (rule.PushDistance > 0f && rule.PushTime > 0f)
            {
                // A cached null, meaning no agent was found, is looked up again on every hit.
                if (!s_nav.TryGetValue(enemy.Pointer, out NavMeshAgent nav) || nav == null)
                {
                    nav = enemy.GetComponentInChildren<NavMeshAgent>(true);
                    s_nav[enemy.Pointer] = nav;
                }
                s_push.Add(new Push
                {
                    E = enemy,
                    Nav = nav,
                    Dir = dir,
                    Left = rule.PushTime,
                    Speed = rule.PushDistance / rule.PushTime,
                });
                result += $" + push {rule.PushDistance} m";
            }

            if (s_cfg.Log && s_logged++ < 40)
                EntryPoint.L.LogInfo($"KNOCKBACK {rule.Name} (cat {cat} arch {arch} {gun}) t={Time.time:F2} -> {enemy.name} id {enemy.EnemyDataID} at {enemy.Position} dist {(enemy.Position - shooter).magnitude:F1}: {result}");
        }
        catch (Exception e)
        {
            // This shares the 40-line budget and logs even when Log is off.
            if (s_logged++ < 40)
                EntryPoint.L.LogWarning("KNOCKBACK: " + e.Message);
        }
    }

    // Runs once per frame, from KnockbackTicker.Update on the main thread.
    public static void Tick()
    {
        if (s_push.Count == 0) return;

        float dt = Time.deltaTime;
        // Iterates backwards so that RemoveAt(i) does not skip the next entry.
        for (int i = s_push.Count - 1; i >= 0; i--)
        {
            var p = s_push[i];
            try
            {
                // Left drops below zero after the final step, so the entry is removed on the
                // following tick.
                if (p.E == null || !p.E.Alive || p.Left <= 0f) { s_push.RemoveAt(i); continue; }

                // The last frame only moves for the time left, so the total is exactly
                // PushDistance. With PushDistance 1.5 and PushTime 0.25, Speed is 6 m/s; at dt 0.1
                // the steps are 0.6, 0.6 and 0.3, which adds up to 1.5 m.
                float step = Mathf.Min(p.Left, dt) * p.Speed;
                p.Left -= dt;
                Vector3 d = p.Dir * step;

                if (p.Nav != null && p.Nav.enabled && p.Nav.isOnNavMesh)
                {
                    p.Nav.Move(d);
                }
                else
                {
                    // Off the nav mesh (climbable, hive wall...): raycast along the line of
                    // travel and stop at any wall, then move the transform directly.
                    if (Physics.Raycast(p.E.Position + Vector3.up * 0.6f, p.Dir, step + 0.4f, LayerManager.MASK_EXPLOSION_BLOCKERS))
                    {
                        s_push.RemoveAt(i);
                        continue;
                    }
                    p.E.transform.position += d;
                }
            }
            catch { s_push.RemoveAt(i); }
        }

        // Keep the caches from growing across a long session.
        if (s_lastFrame.Count > 512) s_lastFrame.Clear();
        if (s_hitCount.Count > 512) s_hitCount.Clear();
        if (s_nav.Count > 512) s_nav.Clear();
    }
}

// Damage postfix with no return value, so nothing downstream can be suppressed.
[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveBulletDamage))]
internal static class KnockbackPatch
{
    /// <summary>
    /// A postfix runs after the damage was applied, which is why OnBulletDamage checks Alive.
    /// </summary>
    private static void Postfix(Dam_EnemyDamageBase __instance, pBulletDamageData data)
    {
        Knockback.OnBulletDamage(__instance, data);
    }
}

// A MonoBehaviour just to get per-frame Update calls. Harmless, since Tick does
// nothing when idle.
internal class KnockbackTicker : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop builds managed wrappers for the native object through this pointer
    /// constructor.
    /// </summary>
    public KnockbackTicker(IntPtr ptr) : base(ptr) { }
    private void Update()
    {
        long _t = Prof.Now();
        Knockback.Tick();
        Prof.Add("Knockback", _t);
    }
}
