/*
 * Console-style diagnostics and experiments on enemies, animators, physics, quality settings,
 * rendering and transforms, each reached by a command that takes the split argument array (a[1] is
 * the subcommand or first value) and returns text. Engine settings are read and written through
 * internal calls resolved by name. State kept in statics links calls: s_cullOrig lets "anim cull
 * restore" undo earlier cull changes, KillRate only configures what KillTick does once it is
 * called every frame, and MovedStart takes the snapshot that MovedEnd consumes and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

internal static partial class PerfExp
{
    private const string JU = "Unity.Jobs.LowLevel.Unsafe.JobsUtility::";
    /// <summary>
    /// Joined with a getter or setter name to form the internal-call name, e.g. QS +
    /// "get_skinWeights".
    /// </summary>
    private const string QS = "UnityEngine.QualitySettings::";

    /// <summary>
    /// Any exception from resolution becomes IntPtr.Zero, so callers cannot tell a resolution
    /// failure from a zero result.
    /// </summary>
    private static nint ICall(string name)
    {
        try { return IL2CPP.il2cpp_resolve_icall(name); } catch { return IntPtr.Zero; }
    }

    /// <summary>
    /// Counts occurrences: the first time a key is seen it is stored as 1, and each later time adds
    /// 1.
    /// </summary>
    private static void Inc(Dictionary<string, int> d, string k) => d[k] = d.TryGetValue(k, out var c) ? c + 1 : 1;

    /// <summary>
    /// Highest counts first, e.g. {Normal:3, AlwaysAnimate:5} gives "AlwaysAnimatex5 Normalx3".
    /// </summary>
    private static string Hist(Dictionary<string, int> d) =>
        string.Join(" ", d.OrderByDescending(k => k.Value).Select(k => $"{k.Key}x{k.Value}"));

    /// <summary>
    /// Invariant culture, so "0.5" parses the same under any system locale; bad input throws to the
    /// calling command.
    /// </summary>
    private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Collects every loaded EnemyAgent and all animators beneath it, inactive children included;
    /// with no recognised subcommand it falls through to the summary report.
    /// </summary>
    public static string Anim(string[] a)
    {
        var all = UnityEngine.Object.FindObjectsOfType<EnemyAgent>();
        var anims = new List<Animator>();
        int enemies = 0;
        foreach (var e in all)
        {
            if (e == null) continue;
            enemies++;
            foreach (var an in e.GetComponentsInChildren<Animator>(true))
                if (an != null) anims.Add(an);
        }

        // "anim cull <mode>|restore": set the culling mode of every enemy animator.
        // The original mode is remembered per animator so restore can put it back.
        if (a.Length > 2 && a[1] == "cull")
        {
            int n = 0;
            foreach (var an in anims)
            {
                // Only the first mode seen is stored, so repeated cull commands still restore the
                // pre-change mode; an animator first met by "restore" simply keeps its current
                // mode.
                if (!s_cullOrig.ContainsKey(an.Pointer)) s_cullOrig[an.Pointer] = an.cullingMode;
                // A mode other than "restore" must be the numeric AnimatorCullingMode value;
                // non-numeric text makes int.Parse throw.
                an.cullingMode = a[2] == "restore" ? s_cullOrig[an.Pointer] : (AnimatorCullingMode)int.Parse(a[2]);
                n++;
            }
            return $"cull {a[2]} on {n} animators of {enemies} enemies";
        }
        if (a.Length > 2 && a[1] == "en")
        {
            // Any value other than "1" disables the animators.
            bool on = a[2] == "1";
            int n = 0;
            foreach (var an in anims) { an.enabled = on; n++; }
            return $"enabled {on} on {n} animators of {enemies} enemies";
        }

        int enabled = 0, applyRootMotion = 0, hier = 0;
        var cullH = new Dictionary<string, int>();
        var updH = new Dictionary<string, int>();
        foreach (var an in anims)
        {
            Inc(cullH, an.cullingMode.ToString());
            Inc(updH, an.updateMode.ToString());
            if (an.enabled) enabled++;
            if (an.applyRootMotion) applyRootMotion++;
            // A failing hasTransformHierarchy read is ignored and leaves that animator out of the
            // hierarchy count.
            try { if (an.hasTransformHierarchy) hier++; } catch { }
        }

        // How much hierarchy wide work the engine is paying per enemy.
        long transforms = 0, renderers = 0, rendEnabled = 0, rendVisible = 0, skinned = 0, skinVisible = 0;
        // Skinned renderers that keep updating while offscreen.
        long skinUnseenUpdate = 0;
        long colliders = 0, collEnabled = 0, rigids = 0, kinematic = 0;
        var skinQ = new Dictionary<string, int>();
        int visibleEnemies = 0;
        int movingCullers = 0;
        foreach (var e in all)
        {
            if (e == null) continue;
            // Includes the enemy's own transform and inactive descendants.
            transforms += e.GetComponentsInChildren<Transform>(true).Length;
            bool anyVisible = false;
            foreach (var r in e.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                renderers++;
                // Read once and reused below for the skinned visible count.
                bool vis = r.isVisible;
                if (vis) { rendVisible++; anyVisible = true; }
                if (r.enabled) rendEnabled++;
                // TryCast yields null for renderers that are not skinned, which skips the skinned
                // tallies.
                var sm = r.TryCast<SkinnedMeshRenderer>();
                if (sm != null)
                {
                    skinned++;
                    if (vis) skinVisible++;
                    if (sm.updateWhenOffscreen) skinUnseenUpdate++;
                    Inc(skinQ, sm.quality.ToString());
                }
            }
            // An enemy counts as visible when any one of its renderers is visible.
            if (anyVisible) visibleEnemies++;
            foreach (var c in e.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                colliders++;
                // Active means enabled and on a GameObject active in the hierarchy, so an enabled
                // collider under an inactive parent is not counted.
                if (c.enabled && c.gameObject.activeInHierarchy) collEnabled++;
            }
            foreach (var rb in e.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null) continue;
                rigids++;
                if (rb.isKinematic) kinematic++;
            }
            try { if (e.MovingCuller != null) movingCullers++; } catch { }
        }

        // The per-enemy transform figure uses integer division, guarded for zero enemies; e.g.
        // 1200 transforms over 7 enemies shows 171.
        return $"enemies {enemies} (with a visible renderer {visibleEnemies}, moving cullers {movingCullers}) animators {anims.Count} enabled {enabled} rootMotion {applyRootMotion} hierarchy {hier} | cull {Hist(cullH)} | update {Hist(updH)} " +
               $"| transforms {transforms} ({(enemies > 0 ? transforms / enemies : 0)}/enemy) | renderers {renderers} enabled {rendEnabled} visible {rendVisible} " +
               $"| skinned {skinned} visible {skinVisible} updateWhenOffscreen {skinUnseenUpdate} quality {Hist(skinQ)} | colliders {colliders} active {collEnabled} rigidbodies {rigids} kinematic {kinematic} " +
               $"| skinWeights {GetInt(QS + "get_skinWeights", -999)}";
    }

    /// <summary>
    /// Both settings can be changed in one call; changes happen before the report, so the returned
    /// line shows the new values. A value other than "1" turns the setting off.
    /// </summary>
    public static string Phys(string[] a)
    {
        // "phys sync 0|1" and "phys sim 0|1": the two auto settings.
        if (a.Length > 2 && a[1] == "sync") SetBool("UnityEngine.Physics::set_autoSyncTransforms", a[2] == "1");
        if (a.Length > 2 && a[1] == "sim") SetBool("UnityEngine.Physics::set_autoSimulation", a[2] == "1");

        return $"autoSyncTransforms {GetBool("UnityEngine.Physics::get_autoSyncTransforms")} autoSimulation {GetBool("UnityEngine.Physics::get_autoSimulation")} " +
               $"fixedDt {Time.fixedDeltaTime:0.####} maxDt {Time.maximumDeltaTime:0.###} timeScale {Time.timeScale:0.##} " +
               $"solver {GetInt("UnityEngine.Physics::get_defaultSolverIterations", -999)}/{GetInt("UnityEngine.Physics::get_defaultSolverVelocityIterations", -999)} " +
               $"reuseCollisionCallbacks {GetBool("UnityEngine.Physics::get_reuseCollisionCallbacks")}";
    }

    public static string Quality(string[] a)
    {
        // Setters run before the report is built; bad numbers throw from int.Parse or F before
        // anything is set.
        if (a.Length > 2 && a[1] == "skin") SetInt(QS + "set_skinWeights", int.Parse(a[2]));
        if (a.Length > 2 && a[1] == "lod") SetFloat(QS + "set_lodBias", F(a[2]));
        if (a.Length > 2 && a[1] == "queued") SetInt(QS + "set_maxQueuedFrames", int.Parse(a[2]));

        return $"level {QualitySettings.GetQualityLevel()} skinWeights {GetInt(QS + "get_skinWeights", -999)} " +
               $"lodBias {GetFloat(QS + "get_lodBias"):0.##} maxLOD {GetInt(QS + "get_maximumLODLevel", -999)} " +
               $"pixelLights {GetInt(QS + "get_pixelLightCount", -999)} " +
               $"shadows {GetInt(QS + "get_shadows", -999)} shadowRes {GetInt(QS + "get_shadowResolution", -999)} cascades {GetInt(QS + "get_shadowCascades", -999)} " +
               $"particleRaycastBudget {GetInt(QS + "get_particleRaycastBudget", -999)} softParticles {GetBool(QS + "get_softParticles")} " +
               $"aniso {GetInt(QS + "get_anisotropicFiltering", -999)} aa {GetInt(QS + "get_antiAliasing", -999)} " +
               $"texLimit {GetInt(QS + "get_masterTextureLimit", -999)} maxQueuedFrames {GetInt(QS + "get_maxQueuedFrames", -999)} vsync {GetInt(QS + "get_vSyncCount", -999)} " +
               $"asyncUploadTimeSlice {GetInt(QS + "get_asyncUploadTimeSlice", -999)} reflProbes {GetBool(QS + "get_realtimeReflectionProbes")} " +
               $"target {Application.targetFrameRate}";
    }

    // Every enemy registered in a course node of the current floor, each listed once.
    internal static List<EnemyAgent> AllEnemies()
    {
        // Deduplicated by native pointer, so an enemy listed in more than one course node appears
        // once.
        var list = new List<EnemyAgent>();
        var seen = new HashSet<nint>();
        try
        {
            var floor = LevelGeneration.Builder.CurrentFloor;
            if (floor == null) return list;
            foreach (var zone in floor.allZones)
            {
                if (zone == null || zone.m_courseNodes == null) continue;
                foreach (var node in zone.m_courseNodes)
                {
                    var de = node?.m_enemiesInNode;
                    if (de == null) continue;
                    for (int i = 0; i < de.Count; i++)
                    {
                        var e = de[i];
                        if (e != null && seen.Add(e.Pointer)) list.Add(e);
                    }
                }
            }
        }
        catch { }
        // An exception while walking zones returns whatever was collected up to that point.
        return list;
    }

    /// <summary>
    /// s_killAcc holds fractional kills owed between frames; s_killListAt is the Time.time of the
    /// next target-list rebuild, starting at 0 so the first qualifying tick rebuilds.
    /// </summary>
    static float s_killRate, s_killAcc, s_killListAt;
    static float s_killRadius = 45f;
    static int s_killed;

    // Original culling mode per animator, so "anim cull restore" can put it back.
    static readonly Dictionary<nint, AnimatorCullingMode> s_cullOrig = new();

    // "killrate 0 to stop", or "killrate <per second> [radius]".
    public static string KillRate(string[] a)
    {
        // Setting a rate resets the owed amount; the radius keeps its previous value when not
        // given.
        if (a.Length > 1)
        {
            s_killRate = F(a[1]);
            if (a.Length > 2) s_killRadius = F(a[2]);
            s_killAcc = 0;
            if (s_killRate <= 0) s_killList.Clear();
        }
        return $"rate {s_killRate:0.##}/s radius {s_killRadius:0.#} m, killed so far {s_killed}";
    }

    // Aggressive enemies within the radius, nearest first. Rebuilt at most twice a second;
    // entries that are dead by the time they are popped get skipped.
    static readonly List<EnemyAgent> s_killList = new();

    public static void KillTick()
    {
        if (s_killRate <= 0) return;
        // At 2 kills per second and 60 fps each frame adds about 0.033, so one kill is spent
        // roughly every 30 frames; the early return keeps the fraction.
        s_killAcc += s_killRate * Time.deltaTime;
        if (s_killAcc < 1f) return;
        PlayerAgent player = null;
        try { player = PlayerManager.GetLocalPlayerAgent(); } catch { }
        if (player == null) return;
        var pp = player.Position;

        // The list is rebuilt at most every 0.5 s and only on ticks that have at least one kill to
        // spend.
        if (Time.time >= s_killListAt)
        {
            s_killListAt = Time.time + 0.5f;
            s_killList.Clear();
            foreach (var e in AllEnemies())
            {
                try
                {
                    // Only living enemies whose AI is in AgentMode.Agressive qualify; an exception
                    // on any one enemy skips just that enemy.
                    if (!e.Alive || e.AI == null || e.AI.Mode != AgentMode.Agressive) continue;
                    var d = e.Position - pp;
                    // Squared distances avoid a square root; the default 45 m radius compares
                    // against 2025.
                    if (d.sqrMagnitude < s_killRadius * s_killRadius) s_killList.Add(e);
                }
                catch { }
            }
            // Distances are taken from the player position at rebuild time, so the order can drift
            // until the next rebuild.
            s_killList.Sort((x, y) =>
            {
                var dx = x.Position - pp;
                var dy = y.Position - pp;
                return dx.sqrMagnitude.CompareTo(dy.sqrMagnitude);
            });
        }
        // Whole units are spent and the fraction kept, e.g. 2.3 owed gives two kills and leaves
        // 0.3.
        while (s_killAcc >= 1f)
        {
            s_killAcc -= 1f;
            // With no targets the debt is dropped so kills do not bank up and fire in a burst
            // later.
            if (s_killList.Count == 0) { s_killAcc = 0; return; }
            var e = s_killList[0];
            s_killList.RemoveAt(0);
            try
            {
                // The unit was already subtracted, so a dead entry still uses up one owed kill.
                if (e == null || !e.Alive) continue;
                var dmg = e.Damage;
                // Defaults to limb 0 when the enemy has no damage limbs or reading them fails.
                int limb = 0;
                try
                {
                    var limbs = dmg.DamageLimbs;
                    if (limbs != null && limbs.Length > 0)
                        limb = limbs[UnityEngine.Random.Range(0, limbs.Length)].m_limbID;
                }
                catch { }
                var dir = (e.Position - pp).normalized;
                // Damage is sized from HealthMax, e.g. HealthMax 100 gives 250, applied from the
                // player toward the enemy at one unit above its position.
                dmg.BulletDamage(dmg.HealthMax * 2f + 50f, player, e.Position + Vector3.up, dir, -dir, false, limb, 1f, 1f, 0);
                // Counts BulletDamage calls that did not throw, not confirmed deaths.
                s_killed++;
            }
            catch { }
        }
    }

    /// <summary>
    /// Arguments are an optional row limit (default 15) and an optional case-insensitive path
    /// filter.
    /// </summary>
    public static List<string> TopTris(string[] a)
    {
        int top = a.Length > 1 ? int.Parse(a[1]) : 15;
        string filter = a.Length > 2 ? a[2] : null;
        var rows = new List<(long tris, string path, int subs)>();
        long total = 0;
        int count = 0;
        foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            // Only renderers that are enabled and currently visible to some camera are counted.
            if (r == null || !r.enabled || !r.isVisible) continue;
            Mesh m = null;
            var mf = r.GetComponent<MeshFilter>();
            if (mf != null) m = mf.sharedMesh;
            // Renderers without a MeshFilter mesh fall back to a skinned mesh; others are skipped.
            if (m == null)
            {
                var sm = r.TryCast<SkinnedMeshRenderer>();
                if (sm != null) m = sm.sharedMesh;
            }
            if (m == null) continue;
            long tris = 0;
            int subs = m.subMeshCount;
            // Index count divided by three per submesh, e.g. submeshes with 300 and 90 indices
            // give 130.
            for (int s = 0; s < subs; s++) tris += m.GetIndexCount(s) / 3;
            string path = r.name;
            var tr = r.transform.parent;
            // The path shows at most three ancestors above the renderer.
            for (int depth = 0; depth < 3 && tr != null; depth++, tr = tr.parent)
                path = tr.name + "/" + path;
            if (filter != null && path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // The total and the count cover every renderer passing the filter, not just the rows
            // shown.
            total += tris;
            count++;
            rows.Add((tris, path + (r.forceRenderingOff ? " [forced off]" : "") + $" cast={r.shadowCastingMode} mats={r.sharedMaterials.Length}", subs));
        }
        var result = new List<string> { $"TOPTRIS {count} visible renderers{(filter != null ? " matching '" + filter + "'" : "")}, {total} triangles in all" };
        // Rows are sorted by triangle count before the limit is applied.
        foreach (var row in rows.OrderByDescending(x => x.tris).Take(top))
            result.Add($"TOPTRIS {row.tris,9} {row.path}");
        return result;
    }

    // Which transforms change between movedstart and movedend.
    static Transform[] s_movedAll;

    /// <summary>
    /// Clears hasChanged on every transform so that, on a later frame, MovedEnd can read which ones
    /// the engine has marked as changed since then.
    /// </summary>
    public static string MovedStart()
    {
        var all = UnityEngine.Object.FindObjectsOfType<Transform>();
        var list = new List<Transform>(all.Length);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null) continue;
            try { t.hasChanged = false; list.Add(t); } catch { }
        }
        s_movedAll = list.ToArray();
        // The frame number lets the interval be compared with the frame MovedEnd reports.
        return $"transforms {s_movedAll.Length} (frame {Time.frameCount})";
    }

    public static List<string> MovedEnd(string[] a)
    {
        // Arguments are the maximum hierarchies listed (default 30) and sample movers per
        // hierarchy (default 8).
        int showMax = a.Length > 1 ? int.Parse(a[1]) : 30;
        int samples = a.Length > 2 ? int.Parse(a[2]) : 8;
        var res = new List<string>();
        if (s_movedAll == null) { res.Add("MOVED run movedstart first"); return res; }
        // Per root hierarchy: how many transforms under it changed, of how many.
        var groups = new Dictionary<nint, (string name, int hierCount, int changed, List<string> sample, int movers)>();
        int anyChanged = 0;
        int movers = 0;
        foreach (var t in s_movedAll)
        {
            if (t == null) continue;
            try
            {
                if (!t.hasChanged) continue;
                anyChanged++;
                var root = t.root;
                var key = root.Pointer;
                // The tuple is a value copy, so the updates below only take effect through the
                // write-back to groups[key].
                if (!groups.TryGetValue(key, out var g)) g = (root.name, root.hierarchyCount, 0, new List<string>(), 0);
                g.changed++;
                // A mover is a changed transform whose parent did not change, so one moving object
                // shows up as one line instead of all of its children.
                var p = t.parent;
                // A changed root transform has no parent and always counts as a mover.
                if (p == null || !p.hasChanged)
                {
                    movers++;
                    g.movers++;
                    if (g.sample.Count < samples)
                    {
                        string path = t.name;
                        var par = p;
                        // The path starts at the parent and shows at most five ancestors.
                        for (int depth = 0; depth < 5 && par != null; depth++, par = par.parent)
                            path = par.name + "/" + path;
                        // What this object renders with, because a mover that is really a hidden
                        // shadow caster looks identical to visible scenery in a transform dump.
                        int below = 0, rends = 0, rendOn = 0;
                        try
                        {
                            // Minus one leaves out the transform itself.
                            below = t.GetComponentsInChildren<Transform>(true).Length - 1;
                            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                            {
                                if (r == null) continue;
                                rends++;
                                if (r.enabled && r.gameObject.activeInHierarchy) rendOn++;
                            }
                        }
                        catch { }
                        var pos = t.position;
                        g.sample.Add($"{path} (+{below} below, renderers on {rendOn}/{rends}, at {pos.x:F0},{pos.y:F0},{pos.z:F0})");
                    }
                }
                groups[key] = g;
            }
            catch { }
        }
        // The snapshot is single-use; another MovedEnd needs a fresh MovedStart.
        s_movedAll = null;
        res.Add($"MOVED {anyChanged} transforms changed, {movers} topmost movers, in {groups.Count} hierarchies (frame {Time.frameCount})");
        // Hierarchies are listed by total size, not by how many transforms changed.
        foreach (var g in groups.OrderByDescending(k => k.Value.hierCount).Take(showMax))
            res.Add($"MOVED root '{g.Value.name}' hierarchy {g.Value.hierCount}: changed {g.Value.changed}, movers {g.Value.movers}: " + string.Join(" | ", g.Value.sample));
        return res;
    }

    // Shows, and with an argument sets, whether the Unity logger is enabled.
    public static string ULog(string[] a)
    {
        try
        {
            // Errors are returned as text instead of reaching the caller.
            var l = Debug.unityLogger;
            if (a.Length > 1) l.logEnabled = a[1] == "1";
            return $"unityLogger.logEnabled {l.logEnabled} filter {l.filterLogType}";
        }
        catch (Exception ex) { return "ulog: " + ex.Message; }
    }
}
