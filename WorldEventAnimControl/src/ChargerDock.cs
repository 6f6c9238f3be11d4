/*
 * Turns chosen power generators into docks that accept one configured carry item, hold that item
 * locked in place until a world event or test key unlocks it, and dress the generator with extra
 * props. Settings come from a JSON file next to the assembly. A prefix on generator Setup clones
 * the first generator set up in a level once for each dock that spawns its own generator, and
 * OnBuildDone places those clones. A postfix on Setup matches existing generators to docks by
 * position. Both paths end in FinishSetup, and later insert, remove, pickup and status patches all
 * look up the shared s_live list.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;
using GTFO.API;
using Player;
using SNetwork;
using CustomWardenObjectiveEventData = GameData.WardenObjectiveEventData;
using LevelGeneration;
using GameData;
using AIGraph;


namespace WorldEventAnimControl
{
    /// <summary>
    /// The class-level HarmonyPatch lets Harmony find the method-level patch attributes below; each
    /// patch catches its own exceptions so a failure only logs.
    /// </summary>
    [HarmonyPatch]
    internal static class ChargerDock
    {
        public const uint EVENT_ID = 8662u;
        /// <summary>
        /// Asset paths passed to AssetAPI.GetLoadedAsset; when an asset is not loaded, the prop
        /// that uses it logs a warning and is skipped.
        /// </summary>
        private const string SHELL_PREFAB = "assets/warren/props/dock/warren_dock.prefab";
        private const string CORDS_PREFAB = "assets/warren/props/dock/warren_dock_cords.prefab";
        private const string VISUAL_PREFAB = "assets/warren/props/charger/warren_charger_pickup.prefab";
        private const string CABLE_PREFAB = "assets/warren/props/dock/warren_cable_bundle.prefab";
        private const string CABLEBOX_PREFAB = "assets/warren/props/dock/warren_cable_box.prefab";
        /// <summary>
        /// Length in metres of one cable segment at z scale 1; Piece scales by len / CABLE_PIECE,
        /// and SpawnCeilingCables splits runs into chunks no longer than this, so a 4.5 m run
        /// becomes pieces of 2, 2 and 0.5 m.
        /// </summary>
        private const float CABLE_PIECE = 2f;
        /// <summary>
        /// Lenient parsing: comments and trailing commas are allowed, and property names match
        /// regardless of case, so "itemid" fills ItemID.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Null means no file, a failed read or a JSON null; Pre_Setup and Post_Setup call Reload
        /// again while it stays null.
        /// </summary>
        private static Config? s_cfg;
        /// <summary>
        /// One entry per generator registered as a dock; Find searches it by native pointer, and
        /// every patch uses it to tell docks from ordinary generators.
        /// </summary>
        private static readonly List<Live> s_live = new();
        /// <summary>
        /// Native pointers of held items already given the PowerCell insert type, so FixInsertType
        /// changes each item once until Clear empties the set.
        /// </summary>
        private static readonly HashSet<IntPtr> s_insertTypeFixed = new();
        /// <summary>
        /// Clone GameObjects that SetupPending activated; Clear destroys them when a level is torn
        /// down.
        /// </summary>
        private static readonly List<GameObject> s_created = new();
        /// <summary>
        /// Clones made in Pre_Setup, still inactive, waiting for SetupPending to place them; each
        /// pairs the dock definition with its copy.
        /// </summary>
        private static readonly List<(Dock Def, GameObject Gen)> s_pending = new();
        /// <summary>
        /// Set by the first generator Setup of a level so cloning happens once; Clear resets it for
        /// the next level.
        /// </summary>
        private static bool s_cloned;
        /// <summary>
        /// The generator the clones were copied from; HideSource may deactivate it once at least
        /// one clone exists.
        /// </summary>
        private static LG_PowerGenerator_Core? s_source;
        /// <summary>
        /// Starts locked, so the first Home press in Tick flips it to false and unlocks every dock.
        /// </summary>
        private static bool s_testLocked = true;

        /// <summary>
        /// Adds or removes the cord prop for a dock. Hiding, or a dock with Cords off, destroys any
        /// existing cords; showing does nothing if cords already exist, so repeated status events
        /// do not stack copies.
        /// </summary>
        private static void ShowCords(Live live, bool show)
        {
            try
            {
                // A dock with Cords set to false is treated like a hide request, so a lingering
                // cord object is also removed.
                if (!show || !live.Def.Cords)
                {
                    if (live.Cords != null)
                    {
                        UnityEngine.Object.Destroy(live.Cords);
                        live.Cords = null;
                        EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 전원 코드 제거");
                    }
                    return;
                }
                if (live.Cords != null) return;
                var prefab = GTFO.API.AssetAPI.GetLoadedAsset(CORDS_PREFAB)?.TryCast<GameObject>();
                if (prefab == null)
                {
                    EntryPoint.L.LogWarning($"DOCK 전원 코드 프리팹 없음: {CORDS_PREFAB}");
                    return;
                }
                // Cords are placed at the cabinet frame, the same pose the shell uses, then
                // parented to the generator with their world pose kept.
                CabinetFrame(live, out var pos, out var rot);
                var obj = UnityEngine.Object.Instantiate(prefab, pos, rot);
                obj.name = "Warren_Dock_Cords_" + live.Def.Name;
                obj.transform.SetParent(live.Gen.transform, worldPositionStays: true);
                // Every collider under the cords, active or not, is switched off so the prop adds
                // no collision.
                foreach (var c in obj.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                live.Cords = obj;
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 전원 코드 생성 ({pos.x:F2},{pos.y:F2},{pos.z:F2})");
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"DOCK 전원 코드 실패: {ex.Message}");
            }
        }

        // ---------- 설정 파일 ----------

        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(ChargerDock).Assembly.Location) ?? "",
            "WorldEventAnimControl", "ChargerDock.json");

        /// <summary>
        /// True once any dock is registered or any clone is still waiting to be placed.
        /// </summary>
        internal static bool HasDocks => s_live.Count > 0 || s_pending.Count > 0;

        /// <summary>
        /// Clears the old config first, so a missing or unreadable file leaves s_cfg null and turns
        /// dock handling off instead of keeping stale settings.
        /// </summary>
        public static void Reload()
        {
            s_cfg = null;
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    EntryPoint.L.LogInfo($"DOCK 설정 없음 (ChargerDock.json)");
                    return;
                }
                // Deserialization errors land in the catch below and leave s_cfg null.
                s_cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                EntryPoint.L.LogInfo($"DOCK 설정 {s_cfg?.Docks.Count ?? 0}개 읽음 (다른 발전기 차단 {s_cfg?.BlockOtherGenerators})");
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"DOCK 설정 읽기 실패: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets all static state for a new level. Placed clones and still-pending clones are
        /// destroyed and counted; then the lists, the fixed-item set, the log caps, the cloning
        /// flag and the source are cleared so the next level clones again.
        /// </summary>
        public static void Clear()
        {
            int n = 0;
            foreach (var go in s_created)
            {
                try
                {
                    if (go != null) { UnityEngine.Object.Destroy(go); n++; }
                }
                catch { }
            }
            // Pending clones were never activated or added to s_created, so they need their own
            // destroy pass.
            foreach (var p in s_pending)
            {
                var g = p.Gen;
                try
                {
                    if (g != null) { UnityEngine.Object.Destroy(g); n++; }
                }
                catch { }
            }
            if (n > 0) EntryPoint.L.LogInfo($"DOCK 레벨 정리: 만든 발전기 {n}개 지움");
            s_created.Clear();
            s_live.Clear();
            s_insertTypeFixed.Clear();
            // Log caps go back to zero so each level gets its first three insert-type and guard
            // messages again.
            s_resetLogged = 0;
            s_guardLogged = 0;
            s_pending.Clear();
            s_cloned = false;
            s_source = null;
        }

        /// <summary>
        /// Deactivates the generator the clones were copied from, but only when HideSourceGenerator
        /// is set and at least one registered dock is a clone. The source's terminal item is
        /// deregistered first so it leaves the level interaction manager's terminal registry. A
        /// failure there is only a warning, and hiding still goes ahead.
        /// </summary>
        private static void HideSource()
        {
            try
            {
                if (s_cfg == null || !s_cfg.HideSourceGenerator || s_source == null) return;
                bool anyClone = false;
                // With no clone registered, the source is left visible.
                foreach (var l in s_live) if (l.IsClone) { anyClone = true; break; }
                if (!anyClone)
                {
                    EntryPoint.L.LogInfo("DOCK 원본 발전기 숨김: 이 레벨엔 복사본 도크가 없어서 그대로 둠");
                    return;
                }
                string name = "?";
                // The name is only for logging, so a failed read keeps "?".
                try { name = s_source.PublicName; } catch { }
                var pos = s_source.transform.position;
                try
                {
                    var t = s_source.m_terminalItem;
                    if (t != null) LG_LevelInteractionManager.DeregisterTerminalItem(t);
                }
                catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK 원본 발전기 '{name}' 터미널 목록에서 빼기 실패: {ex.Message}"); }
                s_source.gameObject.SetActive(false);
                EntryPoint.L.LogInfo($"DOCK 원본 발전기 '{name}' ({pos.x:F2},{pos.y:F2},{pos.z:F2}) 숨김 (HideSourceGenerator) - 도크 복제용으로만 씀");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 원본 발전기 숨김 실패: {ex.Message}"); }
        }

        // 레벨의 발전기가 Setup() 되기 전에 복사본을 먼저 만든다. 복사본은 레벨이 처음 만든 모습 그대로다.
        [HarmonyPatch(typeof(LG_PowerGenerator_Core), "Setup")]
        [HarmonyPrefix]
        private static void Pre_Setup(LG_PowerGenerator_Core __instance)
        {
            // Clones are made before the original runs Setup, so each copy is the generator as the
            // level built it. The first generator reaching this point becomes the source. Every
            // dock with Spawn set that passes the layout filter gets an inactive copy queued in
            // s_pending.
            try
            {
                if (s_cloned || __instance == null) return;
                // SetupPending calls Setup on the clones, which enters this prefix again; the name
                // prefix set below keeps them from cloning themselves.
                if (__instance.gameObject.name.StartsWith("Warren_Dock_Gen")) return; // 우리가 만든 발전기가 Setup 될 때
                if (s_cfg == null) Reload();
                if (s_cfg == null) return;
                var exped = RundownManager.ActiveExpedition;
                uint layout = exped == null ? 0u : exped.LevelLayoutData;
                // Set before the loop, so a level with no matching docks still records its source
                // and never clones again until Clear.
                s_cloned = true;
                s_source = __instance;
                foreach (var d in s_cfg.Docks)
                {
                    if (!d.Spawn) continue;
                    // A layout of 0 on either side matches everything: a dock with LevelLayout 5
                    // is skipped under layout 7 but used under 5 or when no expedition is active.
                    if (d.LevelLayout != 0 && layout != 0 && d.LevelLayout != layout) continue;
                    var copy = UnityEngine.Object.Instantiate(__instance.gameObject);
                    copy.name = "Warren_Dock_Gen_" + d.Name;
                    // Copies stay inactive until SetupPending has moved them into place.
                    copy.SetActive(false);
                    s_pending.Add((d, copy));
                }
                if (s_pending.Count > 0)
                    EntryPoint.L.LogInfo($"DOCK 발전기 '{__instance.gameObject.name}' Setup 전 복사본 {s_pending.Count}개 만듦");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 발전기 복사 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Places each queued clone, gives it a course node and runs its Setup. The queue is copied
        /// and cleared first so nothing runs twice if Setup re-enters this code. A clone whose wall
        /// or course node cannot be found is destroyed rather than left inactive.
        /// </summary>
        private static void SetupPending()
        {
            if (s_pending.Count == 0) return;
            var snap = new List<(Dock, GameObject)>(s_pending);
            s_pending.Clear();
            foreach (var p in snap)
            {
                var d = p.Item1;
                var copy = p.Item2;
                try
                {
                    // Without an Anchor the generator uses the configured Position and RotY
                    // directly.
                    var pos = new Vector3(d.Position.x, d.Position.y, d.Position.z);
                    var rot = Quaternion.Euler(0f, d.RotY, 0f);

                    // 벽에 붙이기: 벽을 찾으면 발전기도 옮겨서 케비닛이 벽 앞에 서게 한다.
                    if (d.Anchor != null)
                    {
                        // The generator pose is solved so CabinetFrame lands on the anchor: rot *
                        // shellR equals cabRot, and rot * ShellOffset is subtracted from cabPos.
                        // With ShellRotY 0, ShellOffset (0,0,0.1) and cabRot identity, rot is
                        // identity and the generator sits 0.1 m behind the cabinet point on z.
                        if (ResolveAnchor(d, out var cabPos, out var cabRot))
                        {
                            var so = new Vector3(d.ShellOffset.x, d.ShellOffset.y, d.ShellOffset.z);
                            var shellR = Quaternion.Euler(0f, d.ShellRotY, 0f);
                            rot = cabRot * Quaternion.Inverse(shellR);
                            pos = cabPos - rot * so;
                        }
                        else
                        {
                            EntryPoint.L.LogError($"DOCK '{d.Name}' 벽을 못 찾아서 발전기를 안 만듦 (F8 을 다시 찍어야 함)");
                            UnityEngine.Object.Destroy(copy);
                            continue;
                        }
                    }

                    var gen = copy.GetComponent<LG_PowerGenerator_Core>();
                    if (gen == null)
                    {
                        EntryPoint.L.LogError($"DOCK '{d.Name}' 복사본에 LG_PowerGenerator_Core 없음");
                        UnityEngine.Object.Destroy(copy);
                        continue;
                    }

                    // Setup needs a spawn node, so a clone more than 8 m from any navigation point
                    // is dropped.
                    var node = FindCourseNode(pos);
                    if (node == null)
                    {
                        EntryPoint.L.LogError($"DOCK '{d.Name}' ({pos.x:F2},{pos.y:F2},{pos.z:F2}) 근처 코스 노드가 없어서 발전기를 안 만듦");
                        UnityEngine.Object.Destroy(copy);
                        continue;
                    }
                    var zone = node.m_zone != null ? node.m_zone.AliasName : "?";
                    // Parenting keeps local values, and the world pose is set right after, so the
                    // area's transform does not shift the final placement.
                    try { if (node.m_area != null) copy.transform.SetParent(node.m_area.transform, false); } catch { }
                    copy.transform.SetPositionAndRotation(pos, rot);
                    gen.SpawnNode = node;
                    // 미션 워든의 발전기(월드 이벤트가 이름으로 찾고 항상 보이는 목표)와 이름이 같으면
                    // PowerGeneratorClusterManager.Spawn 이 이 발전기를 그 목표로 맞장구쳐서 마커/충전 거리가 따라붙는다. 그 연결을 끊는다.
                    try { gen.m_isWardenObjective = false; } catch { }
                    // The Live entry is added before gen.Setup, so Post_Setup finds it through
                    // Find and runs FinishSetup instead of trying to match it by position.
                    var live = new Live { Def = d, Gen = gen, Locked = d.LockedAtStart, IsClone = true };
                    s_live.Add(live);
                    s_created.Add(copy);
                    copy.SetActive(true);
                    gen.Setup();
                    // Run after Setup, so the clone accepts an item from the start.
                    try { gen.SetCanTakePowerCell(true); }
                    catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK '{d.Name}' 삽입 허용 실패: {ex.Message}"); }
                    EntryPoint.L.LogInfo($"DOCK '{d.Name}' 발전기 생성 ({pos.x:F2},{pos.y:F2},{pos.z:F2}) rotY {rot.eulerAngles.y:F0} 존 {zone} 이름 '{gen.PublicName}'");
                }
                catch (Exception ex) { EntryPoint.L.LogError($"DOCK '{d.Name}' 발전기 생성 실패: {ex}"); }
            }
        }

        /// <summary>
        /// Returns the course node for a position. It first asks TryGetCourseNode with a 6 m radius
        /// in Reality. If that fails, it scans every navigation point of every course node on the
        /// current floor and keeps the nearest one under 8 m. A point 5 m away (25 squared) is
        /// accepted; one 9 m away (81) is not. It returns null when both searches fail.
        /// </summary>
        internal static AIG_CourseNode? FindCourseNode(Vector3 pos)
        {
            try
            {
                if (AIG_CourseNode.TryGetCourseNode(eDimensionIndex.Reality, pos, 6f, out var n) && n != null)
                    return n;
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK TryGetCourseNode 실패: {ex.Message}"); }

            // 노드 반지름(6) 안에 없으면 가장 가까운 내비 지점이 속한 코스 노드를 쓴다.
            AIG_CourseNode? best = null;
            // Compared with squared distances, so 64 means 8 m without taking square roots.
            float bestSq = 64f; // 8 m 밖이면 더 찾지 않는다.
            try
            {
                foreach (var z in Builder.CurrentFloor.allZones)
                {
                    if (z?.m_courseNodes == null) continue;
                    foreach (var node in z.m_courseNodes)
                    {
                        var ns = node?.m_nodeCluster?.m_nodes;
                        if (ns == null) continue;
                        for (int i = 0; i < ns.Count; i++)
                        {
                            var p = ns[i];
                            if (p == null) continue;
                            float sq = (p.Position - pos).sqrMagnitude;
                            // Strictly smaller, so on equal distance the node scanned first is
                            // kept.
                            if (sq < bestSq) { bestSq = sq; best = node; }
                        }
                    }
                }
                if (best != null)
                    EntryPoint.L.LogInfo($"DOCK 코스 노드 = 가장 가까운 내비 지점 ({Mathf.Sqrt(bestSq):F1} m, {best.m_zone?.AliasName})");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK 코스 노드 찾기 실패: {ex.Message}"); }
            return best;
        }

        // ---------- 레벨 빌드 끝 ----------

        public static void OnBuildDone()
        {
            // Runs after the level is built: clones are placed first, then the source is hidden,
            // which needs the clones already in s_live, and finally every Spawn dock without a
            // registered Live entry is reported.
            try
            {
                if (s_cfg == null) return;
                SetupPending();
                HideSource();
                foreach (var d in s_cfg.Docks)
                {
                    if (!d.Spawn) continue;
                    bool found = false;
                    // Compares definition objects by reference, since each Live holds the same
                    // Dock instance from s_cfg.Docks.
                    foreach (var l in s_live) if (ReferenceEquals(l.Def, d)) { found = true; break; }
                    if (!found)
                        EntryPoint.L.LogWarning($"DOCK '{d.Name}' 발전기가 안 만들어짐 (레벨에 복사할 발전기가 없었거나 Setup 실패)");
                }
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 빌드 끝 검사 실패: {ex.Message}"); }
        }

        // 카메라가 보는 벽을 찾아 케비닛 자리(벽 앞)와 벽에서 나오는 방향을 잡는다.
        // 방향은 눈높이 아래에서 쏘고 바닥은 케비닛 자리 위에서 아래로 찾아 계산하므로
        // 카피의 위치와 회전을 옮겨도 결과가 같다.
        private static bool ResolveAnchor(Dock d, out Vector3 cabPos, out Quaternion cabRot)
        {
            // Both outputs are set before any early return, so callers get zero and identity on
            // failure.
            cabPos = Vector3.zero; cabRot = Quaternion.identity;
            var a = d.Anchor;
            if (a == null || a.Cam == null) return false;
            var cam = new Vector3(a.Cam.x, a.Cam.y, a.Cam.z);
            // Yaw in degrees on the horizontal plane: 0 gives (0,0,1) and 90 gives (1,0,0).
            var fwd = new Vector3(Mathf.Sin(a.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(a.Yaw * Mathf.Deg2Rad));
            // The ray starts EyeDrop below the recorded camera and 0.3 m ahead, and ignores
            // trigger colliders, so it finds the first solid surface along the view within
            // MaxDist.
            if (!Physics.Raycast(cam - Vector3.up * a.EyeDrop + fwd * 0.3f, fwd, out var hit,
                a.MaxDist, ~0, QueryTriggerInteraction.Ignore))
            {
                EntryPoint.L.LogWarning($"DOCK '{d.Name}' 벽 못 찾음 (cam ({cam.x:F2},{cam.y:F2},{cam.z:F2}) yaw {a.Yaw:F1}, {a.MaxDist} m)");
                return false;
            }
            // The normal is flattened to keep the cabinet upright; if the hit is a floor or
            // ceiling the flat part is nearly zero, so the direction back toward the camera is
            // used instead.
            var n = hit.normal; n.y = 0f;
            if (n.sqrMagnitude < 1e-4f) n = -fwd;
            n.Normalize();
            // The cabinet faces out of the wall along the flattened normal.
            cabRot = Quaternion.LookRotation(n, Vector3.up);
            // The cabinet stands Back metres out from the hit point and Side metres along its own
            // right axis: a hit at (0,1,5) with normal (0,0,-1), Back 0.75 and Side 0 gives
            // (0,1,4.25).
            var frame = hit.point + n * a.Back + cabRot * new Vector3(a.Side, 0f, 0f);
            // 바닥: 케비닛 자리 1 m 위에서 아래로 쏜다.
            float floorY = cam.y - 1.7f;
            string floorWhy = "cam-1.7";
            // A downward ray from 1 m above the cabinet point, 4 m long, finds the floor; with no
            // hit the floor is assumed 1.7 m below the recorded camera.
            if (Physics.Raycast(frame + Vector3.up * 1.0f, Vector3.down, out var dn, 4f, ~0, QueryTriggerInteraction.Ignore))
            {
                floorY = dn.point.y;
                floorWhy = dn.collider.gameObject.name;
            }
            // Up lifts the cabinet above the found floor, and x and z come from the wall point, so
            // where the clone stood before has no effect.
            cabPos = new Vector3(frame.x, floorY + a.Up, frame.z);
            EntryPoint.L.LogInfo($"DOCK '{d.Name}' 벽 ({hit.point.x:F2},{hit.point.y:F2},{hit.point.z:F2}) '{hit.collider.gameObject.name}' 법선 ({n.x:F2},{n.z:F2}) 거리 {hit.distance:F2} 바닥 '{floorWhy}' -> 케비닛 ({cabPos.x:F2},{cabPos.y:F2},{cabPos.z:F2}) rotY {cabRot.eulerAngles.y:F0}");
            return true;
        }

        /// <summary>
        /// Runs one event list from a warden objective block. Nothing happens unless both Block and
        /// List are set. Only three list names are known; any other name, or a block that is not
        /// found, gives a warning. The chosen list goes to CheckAndExecuteEventsOnTrigger with
        /// trigger None.
        /// </summary>
        private static void FireEvents(Live live, EventRef? r, string why)
        {
            if (r == null || r.Block == 0 || string.IsNullOrEmpty(r.List)) return;
            try
            {
                var block = WardenObjectiveDataBlock.GetBlock(r.Block);
                if (block == null)
                {
                    EntryPoint.L.LogWarning($"DOCK '{live.Def.Name}' 이벤트 블록 {r.Block} 없음");
                    return;
                }
                Il2CppSystem.Collections.Generic.List<CustomWardenObjectiveEventData>? list = null;
                switch (r.List)
                {
                    case "EventsOnActivate": list = block.EventsOnActivate; break;
                    case "EventsOnElevatorLand": list = block.EventsOnElevatorLand; break;
                    case "EventsOnGotoWin": list = block.EventsOnGotoWin; break;
                }
                if (list == null)
                {
                    EntryPoint.L.LogWarning($"DOCK '{live.Def.Name}' 이벤트 목록 '{r.List}' 모름 (EventsOnActivate/EventsOnElevatorLand/EventsOnGotoWin)");
                    return;
                }
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' {why} 이벤트 {list.Count}개 실행 (블록 {r.Block} {r.List})");
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list, eWardenObjectiveEventTrigger.None, true, 0f, null);
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 이벤트 실행 실패: {ex.Message}"); }
        }

        // ---------- 모형 ----------

        private static void ShowVisual(Live live, bool show)
        {
            // Shows or hides a model of the inserted item. Hiding destroys the model and turns the
            // real placed item's renderers back on. Showing, when ShowInserted is set, turns those
            // renderers off and builds the model only once.
            try
            {
                if (!show)
                {
                    if (live.Visual != null)
                    {
                        UnityEngine.Object.Destroy(live.Visual);
                        EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 모형 제거");
                    }
                    live.Visual = null;
                    // 꽂힌 아이템의 렌더러를 다시 켠다.
                    ChargerAnim.SetPlacedItemRenderers(live.Def.ItemID, live.Gen.transform.position, 2.5f, true);
                    return;
                }
                if (!live.Def.ShowInserted) return;
                // 꽂힌 아이템의 렌더러를 끄고 우리 모형을 놓는다.
                ChargerAnim.SetPlacedItemRenderers(live.Def.ItemID, live.Gen.transform.position, 2.5f, false);
                if (live.Visual != null) return;
                var prefab = GTFO.API.AssetAPI.GetLoadedAsset(VISUAL_PREFAB)?.TryCast<GameObject>();
                if (prefab == null)
                {
                    EntryPoint.L.LogWarning($"DOCK 모형 프리팹 없음 {VISUAL_PREFAB}");
                    return;
                }
                Transform? src = null;
                // Only the g_Generator_Cell child of the prefab is copied; a prefab without it
                // gives no model.
                foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                    if (t.name == "g_Generator_Cell") { src = t; break; }
                if (src == null)
                {
                    EntryPoint.L.LogWarning("DOCK 모형: 프리팹에 g_Generator_Cell 없음");
                    return;
                }
                var obj = UnityEngine.Object.Instantiate(src.gameObject);
                obj.name = "Warren_Dock_Visual";
                // The model gets a local pose on the generator from VisualPos, VisualEuler and
                // VisualScale, so it follows the generator.
                obj.transform.SetParent(live.Gen.transform, worldPositionStays: false);
                obj.transform.localPosition = new Vector3(live.Def.VisualPos.x, live.Def.VisualPos.y, live.Def.VisualPos.z);
                obj.transform.localRotation = Quaternion.Euler(live.Def.VisualEuler.x, live.Def.VisualEuler.y, live.Def.VisualEuler.z);
                obj.transform.localScale = Vector3.one * live.Def.VisualScale;
                // Renderers are forced on and colliders off, so the copy is visible but has no
                // collision.
                foreach (var r in obj.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                foreach (var c in obj.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                live.Visual = obj;
                ChargerAnim.CollectBlades(obj, "도크 모형");
                var p = obj.transform.position;
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 모형 생성 ({p.x:F2},{p.y:F2},{p.z:F2}) 로컬 {obj.transform.localPosition} 크기 {live.Def.VisualScale:F2}");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 모형 실패: {ex.Message}"); }
        }

        // 발전기 삽입 대상과 그 자식 컴포넌트의 상태를 로그에 남긴다.
        private static void DumpTarget(Live live, string why)
        {
            // Logs every component under the generator's insert target, with its type, enabled
            // flags and interaction settings. Each cast has its own try, so one failing read drops
            // only that detail, not the whole line.
            try
            {
                var t = live.Gen.m_powerCellInteractionTargetComp;
                if (t == null) { EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 대상 {why}: m_powerCellInteractionTargetComp 없음"); return; }
                var go = t.gameObject;
                var sb = new System.Text.StringBuilder();
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string typ = "?";
                    try { typ = c.GetIl2CppType().Name; } catch { }
                    string extra = "";
                    try { var b = c.TryCast<Behaviour>(); if (b != null) extra += $" on={b.enabled}"; } catch { }
                    try { var col = c.TryCast<Collider>(); if (col != null) extra += $" col={col.enabled}"; } catch { }
                    try { var it = c.TryCast<Interact_Timed>(); if (it != null) extra += $" msg='{it.InteractionMessage}' dur={it.InteractDuration:F1}"; } catch { }
                    try { var iti = c.TryCast<LG_GenericCarryItemInteractionTarget>(); if (iti != null) extra += $" type={iti.m_insertType} removeOnInsert={iti.m_removeItemOnInsert}"; } catch { }
                    sb.Append($" | {c.gameObject.name}:{typ}{extra}");
                }
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 대상 {why}: '{go.name}' active={go.activeInHierarchy}{sb}");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 대상 덤프 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Compares native Pointer values, so two interop wrappers for the same generator still
        /// match.
        /// </summary>
        private static Live? Find(LG_PowerGenerator_Core gen)
        {
            if (gen == null) return null;
            foreach (var l in s_live)
                if (l.Gen != null && l.Gen.Pointer == gen.Pointer) return l;
            return null;
        }

        /// <summary>
        /// True when any configured dock uses this item id; false when no config is loaded.
        /// </summary>
        private static bool IsDockItem(uint id)
        {
            if (s_cfg == null) return false;
            foreach (var d in s_cfg.Docks)
                if (d.ItemID == id) return true;
            return false;
        }

        // ---------- 발전기 Setup 뒤: 도크 등록과 꾸미기 ----------

        [HarmonyPatch(typeof(LG_PowerGenerator_Core), "Setup")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Post_Setup(LG_PowerGenerator_Core __instance)
        {
            // Runs first among Setup postfixes. A generator already in s_live, such as a clone,
            // goes straight to FinishSetup. Any other generator is compared with every non-Spawn
            // dock that passes the layout filter, and the first one in range claims it. Each
            // generator therefore maps to at most one dock.
            try
            {
                if (s_cfg == null) Reload();
                if (s_cfg == null || __instance == null) return;
                var existing = Find(__instance);
                if (existing != null)
                {
                    FinishSetup(existing);
                    return;
                }
                var exped = RundownManager.ActiveExpedition;
                uint layout = exped == null ? 0u : exped.LevelLayoutData;
                var pos = __instance.transform.position;
                foreach (var d in s_cfg.Docks)
                {
                    if (d.Spawn) continue;
                    if (d.LevelLayout != 0 && layout != 0 && d.LevelLayout != layout) continue;
                    var diff = new Vector3(d.Position.x, d.Position.y, d.Position.z) - pos;
                    // With the default Radius 0.8 the limit is 0.64 squared: a generator 0.5 m
                    // from Position matches, one 1 m away does not.
                    if (diff.sqrMagnitude > d.Radius * d.Radius) continue;
                    var live = new Live { Def = d, Gen = __instance, Locked = d.LockedAtStart };
                    s_live.Add(live);
                    EntryPoint.L.LogInfo($"DOCK '{d.Name}' = 발전기 '{__instance.gameObject.name}' ({pos.x:F2},{pos.y:F2},{pos.z:F2}) 잠금 {live.Locked}, 아이템 {d.ItemID}");
                    FinishSetup(live);
                    break;
                }
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 등록 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Finishes a registered dock in a fixed order. The generator is moved first, because
        /// everything after it reads the cabinet frame from the generator transform. Then the body
        /// is hidden, the shell built, the item pose or align shift applied (never both), and
        /// finally the serial and cables are handled.
        /// </summary>
        private static void FinishSetup(Live live)
        {
            var d = live.Def;
            var t = live.Gen.transform;
            // For clones this lift comes on top of the anchored pose already set in SetupPending.
            if (Mathf.Abs(d.GeneratorLift) > 0.0001f)
            {
                t.position = t.position + Vector3.up * d.GeneratorLift;
                EntryPoint.L.LogInfo($"DOCK '{d.Name}' 발전기 {d.GeneratorLift:F2} 위로");
            }
            // Clones were anchored in SetupPending, so only reused level generators are moved to
            // the wall here, with the same pose solution.
            if (!live.IsClone && d.Anchor != null && ResolveAnchor(d, out var cabPos, out var cabRot))
            {
                var so = new Vector3(d.ShellOffset.x, d.ShellOffset.y, d.ShellOffset.z);
                var rot = cabRot * Quaternion.Inverse(Quaternion.Euler(0f, d.ShellRotY, 0f));
                t.SetPositionAndRotation(cabPos - rot * so, rot);
                EntryPoint.L.LogInfo($"DOCK '{d.Name}' 기존 발전기를 벽 앞으로 옮김 ({t.position.x:F2},{t.position.y:F2},{t.position.z:F2}) rotY {t.eulerAngles.y:F0}");
            }
            if (d.HideGeneratorBody) HideBody(live);
            if (d.Shell) SpawnShell(live);
            if (d.ItemPose != null && d.ItemPose.Enabled) PlaceItem(live);
            else ShiftAlign(live);
            PlaceSerial(live);
            SpawnCeilingCables(live);
        }

        // 케비닛 위에서 천장까지 전선을 올리고, 천장 아래에서 정한 방향으로 벽에 닿을 때까지 깐다.
        private static void SpawnCeilingCables(Live live)
        {
            // Any cable pieces go under a root object placed at the cabinet frame and parented to
            // the generator.
            var c = live.Def.CeilingCables;
            if (c == null || !c.Enabled) return;
            try
            {
                var prefab = GTFO.API.AssetAPI.GetLoadedAsset(CABLE_PREFAB)?.TryCast<GameObject>();
                var boxPrefab = GTFO.API.AssetAPI.GetLoadedAsset(CABLEBOX_PREFAB)?.TryCast<GameObject>();
                if (prefab == null)
                {
                    EntryPoint.L.LogWarning($"DOCK 전선 프리팹 없음 {CABLE_PREFAB}");
                    return;
                }
                CabinetFrame(live, out var cabPos, out var cabRot);
                var root = new GameObject("Warren_Dock_Cables_" + live.Def.Name);
                root.transform.SetPositionAndRotation(cabPos, cabRot);
                root.transform.SetParent(live.Gen.transform, true);
                live.Cables = root;
                // The riser starts 2.72 m up and 0.25 m back in cabinet space.
                var top = cabPos + cabRot * new Vector3(0f, 2.72f, -0.25f);
                // Without a ceiling within MaxHeight the root stays empty and no pieces are made.
                if (!Physics.Raycast(top + Vector3.up * 0.05f, Vector3.up, out var ceil, c.MaxHeight, ~0, QueryTriggerInteraction.Ignore))
                {
                    EntryPoint.L.LogWarning($"DOCK '{live.Def.Name}' 천장 못 찾음 ({c.MaxHeight} m 안)");
                    return;
                }
                var ceilPt = ceil.point;
                // The riser ends Drop below the ceiling; a gap of 0.2 m or less gets no vertical
                // piece.
                float rise = ceilPt.y - c.Drop - top.y;
                int pieces = 0;
                if (rise > 0.2f)
                {
                    Piece(root.transform, prefab, top, Vector3.up, rise, c.Scale);
                    pieces++;
                }
                var hub = new Vector3(top.x, ceilPt.y - c.Drop, top.z);
                if (boxPrefab != null)
                {
                    // The box sits halfway between the hub and the ceiling at half the cable
                    // scale; with no box prefab it is left out.
                    var box = UnityEngine.Object.Instantiate(boxPrefab, hub + Vector3.up * (c.Drop * 0.5f), cabRot);
                    box.transform.localScale = Vector3.one * (c.Scale * 0.5f);
                    box.transform.SetParent(root.transform, true);
                }
                var runs = new StringBuilder();
                foreach (var run in c.Runs ?? new List<string>())
                {
                    // Run names are cabinet-local axes; any other string maps to zero and is
                    // skipped.
                    var local = run == "+Z" ? Vector3.forward
                        : run == "-Z" ? Vector3.back
                        : run == "+X" ? Vector3.right
                        : run == "-X" ? Vector3.left
                        : Vector3.zero;
                    if (local == Vector3.zero) continue;
                    var dir = cabRot * local;
                    var start = hub + dir * 0.25f;
                    float len = c.MaxLen;
                    string stop = "끝";
                    // A run stops 0.15 m short of the first solid hit, or lasts MaxLen when
                    // nothing is hit; runs under 0.8 m are logged as blocked and skipped.
                    if (Physics.Raycast(start, dir, out var hit, c.MaxLen, ~0, QueryTriggerInteraction.Ignore))
                    {
                        len = Mathf.Max(0f, hit.distance - 0.15f);
                        stop = hit.collider.gameObject.name;
                    }
                    if (len < 0.8f)
                    {
                        runs.Append($" {run}: 막힘 {len:F1} m ('{stop}')");
                        continue;
                    }
                    float done = 0f;
                    // The 0.05 m tolerance avoids a sliver piece from float error: a 4.5 m run
                    // lays 2, 2 and 0.5 m pieces and then stops.
                    while (done < len - 0.05f)
                    {
                        float step = Mathf.Min(CABLE_PIECE, len - done);
                        Piece(root.transform, prefab, start + dir * done, dir, step, c.Scale);
                        pieces++;
                        done += step;
                    }
                    runs.Append($" {run}: {len:F1} m ('{stop}')");
                }
                // Colliders under the whole cable root are turned off after all pieces exist.
                foreach (var col in root.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 천장 전선: 천장 y {ceilPt.y:F2} ('{ceil.collider.gameObject.name}', 케비닛 위 {rise:F2} m) 조각 {pieces}개;{runs}");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 천장 전선 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Builds one cable segment pointing along dir. When dir is nearly vertical, Vector3.up
        /// would be parallel to it, so the parent's forward is used as the up hint for
        /// LookRotation. The z scale stretches the segment to len, so a 1 m piece gets z scale 0.5.
        /// </summary>
        private static void Piece(Transform parent, GameObject prefab, Vector3 start, Vector3 dir, float len, float scale)
        {
            var up = Mathf.Abs(dir.y) > 0.9f ? parent.forward : Vector3.up;
            var obj = UnityEngine.Object.Instantiate(prefab, start, Quaternion.LookRotation(dir, up));
            obj.transform.localScale = new Vector3(scale, scale, len / CABLE_PIECE);
            obj.transform.SetParent(parent, true);
        }

        // 정렬점을 자기 축 기준으로 AlignShift 만큼 옮긴다.
        private static void ShiftAlign(Live live)
        {
            // Used only when ItemPose is off. The shift is in the align point's own axes, so the
            // default (0.056, 0, -0.078) moves it along its right and back axes whatever the
            // generator's rotation. A null or near-zero shift changes nothing.
            try
            {
                var s = live.Def.AlignShift;
                if (s == null) return;
                var shift = new Vector3(s.x, s.y, s.z);
                if (shift.sqrMagnitude < 1e-8f) return;
                var align = live.Gen.m_powerCellInteractionTargetComp
                    ?.TryCast<LG_GenericCarryItemInteractionTarget>()?.CarryItemAlign;
                if (align == null) { EntryPoint.L.LogWarning($"DOCK '{live.Def.Name}' 정렬점 없음 (AlignShift 못 적용)"); return; }
                var before = align.localPosition;
                align.position += align.rotation * shift;
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 정렬점 '{align.name}' 로컬 {before} -> {align.localPosition} (축 기준 이동 {shift})");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK 정렬점 보정 실패: {ex.Message}"); }
        }

        // 발전기의 'Serial' 이름 글자를 그대로 두거나(Keep), 숨기거나(Hide), 케비닛 기준 자리로 옮긴다.
        private static void PlaceSerial(Live live)
        {
            // A null mode counts as Keep. Only the first transform named Serial is used. Any mode
            // other than Keep or Hide, such as the default Panel, places it in cabinet space.
            try
            {
                var mode = live.Def.SerialMode ?? "Keep";
                if (string.Equals(mode, "Keep", StringComparison.OrdinalIgnoreCase)) return;
                Transform? serial = null;
                foreach (var t in live.Gen.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Serial") { serial = t; break; }
                if (serial == null)
                {
                    EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 'Serial' 글자 없음");
                    return;
                }
                if (string.Equals(mode, "Hide", StringComparison.OrdinalIgnoreCase))
                {
                    serial.gameObject.SetActive(false);
                    EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 이름 글자 숨김");
                    return;
                }
                CabinetFrame(live, out var cabPos, out var cabRot);
                // With no SerialPos in the config the same values as the class default are used.
                var sp = live.Def.SerialPos ?? new Vec { y = 2.27f, z = 0.636f };
                serial.position = cabPos + cabRot * new Vector3(sp.x, sp.y, sp.z);
                // Turned 180 degrees about y relative to the cabinet.
                serial.rotation = cabRot * Quaternion.Euler(0f, 180f, 0f);
                // A scale of zero or less leaves the existing scale.
                if (live.Def.SerialScale > 0f) serial.localScale = Vector3.one * live.Def.SerialScale;
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 이름 글자 -> 케비닛 기준 ({sp.x:F3},{sp.y:F3},{sp.z:F3}) 크기 {serial.localScale.x:F3} (로컬 {serial.localPosition})");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK 이름 글자 실패: {ex.Message}"); }
        }

        // ---------- 같은 아이템을 그것을 위한 도크로만 ----------

        // 도크 아이템을 도크 아닌 발전기에, 다른 아이템을 OnlyThisItem 도크에 꽂지 못하게 한다.
        [HarmonyPatch(typeof(LG_PowerGenerator_Core), "AttemptPowerCellInsert")]
        [HarmonyPrefix]
        private static bool Pre_Insert(LG_PowerGenerator_Core __instance, SNet_Player player, Item itemInInventory)
        {
            // Returning false skips the game's insert. An item with no data block counts as id 0.
            // A dock rejects only when OnlyThisItem is set and the id differs. Any other generator
            // rejects a dock item only when BlockOtherGenerators is set. Errors fall through and
            // allow the insert.
            try
            {
                uint id = itemInInventory != null && itemInInventory.ItemDataBlock != null
                    ? itemInInventory.ItemDataBlock.persistentID : 0u;
                var live = Find(__instance);
                string item = __instance != null ? __instance.gameObject.name : "?";
                if (live != null)
                {
                    if (live.Def.OnlyThisItem && id != live.Def.ItemID)
                    {
                        EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 아이템 {id} 거부 (이 도크는 {live.Def.ItemID} 만)");
                        return false;
                    }
                    EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 꽂기 시도: 아이템 {id} (잠금 {live.Locked})");
                    return true;
                }
                if (s_cfg != null && s_cfg.BlockOtherGenerators && IsDockItem(id))
                {
                    EntryPoint.L.LogInfo($"DOCK 도크 아닌 발전기 '{item}' 에 {id} 꽂기 거부");
                    return false;
                }
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 꽂기 검사 실패: {ex.Message}"); }
            return true;
        }

        [HarmonyPatch(typeof(LG_PowerGenerator_Core), "AttemptPowerCellRemove")]
        [HarmonyPrefix]
        private static bool Pre_Remove(LG_PowerGenerator_Core __instance, SNet_Player player, Item itemInLevel)
        {
            // Only docks are checked; a locked dock skips the game's removal, and any other case,
            // including an error, lets it run.
            try
            {
                var live = Find(__instance);
                if (live == null) return true;
                uint id = itemInLevel != null && itemInLevel.ItemDataBlock != null ? itemInLevel.ItemDataBlock.persistentID : 0u;
                if (live.Locked)
                {
                    EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 빼기 거부 (잠김, 아이템 {id})");
                    return false;
                }
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 빼기 허용 (아이템 {id})");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 빼기 검사 실패: {ex.Message}"); }
            return true;
        }

        // ---------- 상태와 잠금 ----------

        [HarmonyPatch(typeof(LG_PowerGenerator_Core), "SyncStatusChanged")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Post_Status(LG_PowerGenerator_Core __instance, pPowerGeneratorState state, bool isDropinState)
        {
            // Records the new status, reapplies the lock and shows the model and cords only while
            // Powered by the dock's own item. Insert and remove events fire on changes of
            // PoweredByItem, never on drop-in states. For example, a real insert fires OnInsert
            // and OnFirstInsert, a later removal fires OnRemove, and a second insert fires
            // OnInsert only.
            try
            {
                var live = Find(__instance);
                if (live == null) return;
                live.Status = state.status;
                uint inserted = 0;
                // The item is read from itemID_gearCRC and compared with ItemID; if the read fails
                // it stays 0, which counts as not the dock's item.
                try { inserted = state.itemDataThatChangedTheState.itemID_gearCRC; } catch { }
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 상태 {state.status} (드롭인 {isDropinState}, 아이템 {inserted}) -> 잠금 {live.Locked}");
                ApplyLock(live);
                bool full = state.status == ePowerGeneratorStatus.Powered;
                ShowVisual(live, full && inserted == live.Def.ItemID);
                ShowCords(live, full && inserted == live.Def.ItemID);
                // 꽂기/빼기 이벤트: 꽂힌 상태가 바뀔 때만, 드롭인(이동으로 되살림)이 아닐 때만 1번 실행한다.
                if (full && inserted == live.Def.ItemID)
                {
                    if (!live.PoweredByItem)
                    {
                        live.PoweredByItem = true;
                        bool first = !live.FirstInsertDone;
                        // Set even on a drop-in state, so a later real insert does not count as
                        // the first.
                        live.FirstInsertDone = true;
                        if (!isDropinState)
                        {
                            FireEvents(live, live.Def.OnInsertEvents, "꽂기");
                            if (first) FireEvents(live, live.Def.OnFirstInsertEvents, "처음 꽂기");
                        }
                    }
                }
                else if (!full && live.PoweredByItem)
                {
                    live.PoweredByItem = false;
                    if (!isDropinState) FireEvents(live, live.Def.OnRemoveEvents, "빼기");
                }
                ChargerAnim.DumpItems("상태 " + state.status.ToString());
                DumpTarget(live, "상태 " + state.status.ToString());
                // Tick runs a second dump and lock pass 1.5 s later.
                live.DumpAt = Time.time + 1.5f;     // 설치 직후 실제로 고른 대상을 한 번 확인
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 상태 패치 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Turns insertion off while Powered and back on otherwise. When Powered it finds placed
        /// dock items within 2.5 m of the generator, keeps those linked to it or within 0.35 m of
        /// the align point, and sets their pickup to the opposite of Locked. For unlocked items it
        /// also turns off RequireCollisionCheck and logs pickup diagnostics.
        /// </summary>
        private static void ApplyLock(Live live)
        {
            var s = live.Status;
            try
            {
                // 꽂혀 있을 때는 새 삽입을 막고, 비어 있을 때는 허용한다.
                live.Gen.SetCanTakePowerCell(s != ePowerGeneratorStatus.Powered);
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK SetCanTakePowerCell 실패: {ex.Message}"); }
            if (s != ePowerGeneratorStatus.Powered) return;
            try
            {
                var pickable = !live.Locked;
                // 꽂힌 아이템은 정렬점 근처에 있는 것으로 고른다.
                var p = live.Gen.transform.position;
                bool gotAlign = false;
                Transform? align = null;
                try
                {
                    var t = live.Gen.m_powerCellInteractionTargetComp?.TryCast<LG_GenericCarryItemInteractionTarget>();
                    var a = t != null ? t.CarryItemAlign : null;
                    // Without an align point every distance below is 9, so only items linked to
                    // the generator pass the filter.
                    if (a != null) { p = a.position; gotAlign = true; align = a; }
                }
                catch { }
                int count = 0;
                // The search is centred on the generator, not on the align point.
                foreach (var inst in ChargerAnim.PlacedItemsNear(live.Def.ItemID, live.Gen.transform.position, 2.5f))
                {
                    bool linked = false;
                    try { linked = inst.IsLinkedToMachine; } catch { }
                    float dist = gotAlign ? (inst.transform.position - p).magnitude : 9f;
                    if (!linked && dist > 0.35f) continue; // 발전기에 연결됐거나 정렬점 근처에 꽂힌 것만
                    bool before = false;
                    try { before = inst.IsInteractable; } catch { }
                    inst.SetPickupInteractionEnabled(pickable);
                    bool after = false;
                    try { after = inst.IsInteractable; } catch { }
                    string intDesc = "-";
                    try
                    {
                        var it = inst.m_interact?.TryCast<Interact_Base>();
                        if (it != null) intDesc = $"'{it.gameObject.name}' active {it.IsActive} blocked {it.IsBlocked} enabled {it.enabled}";
                    }
                    catch (Exception ex2) { intDesc = "읽기 실패 " + ex2.Message; }
                    EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 꽂힌 아이템 줍기 {(pickable ? "허용" : "차단")}: 연결 {linked} 정렬점 거리 {dist:F2} IsInteractable {before}->{after}, m_interact {intDesc}");
                    count++;
                    // 줍기를 허용할 때: 충돌 점검을 끄고, 줍기 상호작용과 충돌체 진단을 남긴다.
                    if (pickable)
                    {
                        try
                        {
                            var it = inst.m_interact?.TryCast<Interact_Base>();
                            if (it != null)
                            {
                                string flags = "-";
                                try
                                {
                                    var own = it.m_colliderToOwn;
                                    string ownDesc = own != null
                                        ? own.gameObject.name + " on=" + own.enabled + " layer=" + own.gameObject.layer
                                        : "-";
                                    flags = $"RequireCollisionCheck {it.RequireCollisionCheck} OnlyActiveWhenLookingStraightAt {it.OnlyActiveWhenLookingStraightAt} AllowTriggerWithCarryItem {it.AllowTriggerWithCarryItem} ManualTriggeringOnly {it.ManualTriggeringOnly} Root '{(it.Root != null ? it.Root.name : "-")}' colliderToOwn '{ownDesc}'";
                                }
                                catch (Exception ex6) { flags = "읽기 실패 " + ex6.Message; }
                                EntryPoint.L.LogInfo($"DOCKPICK 상호작용 {flags}");
                                try
                                {
                                    if (it.RequireCollisionCheck)
                                    {
                                        // Turned off only on pickable items.
                                        it.RequireCollisionCheck = false;
                                        EntryPoint.L.LogInfo($"DOCKPICK RequireCollisionCheck 끔");
                                    }
                                }
                                catch (Exception ex4) { EntryPoint.L.LogWarning($"DOCKPICK RequireCollisionCheck 못 끔: {ex4.Message}"); }
                            }
                            // 아이템 충돌체 상태
                            var cols = new System.Text.StringBuilder();
                            foreach (var c in inst.GetComponentsInChildren<Collider>(true))
                            {
                                string ct = "?"; try { ct = c.GetIl2CppType().Name; } catch { }
                                var bo = c.bounds;
                                cols.Append($" | '{c.gameObject.name}':{ct} on={c.enabled} active={c.gameObject.activeInHierarchy} layer={c.gameObject.layer} trig={c.isTrigger} c({bo.center.x:F2},{bo.center.y:F2},{bo.center.z:F2}) s({bo.size.x:F2},{bo.size.y:F2},{bo.size.z:F2})");
                            }
                            EntryPoint.L.LogInfo($"DOCKPICK 아이템 충돌체" + cols);
                            // 아이템, 정렬점, 발전기, 아이템 모델 자식의 방향 진단
                            var eu = inst.transform.eulerAngles;
                            var ae = align != null ? align.eulerAngles : Vector3.zero;
                            Transform? model = null;
                            foreach (Transform t in inst.GetComponentsInChildren<Transform>(true))
                                if (t.name == "g_Generator_Cell") { model = t; break; }
                            string what = $"DOCKPICK 아이템 회전 ({eu.x:F0},{eu.y:F0},{eu.z:F0}) 정렬점 회전 ({ae.x:F0},{ae.y:F0},{ae.z:F0}) 발전기 회전 ({live.Gen.transform.eulerAngles.y:F0})";
                            string mdl = model != null
                                ? $" 모델 자식 로컬 pos ({model.localPosition.x:F3},{model.localPosition.y:F3},{model.localPosition.z:F3}) rot ({model.localEulerAngles.x:F0},{model.localEulerAngles.y:F0},{model.localEulerAngles.z:F0}) 부모 '{model.parent?.name}'"
                                : " 모델 자식 g_Generator_Cell 없음";
                            EntryPoint.L.LogInfo(what + mdl);
                            // 아이템 몸체의 렌더러 경계를 케비닛 기준으로 적는다.
                            try
                            {
                                var r = model != null ? model.GetComponent<Renderer>() : null;
                                if (r != null)
                                {
                                    var dl = r.bounds;
                                    CabinetFrame(live, out var fc, out var fr);
                                    // Changes the model's world bounds centre into cabinet-local
                                    // coordinates, the same space ItemPose.Center uses.
                                    var ctrK = Quaternion.Inverse(fr) * (dl.center - fc);
                                    var sz = dl.size;
                                    EntryPoint.L.LogInfo($"DOCKPICK 모델 경계 케비닛 기준 중심 ({ctrK.x:F3},{ctrK.y:F3},{ctrK.z:F3}) 월드 크기 ({sz.x:F2},{sz.y:F2},{sz.z:F2})");
                                }
                            }
                            catch (Exception ex5) { EntryPoint.L.LogWarning($"DOCKPICK 모델 경계 실패: {ex5.Message}"); }
                            // Remembered so PickDiag can report on this item.
                            live.PickDiagItem = inst;
                        }
                        catch (Exception ex3) { EntryPoint.L.LogWarning($"DOCKPICK 진단 실패: {ex3.Message}"); }
                    }
                }
                if (count == 0) EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 정렬점 근처에 꽂힌 {live.Def.ItemID} 없음 (줍기 상호작용 못 바꿈)");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK 줍기 상호작용 실패: {ex.Message}"); }
        }

        // 꽂힌 도크 아이템을 주우려 하면: 잠겨 있으면 막고, 아니면 발전기의 빼기로 넘긴다.
        [HarmonyPatch(typeof(CarryItemPickup_Core), "OnInteractionPickUp")]
        [HarmonyPrefix]
        private static bool Pre_PickUp(CarryItemPickup_Core __instance, PlayerAgent player)
        {
            // Only dock items are intercepted. The first powered dock within 2.5 m of the item
            // decides: when locked, pickup is disabled and skipped; otherwise the pickup becomes
            // AttemptPowerCellRemove on that generator, which goes through Pre_Remove. With no
            // such dock the normal pickup runs.
            try
            {
                if (__instance == null || __instance.ItemDataBlock == null || !IsDockItem(__instance.ItemDataBlock.persistentID))
                    return true;
                var pos = __instance.transform.position;
                foreach (var live in s_live)
                {
                    if (live.Gen == null || live.Status != ePowerGeneratorStatus.Powered) continue;
                    if ((live.Gen.transform.position - pos).sqrMagnitude > 2.5f * 2.5f) continue; // 자기 발전기 주변만
                    if (live.Locked)
                    {
                        EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 줍기 거부 (잠김)");
                        __instance.SetPickupInteractionEnabled(false);
                        return false;
                    }
                    string pname = "?";
                    try { pname = player.PlayerName; } catch { }
                    EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 줍기 -> 발전기 빼기 요청 (플레이어 {pname})");
                    live.Gen.AttemptPowerCellRemove(player.Owner, __instance);
                    // Tick dumps the state 1 s after the removal request.
                    live.DumpAt = Time.time + 1.0f;
                    return false;
                }
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 줍기 패치 실패: {ex.Message}"); }
            return true;
        }

        // ---------- 시험 도구: 월드 이벤트를 기다리지 않고 잠금을 바꾼다 ----------

        public static void SetLocked(string name, bool locked)
        {
            // "*" selects every dock; other names match Def.Name ignoring case. Each match is
            // relocked or unlocked at once and dumped, and the count is logged, so 0 means no dock
            // had that name.
            int n = 0;
            foreach (var l in s_live)
            {
                if (name != "*" && !string.Equals(l.Def.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                l.Locked = locked;
                ApplyLock(l);
                n++;
                DumpTarget(l, $"잠금 {locked} 적용 뒤");
            }
            EntryPoint.L.LogInfo($"DOCK '{name}' 잠금 {locked}: {n}개 적용");
        }

        public static void OnEvent(GameData.WardenObjectiveEventData e)
        {
            try
            {
                // Enabled 이면 잠금을 풀고, 아니면 잠근다.
                // 월드 이벤트 대상 필터(WorldEventObjectFilter)에 도크 이름을 넣으면 그 도크만, 비우면 모든 도크.
                SetLocked(string.IsNullOrEmpty(e.WorldEventObjectFilter) ? "*" : e.WorldEventObjectFilter, !e.Enabled);
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 이벤트 실패: {ex.Message}"); }
        }

        // 들고 있는 도크 아이템의 삽입 대상 종류를 파워 셀로 바꾼다 (아이템마다 한 번).
        public static void FixInsertType(ItemEquippable? item)
        {
            // Only dock items are changed; HashSet.Add returns false for a pointer already seen,
            // so each held item is changed once per level.
            try
            {
                if (item == null || item.ItemDataBlock == null || !IsDockItem(item.ItemDataBlock.persistentID)) return;
                if (!s_insertTypeFixed.Add(item.Pointer)) return;
                var eq = item.TryCast<Gear.CarryItemEquippableFirstPerson>();
                if (eq == null) { EntryPoint.L.LogWarning($"DOCK 들고 있는 아이템이 CarryItemEquippableFirstPerson 이 아님"); return; }
                var before = eq.m_insertCheckType;
                eq.m_insertCheckType = eCarryItemInsertTargetType.PowerCell;
                EntryPoint.L.LogInfo($"DOCK 아이템 {item.ItemDataBlock.persistentID} 삽입 종류 {before} -> PowerCell");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 삽입 종류 실패: {ex.Message}"); }
        }

        // 삽입 대상 종류가 다른 값으로 돌아가 있으면 매 갱신 전에 파워 셀로 다시 덮어쓴다.
        [HarmonyPatch(typeof(Gear.CarryItemEquippableFirstPerson), nameof(Gear.CarryItemEquippableFirstPerson.UpdateInsertOrDropItem))]
        [HarmonyPrefix]
        private static void Pre_UpdateInsert(Gear.CarryItemEquippableFirstPerson __instance)
        {
            // Dock items only; the reset is logged at most three times per level, while the
            // overwrite happens every time.
            try
            {
                if (__instance == null || __instance.ItemDataBlock == null || !IsDockItem(__instance.ItemDataBlock.persistentID)) return;
                if (__instance.m_insertCheckType != eCarryItemInsertTargetType.PowerCell)
                {
                    if (s_resetLogged < 3) { s_resetLogged++; EntryPoint.L.LogInfo($"DOCK 삽입 종류가 {__instance.m_insertCheckType} 로 돌아와 있어 PowerCell 로 다시 덮어씀"); }
                    __instance.m_insertCheckType = eCarryItemInsertTargetType.PowerCell;
                }
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 삽입 종류 덮어쓰기 실패: {ex.Message}"); }
        }

        // 도크 아닌 발전기를 조준한 결과에서 도크 아이템의 삽입 대상과 삽입 UI 를 뺀다.
        [HarmonyPatch(typeof(Gear.CarryItemEquippableFirstPerson), nameof(Gear.CarryItemEquippableFirstPerson.UpdateInsertOrDropItem))]
        [HarmonyPostfix]
        private static void Post_UpdateInsert_Guard(Gear.CarryItemEquippableFirstPerson __instance)
        {
            // Only when BlockOtherGenerators is set. If a held dock item targets something under a
            // generator that is not a dock, the target is cleared and the insert prompt hidden, so
            // the insert prompt does not show there. This pairs with the insert rejection in
            // Pre_Insert.
            try
            {
                if (s_cfg == null || !s_cfg.BlockOtherGenerators) return;
                if (__instance == null || __instance.ItemDataBlock == null || !IsDockItem(__instance.ItemDataBlock.persistentID)) return;
                var tgt = __instance.m_interactionTarget;
                if (tgt == null) return;
                var comp = tgt.TryCast<Component>();
                if (comp == null) return;
                var gen = comp.GetComponentInParent<LG_PowerGenerator_Core>();
                // Docks and targets outside any generator keep their target.
                if (gen == null || Find(gen) != null) return;   // 발전기가 아니거나 도크
                __instance.m_interactionTarget = null;
                try { __instance.m_interactInsertItem?.SetActive(false); } catch { }
                if (s_guardLogged < 3) { s_guardLogged++; EntryPoint.L.LogInfo($"DOCK 도크 아닌 발전기 '{gen.gameObject.name}' 삽입 UI 숨김"); }
            }
            catch (Exception ex) { if (s_guardLogged < 3) { s_guardLogged++; EntryPoint.L.LogWarning($"DOCK 삽입 UI 차단 실패: {ex.Message}"); } }
        }

        // 가리키는 대상 진단(DevTools): 도크 아이템을 들었을 때 레이, 삽입 대상, 삽입 UI 상태를 2 초마다 적는다.
        [HarmonyPatch(typeof(Gear.CarryItemEquippableFirstPerson), nameof(Gear.CarryItemEquippableFirstPerson.UpdateInsertOrDropItem))]
        [HarmonyPostfix]
        private static void Post_UpdateInsert(Gear.CarryItemEquippableFirstPerson __instance)
        {
            // A DevTools log, at most once every 2 s, of what the held dock item's ray hits, its
            // insert target and the insert prompt. The timer is set only after the dock-item
            // check, so other items do not use up the window, and an error pushes the next try 5 s
            // out.
            try
            {
                if (!EntryPoint.DevTools || Time.time < s_nextRayLog) return;
                if (__instance == null || __instance.ItemDataBlock == null || !IsDockItem(__instance.ItemDataBlock.persistentID)) return;
                s_nextRayLog = Time.time + 2f;
                string ray = "none";
                try
                {
                    var hit = __instance.m_rayHit;
                    var col = hit.collider;
                    if (col != null)
                        ray = $"'{col.gameObject.name}' layer {col.gameObject.layer} dist {hit.distance:F2} pos ({hit.point.x:F2},{hit.point.y:F2},{hit.point.z:F2})";
                }
                catch (Exception ex) { ray = "rayhit 읽기 실패 " + ex.Message; }
                string target = "없음";
                try
                {
                    var t = __instance.m_interactionTarget;
                    if (t != null)
                        target = $"종류 {t.InsertType} 정렬 {(t.CarryItemAlign != null ? t.CarryItemAlign.name : "-")}";
                }
                catch (Exception ex) { target = "읽기 실패 " + ex.Message; }
                string ui = "-";
                try
                {
                    var ins = __instance.m_interactInsertItem;
                    if (ins != null) ui = $"enabled {ins.enabled} msg '{ins.InteractionMessage}'";
                }
                catch { }
                EntryPoint.L.LogInfo($"DOCKRAY 종류 {__instance.m_insertCheckType} 레이 {ray} 대상 {target} 삽입UI {ui}");
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"DOCKRAY 실패: {ex.Message}");
                s_nextRayLog = Time.time + 5f;
            }
        }

        /// <summary>
        /// Per-level log caps, reset in Clear.
        /// </summary>
        private static int s_resetLogged;
        private static int s_guardLogged;
        /// <summary>
        /// Game time of the next ray log; starting at 0 lets the first one through.
        /// </summary>
        private static float s_nextRayLog;
        // 줍기 진단(DevTools): 잠기지 않은 도크 앞에서 카메라 레이에 걸린 것과 줍기 상호작용 상태를 적는다.
        private static float s_nextPickLog;
        /// <summary>
        /// A DevTools log every 2 s for each powered, unlocked dock with a remembered item and the
        /// local player within 3 m. It ray-casts 3 m from the camera, including triggers, sorts
        /// hits by distance, keeps the nearest 7, and adds the item's and player's interaction
        /// state. Having no local player or camera ends the whole pass, and an error backs off for
        /// 10 s.
        /// </summary>
        private static void PickDiag()
        {
            if (!EntryPoint.DevTools || Time.time < s_nextPickLog) return;
            s_nextPickLog = Time.time + 2f;
            try
            {
                foreach (var live in s_live)
                {
                    if (live.Gen == null || live.Status != ePowerGeneratorStatus.Powered || live.Locked) continue;
                    if (live.PickDiagItem == null) continue;
                    PlayerAgent local;
                    if (!PlayerManager.TryGetLocalPlayerAgent(out local) || local == null || local.FPSCamera == null) return;
                    if ((local.transform.position - live.Gen.transform.position).sqrMagnitude > 3f * 3f) continue;
                    var fp = local.FPSCamera.transform;
                    var hits = Physics.RaycastAll(fp.position, fp.forward, 3f, ~0, QueryTriggerInteraction.Collide);
                    var list = new List<(float, string)>();
                    foreach (var h in hits)
                    {
                        var col = h.collider;
                        if (col == null) continue;
                        list.Add((h.distance, $"'{col.gameObject.name}' L{col.gameObject.layer}{(col.isTrigger ? " trig" : "")} {h.distance:F2}m"));
                    }
                    list.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < list.Count && i < 7; i++) sb.Append(" | ").Append(list[i].Item2);
                    string inter = "-";
                    try
                    {
                        var it = live.PickDiagItem.m_interact?.TryCast<Interact_Base>();
                        if (it != null) inter = $"IsActive {it.IsActive} IsSelected {it.IsSelected} CanInteract {it.PlayerCanInteract(local)}";
                    }
                    catch (Exception ex) { inter = "읽기 실패 " + ex.Message; }
                    string pi = "-";
                    try
                    {
                        var playerInteraction = local.Interaction;
                        if (playerInteraction != null)
                        {
                            string best = "-";
                            try
                            {
                                var bi = playerInteraction.m_bestSelectedInteract?.TryCast<Interact_Base>();
                                if (bi != null) best = bi.gameObject.name;
                            }
                            catch { }
                            pi = $"pickupMask {playerInteraction.m_pickupMask} interactionMask {playerInteraction.m_interactionMask} best '{best}'";
                        }
                    }
                    catch (Exception ex) { pi = "읽기 실패 " + ex.Message; }
                    EntryPoint.L.LogInfo($"DOCKPICK 레이 {list.Count}개" + sb + " || 아이템 상호작용 " + inter + " || " + pi);
                }
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCKPICK 실패: {ex.Message}"); s_nextPickLog = Time.time + 10f; }
        }

        /// <summary>
        /// Called each frame. With TearTestKey enabled, Home toggles the lock on every dock. It
        /// then runs PickDiag and handles any due delayed dumps.
        /// </summary>
        public static void Tick()
        {
            if (EntryPoint.TearTestKey != null && EntryPoint.TearTestKey.Value && Input.GetKeyDown(KeyCode.Home))
            {
                s_testLocked = !s_testLocked;
                SetLocked("*", s_testLocked);
            }
            PickDiag();
            foreach (var live in s_live)
            {
                // A DumpAt of 0 means nothing is scheduled; it is cleared before the dump so each
                // schedule fires once.
                if (live.DumpAt <= 0f || Time.time < live.DumpAt) continue;
                live.DumpAt = 0f;
                ChargerAnim.DumpItems("잠시 뒤");
                DumpTarget(live, "잠시 뒤");
                // 상태 변경 뒤 잠금 상태를 한 번 더 건다.
                if (live.Status == ePowerGeneratorStatus.Powered) ApplyLock(live);
            }
        }

        // 아이템 몸체의 중심을 케비닛 기준 축 위에, 기울기를 보기대로 맞춘다. 정렬점도 몸체에 맞춰 옮긴다.
        private static void PlaceItem(Live live)
        {
            // Sets the align point so the item body sits at a cabinet-relative pose. Rotation is
            // the cabinet rotation times Euler. Position is chosen so that BodyOffset, taken in
            // the align point's axes, lands on Center: origin + originRot * center - euler * body.
            // With identity rotations, Center (0,1.455,0.25) and BodyOffset zero, the align point
            // is 1.455 m up and 0.25 m forward of the cabinet origin.
            try
            {
                var pose = live.Def.ItemPose;
                var align = live.Gen.m_powerCellInteractionTargetComp
                    ?.TryCast<LG_GenericCarryItemInteractionTarget>()?.CarryItemAlign;
                if (align == null) { EntryPoint.L.LogWarning($"DOCK '{live.Def.Name}' 정렬점 없음 (ItemPose 못 적용)"); return; }
                CabinetFrame(live, out var origin, out var originRot);
                var center = new Vector3(pose.Center.x, pose.Center.y, pose.Center.z);
                var euler = originRot * Quaternion.Euler(pose.Euler.x, pose.Euler.y, pose.Euler.z);
                var body = new Vector3(pose.BodyOffset.x, pose.BodyOffset.y, pose.BodyOffset.z);
                align.rotation = euler;
                align.position = origin + originRot * center - euler * body;
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 아이템 자세: 케비닛 기준 중심 ({center.x:F3},{center.y:F3},{center.z:F3}) 기울기 ({pose.Euler.x:F0},{pose.Euler.y:F0},{pose.Euler.z:F0}) -> 정렬점 로컬 ({align.localPosition.x:F3},{align.localPosition.y:F3},{align.localPosition.z:F3}) 회전 ({align.localEulerAngles.x:F0},{align.localEulerAngles.y:F0},{align.localEulerAngles.z:F0})");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"DOCK 아이템 자세 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Cabinet pose derived from the generator: ShellOffset goes through TransformPoint, so
        /// generator scale applies, and ShellRotY turns it about y. The shell, cords, cables,
        /// serial, item pose and diagnostics all use it, so they line up with each other.
        /// </summary>
        private static void CabinetFrame(Live live, out Vector3 pos, out Quaternion rot)
        {
            var t = live.Gen.transform;
            var o = new Vector3(live.Def.ShellOffset.x, live.Def.ShellOffset.y, live.Def.ShellOffset.z);
            pos = t.TransformPoint(o);
            rot = t.rotation * Quaternion.Euler(0f, live.Def.ShellRotY, 0f);
        }
        /// <summary>
        /// Runs only when HideGeneratorBody is set. It turns off slot and shadow renderers; when
        /// HideSlot and an enabled ItemPose are both set, it also hides the slot, lid and power
        /// indicator renderers. Slot colliders are disabled only when DisableBodyCollider is set.
        /// </summary>
        private static void HideBody(Live live)
        {
            int slots = 0, leds = 0, cols = 0;
            bool stripLeds = live.Def.HideSlot && live.Def.ItemPose != null && live.Def.ItemPose.Enabled;
            foreach (var r in live.Gen.GetComponentsInChildren<Renderer>(true))
            {
                var n = r.gameObject.name;
                if (n.StartsWith("g_Generator_Slot") || n.StartsWith("Generator_Slot_shadow"))
                { r.enabled = false; slots++; }
                // HideSlot 이고 ItemPose 를 쓰면 슬롯, 뚜껑, 상태 표시등도 끈다.
                else if (stripLeds && (n == "g_slot" || n == "g_lid" || n.StartsWith("display_powerindicator"))) { r.enabled = false; leds++; }
            }
            // DisableBodyCollider 면 몸체 충돌체를 끈다.
            if (live.Def.DisableBodyCollider)
            {
                foreach (var c in live.Gen.GetComponentsInChildren<Collider>(true))
                    if (c.gameObject.name.StartsWith("g_Generator_Slot") && c.enabled) { c.enabled = false; cols++; }
            }
            EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 발전기 몸체 렌더러 {slots}개 숨김, 슬롯/표시등 {leds}개 숨김, 몸체 충돌체 {cols}개 끔");
        }
        /// <summary>
        /// Instantiates the shell at the cabinet frame and parents it to the generator's parent
        /// with its world pose kept, so it sits beside the generator rather than under it.
        /// </summary>
        private static void SpawnShell(Live live)
        {
            try
            {
                var prefab = GTFO.API.AssetAPI.GetLoadedAsset(SHELL_PREFAB)?.TryCast<GameObject>();
                if (prefab == null)
                {
                    EntryPoint.L.LogWarning($"DOCK 껍데기 프리팹 없음: {SHELL_PREFAB}");
                    return;
                }
                var gt = live.Gen.transform;
                var o = new Vector3(live.Def.ShellOffset.x, live.Def.ShellOffset.y, live.Def.ShellOffset.z);
                var obj = UnityEngine.Object.Instantiate(prefab,
                    gt.TransformPoint(o),
                    gt.rotation * Quaternion.Euler(0f, live.Def.ShellRotY, 0f));
                obj.name = "Warren_Dock_" + live.Def.Name;
                obj.transform.SetParent(gt.parent, worldPositionStays: true);
                live.Shell = obj;
                EntryPoint.L.LogInfo($"DOCK '{live.Def.Name}' 껍데기 생성 ({obj.transform.position.x:F2},{obj.transform.position.y:F2},{obj.transform.position.z:F2})");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"DOCK 껍데기 실패: {ex.Message}"); }
        }

        // ---------- 설정 형식 ----------

        private class Vec
        {
            /// <summary>
            /// Plain x/y/z triple for JSON; each use turns it into a Vector3 by hand.
            /// </summary>
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
        }

        /// <summary>
        /// One dock entry. Spawn selects cloning at a placed position; otherwise an existing
        /// generator within Radius of Position is claimed. Keys missing from the JSON keep the
        /// defaults below.
        /// </summary>
        private class Dock
        {
            /// <summary>
            /// 0 matches any level layout.
            /// </summary>
            public uint LevelLayout { get; set; }
            public bool OnlyThisItem { get; set; }
            public bool Shell { get; set; }
            public float ShellRotY { get; set; }
            public bool HideGeneratorBody { get; set; }
            public float GeneratorLift { get; set; }
            public bool ShowInserted { get; set; }
            /// <summary>
            /// Selects between the clone path in Pre_Setup and SetupPending and the position match
            /// in Post_Setup.
            /// </summary>
            public bool Spawn { get; set; }
            /// <summary>
            /// Used only by clones placed without an Anchor.
            /// </summary>
            public float RotY { get; set; }
            public AnchorDef? Anchor { get; set; }
            public EventRef? OnInsertEvents { get; set; }
            public EventRef? OnRemoveEvents { get; set; }
            public EventRef? OnFirstInsertEvents { get; set; }
            public CeilingDef? CeilingCables { get; set; }
            public string Name { get; set; } = "";
            public Vec Position { get; set; } = new Vec();
            /// <summary>
            /// Match distance in metres for existing generators, compared squared.
            /// </summary>
            public float Radius { get; set; } = 0.8f;
            /// <summary>
            /// Compared with persistentID in insert and pickup checks and with itemID_gearCRC in
            /// status changes.
            /// </summary>
            public uint ItemID { get; set; } = 10003u;
            /// <summary>
            /// Copied into Live.Locked when the dock registers.
            /// </summary>
            public bool LockedAtStart { get; set; } = true;
            /// <summary>
            /// Offset in generator-local space that defines the cabinet frame used by every prop
            /// and pose.
            /// </summary>
            public Vec ShellOffset { get; set; } = new Vec { y = 0f, z = 0.1f };
            /// <summary>
            /// Used only when ItemPose is null or disabled.
            /// </summary>
            public Vec? AlignShift { get; set; } = new Vec { x = 0.056f, y = 0f, z = -0.078f };
            public Vec VisualPos { get; set; } = new Vec { x = 0f, y = 1.22f, z = 0.12f };
            public Vec VisualEuler { get; set; } = new Vec { x = 15f, y = 0f, z = 0f };
            public float VisualScale { get; set; } = 0.8f;
            /// <summary>
            /// On by default, so AlignShift has no effect unless the JSON turns ItemPose off.
            /// </summary>
            public ItemPoseDef? ItemPose { get; set; } = new ItemPoseDef();
            public bool HideSlot { get; set; } = true;
            public bool DisableBodyCollider { get; set; } = true;
            public bool Cords { get; set; } = true;
            /// <summary>
            /// Keep and Hide are the special values, ignoring case; any other value, including this
            /// default, places the serial at SerialPos.
            /// </summary>
            public string? SerialMode { get; set; } = "Panel";
            public Vec? SerialPos { get; set; } = new Vec { x = 0f, y = 2.27f, z = 0.636f };
            public float SerialScale { get; set; } = 0.013f;
        }

        /// <summary>
        /// Wall placement taken from a saved camera view; with Cam null ResolveAnchor fails and a
        /// Spawn dock is not created.
        /// </summary>
        private class AnchorDef
        {
            /// <summary>
            /// Degrees around y; 0 points along +z.
            /// </summary>
            public float Yaw { get; set; }
            public float Side { get; set; }
            public float Up { get; set; }
            public Vec? Cam { get; set; } = new Vec();
            /// <summary>
            /// Distance in metres the cabinet stands out from the wall.
            /// </summary>
            public float Back { get; set; } = 0.75f;
            public float MaxDist { get; set; } = 10f;
            public float EyeDrop { get; set; } = 0.6f;
        }

        /// <summary>
        /// Names a warden objective block and one of its event lists; Block 0 or an empty List
        /// turns it off.
        /// </summary>
        private class EventRef
        {
            public uint Block { get; set; }
            public string List { get; set; } = "";
        }

        /// <summary>
        /// Every value defaults to zero or false, so the JSON must set Enabled, MaxHeight and Scale
        /// for visible cables.
        /// </summary>
        private class CeilingDef
        {
            public bool Enabled { get; set; }
            public List<string>? Runs { get; set; }
            public float MaxLen { get; set; }
            public float Scale { get; set; }
            public float Drop { get; set; }
            public float MaxHeight { get; set; }
        }

        /// <summary>
        /// Cabinet-relative pose for the inserted item; Center and BodyOffset are in metres and
        /// Euler in degrees.
        /// </summary>
        private class ItemPoseDef
        {
            public bool Enabled { get; set; } = true;
            public Vec Center { get; set; } = new Vec { x = 0f, y = 1.455f, z = 0.25f };
            public Vec Euler { get; set; } = new Vec { x = 60f, y = 0f, z = 0f };
            public Vec BodyOffset { get; set; } = new Vec { x = -0.058f, y = 0.047f, z = 0.073f };
        }

        /// <summary>
        /// Top-level JSON object; BlockOtherGenerators keeps dock items out of other generators and
        /// HideSourceGenerator hides the cloning source.
        /// </summary>
        private class Config
        {
            public bool BlockOtherGenerators { get; set; }
            public bool HideSourceGenerator { get; set; }
            public List<Dock> Docks { get; set; } = new List<Dock>();
        }

        /// <summary>
        /// Runtime state for one registered dock, created in SetupPending or Post_Setup and dropped
        /// by Clear.
        /// </summary>
        private class Live
        {
            public Dock Def;
            public LG_PowerGenerator_Core Gen;
            /// <summary>
            /// Changed by SetLocked; Pre_Remove, Pre_PickUp and ApplyLock read it.
            /// </summary>
            public bool Locked;
            public GameObject? Shell;
            public GameObject? Visual;
            public GameObject? Cords;
            public GameObject? Cables;
            /// <summary>
            /// True only for generators this code cloned; HideSource needs at least one.
            /// </summary>
            public bool IsClone;
            /// <summary>
            /// Tracks whether the dock's own item powers it, so events fire only on changes.
            /// </summary>
            public bool PoweredByItem;
            /// <summary>
            /// Stays true for the rest of the level, so OnFirstInsertEvents fires once.
            /// </summary>
            public bool FirstInsertDone;
            /// <summary>
            /// Game time for the next delayed dump in Tick; 0 means none.
            /// </summary>
            public float DumpAt;
            /// <summary>
            /// Set by ApplyLock while unlocked; PickDiag skips docks without one.
            /// </summary>
            public CarryItemPickup_Core? PickDiagItem;
            /// <summary>
            /// Starts UnPowered until the first SyncStatusChanged, so pickup routing and Tick's
            /// lock pass ignore a new dock until then.
            /// </summary>
            public ePowerGeneratorStatus Status = ePowerGeneratorStatus.UnPowered;
        }
    }
}
