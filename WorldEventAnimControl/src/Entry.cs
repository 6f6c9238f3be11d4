/*
 * Bundles Harmony patches and MonoBehaviour tickers for level and player code. A prefix hands the
 * player's left-arm target transform to GearPartFix before the original setter runs.
 * GearPartFixTicker and HallucinationTicker call their Tick methods each frame, timed through
 * Prof. GeneratorDump logs a line per power generator after Setup or SetupAsSecurityDoorLock, or
 * for every active generator on Dump. GlassShaderSwap reads rules from a JSON file in Reload,
 * swaps matching materials for cached clones with another shader after each LG_Area.Setup, and
 * Clear destroys those clones.
 */
using HarmonyLib;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WorldEventAnimControl
{
    [HarmonyPatch(typeof(PlayerFPSBody), nameof(PlayerFPSBody.SetLeftArmTargetPosRot))]
    internal static class GearPartFixHandPatch
    {
        /// <summary>
        /// Any exception is swallowed and the prefix returns void, so the original
        /// SetLeftArmTargetPosRot still runs when GearPartFix fails.
        /// </summary>
        static void Prefix(Transform? __0) { try { GearPartFix.BeforeLeftTarget(__0); } catch { } }
    }

    internal class GearPartFixTicker : MonoBehaviour
    {
        /// <summary>
        /// Passes the native object pointer to the base, so the component wraps an existing native
        /// object.
        /// </summary>
        public GearPartFixTicker(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// LateUpdate runs after every Update of the frame, and Prof.Now with Prof.Add records
        /// Tick's time under the "GearPartFix" key.
        /// </summary>
        private void LateUpdate() { var _p = Prof.Now(); GearPartFix.Tick(); Prof.Add("GearPartFix", _p); }
    }

    [HarmonyPatch]
    internal static class GeneratorDump
    {
        // 한 발전기의 위치/방향/어느 보안문에 연결됐는지(잠금용) 을 한 줄로.
        static string Describe(LG_PowerGenerator_Core g)
        {
            if (g == null) return "null";
            var pos = g.transform.position;
            var rot = g.transform.eulerAngles;

            // Stays "zone ?" when the spawn node or its zone is missing, or when reading them
            // throws.
            string zone = "zone ?";
            try
            {
                var node = g.SpawnNode;
                if (node != null && node.m_zone != null) zone = $"ZONE {node.m_zone.Alias}";
            }
            catch { }

            string door = "";
            try
            {
                var d = g.LinkedSecurityDoor;
                // The suffix is empty when no door is linked, and names no zone when the gate's
                // target zone can't be read.
                if (d != null && d.Gate != null && d.Gate.m_linksTo != null && d.Gate.m_linksTo.m_zone != null)
                    door = $" -> 문 ZONE {d.Gate.m_linksTo.m_zone.Alias}";
                else if (d != null) door = " -> 문 (존 모름)";
            }
            catch { }

            // Example: a generator at (1.5, 0, -3.25) turned 90 degrees yields "pos
            // 1.50,0.00,-3.25 rotY 90 active True", followed by the door suffix.
            return $"'{g.gameObject.name}' {zone} pos {pos.x:F2},{pos.y:F2},{pos.z:F2} rotY {rot.y:F0} active {g.gameObject.activeInHierarchy}{door}";
        }

        [HarmonyPatch(typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.Setup))]
        [HarmonyPostfix]
        static void Post_Setup(LG_PowerGenerator_Core __instance)
        {
            // The catch keeps a logging failure from throwing back out of the patched Setup.
            try { EntryPoint.L.LogInfo($"GENDUMP Setup {Describe(__instance)}"); }
            catch (Exception e) { EntryPoint.L.LogError($"GENDUMP Setup 실패: {e.Message}"); }
        }

        [HarmonyPatch(typeof(LG_PowerGenerator_Core), nameof(LG_PowerGenerator_Core.SetupAsSecurityDoorLock))]
        [HarmonyPostfix]
        static void Post_DoorLock(LG_PowerGenerator_Core __instance)
        {
            try { EntryPoint.L.LogInfo($"GENDUMP 보안문 잠금용 {Describe(__instance)}"); }
            catch (Exception e) { EntryPoint.L.LogError($"GENDUMP 잠금 실패: {e.Message}"); }
        }

        // 씬에 있는 활성 발전기 스캔 (꺼진 오브젝트는 제외)
        public static void Dump()
        {
            try
            {
                // FindObjectsOfType returns only active objects, which is why the log says
                // switched-off generators are not listed.
                var all = UnityEngine.Object.FindObjectsOfType<LG_PowerGenerator_Core>();
                int n = all == null ? 0 : all.Length;
                EntryPoint.L.LogInfo($"GENDUMP 레벨 발전기 {n}개 (꺼진 오브젝트는 안 보임)");
                // The null-forgiving operator holds because n is 0 when all is null, so the loop
                // body never runs.
                for (int i = 0; i < n; i++) EntryPoint.L.LogInfo($"GENDUMP #{i + 1} {Describe(all![i])}");
            }
            catch (Exception e) { EntryPoint.L.LogError($"GENDUMP 실패: {e.Message}"); }
        }
    }

    // 유리(Glass) 머티리얼을 다른 셰이더로 교체 - GlassShaderSwap.json
    [HarmonyPatch(typeof(LG_Area), nameof(LG_Area.Setup))]
    internal static class GlassShaderSwap
    {
        /// <summary>
        /// Lets the JSON file contain comments and trailing commas, and lets property names differ
        /// in case.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions s_json = new System.Text.Json.JsonSerializerOptions
        { ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Each field must match exactly: Geomorph against the cleaned geomorph name, Material
        /// against the material name without " (Instance)", and Shader is passed to Shader.Find.
        /// </summary>
        private class Rule { public string Geomorph { get; set; } = ""; public string Material { get; set; } = ""; public string Shader { get; set; } = ""; }
        private class Config { public List<Rule> Rules { get; set; } = new List<Rule>(); }

        static List<Rule> s_rules = new List<Rule>();
        // 원본 머티리얼 포인터+셰이더 단위로 한 번만 복제 - 룰에 맞는 머티리얼만 복제된다 (Clear 로 비움)
        static readonly Dictionary<string, UnityEngine.Material> s_clones = new Dictionary<string, UnityEngine.Material>();

        static string ConfigPath
        {
            // Resolves to <assembly folder>/WorldEventAnimControl/GlassShaderSwap.json.
            get { return Path.Combine(Path.GetDirectoryName(typeof(GlassShaderSwap).Assembly.Location) ?? "", "WorldEventAnimControl", "GlassShaderSwap.json"); }
        }

        public static void Reload()
        {
            try
            {
                // A missing file, a JSON null or a null Rules value each become an empty list,
                // which turns Postfix into a no-op.
                s_rules = File.Exists(ConfigPath) ? (System.Text.Json.JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json)?.Rules ?? new List<Rule>()) : new List<Rule>();
                EntryPoint.L.LogInfo($"GlassShaderSwap: {s_rules.Count} rule(s)");
            }
            catch (Exception e) { s_rules = new List<Rule>(); EntryPoint.L.LogError($"GlassShaderSwap: 설정 읽기 실패 ({ConfigPath}): {e.Message}"); }
        }

        // 복제본이 영구 누수되지 않게 파괴
        public static void Clear()
        {
            foreach (var m in s_clones.Values) { try { if (m != null) UnityEngine.Object.Destroy(m); } catch { } }
            // After clearing, the next Postfix builds fresh clones instead of reusing destroyed
            // ones.
            s_clones.Clear();
        }

        [HarmonyPostfix]
        static void Postfix(LG_Area __instance)
        {
            if (__instance == null || s_rules.Count == 0) return;
            try
            {
                var geo = __instance.GetComponentInParent<LG_Geomorph>();
                // Example: a geomorph named "Geo_A(Clone)" is compared as "Geo_A".
                var geoName = (geo != null ? geo.name : "").Replace("(Clone)", "").Trim();
                int n = 0;
                foreach (var r in s_rules)
                {
                    if (r.Geomorph != geoName) continue;
                    var sh = UnityEngine.Shader.Find(r.Shader);
                    if (sh == null) { EntryPoint.L.LogError($"GlassShaderSwap: 셰이더 '{r.Shader}' 를 찾을 수 없음"); continue; }
                    // Passing true includes renderers on inactive children.
                    foreach (var rend in __instance.GetComponentsInChildren<UnityEngine.Renderer>(true))
                    {
                        // The sharedMaterials getter returns a copy of the array, so changes only
                        // take effect when it is assigned back.
                        var mats = rend.sharedMaterials; bool ch = false;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            var m = mats[i];
                            if (m == null || m.name.Replace(" (Instance)", "") != r.Material) continue;
                            // Keying on source pointer plus shader reuses one clone across
                            // renderers that share a material, while a second shader gets its own
                            // clone. The clone == null test catches clones destroyed by Clear.
                            var key = m.Pointer.ToString() + "|" + r.Shader;
                            if (!s_clones.TryGetValue(key, out var clone) || clone == null)
                            {
                                clone = new UnityEngine.Material(m) { name = m.name + " (" + r.Shader + ")" };
                                // Setting shader resets the render queue to the new shader's
                                // default, so the source material's queue is saved and restored.
                                var q = clone.renderQueue;
                                clone.shader = sh;
                                clone.renderQueue = q;
                                s_clones[key] = clone;
                            }
                            mats[i] = clone; ch = true;
                        }
                        // n counts renderers changed, not materials replaced.
                        if (ch) { rend.sharedMaterials = mats; n++; }
                    }
                }
                if (n > 0) EntryPoint.L.LogInfo($"GlassShaderSwap: '{geoName}/{__instance.name}' 렌더러 {n}개 셰이더 교체");
            }
            catch (Exception e) { EntryPoint.L.LogError($"GlassShaderSwap 실패: {e.Message}"); }
        }
    }

    internal class HallucinationTicker : MonoBehaviour
    {
        public HallucinationTicker(System.IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Unlike GearPartFixTicker, this ticker runs in Update, before any LateUpdate of the same
        /// frame.
        /// </summary>
        void Update() { var _p = Prof.Now(); Hallucination.Tick(); Prof.Add("Hallucination", _p); }
    }
}
