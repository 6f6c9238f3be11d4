/*
 * Finds every LG_Geomorph in the scene on the first request and returns that same cached list
 * afterwards. Objects that appear after the first call are not picked up until Clear drops the
 * cache.
 */
using LevelGeneration;

namespace WorldEventAnimControl;

// 레벨의 바닥 하나하나. 한 번 찾은 것을 캐시에 올린다.
internal static class LevelObjects
{
    private static System.Collections.Generic.List<LG_Geomorph> s_geos;

    // 레벨의 모든 바닥
    public static System.Collections.Generic.List<LG_Geomorph> Geomorphs()
    {
        if (s_geos != null)
        {
            return s_geos;
        }
        s_geos = new System.Collections.Generic.List<LG_Geomorph>();
        foreach (LG_Geomorph g in UnityEngine.Object.FindObjectsOfType<LG_Geomorph>())
        {
            s_geos.Add(g);
        }
        return s_geos;
    }

    public static void Clear()
    {
        s_geos = null;
    }
}
