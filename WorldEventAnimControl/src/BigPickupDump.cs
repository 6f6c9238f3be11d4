/*
 * Writes one log line for each entry in the big-pickup dictionary held by ScanPosOverride's
 * PuzzleReqItemManager, which it finds by searching the loaded assemblies for that type name and
 * reads through reflection. Each line gives the dictionary key, public name, item datablock
 * persistent id, spawn zone alias and world position. Any exception is logged as an error.
 */
using GameData;
using System.Reflection;

namespace WorldEventAnimControl;

// 큰 물건 덤프: ScanPosOverride 의 PuzzleReqItemManager 가 가진 큰 물건 목록의
// #ID · 이름 · item id · zone · 위치를 로그에 쓴다.
internal static class BigPickupDump
{
    public static void Dump()
    {
        try
        {
            // The first loaded assembly that defines the type is used.
            Type mt = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                mt = asm.GetType("ScanPosOverride.Managers.PuzzleReqItemManager", false);
                if (mt != null) break;
            }
            if (mt == null) { EntryPoint.L.LogWarning("BIGPICKDUMP PuzzleReqItemManager 없음"); return; }
            // Current is tried as a field and then as a property. GetValue(null) is only useful if
            // the member is static.
            var cur = mt.GetField("Current", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                   ?? mt.GetProperty("Current", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            // The list is read from cur. If cur is null, only a static member can still be read.
            var dictObj = mt.GetField("BigPickupItemsInLevel", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(cur)
                       ?? mt.GetProperty("BigPickupItemsInLevel", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(cur);
            var dict = dictObj as System.Collections.IDictionary;
            if (dict == null) { EntryPoint.L.LogWarning("BIGPICKDUMP 목록을 못 읽음"); return; }
            foreach (System.Collections.DictionaryEntry e in dict)
            {
                // Entries whose value is not a CarryItemPickup_Core are still logged, as '?', item
                // 0, "zone ?" and position 0.0,0.0,0.0.
                var c = e.Value as CarryItemPickup_Core;
                var nm = c?.PublicName ?? "?";
                uint pid = c?.ItemDataBlock != null ? c.ItemDataBlock.persistentID : 0u;
                string zn = c?.SpawnNode?.m_zone != null ? "ZONE " + c.SpawnNode.m_zone.Alias : "zone ?";
                var p = c != null ? c.transform.position : default;
                EntryPoint.L.LogInfo($"BIGPICKDUMP #{e.Key} '{nm}' item {pid} {zn} pos {p.x:F1},{p.y:F1},{p.z:F1}");
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError("BIGPICKDUMP 실패: " + ex.Message); }
    }
}
