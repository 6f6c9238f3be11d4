using HarmonyLib;
using LevelGeneration;
using System.Reflection;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace WorldEventAnimControl;

// AWO 와 EMP(EOSExt.EMP) 의 불빛 연동.
// EMP 는 LG_Light 의 원래 색·밝기를 EMPLightHandler 에 보관해 두고 복구 때 그 값으로 되돌린다.
// AWO 의 ZoneLightReplicator 가 zone 의 불빛을 바꾸면(OnLightsChanged 이벤트) 그 zone 의 모든
// 램프의 현재 색·밝기(LG_Light.m_color/m_intensity)를 EMP 핸들러의 원래 값으로 갱신한다 -
// EMP 복구가 AWO 가 바꾸기 전의 값으로 되돌리지 않도록.
// AWOEMPLINK line in the logs (DevTools): "AWOEMPLINK <zone>: ..." —
// one line per sync, at most 20 until Clear.
internal static class AwoEmpLightLink
{
    internal static bool Enabled = true;

    // --- AWO / EMP / GameObject 멤버의 런타임 해석
    //     (다른 버전이면 멤버가 안 맞으니 링크가 꺼지기만 한다) ---
    private static bool s_resolved, s_ok;
    private static Type s_repType;
    private static MethodInfo s_getComp;      // GameObject.GetComponent<ZoneLightReplicator>()
    private static MethodInfo s_getHandler;   // EMPLightHandler.GetHandler(LG_Light)
    private static MethodInfo s_setColor, s_setIntensity;
    private static EventInfo s_event;         // ZoneLightReplicator.OnLightsChanged
    private static FieldInfo s_lightsField;   // ZoneLightReplicator.LightsInZone
    private static FieldInfo s_lightField;    // LightFlicker_Data.Light

    private static Type Find(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t = null;
            // Some loaded assemblies can throw from GetType; they are skipped. The first assembly
            // that has the type wins.
            try { t = asm.GetType(name, false); } catch { }
            if (t != null) return t;
        }
        return null;
    }

    private static void Resolve()
    {
        // Marked resolved before anything can fail, so a failed or partial lookup is never retried
        // and s_ok stays false, which keeps the link off.
        s_resolved = true;
        try
        {
            s_repType = Find("AWO.Modules.WEE.Replicators.ZoneLightReplicator");
            var handlerType = Find("EOSExt.EMP.Impl.Handlers.EMPLightHandler");
            // Either mod missing means there is nothing to link, so this is logged as info rather
            // than as a warning.
            if (s_repType == null || handlerType == null)
            {
                EntryPoint.L.LogInfo($"AWOEMPLINK not needed (AWO {s_repType != null}, EOSExt.EMP {handlerType != null})");
                return;
            }
            // The replicator type is only known at runtime, so the parameterless generic
            // GetComponent is closed over it here.
            foreach (var m in typeof(GameObject).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (m.Name == "GetComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                { s_getComp = m.MakeGenericMethod(s_repType); break; }
            s_event = s_repType.GetEvent("OnLightsChanged", BindingFlags.Instance | BindingFlags.Public);
            s_lightsField = s_repType.GetField("LightsInZone", BindingFlags.Instance | BindingFlags.Public);
            // LightsInZone is read as an array, and its element type must have a public Light
            // field.
            s_lightField = s_lightsField?.FieldType.GetElementType()?.GetField("Light", BindingFlags.Instance | BindingFlags.Public);
            // The parameter list picks the GetHandler overload that takes an LG_Light.
            s_getHandler = handlerType.GetMethod("GetHandler", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(LG_Light) }, null);
            s_setColor = handlerType.GetMethod("SetOriginalColor", BindingFlags.Instance | BindingFlags.Public,
                null, new[] { typeof(UnityEngine.Color) }, null);
            s_setIntensity = handlerType.GetMethod("SetOriginalIntensity", BindingFlags.Instance | BindingFlags.Public,
                null, new[] { typeof(float) }, null);
            // All seven members must resolve, or nothing is linked.
            s_ok = s_getComp != null && s_event != null && s_lightsField != null && s_lightField != null
                && s_getHandler != null && s_setColor != null && s_setIntensity != null;
            if (!s_ok) EntryPoint.L.LogWarning("AWOEMPLINK AWO / EOSExt.EMP members did not match (other versions?) - not linked");
        }
        catch (Exception ex) { s_ok = false; EntryPoint.L.LogWarning("AWOEMPLINK setup: " + ex.Message); }
    }

    public static void Clear() => s_syncLogs = 0;

    public static void OnBuildDone()
    {
        if (!Enabled) return;
        if (!s_resolved) Resolve();
        if (!s_ok) return;
        int linked = 0, noRep = 0;
        try
        {
            var floor = Builder.CurrentFloor;
            if (floor == null || floor.allZones == null) return;
            foreach (var z in floor.allZones)
            {
                if (z == null) continue;
                object rep = null;
                // A failed GetComponent call counts the same as a zone with no replicator.
                try { rep = s_getComp.Invoke(z.gameObject, null); } catch { }
                if (rep == null) { noRep++; continue; }               // AWO replicator 없음
                // Locals are copied so each handler keeps its own replicator and zone name.
                var r = rep; var name = "ZONE " + z.Alias;
                Action h = () => Sync(r, name);
                // Each call adds one handler per zone, and none is removed here.
                s_event.AddEventHandler(rep, h);
                linked++;
            }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning("AWOEMPLINK link: " + ex.Message); }
        EntryPoint.L.LogInfo($"AWOEMPLINK EMP light restore now follows AWO zone light changes: {linked} zone(s) linked" + (noRep > 0 ? $", {noRep} without an AWO replicator" : ""));
    }

    // AWO 가 zone 의 램프의 색·밝기를 바꾼 뒤: zone 의 램프마다 현재 색·밝기를
    // EMP 핸들러의 원래 값으로 둔다.
    // s_syncLogs: DevTools 의 동기화 로그 줄 수 (상한 20, Clear 로 초기화).
    private static int s_syncLogs;

    private static void Sync(object rep, string zoneName)
    {
        try
        {
            var arr = s_lightsField.GetValue(rep) as Array;
            if (arr == null) return;
            int done = 0;
            // Reads the light values after AWO has changed them, so EMP restores the new values.
            foreach (var ld in arr)
            {
                if (ld == null) continue;
                var l = s_lightField.GetValue(ld) as LG_Light;
                if (l == null) continue;
                // A null handler means EMP does not manage this light, and it is skipped.
                var handler = s_getHandler.Invoke(null, new object[] { l });
                if (handler == null) continue;                       // EMP 관리 외
                s_setColor.Invoke(handler, new object[] { l.m_color });
                s_setIntensity.Invoke(handler, new object[] { l.m_intensity });
                done++;
            }
            if (EntryPoint.DevTools && s_syncLogs < 20) { s_syncLogs++; EntryPoint.L.LogInfo($"AWOEMPLINK {zoneName}: AWO changed the lights -> EMP restore values of {done} light(s) updated"); }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning("AWOEMPLINK " + zoneName + ": " + (ex.InnerException?.Message ?? ex.Message)); }
    }
}
