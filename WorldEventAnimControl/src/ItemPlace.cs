using BepInEx.Logging;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// 레벨에 놓여 있는 큰 픽업 아이템을 찾아 지정한 위치에 놓는다.
    /// 놓는 일은 마스터에서만 한다.
    /// </summary>
    internal static class ItemPlace
    {
        /// <summary>레벨 생성이 끝났을 때 한 번 모아 둔 큰 아이템.</summary>
        private static System.Collections.Generic.List<CarryItemPickup_Core>? s_cache;

        /// <summary>
        /// 이 아이템 (persistentID) 인 것을 FindObjectsOfType 로 레벨에서 모두 찾아 돌려준다.
        /// </summary>
        internal static System.Collections.Generic.List<CarryItemPickup_Core> Find(uint itemId)
        {
            // Find always scans the scene fresh and never reads or updates the cache.
            var found = new System.Collections.Generic.List<CarryItemPickup_Core>();
            // FindObjectsOfType returns only active objects in loaded scenes, so asset prefabs
            // never appear here.
            var all = UnityEngine.Object.FindObjectsOfType<CarryItemPickup_Core>();

            foreach (var core in all)
            {
                if (core == null)
                    continue;
                // ItemDataBlock is reached through the Item base type. Entries without a data
                // block are skipped rather than matched.
                var idb = ((Item)core).ItemDataBlock;
                if (idb == null ||
                    idb.persistentID != itemId)
                    continue;
                found.Add(core);
            }

            return found;
        }

        /// <summary>
        /// 레벨 생성이 끝난 뒤 부를 것.
        ///
        /// 레벨에 놓인 큰 아이템을 이때 한 번 모아 둔다. 실패하면 목록을 비워 두고, 필요할 때 다시 찾는다.
        /// </summary>
        internal static void OnBuildDone()
        {
            try
            {
                // ScanAll can throw. On failure the cache stays null, so the next FindAll scans
                // the level again.
                s_cache = ScanAll();
                EntryPoint.L.LogInfo($"ITEMPLACE 큰 아이템 {s_cache.Count}개 기억해 둠 (레벨 생성 끝)");
            }
            catch (System.Exception ex)
            {
                s_cache = null;
                EntryPoint.L.LogWarning($"ITEMPLACE 큰 아이템 목록 실패 (필요할 때 찾음): {ex.Message}");
            }
        }

        /// <summary>레벨 생성이 시작될 때. 이전 레벨의 아이템을 들고 있으면 안 된다.</summary>
        internal static void Clear()
        {
            // Null rather than empty, so the first FindAll in the new level rescans instead of
            // handing back objects from the previous level.
            s_cache = null;
        }

        /// <summary>Resources.FindObjectsOfTypeAll 과 Il2CppType.Of 로 레벨 전체를 훑는다.</summary>
        private static System.Collections.Generic.List<CarryItemPickup_Core> ScanAll()
        {
            var result = new System.Collections.Generic.List<CarryItemPickup_Core>();

            foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<CarryItemPickup_Core>()))
            {
                // FindObjectsOfTypeAll yields base Objects, so each one is cast back. Entries that
                // are null or fail the cast are skipped.
                var core = obj != null ? obj.TryCast<CarryItemPickup_Core>() : null;
                if (core == null)
                    continue;
                // Resources.FindObjectsOfTypeAll 은 에셋 프리팹까지 준다. 레벨에 놓인 것만 쓴다.
                if (!core.gameObject.scene.IsValid() ||
                    !core.gameObject.scene.isLoaded)
                    continue;

                result.Add(core);
            }
            return result;
        }

        /// <summary>기억해 둔 목록에서 이 아이템 (persistentID) 인 것을 더한다.</summary>
        private static void Pick(System.Collections.Generic.List<CarryItemPickup_Core> from, uint itemId,
            System.Collections.Generic.List<CarryItemPickup_Core> into)
        {
            foreach (var core in from)
            {
                // Each entry is guarded on its own, so one cached object that throws is skipped
                // without stopping the others.
                try
                {
                    if (core == null)
                        continue;
                    var idb = ((Item)core).ItemDataBlock;
                    if (idb == null ||
                        idb.persistentID != itemId)
                        continue;
                    into.Add(core);
                }
                catch
                {
                    /* 손상됨 */
                }
            }
        }

        /// <summary>
        /// 이 아이템 (persistentID) 인 것을 모두 돌려준다.
        ///
        /// 먼저 기억해 둔 목록에서 찾고, 거기에 없으면 레벨 전체를 다시 훑어 (ScanAll) 목록을 새로 만든다.
        /// </summary>
        internal static System.Collections.Generic.List<CarryItemPickup_Core> FindAll(uint itemId)
        {
            var found = new System.Collections.Generic.List<CarryItemPickup_Core>();

            if (s_cache != null)
            {
                Pick(s_cache, itemId, found);
                // An empty result from the cache is not trusted. It falls through to a full
                // rescan, which also replaces the cache.
                if (found.Count > 0)
                    return found;
            }

            // 기억한 목록에 없으면 레벨 전체에서 다시 찾아 본다
            s_cache = ScanAll();
            // found is still empty at this point, so the second Pick cannot add duplicates.
            Pick(s_cache, itemId, found);
            EntryPoint.L.LogInfo(
                $"ITEMPLACE 아이템 {itemId}: 기억한 목록에 없어 레벨 전체에서 찾음 -> {found.Count}개 (전체 {s_cache.Count}개)");

            return found;
        }

        internal static bool IsCarried(CarryItemPickup_Core core)
        {
            // A missing core or sync counts as not carried.
            var sync = core?.m_sync?.TryCast<LG_PickupItem_Sync>();
            return sync != null &&
                   sync.GetCurrentState().status == ePickupItemStatus.PickedUp;
        }

        /// <summary>
        /// 로컬 플레이어도 봇도 아닌 다른 사람이 들고 있는가.
        /// </summary>
        internal static bool CarriedByOtherPerson(CarryItemPickup_Core core)
        {
            try
            {
                var sync = core?.m_sync?.TryCast<LG_PickupItem_Sync>();
                // Any missing piece, including an exception, answers false. Callers cannot tell an
                // unknown state from an item that is not carried.
                if (sync == null) return false;

                var st = sync.GetCurrentState();
                if (st.status != ePickupItemStatus.PickedUp) return false;

                SNetwork.SNet_Player player;
                if (!st.pPlayer.TryGetPlayer(out player) || player == null) return false;

                // Both the local player and bots are excluded, so this is true only for another
                // person.
                return !player.IsLocal && !player.IsBot;
            }
            catch { return false; }
        }

        /// <summary>로그에 남길 아이템의 지금 위치와 상태.</summary>
        internal static string Describe(CarryItemPickup_Core core)
        {
            try
            {
                var p = ((Component)core).transform.position;
                var sync = core.m_sync?.TryCast<LG_PickupItem_Sync>();
                if (sync == null)
                    return $"'{((Item)core).PublicName}' at ({p.x:F2},{p.y:F2},{p.z:F2}) no sync";
                var st = sync.GetCurrentState();
                string who = "";
                // This has its own guard, so a failed player lookup only drops the " by" part and
                // keeps the rest of the description.
                try
                {
                    SNetwork.SNet_Player player;
                    if (st.status == ePickupItemStatus.PickedUp && st.pPlayer.TryGetPlayer(out player) &&
                        player != null)
                        who = " by " + player.NickName;
                }
                catch
                {
                }

                var pp = st.placement.position;
                return
                    $"'{((Item)core).PublicName}' {st.status}{who} at ({p.x:F2},{p.y:F2},{p.z:F2}) placement ({pp.x:F2},{pp.y:F2},{pp.z:F2}) linkedToMachine {st.placement.linkedToMachine}";
            }
            catch (System.Exception ex)
            {
                return "describe failed: " + ex.Message;
            }
        }

        /// <summary>
        /// 지금 레벨에 그냥 놓여 있는 아이템인가 (들리지도 않고 기계에 연결되어 있지도 않음).
        /// </summary>
        internal static bool IsLoose(CarryItemPickup_Core core)
        {
            var sync = core?.m_sync?.TryCast<LG_PickupItem_Sync>();
            if (sync == null)
                return false;
            var st = sync.GetCurrentState();
            // Loose needs both conditions. An item that is placed but linked to a machine does not
            // count.
            return st.status == ePickupItemStatus.PlacedInLevel && !st.placement.linkedToMachine;
        }

        /// <summary>
        /// 지정한 위치와 방향에 놓는다. 마스터에서만.
        ///
        /// 놓을 자리의 코스 노드를 함께 넘긴다. 노드를 찾지 못하면 노드 없이 놓는다.
        /// </summary>
        internal static bool Place(CarryItemPickup_Core core, Vector3 pos, float rotY, string why)
        {
            // Only the master issues the placement. Clients return false without touching the
            // item.
            if (!SNetwork.SNet.IsMaster)
                return false;

            var sync = core?.m_sync?.TryCast<LG_PickupItem_Sync>();
            if (sync == null)
            {
                EntryPoint.L.LogWarning($"ITEMPLACE '{core?.PublicName}' no sync ({why})");
                return false;
            }

            // The current state is read before the call so its custom data is passed through
            // unchanged.
            var st = sync.GetCurrentState();

            // AttemptPickupInteraction 에 넘길 놓을 자리의 노드
            AIGraph.AIG_CourseNode node = null;
            try
            {
                // Search radius is 3 m. Both a miss and an exception leave node null, and
                // placement still goes ahead.
                if (!AIGraph.AIG_CourseNode.TryGetCourseNode(eDimensionIndex.Reality, pos, 3f, out node))
                    node = null;
            }
            catch
            {
                node = null;
            }

            if (node == null)
                EntryPoint.L.LogWarning($"ITEMPLACE no course node at ({pos.x:F2},{pos.y:F2},{pos.z:F2}) - placed without one ({why})");

            // Captured before the placement call so the log shows where the item came from.
            var org = ((Component)core).transform.position;

            sync.AttemptPickupInteraction(ePickupItemInteractionType.Place, SNetwork.SNet.LocalPlayer,
                st.custom,
                pos, Quaternion.Euler(0f, rotY, 0f), node, true, true);

            EntryPoint.L.LogInfo(
                $"ITEMPLACE '{((Item)core).PublicName}' ({org.x:F2},{org.y:F2},{org.z:F2}) -> ({pos.x:F2},{pos.y:F2},{pos.z:F2}) node {node?.m_zone?.Alias} {node?.m_area?.name} ({why})");
            return true;
        }

        /// <summary>
        /// 원하는 위치 가까이에서 걸어갈 수 있는 노드 위치를 찾는다. 높이 차이가 1.5 m 를 넘지 않고, 수평 거리가
        /// minDist 와 maxDist 사이인 것 중 가장 가까운 것. 찾지 못하면 원하는 위치를 그대로 돌려준다.
        /// </summary>
        internal static Vector3 FloorNear(Vector3 want, float minDist, float maxDist)
        {
            try
            {
                AIGraph.AIG_CourseNode node = null;
                // Search radius is 4 m. If no node is found, the wanted spot is returned as is.
                if (!AIGraph.AIG_CourseNode.TryGetCourseNode(eDimensionIndex.Reality, want, 4f, out node) || node == null)
                    return want;

                var cluster = node.m_nodeCluster;
                // Reachable nodes are preferred. The whole cluster is used only when that list is
                // missing or empty.
                var nodes = cluster != null
                    ? (cluster.m_reachableNodes != null && cluster.m_reachableNodes.Count > 0
                        ? cluster.m_reachableNodes
                        : cluster.m_nodes)
                    : null;
                if (nodes == null)
                    return want;

                var best = want;
                float bestDist = float.MaxValue;
                for (int i = 0; i < nodes.Count; i++)
                {
                    var n = nodes[i];
                    if (n == null || n.BelongsToGate)
                        continue;

                    var delta = n.Position - want;
                    // Nodes more than 1.5 m above or below the wanted spot are skipped.
                    if (Mathf.Abs(delta.y) > 1.5f)
                        continue;

                    // Distance is measured on the horizontal plane only, but the returned point
                    // keeps the node's own height.
                    delta.y = 0f;
                    float dist = delta.magnitude;
                    // Worked example: want at the origin with min 1 and max 5, and nodes at
                    // horizontal distances 0.5, 2 and 3. The 0.5 node is too close, so the 2 node
                    // wins. On ties the first node stays.
                    if (dist < minDist || dist > maxDist || dist >= bestDist)
                        continue;

                    bestDist = dist;
                    best = n.Position;
                }
                return best;
            }
            catch
            {
                return want;
            }
        }
    }
}
