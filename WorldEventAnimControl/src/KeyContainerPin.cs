/*
 * Reads a JSON rule file stored beside the plugin assembly and moves a bulkhead key container in
 * the current level. For each rule that matches the active expedition's level layout, it finds the
 * first key item spawned in the rule's zone. It climbs from that key's container up to the
 * transform sitting directly under a marker producer, then moves and turns that transform so the
 * key travels with it. Next it deactivates the active children of marker producers near the
 * target, skipping the moved transform and its ancestors. Any exception is logged and ends
 * processing of the remaining rules.
 */
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// 설정 파일의 규칙대로, 영역에 스폰된 벌크헤드 키 보관함을 지정한 위치와 방향으로 옮긴다.
    ///
    /// 옮긴 자리 둘레의 마커가 만든 소품은 숨긴다. 보관함 자신은 숨기지 않는다.
    /// </summary>
    internal static class KeyContainerPin
    {
        /// <summary>
        /// The path is the assembly's folder plus a WorldEventAnimControl subfolder. If the folder
        /// name is null, an empty string is used and the path becomes relative.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(KeyContainerPin).Assembly.Location) ?? "",
            "WorldEventAnimControl", "KeyContainerPin.json");

        /// <summary>
        /// These options let the file contain comments and trailing commas, and match property
        /// names in any letter case.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        };

        private class Vec
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
        }

        private class Rule
        {
            public uint LevelLayout { get; set; }
            public int Zone { get; set; }
            public Vec Position { get; set; } = new Vec();
            public float RotY { get; set; }

            // 옮긴 자리에서 이 수평 거리 안의 마커 소품을 숨긴다.
            public float ClearRadius { get; set; } = 2f;
        }

        private class Config
        {
            public System.Collections.Generic.List<Rule> Rules { get; set; } = new System.Collections.Generic.List<Rule>();
        }

        /// <summary>설정 파일을 읽어 지금 레벨 레이아웃에 맞는 규칙을 적용한다. 파일이 없으면 아무것도 하지 않는다.</summary>
        public static void Apply()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return;
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                var active = RundownManager.ActiveExpedition;
                if (cfg == null || active == null)
                    return;

                foreach (var rule in cfg.Rules)
                {
                    // A LevelLayout of 0 matches every layout. Any other value must equal the
                    // active expedition's LevelLayoutData.
                    if (rule.LevelLayout != 0 && rule.LevelLayout != active.LevelLayoutData)
                        continue;
                    ApplyRule(rule);
                }
            }
            catch (System.Exception ex)
            {
                EntryPoint.L.LogError($"KeyContainerPin 실패: {ex.Message}");
            }
        }

        private static void ApplyRule(Rule rule)
        {
            var target = new Vector3(rule.Position.X, rule.Position.Y, rule.Position.Z);
            Transform placed = null;

            // find the bulkhead key container in the zone
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<KeyItemPickup_Core>()))
            {
                var keyItem = obj.TryCast<KeyItemPickup_Core>();
                // The rule's Zone is compared with the spawn zone's Alias, so rules must use the
                // alias number.
                if (keyItem?.KeyItem?.SpawnZone == null ||
                    keyItem.KeyItem.SpawnZone.Alias != rule.Zone)
                    continue;

                var container = keyItem.GetComponentInParent<LG_WeakResourceContainer>();
                if (container == null)
                    continue;

                // Climb to the transform right under the marker producer; the key item moves along with it.
                var root = container.transform;
                // Climbing stops at the first parent that has an LG_MarkerProducer. If none is
                // found, it stops at the scene root, and that whole hierarchy is moved instead.
                while (root.parent != null &&
                       root.parent.GetComponent<LG_MarkerProducer>() == null)
                    root = root.parent;

                root.SetPositionAndRotation(target, Quaternion.Euler(0f, rule.RotY, 0f));
                placed = root;
                EntryPoint.L.LogWarning(
                    $"KeyContainerPin: ZONE {rule.Zone} '{keyItem.KeyItem.PublicName}' 보관함 '{container.name}' 을 {target} rotY {rule.RotY} 로 옮김");
                // Each rule moves only one container: the first match in FindObjectsOfType order.
                break;
            }

            if (placed == null)
            {
                EntryPoint.L.LogError($"KeyContainerPin: ZONE {rule.Zone} 에서 벌크헤드 키 보관함을 찾지 못함");
                return;
            }

            int cleared = 0;
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<LG_MarkerProducer>()))
            {
                var marker = obj.TryCast<LG_MarkerProducer>();
                if (marker == null)
                    continue;

                var delta = ((Component)marker).transform.position - target;
                // Example with ClearRadius 2: a marker offset (1.5, 2, 1) has a horizontal
                // distance of about 1.80 and a height difference of 2, so its children are hidden.
                // An offset of (1.5, 0, 1.5) gives about 2.12 and is skipped.
                if (new Vector2(delta.x, delta.z).magnitude > rule.ClearRadius ||
                    Mathf.Abs(delta.y) > 3f)
                    continue;

                // Hide only the original scattered props. Never hide our container or its child.
                for (int i = 0; i < ((Component)marker).transform.childCount; i++)
                {
                    var child = ((Component)marker).transform.GetChild(i);
                    // IsChildOf is also true when child is placed itself, so the moved container
                    // and every ancestor of it stay visible. Children that are already inactive
                    // are not counted again.
                    if (child == placed || placed.IsChildOf(child) || !((Component)child).gameObject.activeSelf)
                        continue;

                    ((Component)child).gameObject.SetActive(false);
                    cleared++;
                    EntryPoint.L.LogInfo(
                        $"KeyContainerPin: 주변 소품 숨김 '{((UnityEngine.Object)child).name}' (마커 '{((UnityEngine.Object)marker).name}')");
                }
            }

            EntryPoint.L.LogWarning($"KeyContainerPin: 주변 소품 {cleared}개 숨김");
        }
    }
}
