/*
 * Tracks placed pickups whose item data persistentID equals ITEM_ID during a level and decides
 * whether each sits at a charging port. Setup clears all shared static state, reads port spheres
 * from JSON files in an ExtraObjectiveSetup/EventScan folder beside the plugin assembly, fixes
 * prefab materials and runs a first Scan. Scan registers each matching pickup once, with its
 * "Screen_Charge" child and any "Warren_FanBlade" transforms. Tick, called repeatedly, spins
 * blades, polls the wielded item, advances ChargerDock and rescans on a growing delay. Every half
 * second it also checks each pickup against the port radii. FixMaterials and the Harmony postfix
 * rewrite materials on the asset-bundle models so they render with the game's shaders.
 */
using BepInEx.Unity.IL2CPP.Utils;
using GameData;
using GTFO.API;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 충전기(ID 10003)의 화면과 날개.
/// 레벨의 EventScan 정의(Definitions)에서 충전 포트 위치를 읽고,
/// 맵에 놓인 충전기가 포트 반경 안에 있는지 보고 충전 상태를 기록한다.
/// </summary>
internal static class ChargerAnim
{
    /// <summary>
    /// persistentID compared against ItemDataBlock.persistentID in Scan, FpsPoll and LogHeldAxes;
    /// only pickups with this id ever enter s_items.
    /// </summary>
    private const uint ITEM_ID = 10003;
    /// <summary>
    /// A second wielded-item id that also gets the timed FPS check and the view log in LogHeldAxes,
    /// but with apply false and no axes log.
    /// </summary>
    private const uint DOCK_TOOL_ITEM_ID = 131;
    /// <summary>
    /// Gate for Tick and ScanNow; false from Clear until the end of Setup.
    /// </summary>
    private static bool s_active;
    /// <summary>
    /// Filled by LoadPorts on each Setup; entries are not de-duplicated, so two JSON files with the
    /// same definition add two ports.
    /// </summary>
    private static readonly List<Port> s_ports = new();
    private static readonly List<Item> s_items = new();
    /// <summary>
    /// Scan adds each pointer here first, so a rescan never registers the same pickup twice;
    /// cleared together with s_items when every known pickup is destroyed.
    /// </summary>
    private static readonly HashSet<IntPtr> s_known = new(); // 이번 레벨에서 본 CarryItemPickup_Core 포인터
    /// <summary>
    /// s_lastForced starts at -99 so the first ScanNow of a session passes its 5-second throttle.
    /// </summary>
    private static float s_nextTick, s_nextScan, s_lastForced = -99f;
    /// <summary>
    /// Set only when a FixMaterials run resolves every material; Clear and Setup leave it alone, so
    /// after that FixMaterials returns at once for the rest of the process.
    /// </summary>
    private static bool s_matsFixed;
    private static int s_scanN; // 새로 못 찾은 검색 횟수 (재시도 빈도 조절)

    /// <summary>
    /// A sphere around a definition's Position; a pickup inside it counts as charging at the port
    /// named Name.
    /// </summary>
    private struct Port
    {
        public Vector3 Pos;
        public float R;
        public string Name;
    }

    /// <summary>
    /// Last is null until the first half-second check, so the first result always differs from it
    /// and is logged.
    /// </summary>
    private class Item
    {
        public CarryItemPickup_Core Core;
        public GameObject Screen;
        public bool? Last;
    }

    /// <summary>
    /// Rebuilds per-level state; must run before Tick does anything, since Clear leaves s_active
    /// false until the end.
    /// </summary>
    public static void Setup()
    {
        Clear();
        // A malformed file (for example a definition without Position) throws out of LoadPorts;
        // ports added before it are kept.
        try { LoadPorts(); }
        catch (Exception e) { EntryPoint.L.LogError("CHARGER 포트 읽기 실패: " + e.Message); }
        FixMaterials();
        // Resets the diagnostic flags so the view, axes and FPS-fix logs run again in the new
        // level.
        s_axesLogged = false;
        s_viewLogged.Clear();
        s_fpsFixedPtr = IntPtr.Zero;
        s_active = true;
        // Fallback schedule: if the immediate scan below finds nothing, Tick scans again one
        // second later.
        s_nextScan = Time.time + 1f;
        s_scanN = 0;
        s_lastForced = -99f;
        // 레벨에 처음 들어올 때 바로 찾기 (이후 주기는 덜 자주)
        if (s_ports.Count > 0 || ChargerDock.HasDocks)
        {
            try { Scan(); } catch (Exception e) { EntryPoint.L.LogError("CHARGER 첫 검색 실패: " + e.Message); }
            if (s_items.Count > 0)
            {
                // With items present and s_scanN at 1, NextScanDelay also returns infinity, so
                // automatic rescans stay off; only ScanNow or the "all gone" reset in Tick restart
                // them.
                s_scanN = 1;
                s_nextScan = float.PositiveInfinity; // 있으면 이후 계속 다시 찾지 않음
            }

            EntryPoint.L.LogInfo($"CHARGER 레벨 진입 때 검색: {s_items.Count}개" + (s_items.Count > 0 ? " (시간 맞춘 검색 없음)" : " - 1초 뒤부터 예전 방식으로 다시 찾음"));
        }
    }

    /// <summary>
    /// Blade spinning, FPS polling and ChargerDock.Tick run on every call; scanning follows its own
    /// schedule and the port check is throttled to every 0.5 s.
    /// </summary>
    public static void Tick()
    {
        if (!s_active)
        {
            return;
        }

        FpsPoll();
        SpinBlades();
        ChargerDock.Tick();

        var now = Time.time;
        if (now >= s_nextScan)
        {
            if (s_ports.Count > 0 || ChargerDock.HasDocks)
            {
                var before = s_items.Count;
                Scan();
                // A scan that adds pickups resets the counter to 0; one that adds none increments
                // it, lengthening the next delay.
                s_scanN = s_items.Count > before ? 0 : s_scanN + 1;
            }

            // Rescheduled even when no ports or docks exist; the counter then stays put and the
            // 3-second retry continues.
            s_nextScan = now + NextScanDelay();
        }

        if (now < s_nextTick)
        {
            return;
        }

        s_nextTick = now + 0.5f;
        LogHeldAxes();

        // If every registered Core has been destroyed, all knowledge is dropped, including
        // s_known, and a scan is made due immediately so replacement pickups can be found.
        if (s_items.Count > 0)
        {
            var alive = false;
            foreach (var i in s_items)
            {
                if (i.Core != null)
                {
                    alive = true;
                    break;
                }
            }

            if (!alive)
            {
                s_items.Clear();
                s_known.Clear();
                s_scanN = 0;
                s_nextScan = now;
                EntryPoint.L.LogInfo("CHARGER 알던 충전기가 전부 사라짐 -> 다시 찾기");
            }
        }

        // Only active pickups can charge; the first port whose sphere contains the position wins.
        // Example: R = 3 and the pickup 2.5 m away gives 6.25 <= 9, so it is charging.
        foreach (var i in s_items)
        {
            // Pickups without a Screen_Charge child are never evaluated, so their charging state
            // is never logged.
            if (i.Core == null || i.Screen == null) continue;

            var charging = false;
            var portName = "";
            if (i.Core.gameObject.activeInHierarchy)
            {
                var pos = i.Core.transform.position;
                foreach (var port in s_ports)
                {
                    if ((pos - port.Pos).sqrMagnitude <= port.R * port.R)
                    {
                        charging = true;
                        portName = port.Name;
                        break;
                    }
                }
            }

            // The screen is forced active on every pass whether or not the pickup is charging.
            if (!i.Screen.activeSelf) i.Screen.SetActive(true);

            // Logs only on a change of state.
            if (i.Last != charging)
            {
                i.Last = charging;
                EntryPoint.L.LogInfo(charging ? "CHARGER 충전 시작 (" + portName + ")" : "CHARGER 충전 아님");
            }
        }
    }

    // 못 찾을수록 다시 찾는 간격을 늘린다; 찾은 뒤에는 다시 찾지 않는다
    private static float NextScanDelay()
    {
        if (s_items.Count > 0)
        {
            return s_scanN >= 1 ? float.PositiveInfinity : 20f;
        }

        if (s_scanN < 10)
        {
            return 3f;
        }

        return s_scanN < 22 ? 10f : 60f;
    }

    // 빌드가 끝난 뒤 재질을 다시 맞춘다
    public static void OnBuildDone() => FixMaterials();

    /// <summary>
    /// Toggles every renderer, inactive children included, on registered pickups with the given id
    /// within radius of near. Since s_items holds only ITEM_ID pickups, only that id can match.
    /// </summary>
    internal static void SetPlacedItemRenderers(uint itemId, Vector3 near, float radius, bool on)
    {
        try
        {
            var count = 0;

            // The second pass runs only when the first matched nothing; it forces a rescan, which
            // ScanNow may skip if one ran less than 5 s ago.
            for (var pass = 0; pass < 2 && count == 0; pass++)
            {
                if (pass == 1) ScanNow("도크 렌더러 전환");

                foreach (var i in s_items)
                {
                    var core = i.Core;
                    if (core == null || core.ItemDataBlock == null || core.ItemDataBlock.persistentID != itemId) continue;

                    var delta = core.transform.position - near;
                    if (delta.sqrMagnitude > radius * radius) continue;

                    foreach (var r in core.GetComponentsInChildren<Renderer>(true)) r.enabled = on;

                    count++;
                }
            }

            EntryPoint.L.LogInfo($"CHARGER 아이템 {itemId} 렌더러 {(on ? "켬" : "끔")}: {count}개 (도크 {radius:F1} m 안)");
        }
        catch (Exception e) { EntryPoint.L.LogError("CHARGER 아이템 렌더러 실패: " + e.Message); }
    }

    /// <summary>
    /// Same two-pass lookup as SetPlacedItemRenderers, but returns the matching cores; the result
    /// is an empty list, not null, when none are found.
    /// </summary>
    internal static List<CarryItemPickup_Core> PlacedItemsNear(uint itemId, Vector3 near, float radius)
    {
        var items = new List<CarryItemPickup_Core>();
        for (var pass = 0; pass < 2 && items.Count == 0; pass++)
        {
            if (pass == 1) ScanNow("도크 근처 충전기 조회");

            foreach (var i in s_items)
            {
                var core = i.Core;
                if (core == null || core.ItemDataBlock == null || core.ItemDataBlock.persistentID != itemId) continue;

                var delta = core.transform.position - near;
                if (delta.sqrMagnitude <= radius * radius) items.Add(core);
            }
        }

        return items;
    }

    // 진단용: 등록된 충전기들의 상태를 로그에 남긴다.
    internal static void DumpItems(string why)
    {
        try
        {
            if (s_items.Count == 0)
            {
                EntryPoint.L.LogInfo($"CHARGER 아이템 {why}: 등록된 충전기 없음");
                return;
            }

            foreach (var i in s_items)
            {
                var core = i.Core;
                if (core == null)
                {
                    EntryPoint.L.LogInfo($"CHARGER 아이템 {why}: Core 없음(파괴됨?)");
                    continue;
                }

                var go = core.gameObject;
                var pos = go.transform.position;
                var rends = go.GetComponentsInChildren<Renderer>(true);
                var rendOn = 0;
                // Counts renderers that are enabled and sit on an active object, against the total
                // including inactive ones.
                foreach (var r in rends) if (r.enabled && r.gameObject.activeInHierarchy) rendOn++;
                var par = go.transform.parent != null ? go.transform.parent.name : "-";

                var st = "?";
                try { st = core.PickupItemStatus.ToString(); } catch { }
                var linked = "?";
                try { linked = core.IsLinkedToMachine.ToString(); } catch { }
                var inter = "?";
                try { inter = core.IsInteractable.ToString(); } catch { }

                EntryPoint.L.LogInfo($"CHARGER 아이템 {why}: '{go.name}' active {go.activeInHierarchy} pos ({pos.x:F2},{pos.y:F2},{pos.z:F2}) 부모 '{par}' 렌더러 {rendOn}/{rends.Length} 상태 {st} 기계연결 {linked} 줍기가능 {inter}");
            }
        }
        catch (Exception e) { EntryPoint.L.LogError("CHARGER 아이템 덤프 실패: " + e.Message); }
    }

    // 즉시 다시 찾기 (5초에 한 번까지)
    private static void ScanNow(string why)
    {
        if (!s_active) return;
        if (Time.time - s_lastForced < 5f) return; // 같은 자리에서 잠시 자주 불리면 생략
        s_lastForced = Time.time;
        var n = s_items.Count;
        try { Scan(); }
        catch (Exception e) { EntryPoint.L.LogError("CHARGER 다시 찾기 실패: " + e.Message); }
        EntryPoint.L.LogInfo($"CHARGER 다시 찾기 ({why}): {n} -> {s_items.Count}개");
    }

    /// <summary>
    /// Searches all descendants, inactive ones included, for the exact name BLADE_NAME; the pointer
    /// set means each transform is added once, however often the same root is collected.
    /// </summary>
    internal static void CollectBlades(GameObject root, string why)
    {
        if (root == null) return;

        var n = 0;

        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name != BLADE_NAME || !s_bladePtrs.Add(t.Pointer)) continue;

            s_blades.Add(t);
            n++;

            try
            {
                var r = t.GetComponent<Renderer>();
                // The renderer is cached by pointer so SpinBlades can skip blades that are hidden
                // or off screen.
                if (r != null) s_bladeRend[t.Pointer] = r;
            }
            catch { }
        }

        if (n > 0)
        {
            EntryPoint.L.LogInfo($"{FAN_LOG} 날개 {n}개 등록 ({why}), 총 {s_blades.Count}");
        }
    }

    // 등록된 날개를 매 틱 초당 540도씩 돌린다.
    private const float BLADE_DEG_PER_SEC = 540f;
    private const string BLADE_NAME = "Warren_FanBlade";
    private static readonly List<Transform> s_blades = new();
    private static readonly HashSet<IntPtr> s_bladePtrs = new();
    private static readonly Dictionary<IntPtr, Renderer> s_bladeRend = new();
    /// <summary>
    /// Iterates backwards so RemoveAt does not skip the next entry. Example: a frame of 0.016 s
    /// turns each visible blade 8.64 degrees about its local Y axis.
    /// </summary>
    private static void SpinBlades()
    {
        if (s_blades.Count == 0)
        {
            return;
        }

        var deg = Time.deltaTime * BLADE_DEG_PER_SEC;

        for (var i = s_blades.Count - 1; i >= 0; i--)
        {
            var b = s_blades[i];

            // A destroyed blade is always dropped from the list; removing its pointer from the
            // sets is attempted but may fail without effect.
            if (b == null)
            {
                try
                {
                    s_bladePtrs.Remove(b.Pointer);
                    s_bladeRend.Remove(b.Pointer);
                }
                catch { }

                s_blades.RemoveAt(i);
                continue;
            }

            try
            {
                // Blades without a cached renderer always spin; those with one spin only while it
                // is enabled and visible to some camera.
                if (s_bladeRend.TryGetValue(b.Pointer, out var r) && r != null && (!r.enabled || !r.isVisible))
                {
                    continue; // 보이는 물건이 아니면 돌리지 않는다(보관함 카탈로그 모델 등 화면 밖)
                }

                b.Rotate(0f, deg, 0f, Space.Self);
            }
            catch
            {
                // The pointer stays in s_bladePtrs, so CollectBlades will not re-add this
                // transform later.
                s_blades.RemoveAt(i); // 날개 위치를 만질 수 없으면 목록에서 뺀다
            }
        }
    }

    /// <summary>
    /// Reads every *.json file in the folder and keeps definitions whose file matches the active
    /// expedition's LevelLayoutData (0 when there is no expedition).
    /// </summary>
    private static void LoadPorts()
    {
        var exp = RundownManager.ActiveExpedition;
        var layout = exp != null ? exp.LevelLayoutData : 0u;
        var dir = Path.Combine(Path.GetDirectoryName(typeof(ChargerAnim).Assembly.Location) ?? "", "ExtraObjectiveSetup", "EventScan");
        if (!Directory.Exists(dir))
        {
            return;
        }

        // Allows comments and trailing commas; a file that still fails to parse is skipped
        // silently.
        var opt = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        foreach (var file in Directory.GetFiles(dir, "*.json"))
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(File.ReadAllText(file), opt); }
            catch { continue; }

            using (doc)
            {
                var root = doc.RootElement;
                // GetUInt32 throws if MainLevelLayout is not an unsigned number; the using block
                // disposes the document and the exception ends loading in Setup's catch.
                if (!root.TryGetProperty("MainLevelLayout", out var lv) || lv.GetUInt32() != layout)
                {
                    continue;
                }

                if (!root.TryGetProperty("Definitions", out var defs))
                {
                    continue;
                }

                foreach (var d in defs.EnumerateArray())
                {
                    if (!d.TryGetProperty("ActiveCondition", out var cond))
                    {
                        continue;
                    }

                    // 꽂힌 기기로 판단하는 조건(RequiredBigPickupIndices)이 있는 정의만 포트로 본다.
                    if (!cond.TryGetProperty("RequiredBigPickupIndices", out var idx) || idx.GetArrayLength() == 0)
                    {
                        continue;
                    }

                    // Position must have x, y and z or the read throws; Radius defaults to 3 and
                    // the name to "?".
                    var pos = d.GetProperty("Position");
                    s_ports.Add(new Port
                    {
                        Pos = new Vector3(pos.GetProperty("x").GetSingle(), pos.GetProperty("y").GetSingle(), pos.GetProperty("z").GetSingle()),
                        R = d.TryGetProperty("Radius", out var r) ? r.GetSingle() : 3f,
                        Name = d.TryGetProperty("WorldEventObjectFilter", out var nm) ? nm.GetString() : "?",
                    });
                }
            }
        }

        EntryPoint.L.LogInfo($"CHARGER 충전 포트 {s_ports.Count}개: {string.Join(", ", s_ports.ConvertAll(p => p.Name))}");
    }

    // 맵에 놓인 충전기 아이템을 찾아 화면 오브젝트와 날개를 등록한다.
    private static void Scan()
    {
        // Only active loaded objects are returned, so a pickup that is inactive at scan time waits
        // for a later scan.
        foreach (var core in UnityEngine.Object.FindObjectsOfType<CarryItemPickup_Core>())
        {
            if (core == null || core.ItemDataBlock == null || core.ItemDataBlock.persistentID != ITEM_ID) continue;
            if (!s_known.Add(core.Pointer)) continue;

            GameObject screen = null;
            // Takes the first descendant named "Screen_Charge"; a pickup is still registered when
            // none exists.
            foreach (var t in core.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Screen_Charge") { screen = t.gameObject; break; }
            }

            s_items.Add(new Item { Core = core, Screen = screen });
            EntryPoint.L.LogInfo($"CHARGER 충전기 찾음 '{core.PublicName}' 화면 {(screen != null ? "있음" : "없음")}");
            CollectBlades(core.gameObject, "바닥 아이템");
        }
    }

    private const string FAN_LOG = "CHARGERFAN"; // 날개 회전용 로그 표시
    private const string VIEW_LOG = "CHARGERVIEW"; // 1인칭 보기 화면용 로그 표시

    // 재질을 게임 재질로 맞출 프리팹들
    private static readonly string[] PREFABS =
    {
        "assets/warren/props/charger/warren_charger_firstperson.prefab",
        "assets/warren/props/charger/warren_charger_thirdperson.prefab",
        "assets/warren/props/charger/warren_charger_pickup.prefab",
        "assets/warren/props/dock/warren_dock.prefab",
        "assets/warren/props/dock/warren_dock_cords.prefab",
        "assets/warren/props/dock/warren_cable_bundle.prefab",
        "assets/warren/props/dock/warren_cable_box.prefab",
    };

    /// <summary>
    /// Leaves s_matsFixed and the held-item diagnostic fields alone; Setup resets some of those
    /// itself.
    /// </summary>
    public static void Clear()
    {
        s_active = false;
        s_ports.Clear();
        s_items.Clear();
        s_known.Clear();
        s_blades.Clear();
        s_bladeRend.Clear();
        s_bladePtrs.Clear();
    }

    /// <summary>
    /// Collects the prefabs' shared materials by native pointer, then matches each by name against
    /// the other loaded materials. Materials not yet loaded leave s_matsFixed false, so OnBuildDone
    /// or the next Setup retries.
    /// </summary>
    private static void FixMaterials()
    {
        if (s_matsFixed)
        {
            return;
        }

        try
        {
            // 프리팹이 쓰는 재질 (포인터 -> 재질)
            var ours = new Dictionary<IntPtr, Material>();

            foreach (var p in PREFABS)
            {
                var o = AssetAPI.GetLoadedAsset(p);
                var go = o != null ? o.TryCast<GameObject>() : null;
                if (go == null)
                {
                    if (!p.Contains("/dock/")) // 도크 조각은 없어도 경고하지 않는다
                    {
                        EntryPoint.L.LogWarning($"CHARGERMAT 프리팹 없음 {p}");
                    }

                    continue;
                }

                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m != null)
                        {
                            ours[m.Pointer] = m;
                        }
                    }
                }
            }

            // No prefab materials found: returns without setting s_matsFixed, so a later call
            // searches again.
            if (ours.Count == 0)
            {
                return;
            }

            var native = new Dictionary<string, Material>();

            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>()))
            {
                var m = o != null ? o.TryCast<Material>() : null;
                // Prefab materials are excluded so none can match itself by name; among game
                // materials sharing a name, the first found is kept.
                if (m != null && !ours.ContainsKey(m.Pointer) && !native.ContainsKey(m.name))
                {
                    native[m.name] = m;
                }
            }

            var fixedN = 0;
            var unresolved = 0;

            foreach (var m in ours.Values)
            {
                if (m.name.StartsWith("Warren_")) // 게임에 같은 이름이 없는 자체 재질은 셀 재질의 셰이더를 쓴다
                {
                    if (native.TryGetValue("Generator_Cell", out var cell) && cell.shader != null)
                    {
                        // Keywords are saved before the shader swap and written back after it, so
                        // the material keeps its own keyword set on the cell shader.
                        var kw = m.shaderKeywords;
                        m.shader = cell.shader;
                        m.shaderKeywords = kw;

                        // CellParts 재질의 빈 텍스처는 셀 재질의 것으로 채운다
                        var n = 0;
                        // Only texture slots that this material has but leaves empty, and that the
                        // cell material fills, are copied.
                        if (m.name.Contains("CellParts"))
                        {
                            foreach (var pn in cell.GetTexturePropertyNames())
                            {
                                if (m.HasProperty(pn) && m.GetTexture(pn) == null && cell.GetTexture(pn) != null)
                                {
                                    m.SetTexture(pn, cell.GetTexture(pn));
                                    n++;
                                }
                            }
                        }

                        fixedN++;
                        EntryPoint.L.LogInfo($"CHARGERMAT '{m.name}' 셰이더 <- 셀 '{cell.shader.name}'" + (n > 0 ? $", 셀 텍스처 {n}개 채움" : ""));
                    }
                    else
                    {
                        unresolved++;
                        EntryPoint.L.LogWarning($"CHARGERMAT '{m.name}' 셀 재질이 아직 로드 안 됨");
                    }

                    continue;
                }

                if (!native.TryGetValue(m.name, out var g))
                {
                    unresolved++;
                    EntryPoint.L.LogWarning($"CHARGERMAT '{m.name}' 게임 재질이 아직 로드 안 됨 (셰이더 '{m.shader?.name}' 그대로)");
                    continue;
                }

                // The shader is assigned before CopyPropertiesFromMaterial, then keywords and
                // render queue are taken from the game material as well.
                m.shader = g.shader;
                m.CopyPropertiesFromMaterial(g); // 색깔·텍스처 등 게임 재질의 값을 가져옴
                m.shaderKeywords = g.shaderKeywords;
                m.renderQueue = g.renderQueue;

                fixedN++;
                EntryPoint.L.LogInfo($"CHARGERMAT '{m.name}' <- 게임 재질 (셰이더 '{g.shader?.name}')");
            }

            if (unresolved == 0)
            {
                s_matsFixed = true; // 다 고쳤으니 다시 뒤지지 않음(못 찾은 재질이 있으면 다음 빌드 때 다시 시도)
            }
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError("CHARGERMAT 실패: " + e.Message);
        }
    }

    // 진단: 충전기를 들고 있을 때 셀 모델의 축 방향과 화면(뷰포트) 위치를 한 번 출력한다.
    private static void LogHeldAxes()
    {
        // 월드 좌표를 0~1 뷰포트 좌표 문자열로 바꾼다
        static string VP(Camera cam, Vector3 w)
        {
            var s = cam.WorldToViewportPoint(w);
            return $"({s.x:F2},{s.y:F2})";
        }

        try
        {
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var p) || p == null || p.FPItemHolder == null)
            {
                return;
            }

            var held = p.FPItemHolder.WieldedItem;
            if (held == null || held.ItemDataBlock == null)
            {
                s_wieldPtr = IntPtr.Zero; // 비어 있음: 다음 들기가 새 들기로 판단되도록 기록을 지운다.
                return;
            }

            if (held.Pointer != s_wieldPtr)
            {
                s_wieldPtr = held.Pointer;
                s_wieldSince = Time.time;
                return; // 새로 든 아이템: 든 시각만 기록한다.
            }

            // 들고 0.3초 뒤 FPS 렌더링 재질을 아이템마다 한 번 맞춘다.
            var id = held.ItemDataBlock.persistentID;
            // s_fpsFixedPtr is not cleared when the hand empties, so re-wielding the same object
            // does not repeat the fix, while a different object does.
            if ((id == ITEM_ID || id == DOCK_TOOL_ITEM_ID) && held.Pointer != s_fpsFixedPtr && Time.time - s_wieldSince >= 0.3f)
            {
                s_fpsFixedPtr = held.Pointer;
                // Materials are changed only for ITEM_ID; for the dock tool the call just logs the
                // current state.
                try { FixHeldFpsRendering(held.gameObject, id == ITEM_ID, "들고 0.3초 뒤 확인"); }
                catch (Exception e) { EntryPoint.L.LogError("CHARGERFPS 실패: " + e.Message); }
            }

            if (Time.time - s_wieldSince < 2f) // 들고 2초가 지나기 전에는 더 보지 않는다
            {
                return;
            }

            // 1인칭 보기 화면이 어느 카메라 기준인지 본다
            if ((id == ITEM_ID || id == DOCK_TOOL_ITEM_ID) && !s_viewLogged.Contains(id))
            {
                s_viewLogged.Add(id);
                Transform cellHL = null;
                foreach (var t in held.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "g_Generator_Cell")
                    {
                        cellHL = t;
                        break;
                    }
                }

                var rHL = cellHL != null ? cellHL.GetComponent<Renderer>() : null;
                Camera itemCam = null;
                try { itemCam = p.FPItemHolder.m_ItemLayerCamera; } catch { }
                if (rHL != null)
                {
                    var bc = rHL.bounds;
                    // Logs the cell bounds in viewport coordinates for both the item-layer camera
                    // and the FPS camera, skipping either when null.
                    foreach (var viewCam in new[] { itemCam, p.FPSCamera.GetComponent<Camera>() })
                    {
                        if (viewCam == null) continue;
                        EntryPoint.L.LogInfo($"{VIEW_LOG} item {id} 카메라 '{viewCam.name}' fov {viewCam.fieldOfView:F0}: 중심 {VP(viewCam, bc.center)} min {VP(viewCam, bc.min)} max {VP(viewCam, bc.max)} (화면 좌표 0~1, 0.5 = 가운데)");
                    }
                }
            }

            if (s_axesLogged || id != ITEM_ID)
            {
                return;
            }

            Transform cell = null;
            foreach (var t in held.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "g_Generator_Cell")
                {
                    cell = t;
                    break;
                }
            }

            // Returns without setting s_axesLogged, so the next tick tries again.
            if (cell == null || cell.parent == null)
            {
                return; // 아직 만들어지지 않음 — 다음 틱에 다시 본다
            }

            var cam = p.FPSCamera.transform;

            // 셀 모델의 프레임: 부모 기준 고정 위치·회전
            Matrix4x4 cellFrame = cell.parent.localToWorldMatrix
                * Matrix4x4.TRS(new Vector3(-0.010910415f, 0.14715542f, 0.100272606f),
                    new Quaternion(0.5f, 0.50000006f, 0.5f, 0.4999999f), Vector3.one);

            string Dir(Vector3 local) // 축 방향(셀 로컬)을 카메라의 오른쪽/위/앞 성분으로
            {
                var d = cam.InverseTransformDirection(cellFrame.MultiplyVector(local)).normalized;
                return $"(오른쪽 {d.x:F2}, 위 {d.y:F2}, 앞 {d.z:F2})";
            }

            var rend = cell.GetComponent<Renderer>();
            // The model centre comes from the renderer bounds when a renderer exists, otherwise
            // from the transform position, both expressed in camera-local coordinates.
            var cp = cam.InverseTransformPoint(rend != null ? rend.bounds.center : cell.position);
            EntryPoint.L.LogInfo($"CHARGERAXES 셀좌표 X -> {Dir(Vector3.right)}, Y -> {Dir(Vector3.up)}, Z -> {Dir(Vector3.forward)}; 모델 중심(카메라 기준) 오른쪽 {cp.x:F2} 위 {cp.y:F2} 앞 {cp.z:F2}");
            s_axesLogged = true;
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError("CHARGERAXES 실패: " + e.Message);
            // A failure also sets the flag, so a case that throws is not retried every tick.
            s_axesLogged = true;
        }
    }

    // 첫 재질의 _EnableFPSRendering 값과 FPS 키워드를 나머지 재질에 맞추고(apply), 상태를 로그에 남긴다.
    private static void FixHeldFpsRendering(GameObject go, bool apply, string why)
    {
        var prop = Shader.PropertyToID("_EnableFPSRendering");
        var changed = 0;
        var sb = new StringBuilder();

        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.materials;
            if (mats == null || mats.Length == 0) continue;

            var first = mats[0];
            if (first == null || !first.HasProperty(prop)) continue;

            var fps = first.GetFloat(prop);
            var kws = new List<string>();
            foreach (var k in first.shaderKeywords) kws.Add(k);
            sb.Append($" | {r.name}: [0] '{first.name}' fps {fps:F0} kw[{string.Join(",", kws)}]");

            // From index 1 on, copies the float where the property exists and enables the first
            // material's keywords containing "FPS"; no keyword is ever disabled.
            for (var i = 1; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;

                var before = m.HasProperty(prop) ? m.GetFloat(prop).ToString("F0") : "-";
                if (apply)
                {
                    if (m.HasProperty(prop)) m.SetFloat(prop, fps);
                    foreach (var k in kws)
                    {
                        if (k.Contains("FPS") && !m.IsKeywordEnabled(k)) m.EnableKeyword(k);
                    }

                    // Counted for every non-null material visited while apply is true, even when
                    // nothing actually differed.
                    changed++;
                }

                // The log shows the ENABLE_FPS_RENDERING state after any change.
                var kwOn = m.IsKeywordEnabled("ENABLE_FPS_RENDERING");
                sb.Append($" [{i}] '{m.name}' fps {before}" + (apply ? $"->{fps:F0}" : "") + (kwOn ? " kw on" : " kw off"));
            }
        }

        EntryPoint.L.LogInfo($"CHARGERFPS {why}: {(apply ? $"재질 {changed}개 맞춤" : "확인만")}{sb}");
    }

    // 들고 있는 충전기의 셀 렌더러를 매 프레임 보고, 첫 재질만 FPS 렌더링이 켜졌으면 나머지를 맞춘다.
    private static void FpsPoll()
    {
        try
        {
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var p) || p == null || p.FPItemHolder == null)
            {
                return;
            }

            var held = p.FPItemHolder.WieldedItem;
            if (held == null || held.ItemDataBlock == null || held.ItemDataBlock.persistentID != ITEM_ID)
            {
                // Clearing the pointer makes the next wield, even of the same object, re-run the
                // setup below; CollectBlades' pointer set prevents duplicate blades.
                s_pollPtr = IntPtr.Zero;
                return;
            }

            if (held.Pointer != s_pollPtr)
            {
                s_pollPtr = held.Pointer;
                s_pollDone = false;
                s_pollRenderer = null;
                s_pollSince = Time.time;
                foreach (var t in held.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "g_Generator_Cell")
                    {
                        s_pollRenderer = t.GetComponent<Renderer>();
                        break;
                    }
                }

                CollectBlades(held.gameObject, "1인칭");
                ChargerDock.FixInsertType(held);
            }

            if (s_pollDone || s_pollRenderer == null)
            {
                return;
            }

            var mats = s_pollRenderer.materials;
            // Needs at least two materials, since the check compares material 1 against material
            // 0.
            if (mats == null || mats.Length < 2 || mats[0] == null)
            {
                return;
            }

            if (!mats[0].IsKeywordEnabled("ENABLE_FPS_RENDERING"))
            {
                return;
            }

            if (mats[1] != null && mats[1].IsKeywordEnabled("ENABLE_FPS_RENDERING"))
            {
                s_pollDone = true;
                return;
            }

            FixHeldFpsRendering(held.gameObject, true, $"매 프레임 감시 (들고 {Time.time - s_pollSince:F2}s 뒤)");
            s_pollDone = true;
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError("CHARGERFPS 감시 실패: " + e.Message);
            // Any exception marks the poll done, so a throwing object is not retried every frame.
            s_pollDone = true;
        }
    }

    private static bool s_axesLogged;
    private static IntPtr s_wieldPtr; // 마지막으로 들고 있던 아이템(다른 아이템으로 바뀌면 들기 순서를 다시 센다)
    private static float s_wieldSince;
    private static IntPtr s_fpsFixedPtr; // FPS 재질을 맞춘 게임 오브젝트(들기 순서마다 한 번만 실행)
    private static IntPtr s_pollPtr; // 들기 순서 감시용 게임 오브젝트
    private static Renderer s_pollRenderer;
    private static bool s_pollDone;
    private static float s_pollSince;
    /// <summary>
    /// Cleared in Setup, so each id's view log appears once per level.
    /// </summary>
    private static readonly HashSet<uint> s_viewLogged = new(); // 1인칭 보기 화면 정보를 아이템마다 한 번만 로그에 남긴다

    // 게임이 FPS 렌더링을 바꾼 뒤, 충전기 모델이면 재질을 다시 맞춘다.
    [HarmonyPatch(typeof(Player.PlayerBackpackManager), nameof(Player.PlayerBackpackManager.SetFPSRendering))]
    internal static class Patch_SetFPSRendering
    {
        /// <summary>
        /// Harmony postfix: __0 and __1 are the patched method's first and second arguments. Only
        /// objects with a renderer whose first shared material name starts with "Warren_Charger",
        /// among two or more materials, are fixed; exceptions are logged rather than passed back to
        /// the caller.
        /// </summary>
        private static void Postfix(GameObject __0, bool __1)
        {
            try
            {
                if (__0 == null)
                {
                    return;
                }

                var ours = false;

                foreach (var r in __0.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    if (mats != null && mats.Length > 1 && mats[0] != null && mats[0].name.StartsWith("Warren_Charger"))
                    {
                        ours = true;
                        break;
                    }
                }

                if (!ours)
                {
                    return;
                }

                FixHeldFpsRendering(__0, true, $"SetFPSRendering({__1}) 직후");
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError("CHARGERFPS 패치 실패: " + e.Message);
            }
        }
    }
}
