using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Core.Logging.Interpolation;
using Enemies;
using GTFO.API;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace WorldEventAnimControl;

/// <summary>
/// Animated blood drawn over chosen enemies. A rule names enemy IDs, the asset holding the blood prefab, and
/// the body renderer to overlay. The layer is a clone of that renderer carrying the prefab's mesh and a copy
/// of the prefab's material, with the rule's values laid over it.
///
/// Tumours (mesh renderers whose material starts with the rule's TumourMaterial) get the holder's skins
/// swapped in when the holder has any, otherwise an own-mesh layer child with a copy of the body layer's
/// material. Tumours may appear after spawn, so those are looked for on later ticks for up to 2 s.
/// </summary>
internal static class EnemyBlood
{
    private sealed class Rule
    {
        public string Name { get; set; } = "";
        public List<uint> EnemyIDs { get; set; } = new();
        public string Holder { get; set; } = "Assets/Bridetia/Enemies/TankBlood/Bridetia_TankBlood.prefab";
        public string Renderer { get; set; } = "g_tank";
        /// <summary>
        /// Negative values keep the prefab material's own value; zero is applied as zero.
        /// </summary>
        public float Cover { get; set; } = -1f;
        public float Opacity { get; set; } = -1f;
        public float Scale { get; set; } = -1f;
        public float Runs { get; set; } = -1f;
        public float Dots { get; set; } = -1f;
        public float Arms { get; set; } = -1f;
        public float Top { get; set; } = -1f;
        public float[] Thin { get; set; }
        public float[] Thick { get; set; }
        public bool RandomPattern { get; set; } = true;
        public string TumourMaterial { get; set; } = "Egg_LocalSpace";
        public string TumourSkins { get; set; } = "EggBlood"; // holder renderers whose name starts with this supply the tumour skins; "" gives own-mesh layers instead
        public float TumourCover { get; set; } = -1f;
        public float TumourScale { get; set; } = -1f;
        public float[] TumourTint { get; set; }
    }

    private sealed class Config
    {
        public bool Enabled { get; set; } = true;
        public bool Log { get; set; } = true;
        public List<Rule> Rules { get; set; } = new();
    }

    /// <summary>The layer renderer over one of the body's renderers.</summary>
    private sealed class Layer
    {
        public Renderer Src, Over;
    }

    private const string OVER_NAME = "g_bridetia_blood";
    private const string SKIN_TAG = " wblood";
    private static readonly List<Pending> s_pending = new();
    /// <summary>An enemy whose tumours were not found at spawn, retried on later ticks.</summary>
    private sealed class Pending
    {
        public EnemyAgent E;
        public Rule R;
        public Material Mat;
        public float Next;
        public int Tries;
    }
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(EnemyBlood).Assembly.Location) ?? "", "WorldEventAnimControl", "EnemyBlood.json");
    private static Config s_cfg = new() { Enabled = false };
    private static DateTime s_time = DateTime.MinValue;
    private static readonly List<Layer> s_layers = new();
    private static int s_logs;

    /// <summary>Skinned material copies per (tumour material, skin) pair, reset with the layers.</summary>
    private static readonly Dictionary<string, Material> s_skinMats = new();
    private static bool s_dumped;

    private static void Reload()
    {
        try
        {
            // A missing file reads as DateTime.MinValue, the same as the starting stamp, so with
            // no file the config stays disabled and nothing is parsed.
            var t = File.Exists(ConfigPath) ? File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
            if (t == s_time)
                return;
            // The stamp is taken before parsing, so a file that fails to parse is not read again
            // until it is written again.
            s_time = t;
            s_cfg = t == DateTime.MinValue
                ? new Config { Enabled = false }
                : JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false };
            // Resetting the shared log counter lets the capped warnings show again for the new
            // rules.
            s_logs = 0;
            EntryPoint.L.LogInfo($"ENEMYBLOOD config: Enabled {s_cfg.Enabled}, {s_cfg.Rules.Count} rule(s)");
        }
        catch (Exception ex)
        {
            s_cfg = new Config { Enabled = false };
            EntryPoint.L.LogWarning($"ENEMYBLOOD config: {ex.Message}");
        }
    }

    public static void Clear()
    {
        s_layers.Clear();
        s_pending.Clear();
        s_skinMats.Clear();
        s_dumped = false; // the next level's first failure dumps its body too
    }

    public static void OnSpawn(EnemyAgent e)
    {
        Reload();
        if (!s_cfg.Enabled || s_cfg.Rules == null)
            return;
        Rule rule = null;
        // The first rule listing the enemy's ID wins; later rules naming it are ignored.
        foreach (var r in s_cfg.Rules)
            if (r.EnemyIDs != null && r.EnemyIDs.Contains(e.EnemyDataID))
            {
                rule = r;
                break;
            }
        if (rule == null)
            return;
        var prefab = GTFO.API.AssetAPI.GetLoadedAsset(rule.Holder)?.TryCast<GameObject>();
        var srcBody = prefab != null ? prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        if (srcBody == null || srcBody.sharedMesh == null || srcBody.sharedMaterial == null)
        {
            // The counter is shared with the info logs, so these warnings stop once five messages
            // of any kind have been counted.
            if (s_logs++ < 5)
                EntryPoint.L.LogWarning($"ENEMYBLOOD {rule.Name}: holder '{rule.Holder}' not found in the bundles (bridetia_enemyfx missing?)");
            return;
        }
        SkinnedMeshRenderer body = null;
        var already = false;
        // All renderers are scanned before deciding, so an enemy that already has a layer clone is
        // never layered twice, whichever order its renderers come in.
        foreach (var r in e.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (r == null)
                continue;
            if (r.name == OVER_NAME)
                already = true;
            else if (r.name == rule.Renderer && body == null)
                body = r;
        }
        if (already)
            return;
        if (body == null)
        {
            if (s_logs++ < 5)
                EntryPoint.L.LogWarning($"ENEMYBLOOD {rule.Name}: enemy {e.EnemyDataID} has no renderer '{rule.Renderer}'");
            return;
        }
        var bodyMesh = body.sharedMesh != null ? body.sharedMesh.vertexCount : -1;
        // The clone sits under the same parent and keeps the body's bones, so the holder mesh
        // swapped in below deforms with the enemy; its bone indices are read against the body's
        // bone list.
        var o = UnityEngine.Object.Instantiate(body.gameObject, body.transform.parent);
        o.name = OVER_NAME;
        var r2 = o.GetComponent<SkinnedMeshRenderer>();
        var mat = new Material(srcBody.sharedMaterial);
        if (rule.Cover >= 0f)
            mat.SetFloat("_Cover", rule.Cover);
        if (rule.Opacity >= 0f)
            mat.SetFloat("_Opacity", rule.Opacity);
        if (rule.Scale >= 0f)
            mat.SetFloat("_Scale", rule.Scale);
        if (rule.Runs >= 0f)
            mat.SetFloat("_Runs", rule.Runs);
        if (rule.Dots >= 0f)
            mat.SetFloat("_Dots", rule.Dots);
        if (rule.Arms >= 0f)
            mat.SetFloat("_Arms", rule.Arms);
        if (rule.Top >= 0f)
            mat.SetFloat("_Top", rule.Top);
        // Arrays shorter than three are ignored; alpha is always 1.
        if (rule.Thin != null && rule.Thin.Length >= 3)
            mat.SetColor("_Thin", new Color(rule.Thin[0], rule.Thin[1], rule.Thin[2], 1f));
        if (rule.Thick != null && rule.Thick.Length >= 3)
            mat.SetColor("_Thick", new Color(rule.Thick[0], rule.Thick[1], rule.Thick[2], 1f));
        if (rule.RandomPattern)
            mat.SetVector("_Seed", new Vector4(UnityEngine.Random.value * 7f, UnityEngine.Random.value * 7f, UnityEngine.Random.value * 7f, 0f));
        r2.sharedMesh = srcBody.sharedMesh;
        r2.sharedMaterial = mat;
        r2.shadowCastingMode = ShadowCastingMode.Off;
        r2.receiveShadows = false;
        // The layer starts with the body's visibility; LateTick keeps it in step afterwards.
        r2.enabled = body.enabled;
        s_layers.Add(new Layer { Src = body, Over = r2 });
        if (s_cfg.Log && s_logs++ < 30)
            EntryPoint.L.LogInfo($"ENEMYBLOOD {rule.Name}: layer on enemy {e.EnemyDataID} '{body.name}' (body mesh {bodyMesh} verts, layer mesh {srcBody.sharedMesh.vertexCount} verts, bones {(r2.bones != null ? r2.bones.Length : -1)}, shader {mat.shader?.name}), {s_layers.Count} layer(s)");

        if (string.IsNullOrEmpty(rule.TumourMaterial))
            return;
        if (Tumours(e, rule, mat) == 0)
            s_pending.Add(new Pending { E = e, R = rule, Mat = mat, Next = Time.time + 0.1f }); // tumours not up yet
    }

    /// <summary>
    /// The materials of the holder's renderers whose name starts with the rule's TumourSkins.
    /// </summary>
    private static List<Material> SkinPairs(Rule rule)
    {
        var pairs = new List<Material>();
        if (string.IsNullOrEmpty(rule.TumourSkins))
            return pairs;
        var holder = GTFO.API.AssetAPI.GetLoadedAsset(rule.Holder)?.TryCast<GameObject>();
        if (holder == null)
            return pairs;
        foreach (var r in holder.GetComponentsInChildren<MeshRenderer>(true))
            if (r != null && r.name.StartsWith(rule.TumourSkins, StringComparison.OrdinalIgnoreCase) && r.sharedMaterial != null)
                pairs.Add(r.sharedMaterial);
        return pairs;
    }

    /// <summary>
    /// Puts a randomly picked skin's _MainTex/_MainTex_B on each tumour material: instanced materials are
    /// edited in place, shared ones are swapped for a cached copy per (material, skin) pair. Returns the
    /// count found (skinned or not).
    /// </summary>
    private static int TumourSkins(EnemyAgent e, Rule rule, List<Material> pairs)
    {
        int n = 0, found = 0;
        foreach (var r in e.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r == null)
                continue;
            var m = r.sharedMaterial;
            if (m == null || m.name == null || !m.name.StartsWith(rule.TumourMaterial, StringComparison.OrdinalIgnoreCase))
                continue;
            found++;
            // The tag marks a material already skinned, so later calls count it but leave it
            // alone.
            if (m.name.EndsWith(SKIN_TAG, StringComparison.Ordinal))
                continue;
            // The int overload excludes the upper bound, and the caller only gets here with at
            // least one pair.
            var pi = UnityEngine.Random.Range(0, pairs.Count);
            // an instanced material belongs to this renderer alone, so it is edited in place
            if (m.name.Contains("(Instance)"))
            {
                var a = pairs[pi].GetTexture("_MainTex");
                var b = pairs[pi].GetTexture("_MainTex_B");
                if (a != null && m.HasProperty("_MainTex"))
                    m.SetTexture("_MainTex", a);
                if (b != null && m.HasProperty("_MainTex_B"))
                    m.SetTexture("_MainTex_B", b);
                m.name += SKIN_TAG;
                n++;
                continue;
            }
            // Keyed by the shared material's instance ID and skin index, so tumours sharing a
            // material and drawing the same skin share one copy.
            var key = m.GetInstanceID() + ":" + pi;
            // A destroyed copy compares equal to null in Unity, so it is rebuilt rather than
            // reused.
            if (!s_skinMats.TryGetValue(key, out var copy) || copy == null)
            {
                copy = new Material(m) { name = m.name + SKIN_TAG };
                var a = pairs[pi].GetTexture("_MainTex");
                var b = pairs[pi].GetTexture("_MainTex_B");
                if (a != null && copy.HasProperty("_MainTex"))
                    copy.SetTexture("_MainTex", a);
                if (b != null && copy.HasProperty("_MainTex_B"))
                    copy.SetTexture("_MainTex_B", b);
                s_skinMats[key] = copy;
                if (s_cfg.Log && s_logs++ < 30)
                    EntryPoint.L.LogInfo($"ENEMYBLOOD {rule.Name}: tumour material '{m.name}' (shader {m.shader?.name}) -> copy with skin {pi} (A {(a != null ? a.name : "none")}, B {(b != null ? b.name : "none")}; has _MainTex {copy.HasProperty("_MainTex")}, _MainTex_B {copy.HasProperty("_MainTex_B")})");
            }
            r.sharedMaterial = copy;
            n++;
        }
        if (n > 0 && s_cfg.Log && s_logs++ < 30)
            EntryPoint.L.LogInfo($"ENEMYBLOOD {rule.Name}: bloodied {n} tumour(s) of enemy {e.EnemyDataID} ({found} found)");
        // Returning found rather than n keeps already-skinned tumours from sending the enemy back
        // to pending.
        return found;
    }

    /// <summary>
    /// One-off dump of the body's renderers, so the right names can be put in the rules. Once per level.
    /// </summary>
    private static void DumpRenderers(EnemyAgent e)
    {
        if (s_dumped)
            return;
        // The flag is set before the dump, so a dump that throws is not retried.
        s_dumped = true;
        try
        {
            // At most 40 renderers are logged.
            var left = 40;
            foreach (var r in e.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                    continue;
                if (left-- <= 0)
                    break;
                var m = r.sharedMaterial;
                EntryPoint.L.LogInfo($"ENEMYBLOOD   renderer '{r.name}' ({r.GetIl2CppType().Name}) under '{(r.transform.parent != null ? r.transform.parent.name : "-")}': material '{(m != null ? m.name : "null")}', shader '{(m != null && m.shader != null ? m.shader.name : "-")}', enabled {r.enabled}");
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning($"ENEMYBLOOD renderer dump: {ex.Message}");
        }
    }

    /// <summary>
    /// Tumours whose renderer's material starts with the rule's TumourMaterial get skins from the holder when
    /// it has any; otherwise each gets a child renderer with its OWN mesh and a copy of the body layer's
    /// material, and the tint is applied to its own material. Returns the count found (layered or not).
    /// </summary>
    private static int Tumours(EnemyAgent e, Rule rule, Material bodyMat)
    {
        var pairs = SkinPairs(rule);
        if (pairs.Count > 0)
            return TumourSkins(e, rule, pairs);
        int n = 0, found = 0;
        foreach (var r in e.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Skips the layer children this method creates, so a layer is never layered.
            if (r == null || r.name == OVER_NAME)
                continue;
            var m = r.sharedMaterial;
            if (m == null || m.name == null || !m.name.StartsWith(rule.TumourMaterial, StringComparison.OrdinalIgnoreCase))
                continue;
            found++;
            // A tumour that already has a layer child is counted but not layered again.
            if (r.transform.Find(OVER_NAME) != null)
                continue;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
                continue;
            // Copying the object layer keeps the overlay on the same cameras and culling as its
            // tumour.
            var go = new GameObject(OVER_NAME) { layer = r.gameObject.layer };
            // Not keeping world position leaves the child at the tumour's own origin, so the
            // shared mesh lies exactly over it.
            go.transform.SetParent(r.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            var mat = new Material(bodyMat);
            mat.SetFloat("_ObjPos", 1f);
            mat.SetFloat("_Arms", 0f);
            // With a body cover of 0.5, the tumour layer gets 0.56.
            mat.SetFloat("_Cover", rule.TumourCover >= 0f ? rule.TumourCover : bodyMat.GetFloat("_Cover") + 0.06f); // default: the body's cover and a bit more
            if (rule.TumourScale >= 0f)
                mat.SetFloat("_Scale", rule.TumourScale);
            mat.SetVector("_Seed", new Vector4(UnityEngine.Random.value * 7f, UnityEngine.Random.value * 7f, UnityEngine.Random.value * 7f, 0f));
            var r2 = go.AddComponent<MeshRenderer>();
            r2.sharedMaterial = mat;
            r2.shadowCastingMode = ShadowCastingMode.Off;
            r2.receiveShadows = false;
            r2.enabled = r.enabled;
            // The tint multiplies the colour's RGB and keeps alpha; for example a colour of (0.8,
            // 0.6, 0.6) with a tint of (1, 0.5, 0.5) gives (0.8, 0.3, 0.3).
            if (rule.TumourTint != null && rule.TumourTint.Length >= 3)
                try
                {
                    // .material gives THIS renderer its own copy, so the colour edit is not shared
                    var tm = r.material;
                    var mc = tm.GetColor("_Color");
                    tm.SetColor("_Color", new Color(mc.r * rule.TumourTint[0], mc.g * rule.TumourTint[1], mc.b * rule.TumourTint[2], mc.a));
                }
                catch
                {
                }
            s_layers.Add(new Layer { Src = r, Over = r2 });
            n++;
        }
        if (n > 0 && s_cfg.Log && s_logs++ < 30)
            EntryPoint.L.LogInfo($"ENEMYBLOOD {rule.Name}: layer on {n} tumour(s) of enemy {e.EnemyDataID} ({found} found), {s_layers.Count} layer(s)");
        return found;
    }

    /// <summary>
    /// Collects tumours that were not up when the enemy spawned, then keeps the layer renderers' enabled
    /// flags mirroring their sources and drops layers whose source or overlay is gone.
    /// </summary>
    public static void LateTick()
    {
        // Walking backwards lets RemoveAt drop entries without skipping the next one.
        for (var i = s_pending.Count - 1; i >= 0; i--)
        {
            var p = s_pending[i];
            try
            {
                // A destroyed enemy compares equal to null, so its entry is dropped.
                if (p.E == null) { s_pending.RemoveAt(i); continue; }
                if (Time.time < p.Next) continue;
                // Retries run every 0.1 s instead of every frame.
                p.Next = Time.time + 0.1f;
                if (Tumours(p.E, p.R, p.Mat) > 0) { s_pending.RemoveAt(i); continue; }
                if (++p.Tries >= 20) // ~2 s: no renderer of that material on the enemy
                {
                    if (s_logs++ < 30)
                        EntryPoint.L.LogWarning($"ENEMYBLOOD {p.R.Name}: no renderer with a material '{p.R.TumourMaterial}*' on enemy {p.E.EnemyDataID} after 2 s (tumours stay bare)");
                    DumpRenderers(p.E);
                    s_pending.RemoveAt(i);
                }
            }
            catch
            {
                // An entry that throws is dropped so it cannot throw again on every tick.
                s_pending.RemoveAt(i);
            }
        }

        for (var i = s_layers.Count - 1; i >= 0; i--)
        {
            var l = s_layers[i];
            try
            {
                // When the source is gone the overlay is destroyed with it; when only the overlay
                // is gone the entry is just forgotten.
                if (l.Src == null || l.Over == null)
                {
                    if (l.Over != null)
                        UnityEngine.Object.Destroy(l.Over.gameObject);
                    s_layers.RemoveAt(i);
                    continue;
                }
                // A source hidden with forceRenderingOff hides its overlay too, even while the
                // source is still enabled.
                var en = l.Src.enabled && !l.Src.forceRenderingOff;
                // The flag is written only when it differs from the source's.
                if (l.Over.enabled != en)
                    l.Over.enabled = en;
            }
            catch
            {
                s_layers.RemoveAt(i);
            }
        }
    }
}
