/*
 * Reads a JSON list of positions and item names once, keeps the valid entries pending, and lets a
 * per-frame MonoBehaviour drive Tick. At most once a second, Tick checks every bioscan HUD that
 * has no CP_Bioscan_Core and gives each entry's item names to the closest HUD within 2 m. An entry
 * is dropped once it is matched. Entries still unmatched 30 seconds after Setup are logged and
 * discarded, and any exception in Tick discards all of them. Debug is a separate read-only dump of
 * the event-scan HUDs and their nearby text.
 */
namespace WorldEventAnimControl;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ChainedPuzzles;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

// Item-requirement icons for the level-placed event scans.
// Shortly after spawn, this calls SetupRequiredItems on the event scan HUD
// nearest each configured position.
internal static class EventScanHud
{
    private sealed class Config
    {
        public bool Enabled { get; set; } = true;
        public List<ScanDef> Scans { get; set; } = new();
    }

    private sealed class ScanDef
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Missing in the JSON means null, and Setup keeps an entry only if this holds exactly
        /// three values (x, y, z).
        /// </summary>
        public float[] Position { get; set; }
        public List<string> RequiredItems { get; set; } = new();
    }

    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// If the assembly location has no directory, the path starts from an empty string and becomes
    /// relative.
    /// </summary>
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(EventScanHud).Assembly.Location) ?? "",
        "WorldEventAnimControl", "EventScanHud.json");

    /// <summary>
    /// Entries not yet matched to a HUD; Tick removes each one when it matches, and Setup, Clear
    /// and the give-up paths empty the list.
    /// </summary>
    private static readonly List<ScanDef> s_pending = new();
    /// <summary>
    /// Earliest Time.time for the next scan, while s_until is the give-up deadline.
    /// </summary>
    private static float s_next;
    private static float s_until;

    public static void Setup()
    {
        // Cleared first, so a missing, disabled or unreadable config leaves nothing pending from
        // an earlier call.
        s_pending.Clear();
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            if (cfg == null || !cfg.Enabled) return;
            foreach (var s in cfg.Scans)
            {
                // Entries with a null or non-three-value position, or with no item names, are
                // silently skipped.
                if (s?.Position != null && s.Position.Length == 3
                    && s.RequiredItems != null && s.RequiredItems.Count > 0)
                    s_pending.Add(s);
            }

            // For example, Setup at Time.time 100 makes the first scan at 101 and gives up after
            // 130.
            s_next = Time.time + 1f;
            s_until = Time.time + 30f;
            if (s_pending.Count > 0)
                EntryPoint.L.LogInfo($"EVSCANHUD 설정 {s_pending.Count}개 - 이벤트 스캔을 찾는 중");
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"EVSCANHUD 설정 실패: {ex}");
        }
    }

    public static void Clear() => s_pending.Clear();

    internal static string Debug()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            foreach (var hud in UnityEngine.Object.FindObjectsOfType<CP_Bioscan_Hud>())
            {
                // Uses the same core-component filter as Tick plus a name-prefix check, so this
                // can list fewer HUDs than Tick considers.
                if (hud == null || hud.gameObject.GetComponent<CP_Bioscan_Core>() != null) continue;
                if (!hud.gameObject.name.StartsWith("EventScan")) continue;
                var p = hud.transform.position;
                sb.Append($"\nHUD '{hud.gameObject.name}' ({p.x:F1},{p.y:F1},{p.z:F1})"
                    + $" active {hud.gameObject.activeInHierarchy} enabled {hud.enabled}"
                    + $" reqItems {hud.m_reqItemsEnabled} parent '{(hud.transform.parent != null ? hud.transform.parent.name : "-")}'");

                var world = hud.m_bioscanWorldText;
                if (world != null)
                {
                    var pw = world.transform.position;
                    sb.Append($"\n  worldText '{world.gameObject.name}' active {world.gameObject.activeInHierarchy}"
                        + $" enabled {world.enabled} pos ({pw.x:F1},{pw.y:F1},{pw.z:F1})"
                        + $" size {world.fontSize:F1} alpha {world.color.a:F2} text [{world.text}]");
                }
                else sb.Append("\n  worldText null");

                // Searches from the parent so that sibling text objects are included, and the true
                // argument includes inactive ones.
                var area = hud.transform.parent != null ? hud.transform.parent : hud.transform;
                foreach (var t in area.GetComponentsInChildren<TMPro.TextMeshPro>(true))
                {
                    if (t == null) continue;
                    var pt = t.transform.position;
                    sb.Append($"\n  TMP '{t.gameObject.name}' active {t.gameObject.activeInHierarchy}"
                        + $" enabled {t.enabled} pos ({pt.x:F1},{pt.y:F1},{pt.z:F1})"
                        + $" size {t.fontSize:F1} alpha {t.color.a:F2} text [{t.text}]");
                }
            }
        }
        catch (Exception ex) { sb.Append("\nerror: " + ex.Message); }
        // An empty builder means no HUD passed the filters and no error occurred.
        return sb.Length > 0 ? sb.ToString() : "no event-scan HUD";
    }

    internal static void Tick()
    {
        // Returns at once on most frames, so the full object search runs at most once a second.
        if (s_pending.Count == 0 || Time.time < s_next) return;
        s_next = Time.time + 1f;
        try
        {
            var huds = UnityEngine.Object.FindObjectsOfType<CP_Bioscan_Hud>();
            // Walking backwards keeps RemoveAt(i) from shifting entries that have not been visited
            // yet.
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                var def = s_pending[i];
                var v = new Vector3(def.Position[0], def.Position[1], def.Position[2]);
                CP_Bioscan_Hud best = null;
                float bestDist = 2f; // must be within 2 m of the configured position
                foreach (var h in huds)
                {
                    if (h == null || h.gameObject.GetComponent<CP_Bioscan_Core>() != null)
                        continue; // only the event scan HUDs, not the ChainedPuzzle ones
                    var d = (h.transform.position - v).magnitude;
                    // Strict less-than means a HUD at exactly 2 m never matches, and on a tie the
                    // first HUD found wins.
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = h;
                    }
                }

                // An unmatched entry stays pending and is retried on the next one-second scan.
                if (best == null) continue;

                // The game method takes an IL2CPP string array, so the managed list is copied into
                // one.
                var items = new Il2CppStringArray(def.RequiredItems.ToArray());
                best.SetupRequiredItems(true, items);
                EntryPoint.L.LogInfo(
                    $"EVSCANHUD '{def.Name}': {best.transform.position} 의 이벤트 스캔에 필요한 아이템 [{string.Join(", ", def.RequiredItems)}] 표시 ({bestDist:F2} m 차이)");
                s_pending.RemoveAt(i);
            }

            // Checked after matching, so the last scan past the deadline still gets a chance to
            // match.
            if (s_pending.Count > 0 && Time.time > s_until)
            {
                foreach (var def in s_pending)
                    EntryPoint.L.LogWarning(
                        $"EVSCANHUD '{def.Name}': ({def.Position[0]}, {def.Position[1]}, {def.Position[2]}) 근처 2 m 안에 이벤트 스캔이 없음 - 포기");
                s_pending.Clear();
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"EVSCANHUD 실패: {ex}");
            // Dropping everything keeps a failure that repeats from being logged every second.
            s_pending.Clear();
        }
    }
}

internal class EventScanHudTicker : MonoBehaviour
{
    /// <summary>
    /// Wraps an existing native object pointer, as IL2CPP-backed MonoBehaviours require.
    /// </summary>
    public EventScanHudTicker(IntPtr ptr) : base(ptr) { }
    private void Update() => EventScanHud.Tick();
}
