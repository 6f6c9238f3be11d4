/*
 * Combines movement-speed factors into the local player's PlayerDataBlock by rewriting walk, run,
 * air and crouch speeds from cached base values, so that repeated updates never compound. A
 * per-frame component calls WeaponSpeed.Tick. Tick polls WeaponSpeed.json about once a second,
 * checks the wielded item's archetype against the rules about every 0.1 seconds, and passes the
 * matched factor to SpeedMods under the key "weapon". Separately, a Harmony postfix on the
 * inventory slot's LoadData appends a localized line from WeaponTraits.json to the gear
 * description. It does this when the gear's category and fire mode resolve to a listed archetype.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using GameData;
using Player;
using UnityEngine;

namespace WorldEventAnimControl
{
    // 이동 속도 배율 합성기 (워킹/런치/에어 통합 경로).
    // 속성 모듈마다 in-place 곱셈하지 않고 로컬 PlayerDataBlock.runMoveSpeed 등을
    // "최초 1회만" 기록한 기준값에서 현재 배율 합 결과로 덮어써 idempotent 보장.
    internal static class SpeedMods
    {
        /// <summary>
        /// A key is stored only while its factor differs from 1 by at least 0.0005, so an empty
        /// dictionary means speeds are at their base values.
        /// </summary>
        private static readonly Dictionary<string, float> s_factors = new();
        private static PlayerDataBlock? s_pd;
        /// <summary>
        /// These are the base speeds read when s_pd was captured; they are meaningful only while
        /// s_pd is non-null.
        /// </summary>
        private static float s_walk0, s_run0, s_air0, s_crouch0;

        public static void Set(string key, float k)
        {
            // A factor near 1 clears its key. If the key was absent, nothing changed and Apply is
            // skipped. For example, Set("weapon", 1f) after "weapon" held 1.2 removes it and
            // reapplies.
            if (Mathf.Abs(k - 1f) < 0.0005f) { if (!s_factors.Remove(key)) return; }
            else
            {
                // Within tolerance of the stored value counts as unchanged, so per-tick calls with
                // the same factor do no work.
                if (s_factors.TryGetValue(key, out var cur) && Mathf.Abs(cur - k) < 0.0005f) return;
                s_factors[key] = k;
            }
            Apply();
        }

        private static void Apply()
        {
            try
            {
                // Base values are captured only when there is a factor to apply. Without a local
                // player, it returns and the factor stays stored but unapplied.
                if (s_pd == null)
                {
                    // 기준값 캐시 (최초 1회)
                    if (s_factors.Count == 0) return;
                    if (!PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent me) || me == null || me.PlayerData == null) return;
                    s_pd = me.PlayerData;
                    s_walk0 = s_pd.walkMoveSpeed; s_run0 = s_pd.runMoveSpeed; s_air0 = s_pd.airMoveSpeed; s_crouch0 = s_pd.crouchMoveSpeed;
                }
                float m = 1f;
                // The factors multiply: 1.2 and 0.5 give 0.6, so a base run speed of 6 becomes
                // 3.6.
                foreach (float v in s_factors.Values) m *= v;
                s_pd.walkMoveSpeed = s_walk0 * m; s_pd.runMoveSpeed = s_run0 * m; s_pd.airMoveSpeed = s_air0 * m; s_pd.crouchMoveSpeed = s_crouch0 * m;
                // Once the last factor is gone, the line above has just restored the base speeds
                // (m = 1). Dropping the cache makes the next factor re-read the bases from the
                // block.
                if (s_factors.Count == 0) s_pd = null;
            }
            catch (Exception ex) { EntryPoint.L.LogWarning("SPEEDMODS: " + ex.Message); }
        }
    }

    // 무기 종류별 이동 속도. WeaponSpeed.json.
    // 들고 있는 무기의 archetype → 규칙.
    internal static class WeaponSpeed
    {
        private class Rule
        {
            public string Name { get; set; } = "";
            public List<uint> ArchetypeIDs { get; set; } = new();
            public float Speed { get; set; } = 1.0f;
        }
        private class Config
        {
            public bool Enabled { get; set; } = true;
            public List<Rule> Rules { get; set; } = new();
        }
        private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
        /// <summary>
        /// The config stays disabled until a file is read successfully.
        /// </summary>
        private static Config s_cfg = new() { Enabled = false };
        private static DateTime s_time = DateTime.MinValue;
        /// <summary>
        /// s_next throttles rule checks to 0.1 seconds and s_nextCheck throttles file polling to 1
        /// second; both use unscaled time.
        /// </summary>
        private static float s_next, s_nextCheck;
        /// <summary>
        /// Caps the move-speed log lines at five per loaded config; a reload resets the cap.
        /// </summary>
        private static int s_logged;
        private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(WeaponSpeed).Assembly.Location) ?? "", "WorldEventAnimControl", "WeaponSpeed.json");

        public static void Tick()
        {
            if (Time.unscaledTime >= s_nextCheck)
            {
                s_nextCheck = Time.unscaledTime + 1f;
                try
                {
                    // A missing file maps to MinValue, so deleting a loaded file changes the stamp
                    // and disables the config.
                    var t = File.Exists(ConfigPath) ? File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
                    if (t != s_time)
                    {
                        // The stamp is stored before parsing, so a parse exception leaves the old
                        // config in place until the file's write time changes again.
                        s_time = t;
                        s_cfg = t == DateTime.MinValue ? new Config { Enabled = false }
                              : JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false };
                        s_logged = 0;
                        EntryPoint.L.LogInfo($"WEAPONSPEED config: Enabled {s_cfg.Enabled}, {s_cfg.Rules.Count} rules");
                    }
                }
                catch (Exception ex) { EntryPoint.L.LogWarning("WEAPONSPEED config: " + ex.Message); }
            }
            if (Time.unscaledTime < s_next) return;
            s_next = Time.unscaledTime + 0.1f;

            // Stays at 1 when the config is disabled, the player is dead, nothing is wielded or no
            // rule matches, which clears the "weapon" factor.
            float speed = 1f;
            string label = "";
            try
            {
                if (s_cfg.Enabled && PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent me) && me != null
                    && me.Alive && me.Inventory != null)
                {
                    ItemEquippable w = me.Inventory.WieldedItem;
                    ArchetypeDataBlock? a = (w != null) ? w.ArchetypeData : null;
                    if (a != null)
                    {
                        // The first rule in list order that contains the archetype wins.
                        foreach (Rule r in s_cfg.Rules)
                        {
                            if (r.ArchetypeIDs != null && r.ArchetypeIDs.Contains(a.persistentID))
                            {
                                speed = Mathf.Clamp(r.Speed, 0.1f, 3f);
                                label = $"{r.Name} (archetype {a.persistentID})";
                                break;
                            }
                        }
                    }
                }
            }
            catch { speed = 1f; }
            if (speed != 1f && s_logged < 5) { s_logged++; EntryPoint.L.LogInfo($"WEAPONSPEED move speed x{speed:F2} while holding {label}"); }
            // Called about every 0.1 seconds; Set ignores unchanged values.
            SpeedMods.Set("weapon", speed);
        }
    }

    // 추가 트레이트 — WeaponTraits.json. 해당 무기 인벤토리 칸(CM_InventorySlotItem.LoadData)
    // 설명 아래에 추가 줄을 붙인다(칸 표시용).
    [HarmonyLib.HarmonyPatch(typeof(CellMenu.CM_InventorySlotItem), nameof(CellMenu.CM_InventorySlotItem.LoadData))]
    internal static class WeaponTraits
    {
        private class Rule
        {
            public List<uint> ArchetypeIDs { get; set; } = new();
            public string Text { get; set; } = "";
        }
        private class Config
        {
            public bool Enabled { get; set; } = true;
            public List<Rule> Rules { get; set; } = new();
        }
        private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Null when the file is missing, unreadable or deserializes to null.
        /// </summary>
        private static Config? s_cfg;
        private static DateTime s_stamp = DateTime.MinValue;
        private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(WeaponTraits).Assembly.Location) ?? "", "WorldEventAnimControl", "WeaponTraits.json");

        private static Config? Cfg()
        {
            try
            {
                if (!File.Exists(ConfigPath)) { s_cfg = null; return null; }
                var t = File.GetLastWriteTimeUtc(ConfigPath);
                // The file is re-parsed only when no config is cached or its write time differs
                // from the stored one.
                if (s_cfg != null && t == s_stamp) return s_cfg;
                s_stamp = t;
                s_cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"WEAPONTRAIT 설정 읽기 실패: {ex.Message}"); s_cfg = null; }
            return s_cfg;
        }

        private static int s_logs;

        [HarmonyLib.HarmonyPostfix]
        // 기존 설명에 붙으므로 원본 LoadData가 설명을 다시 찍은 "뒤"에 실행돼야 함(우선순위 0 = 가장 나중).
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Post(CellMenu.CM_InventorySlotItem __instance, Gear.GearIDRange idRange, bool detailedInfo)
        {
            try
            {
                // Only the detailed slot view gets the extra line.
                if (__instance == null || idRange == null || !detailedInfo) return;
                var cfg = Cfg();
                if (cfg == null || !cfg.Enabled || cfg.Rules == null) return;
                var cat = GameData.GameDataBlockBase<GearCategoryDataBlock>.GetBlock(idRange.GetCompID(Gear.eGearComponent.Category));
                if (cat == null) return;
                eWeaponFireMode fm = (eWeaponFireMode)idRange.GetCompID(Gear.eGearComponent.FireMode);   // 무기의 발사 모드
                var key = Gear.GearBuilder.GetArchetypeID(cat, fm);                                    // 게임이 아키타입 찾는 것과 동일한 방법
                // Zero means no archetype resolved for this category and fire mode.
                if (key == 0) return;
                foreach (var r in cfg.Rules)
                {
                    if (r?.ArchetypeIDs == null || !r.ArchetypeIDs.Contains(key)) continue;
                    var line = Loc.T(r.Text);                 // 게임 언어에 맞춰 보이는 글
                    if (string.IsNullOrEmpty(line)) continue;
                    var desc = __instance.GearDescription ?? "";
                    // LoadData can run again on the same slot, so this check stops the line from
                    // stacking.
                    if (desc.Contains(line)) return;                                 // 같은 글귀가 이미 있으면 중복 방지
                    // A description "Damage 10\n " becomes "Damage 10\n\n" followed by the line.
                    __instance.GearDescription = desc.TrimEnd('\n', ' ') + "\n\n" + line;   // 빈 줄 한 칸 다음에 새 글
                    if (s_logs++ < 10) EntryPoint.L.LogInfo($"WEAPONTRAIT 아키타입 {key}: 스펙 표 아래에 '{r.Text}' 줄 붙임");
                    // Only the first matching rule with non-empty localized text adds a line.
                    return;
                }
            }
            catch (Exception ex) { if (s_logs++ < 10) EntryPoint.L.LogWarning("WEAPONTRAIT 실패: " + ex.Message); }
        }
    }   // class WeaponTraits

    // 프레임마다 WeaponSpeed.Tick 호출용 MonoBehaviour
    internal class WeaponSpeedTicker : MonoBehaviour
    {
        public WeaponSpeedTicker(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Runs every frame while the component is active; Tick does its own throttling.
        /// </summary>
        private void Update() { WeaponSpeed.Tick(); }
    }
}
