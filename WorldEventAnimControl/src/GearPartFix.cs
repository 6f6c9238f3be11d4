/*
 * Reads a JSON rule file and applies each rule to gun-model transforms under the local player's
 * backpack gear and under every player's gear part holders; the rule applies when a transform's
 * name starts with the rule's Model prefix. Applying a rule can hide renderers, offset, rotate and
 * rescale transforms, point the item's left-hand grip at the model's own LeftHand, override
 * thermal material properties and add copies of existing meshes. Every change is recorded in an
 * Inst keyed by the part's native pointer, so Undo can restore it when the file's write time
 * changes. LeftHand offsets are kept in s_hand, filled by Apply, applied by BeforeLeftTarget on
 * each call and removed by Undo or Tick. Tick throttles itself with unscaled-time timers, so it
 * can be called every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gear;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

// Reposition, rescale or hide parts of a gun model, driven by GearPartFix.json in the WorldEventAnimControl folder beside the plugin.
internal static class GearPartFix
{
    /// <summary>
    /// One rule. Model is a case-sensitive name prefix. Hide lists case-insensitive name
    /// substrings. Move, Rotate and ScaleParts are keyed by exact transform name and need at least
    /// three floats. Scale multiplies the part root's scale and is skipped when it is zero or less,
    /// or within 0.0001 of 1. OnlyWith requires a transform with that prefix near the part.
    /// </summary>
    private class Rule { public string Model { get; set; } = ""; public List<string> Hide { get; set; } = new(); public Dictionary<string, float[]> Move { get; set; } = new(); public Dictionary<string, float[]> Rotate { get; set; } = new(); public float Scale { get; set; } = 1f; public string OnlyWith { get; set; } = ""; public Dictionary<string, float[]> ScaleParts { get; set; } = new(); public ThermalDef? Thermal { get; set; } public List<AddDef> Add { get; set; } = new(); }
    /// <summary>
    /// A mesh copy to add. From is an exact name searched across the whole weapon. Parent is an
    /// exact name under the part root. Size, when given with three values, replaces Scale.
    /// </summary>
    private class AddDef { public string From { get; set; } = ""; public string Parent { get; set; } = ""; public float[]? Pos { get; set; } public float[]? Rot { get; set; } public float[]? Size { get; set; } public float[]? Scale { get; set; } }
    /// <summary>
    /// Gradient holds hex colour stops and needs at least two to build a texture. Floats and Colors
    /// are keyed by shader property name; colours take three or four components.
    /// </summary>
    private class ThermalDef { public List<string> Gradient { get; set; } = new(); public Dictionary<string, float> Floats { get; set; } = new(); public Dictionary<string, float[]> Colors { get; set; } = new(); }
    /// <summary>
    /// Enabled defaults to true for a file that omits it; a missing file gives a disabled config
    /// instead.
    /// </summary>
    private class Config { public bool Enabled { get; set; } = true; public bool Dump { get; set; } = true; public List<Rule> Rules { get; set; } = new(); }
    /// <summary>
    /// Gradient textures cached by their joined stop list, so rules with the same stops share one
    /// texture.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> s_heatTex = new();
    /// <summary>
    /// GearPartHolder transforms found on player agents, refreshed every two seconds by Tick and
    /// reused in between.
    /// </summary>
    private static readonly List<Transform> s_holders = new();
    /// <summary>
    /// Per-root backoff: how often the root has been scanned and the earliest time it may be
    /// scanned again.
    /// </summary>
    private static readonly Dictionary<IntPtr, (int Count, float Next)> s_seen = new();
    /// <summary>
    /// Lets the config contain // comments and trailing commas, and match property names in any
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
    private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(GearPartFix).Assembly.Location) ?? "", "WorldEventAnimControl", "GearPartFix.json");
    private static bool s_logScan;
    /// <summary>
    /// Disabled until ReloadIfChanged has read a file.
    /// </summary>
    private static Config s_cfg = new() { Enabled = false };
    /// <summary>
    /// MinValue also means "no file", so a missing file on the first check matches and leaves the
    /// config unchanged.
    /// </summary>
    private static DateTime s_cfgTime = DateTime.MinValue;
    private static float s_nextFind, s_nextCheck, s_nextScan;

    /// <summary>
    /// One rule applied to one part root, holding every original value Undo needs to put the part
    /// back.
    /// </summary>
    private class Inst
    {
        public Transform Root = null!;
        public Rule R = null!;
        /// <summary>
        /// Original local position and rotation, captured only the first time a transform is
        /// touched. This makes offsets apply to the original pose rather than pile up.
        /// </summary>
        public readonly Dictionary<IntPtr, (Transform T, Vector3 P, Quaternion Rot)> Orig = new();
        /// <summary>
        /// Only renderers that were enabled when hidden, so Undo does not switch on ones that were
        /// already off.
        /// </summary>
        public readonly List<Renderer> Off = new();
        public readonly Dictionary<IntPtr, (Transform T, Vector3 S)> OrigS = new();
        public Vector3 OrigScale = Vector3.one;
        /// <summary>
        /// Set only when the grip align was actually repointed; GripOld is the value Undo puts
        /// back.
        /// </summary>
        public ItemEquippable? GripItem;
        public Transform? GripOld;
        /// <summary>
        /// First LeftHand under the part; Tick re-asserts it as the grip align while GripItem is
        /// set.
        /// </summary>
        public Transform? LH;
        /// <summary>
        /// K is the kind of saved value: 0 texture, 1 float, 2 colour. Undo replays the entries in
        /// reverse, so a property saved twice ends at its earliest value.
        /// </summary>
        public readonly List<(Material M, string P, int K, Texture Tex, float F, Color C)> MatOrig = new();
        /// <summary>
        /// Instantiated copies, destroyed by Undo.
        /// </summary>
        public readonly List<GameObject> Added = new();
    }
    /// <summary>
    /// Keyed by the part root's native pointer, so a transform gets at most one rule.
    /// </summary>
    private static readonly Dictionary<IntPtr, Inst> s_inst = new();
    /// <summary>
    /// Model prefixes already dumped, so each model is logged once per config load.
    /// </summary>
    private static readonly HashSet<string> s_dumped = new();

    /// <summary>
    /// Offset state for one LeftHand bone. Off and Rot come from the rule. BaseP and BaseR hold the
    /// last pose written by something else, and LastP and LastR hold what this code wrote. W is the
    /// blend weight, and Frame keeps W to one step per frame.
    /// </summary>
    private class HandFix
    {
        public Transform T = null!;
        public ItemEquippable? Item;
        public Vector3 Off;
        public Quaternion Rot = Quaternion.identity;
        public Vector3 BaseP, LastP;
        public Quaternion BaseR, LastR;
        public bool Has;
        public float W = 1f;
        public int Frame = -1;
    }
    private static readonly Dictionary<IntPtr, HandFix> s_hand = new();

    // Called for the left-hand target bone: offsets it by the configured hand fix, faded out while the item is reloading.
    internal static void BeforeLeftTarget(Transform t)
    {
        if (t == null || s_hand.Count == 0 || !s_hand.TryGetValue(t.Pointer, out var h) || h.T == null)
        {
            return;
        }
        var p = t.localPosition;
        var r = t.localRotation;
        // If the bone is no longer where this code left it, something else wrote it since, so that
        // pose becomes the new base. Otherwise the current pose is this code's own output and
        // would get the offset twice. The tolerances are 1e-6 units (squared 1e-12) and 0.01
        // degrees.
        if (!h.Has || (p - h.LastP).sqrMagnitude > 1e-12f || Quaternion.Angle(r, h.LastR) > 0.01f)
        {
            h.BaseP = p;
            h.BaseR = r;
            h.Has = true;
        }
        // W advances once per frame even when the bone is processed several times in that frame.
        if (h.Frame != Time.frameCount)
        {
            h.Frame = Time.frameCount;
            bool reload = false;
            try { reload = h.Item != null && h.Item.IsReloading; } catch { }
            // Fades over 0.2 s. At 60 fps each step is (1/60)/0.2 ≈ 0.083, so about 12 frames go
            // from 1 to 0. An exception from IsReloading counts as not reloading.
            h.W = Mathf.MoveTowards(h.W, reload ? 0f : 1f, Time.deltaTime / 0.2f);
        }
        // The position offset is scaled by W; the rotation is slerped from identity by W and
        // applied after the base rotation, in local axes.
        t.localPosition = h.BaseP + h.Off * h.W;
        t.localRotation = h.BaseR * Quaternion.Slerp(Quaternion.identity, h.Rot, h.W);
        h.LastP = t.localPosition;
        h.LastR = t.localRotation;
        // Logs only the first three applications; Apply resets the counter when it registers a new
        // hand fix.
        if (s_handLogged < 3)
        {
            s_handLogged++;
            EntryPoint.L.LogInfo($"GEARPARTFIX hand offset live on {h.T.name} of {(h.Item != null ? h.Item.name : "?")}: base {h.BaseP} + {h.Off} x{h.W:F2}");
        }
    }
    private static int s_handLogged;

    /// <summary>
    /// Checks the file's UTC write time at most once a second. On a change it undoes every applied
    /// part and resets all scan state, so the next Tick reapplies the new rules from scratch.
    /// </summary>
    private static void ReloadIfChanged()
    {
        if (Time.unscaledTime < s_nextCheck)
        {
            return;
        }
        s_nextCheck = Time.unscaledTime + 1f;
        try
        {
            DateTime t = File.Exists(ConfigPath) ? File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
            if (t == s_cfgTime)
            {
                return;
            }
            s_cfgTime = t;
            // A missing file, or JSON that reads as null, gives a disabled config. s_cfgTime is
            // set before parsing, so a file that fails to parse keeps the old rules and is not
            // read again until its write time changes.
            s_cfg = t == DateTime.MinValue ? new Config { Enabled = false } : JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false };
            EntryPoint.L.LogInfo($"GEARPARTFIX config: Enabled {s_cfg.Enabled}, {s_cfg.Rules.Count} rules");
            // Undo runs before the records are cleared, so parts are back at their original pose
            // before new rules touch them.
            foreach (var ix in s_inst.Values)
            {
                Undo(ix);
            }
            s_inst.Clear();
            s_dumped.Clear();
            // Zeroed timers make the next Tick rescan every root at once and log the result.
            s_nextScan = 0f;
            s_logScan = true;
            s_seen.Clear();
            s_nextFind = 0f;
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("GEARPARTFIX config: " + ex.Message);
        }
    }

    /// <summary>
    /// Per-call driver: reloads the config, then at most every 0.5 s drops dead records, gathers
    /// roots, scans them on a backoff and re-asserts repointed left-hand grips.
    /// </summary>
    public static void Tick()
    {
        ReloadIfChanged();
        if (!s_cfg.Enabled || s_cfg.Rules == null || s_cfg.Rules.Count == 0)
        {
            return;
        }
        if (Time.unscaledTime < s_nextScan)
        {
            return;
        }
        s_nextScan = Time.unscaledTime + 0.5f;
        try
        {
            // Unity's null check is true for destroyed objects, so records of destroyed parts and
            // bones are dropped here without Undo.
            var dead = new List<IntPtr>();
            foreach (var kv in s_inst)
            {
                if (kv.Value.Root == null)
                {
                    dead.Add(kv.Key);
                }
            }
            foreach (var k in dead)
            {
                s_inst.Remove(k);
            }
            dead.Clear();
            foreach (var kv in s_hand)
            {
                if (kv.Value.T == null)
                {
                    dead.Add(kv.Key);
                }
            }
            foreach (var k in dead)
            {
                s_hand.Remove(k);
            }
            var roots = new List<Transform>();
            // Only the local player's standard and special gear slots are taken from the backpack.
            var bp = PlayerBackpackManager.LocalBackpack;
            if (bp != null)
            {
                foreach (InventorySlot slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial })
                {
                    if (bp.TryGetBackpackItem(slot, out var bi) && bi != null && bi.Instance != null)
                    {
                        roots.Add(bi.Instance.transform);
                    }
                }
            }
            // Gear part holders on every player agent in the level, looked up again every two seconds.
            if (Time.unscaledTime >= s_nextFind)
            {
                s_nextFind = Time.unscaledTime + 2f;
                s_holders.Clear();
                var agents = PlayerManager.PlayerAgentsInLevel;
                if (agents != null)
                {
                    for (int ai = 0; ai < agents.Count; ai++)
                    {
                        var ag = agents[ai];
                        if (ag == null)
                        {
                            continue;
                        }
                        foreach (var h in ag.GetComponentsInChildren<GearPartHolder>(true))
                        {
                            if (h != null)
                            {
                                s_holders.Add(h.transform);
                            }
                        }
                    }
                }
            }
            // Cached holders can be destroyed between refreshes, hence the null check.
            foreach (var h in s_holders)
            {
                if (h != null)
                {
                    roots.Add(h);
                }
            }
            float now = Time.unscaledTime;
            foreach (var root in roots)
            {
                // A root with no entry gets the default (0, 0) and is scanned at once. For
                // example, a root first scanned at t gets (1, t+1), is scanned again at t+1 and
                // gets (2, t+3), and from the third scan on waits 10 s.
                s_seen.TryGetValue(root.Pointer, out var se);
                if (now < se.Next)
                {
                    continue;
                }
                s_seen[root.Pointer] = (se.Count + 1, now + (se.Count == 0 ? 1f : se.Count == 1 ? 2f : 10f));
                Scan(root);
            }
            // Clearing only restarts the backoff; Scan skips parts already recorded, so nothing is
            // applied twice.
            if (s_seen.Count > 256)
            {
                s_seen.Clear();
            }
            if (s_logScan)
            {
                s_logScan = false;
                var names = new List<string>();
                foreach (var rt in roots)
                {
                    names.Add(rt != null ? rt.name : "null");
                }
                EntryPoint.L.LogInfo($"GEARPARTFIX scan after config load: roots {roots.Count} [{string.Join(", ", names)}], parts with a rule now {s_inst.Count}");
            }
            // The grip align may be reassigned elsewhere; this puts the prefab LeftHand back and
            // refreshes the IK grips.
            foreach (var ix in s_inst.Values)
            {
                if (ix.GripItem == null || ix.LH == null)
                {
                    continue;
                }
                var cur = ix.GripItem.m_leftHandGripAlign;
                if (cur != null && cur.Pointer == ix.LH.Pointer)
                {
                    continue;
                }
                ix.GripItem.m_leftHandGripAlign = ix.LH;
                try
                {
                    var pa = PlayerManager.GetLocalPlayerAgent();
                    if (pa != null && pa.FPItemHolder != null)
                    {
                        pa.FPItemHolder.UpdateIKGrips();
                    }
                }
                catch
                {
                }
                EntryPoint.L.LogInfo($"GEARPARTFIX left grip of {ix.GripItem.name} put back on the prefab LeftHand");
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning("GEARPARTFIX scan: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks every transform under the root, including inactive ones, against the rules in file
    /// order. The first rule whose prefix matches and whose OnlyWith test passes is applied.
    /// </summary>
    private static void Scan(Transform root)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t == null)
            {
                continue;
            }
            var name = t.name;
            foreach (var rule in s_cfg.Rules)
            {
                if (string.IsNullOrEmpty(rule.Model) || !name.StartsWith(rule.Model))
                {
                    continue;
                }
                // Already recorded under some rule, so no later rule is tried for it.
                if (s_inst.ContainsKey(t.Pointer))
                {
                    break;
                }
                // A failed OnlyWith moves on to the next rule, so a later rule with the same Model
                // can act as a fallback.
                if (!string.IsNullOrEmpty(rule.OnlyWith) && !SameWeaponHas(t, rule.OnlyWith))
                {
                    continue;
                }
                var ix = new Inst { Root = t, R = rule };
                s_inst[t.Pointer] = ix;
                // HashSet.Add returns false for a model already dumped, and dumps only happen with
                // developer tools on.
                if (s_cfg.Dump && EntryPoint.DevTools && s_dumped.Add(rule.Model))
                {
                    Dump(t, root);
                }
                Apply(ix);
                break;
            }
        }
    }

    /// <summary>
    /// Looks through the subtrees of the parent, grandparent and great-grandparent, which include
    /// the part itself, for a name with the prefix.
    /// </summary>
    private static bool SameWeaponHas(Transform part, string prefix)
    {
        var p = part.parent;
        for (int i = 0; i < 3 && p != null; i++, p = p.parent)
        {
            foreach (var u in p.GetComponentsInChildren<Transform>(true))
            {
                if (u != null && u.name.StartsWith(prefix))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True when any non-empty key occurs in the name, ignoring case; a null list matches nothing.
    /// </summary>
    private static bool NameHit(string name, List<string>? keys)
    {
        if (keys == null)
        {
            return false;
        }
        foreach (var k in keys)
        {
            if (!string.IsNullOrEmpty(k) && name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Order: root scale, then per-transform hide, part scale and move/rotate, then the grip
    /// retarget, thermal overrides and added copies. The counts and notes from each step make one
    /// log line.
    /// </summary>
    private static void Apply(Inst inst)
    {
        var r = inst.R;
        int hiddenC = 0, movedC = 0;
        // OrigScale is captured together with the root's first Orig entry. For example, an
        // original scale of 1 and Scale 1.2 give 1.2, and reapplying still gives 1.2.
        if (r.Scale > 0f && Mathf.Abs(r.Scale - 1f) > 0.0001f)
        {
            var rt = inst.Root;
            if (!inst.Orig.ContainsKey(rt.Pointer))
            {
                inst.Orig[rt.Pointer] = (rt, rt.localPosition, rt.localRotation);
                inst.OrigScale = rt.localScale;
            }
            rt.localScale = inst.OrigScale * r.Scale;
        }
        foreach (var t in inst.Root.GetComponentsInChildren<Transform>(true))
        {
            if (t == null)
            {
                continue;
            }
            var name = t.name;
            // Hides every renderer under a matching transform, descendants included.
            if (NameHit(name, r.Hide))
            {
                foreach (var rd in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (rd != null && rd.enabled)
                    {
                        rd.enabled = false;
                        inst.Off.Add(rd);
                        hiddenC++;
                    }
                }
            }
            if (r.ScaleParts != null)
            {
                foreach (var kv in r.ScaleParts)
                {
                    // Exact name only; arrays with fewer than three values are ignored.
                    if (name == kv.Key && kv.Value != null && kv.Value.Length >= 3)
                    {
                        if (!inst.OrigS.ContainsKey(t.Pointer))
                        {
                            inst.OrigS[t.Pointer] = (t, t.localScale);
                        }
                        // Scaled relative to the part's original local scale.
                        t.localScale = Vector3.Scale(inst.OrigS[t.Pointer].S, new Vector3(kv.Value[0], kv.Value[1], kv.Value[2]));
                        movedC++;
                    }
                }
            }
            // Exact name lookup; the last matching entry wins.
            float[]? mv = null;
            if (r.Move != null)
            {
                foreach (var kv in r.Move)
                {
                    if (name == kv.Key)
                    {
                        mv = kv.Value;
                    }
                }
            }
            float[]? rot = null;
            if (r.Rotate != null)
            {
                foreach (var kv in r.Rotate)
                {
                    if (name == kv.Key)
                    {
                        rot = kv.Value;
                    }
                }
            }
            if (mv == null && rot == null)
            {
                continue;
            }
            // LeftHand is not moved here, because its pose is rewritten elsewhere. It is
            // registered for BeforeLeftTarget instead, which adds the offset on top of whatever
            // pose it finds, replacing any earlier fix for the same bone.
            if (name == "LeftHand")
            {
                ItemEquippable? it = null;
                for (Transform? p = t; p != null && it == null; p = p.parent)
                {
                    it = p.GetComponent<ItemEquippable>();
                }
                s_hand[t.Pointer] = new HandFix
                {
                    T = t,
                    Item = it,
                    Off = mv != null && mv.Length >= 3 ? new Vector3(mv[0], mv[1], mv[2]) : Vector3.zero,
                    Rot = rot != null && rot.Length >= 3 ? Quaternion.Euler(rot[0], rot[1], rot[2]) : Quaternion.identity,
                };
                s_handLogged = 0;
                movedC++;
                continue;
            }
            // Offsets are relative to the first-seen pose. For example, an original of (0, 0.1, 0)
            // with Move [0, 0, 0.02] gives (0, 0.1, 0.02). Rotate is applied after the original
            // rotation, in local axes.
            if (!inst.Orig.ContainsKey(t.Pointer))
            {
                inst.Orig[t.Pointer] = (t, t.localPosition, t.localRotation);
            }
            var o = inst.Orig[t.Pointer];
            t.localPosition = o.P + (mv != null && mv.Length >= 3 ? new Vector3(mv[0], mv[1], mv[2]) : Vector3.zero);
            t.localRotation = o.Rot * (rot != null && rot.Length >= 3 ? Quaternion.Euler(rot[0], rot[1], rot[2]) : Quaternion.identity);
            movedC++;
        }
        // When the rule moves LeftHand, point the item's left-hand grip align at the model's own LeftHand so the grip follows the moved bone.
        var log = "";
        try
        {
            // First LeftHand in depth-first order, the part root included.
            Transform? prefabLH = null;
            foreach (var t in inst.Root.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name == "LeftHand")
                {
                    prefabLH = t;
                    break;
                }
            }
            ItemEquippable? item = null;
            GearPartHolder? holder = null;
            // Walks up from the part root itself until both the nearest ItemEquippable and the
            // nearest GearPartHolder are found, or the top is reached.
            for (Transform? p = inst.Root; p != null && (item == null || holder == null); p = p.parent)
            {
                if (item == null)
                {
                    item = p.GetComponent<ItemEquippable>();
                }
                if (holder == null)
                {
                    holder = p.GetComponent<GearPartHolder>();
                }
            }
            inst.LH = prefabLH;
            if (holder != null)
            {
                log += $" holder.m_aLeftHand='{(holder.m_aLeftHand != null ? holder.m_aLeftHand.name : "null")}'";
            }
            // Only a Move entry keyed exactly "LeftHand" triggers the retarget; Rotate alone does
            // not.
            if (item != null && prefabLH != null && r.Move != null && r.Move.ContainsKey("LeftHand"))
            {
                var old = item.m_leftHandGripAlign;
                log += $" item.m_leftHandGripAlign was '{(old != null ? old.name : "null")}'";
                if (old == null || old.Pointer != prefabLH.Pointer)
                {
                    inst.GripItem = item;
                    inst.GripOld = old;
                    item.m_leftHandGripAlign = prefabLH;
                    log += " -> now the prefab LeftHand";
                    // Failures while refreshing the IK grips are ignored; Tick repeats the check
                    // on later scans.
                    try
                    {
                        var agent = PlayerManager.GetLocalPlayerAgent();
                        if (agent != null && agent.FPItemHolder != null)
                        {
                            agent.FPItemHolder.UpdateIKGrips();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            if (item != null)
            {
                log += $" | grip anim '{item.m_leftHandGripAnim}'";
            }
        }
        catch (Exception ex)
        {
            log += " (grip: " + ex.Message + ")";
        }
        var thermalLog = "";
        // Thermal and add steps catch their own exceptions and append them to the log, so one
        // failing does not skip the other.
        if (r.Thermal != null)
        {
            try
            {
                thermalLog = ApplyThermal(inst, r.Thermal);
            }
            catch (Exception ex)
            {
                thermalLog = " | thermal: " + ex.Message;
            }
        }
        // Copies of existing meshes, added after the grip fix.
        if (r.Add != null && r.Add.Count > 0)
        {
            try
            {
                thermalLog += AddCopies(inst, r.Add);
            }
            catch (Exception ex)
            {
                thermalLog += " | add: " + ex.Message;
            }
        }
        EntryPoint.L.LogInfo($"GEARPARTFIX {inst.Root.name}: hid {hiddenC} renderers, moved {movedC} transforms |{log}{thermalLog}");
    }

    // Sets the heat gradient texture (_HeatTex), floats and colours on the part's thermal materials, remembering the old values and logging the current ones.
    private static string ApplyThermal(Inst inst, ThermalDef th)
    {
        // A gradient texture is built only from two or more stops.
        Texture2D? tex = th.Gradient != null && th.Gradient.Count >= 2 ? HeatTexture(th.Gradient) : null;
        int count = 0;
        var log = new StringBuilder();
        foreach (var sr in inst.Root.GetComponentsInChildren<Renderer>(true))
        {
            if (sr == null)
            {
                continue;
            }
            bool isHeat = false;
            // Checks sharedMaterials first, because reading .materials gives the renderer its own
            // material instances; renderers without a heat material are left alone.
            foreach (var mm in sr.sharedMaterials)
            {
                if (mm != null && mm.HasProperty("_HeatTex"))
                {
                    isHeat = true;
                }
            }
            if (!isHeat)
            {
                continue;
            }
            // These are per-renderer instances, so the changes stay on this renderer.
            foreach (var mat in sr.materials)
            {
                if (mat == null || !mat.HasProperty("_HeatTex"))
                {
                    continue;
                }
                count++;
                var oldTex = mat.GetTexture("_HeatTex");
                log.Append($" | thermal '{sr.name}' mat '{mat.name}' shader '{(mat.shader != null ? mat.shader.name : "?")}' heat '{(oldTex != null ? oldTex.name : "-")}'");
                // log the current values so a config author can see what to change
                foreach (var p in new[] { "_ScreenIntensity", "_AmbientColorFactor", "_AlbedoColorFactor", "_AmbientTemp", "_BackgroundTemp", "_HeatFalloff", "_FogFalloff", "_OcclusionHeat", "_BodyOcclusionHeat", "_ShadowEnemyHeat", "_Zoom" })
                {
                    if (mat.HasProperty(p))
                    {
                        log.Append($" {p}={mat.GetFloat(p):0.###}");
                    }
                }
                foreach (var p in new[] { "_ReticuleColorA", "_ReticuleColorB", "_ReticuleColorC" })
                {
                    if (mat.HasProperty(p))
                    {
                        var c = mat.GetColor(p);
                        log.Append($" {p}=({c.r:0.##},{c.g:0.##},{c.b:0.##})");
                    }
                }
                if (tex != null)
                {
                    // Unused tuple fields hold placeholders; only the field matching K is read
                    // back.
                    inst.MatOrig.Add((mat, "_HeatTex", 0, oldTex, 0f, default));
                    mat.SetTexture("_HeatTex", tex);
                }
                if (th.Floats != null)
                {
                    foreach (var kv in th.Floats)
                    {
                        if (mat.HasProperty(kv.Key))
                        {
                            inst.MatOrig.Add((mat, kv.Key, 1, null!, mat.GetFloat(kv.Key), default));
                            mat.SetFloat(kv.Key, kv.Value);
                        }
                    }
                }
                if (th.Colors != null)
                {
                    foreach (var kv in th.Colors)
                    {
                        if (kv.Value != null && kv.Value.Length >= 3 && mat.HasProperty(kv.Key))
                        {
                            inst.MatOrig.Add((mat, kv.Key, 2, null!, 0f, mat.GetColor(kv.Key)));
                            // Alpha defaults to 1 when only three components are given.
                            mat.SetColor(kv.Key, new Color(kv.Value[0], kv.Value[1], kv.Value[2], kv.Value.Length >= 4 ? kv.Value[3] : 1f));
                        }
                    }
                }
            }
        }
        return $" | thermal materials {count}{(tex != null ? $", gradient {th.Gradient!.Count} stops" : "")}{log}";
    }

    /// <summary>
    /// Three-float array to vector, or the default when the array is null or shorter than three.
    /// </summary>
    private static Vector3 V(float[]? a, Vector3 d) => a == null || a.Length < 3 ? d : new Vector3(a[0], a[1], a[2]);

    /// <summary>
    /// Instantiates each AddDef source under the part and positions it so the mesh centre lands at
    /// Pos, returning a log fragment.
    /// </summary>
    private static string AddCopies(Inst inst, List<AddDef> adds)
    {
        Transform parentRoot = inst.Root;
        // Climbs to the nearest ancestor with a GearPartHolder; with none, the search scope ends
        // up at the topmost ancestor.
        for (Transform? p = inst.Root; p != null; p = p.parent)
        {
            parentRoot = p;
            if (p.GetComponent<GearPartHolder>() != null)
            {
                break;                                    // the whole weapon
            }
        }
        var sb = new StringBuilder();
        int n = 0;
        foreach (var a in adds)
        {
            if (a == null || string.IsNullOrEmpty(a.From))
            {
                continue;
            }
            Transform? src = null;
            Transform? nameHit = null;
            foreach (var t in parentRoot.GetComponentsInChildren<Transform>(true))
            {
                // Only an exact name match is taken, preferring one with a MeshFilter, with the
                // first name match as the fallback. Copies carry the BridetiaAdd_ prefix and are
                // never used as a source.
                if (t == null || t.name != a.From || t.name.StartsWith("BridetiaAdd_"))
                {
                    continue;
                }
                nameHit ??= t;
                if (t.GetComponent<MeshFilter>() != null)
                {
                    src = t;
                    break;
                }
            }
            src ??= nameHit;
            if (src == null)
            {
                sb.Append($" | add '{a.From}': not found in {parentRoot.name}");
                continue;
            }
            // An unknown or empty Parent falls back to the part root.
            Transform into = inst.Root;
            if (!string.IsNullOrEmpty(a.Parent))
            {
                foreach (var t in inst.Root.GetComponentsInChildren<Transform>(true))
                {
                    if (t != null && t.name == a.Parent)
                    {
                        into = t;
                        break;
                    }
                }
            }
            // With worldPositionStays false the copy keeps the source's local values, which are
            // overwritten below.
            var go = UnityEngine.Object.Instantiate(src.gameObject, into, false);
            go.name = "BridetiaAdd_" + a.From;
            var tr = go.transform;
            var q = Quaternion.Euler(V(a.Rot, Vector3.zero));
            tr.localRotation = q;
            // Size is the mesh's size in the parent's own units: scale it so that the mesh, not only the copy, comes out that big. Otherwise Scale is used as is.
            var mf = go.GetComponent<MeshFilter>();
            // Without a mesh, a unit box centred at the origin is used, so Size becomes the scale
            // itself.
            Bounds b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            var os = V(a.Scale, Vector3.one);
            // For example, mesh bounds 0.2 along x with Size 0.05 give scale 0.25. Axes with a
            // near-zero extent keep 1.
            if (a.Size != null && a.Size.Length >= 3)
            {
                os = new Vector3(b.size.x > 0.00001f ? a.Size[0] / b.size.x : 1f,
                    b.size.y > 0.00001f ? a.Size[1] / b.size.y : 1f,
                    b.size.z > 0.00001f ? a.Size[2] / b.size.z : 1f);
            }
            tr.localScale = os;
            // Pos is where the mesh's centre ends up, in the parent's units
            tr.localPosition = V(a.Pos, Vector3.zero) - q * Vector3.Scale(b.center, os);
            // For example, mesh centre (0, 0.1, 0), scale 0.5, no rotation and Pos (0, 0, 0) give
            // a local position of (0, -0.05, 0). The copy is recorded so Undo destroys it.
            inst.Added.Add(go);
            n++;
            sb.Append($" | add '{a.From}' (from {(src.parent != null ? src.parent.name : null)}) under {into.name}: scale ({os.x:0.###},{os.y:0.###},{os.z:0.###}) mesh {(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "-")} size ({b.size.x:0.###},{b.size.y:0.###},{b.size.z:0.###})");
        }
        return $" | added {n}{sb}";
    }

    /// <summary>
    /// Builds a 256×4 texture whose x axis runs evenly through the stops. With three stops, i = 128
    /// gives t ≈ 1.004, k = 1, blending almost entirely stop 1. i = 255 gives t = 2, with k clamped
    /// to 1 and factor 1, so exactly the last stop. HideAndDontSave keeps the cached texture out of
    /// scene unloads and saving.
    /// </summary>
    private static Texture2D HeatTexture(List<string> stops)
    {
        var key = string.Join("|", stops);
        if (s_heatTex.TryGetValue(key, out var tex) && tex != null)
        {
            return tex;
        }
        var cols = new List<Color>();
        foreach (var s in stops!)
        {
            cols.Add(Hex(s));
        }
        var tx = new Texture2D(256, 4, TextureFormat.RGBA32, false, false);
        tx.name = "BridetiaHeatGradient";
        tx.wrapMode = TextureWrapMode.Clamp;
        tx.filterMode = FilterMode.Bilinear;
        tx.hideFlags = HideFlags.HideAndDontSave;
        for (int i = 0; i < 256; i++)
        {
            float t = i / 255f * (cols.Count - 1);
            int k = Mathf.Min((int)t, cols.Count - 2);
            var c = Color.Lerp(cols[k], cols[k + 1], t - k);
            for (int y = 0; y < 4; y++)
            {
                tx.SetPixel(i, y, c);
            }
        }
        tx.Apply(false, false);
        s_heatTex[key] = tx;
        return tx;
    }

    private static Color Hex(string s)
    {
        s = (s ?? "").Trim().TrimStart('#');
        float C(int i) => Convert.ToInt32(s.Substring(i, 2), 16) / 255f;
        // Only the first six hex digits are read, and fewer give magenta. A non-hex digit throws
        // in Convert, which ApplyThermal's caller catches.
        return s.Length < 6 ? Color.magenta : new Color(C(0), C(2), C(4), 1f);
    }

    /// <summary>
    /// Reverses everything Apply recorded and empties the record, so the part can be scanned
    /// afresh.
    /// </summary>
    private static void Undo(Inst inst)
    {
        // Restore the left-hand targets first, while the part is still there.
        if (inst.Root != null)
        {
            foreach (var t in inst.Root.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && s_hand.TryGetValue(t.Pointer, out var h))
                {
                    if (h.Has)
                    {
                        t.localPosition = h.BaseP;
                        t.localRotation = h.BaseR;
                    }
                    s_hand.Remove(t.Pointer);
                }
            }
        }
        foreach (var rd in inst.Off)
        {
            if (rd != null)
            {
                rd.enabled = true;
            }
        }
        foreach (var o in inst.OrigS.Values)
        {
            if (o.T != null)
            {
                o.T.localScale = o.S;
            }
        }
        inst.OrigS.Clear();
        // This also restores the root's position and rotation, saved alongside OrigScale.
        foreach (var o in inst.Orig.Values)
        {
            if (o.T != null)
            {
                o.T.localPosition = o.P;
                o.T.localRotation = o.Rot;
            }
        }
        // Uses the same test as Apply, so OrigScale is only written back when it was captured.
        if (inst.Root != null && inst.R != null && inst.R.Scale > 0f && Mathf.Abs(inst.R.Scale - 1f) > 0.0001f)
        {
            inst.Root.localScale = inst.OrigScale;
        }
        if (inst.GripItem != null)
        {
            try
            {
                inst.GripItem.m_leftHandGripAlign = inst.GripOld;
            }
            catch
            {
            }
            inst.GripItem = null;
        }
        // Reverse order, so a property saved twice ends at its earliest value.
        for (int i = inst.MatOrig.Count - 1; i >= 0; i--)
        {
            var m = inst.MatOrig[i];
            if (m.M == null)
            {
                continue;
            }
            try
            {
                if (m.K == 0)
                {
                    m.M.SetTexture(m.P, m.Tex);
                }
                else if (m.K == 1)
                {
                    m.M.SetFloat(m.P, m.F);
                }
                else
                {
                    m.M.SetColor(m.P, m.C);
                }
            }
            catch
            {
            }
        }
        inst.MatOrig.Clear();
        // Destroy takes effect at the end of the frame.
        foreach (var g in inst.Added)
        {
            if (g != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(g);
                }
                catch
                {
                }
            }
        }
        inst.Added.Clear();
        inst.Off.Clear();
        inst.Orig.Clear();
    }

    /// <summary>
    /// Logs the part's subtree down to depth 8 with local transforms and renderer info. It then
    /// lists the children of each ancestor up to the scan root, stopping at the first ancestor that
    /// has more than one child.
    /// </summary>
    private static void Dump(Transform part, Transform root)
    {
        var sb = new StringBuilder();
        void Walk(Transform t, int depth)
        {
            var mf = t.GetComponent<MeshFilter>();
            var rd = t.GetComponent<Renderer>();
            string ri = "";
            if (rd != null)
            {
                ri = $" | {rd.GetIl2CppType().Name} on={rd.enabled} mesh={(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "-")} size={rd.bounds.size.x:F3},{rd.bounds.size.y:F3},{rd.bounds.size.z:F3}";
            }
            sb.Append($"{new string(' ', depth * 2)}{t.name} p({t.localPosition.x:F3},{t.localPosition.y:F3},{t.localPosition.z:F3}) r({t.localEulerAngles.x:F0},{t.localEulerAngles.y:F0},{t.localEulerAngles.z:F0}) s({t.localScale.x:F2},{t.localScale.y:F2},{t.localScale.z:F2}){ri}\n");
            if (depth < 8)
            {
                for (int i = 0; i < t.childCount; i++)
                {
                    Walk(t.GetChild(i), depth + 1);
                }
            }
        }
        sb.Append($"GEARPARTFIX dump '{part.name}' under '{root.name}' (local pos / rot / scale; mesh = renderer, mesh name, bounds size):\n");
        Walk(part, 0);
        for (Transform? up = part.parent; up != null && up != root.parent; up = up.parent)
        {
            var sibs = new List<string>();
            for (int i = 0; i < up.childCount; i++)
            {
                sibs.Add(up.GetChild(i).name);
            }
            sb.Append($"  parent '{up.name}' children: {string.Join(", ", sibs)}\n");
            if (sibs.Count > 1)
            {
                break;
            }
        }
        EntryPoint.L.LogInfo(sb.ToString().TrimEnd());
    }
}
