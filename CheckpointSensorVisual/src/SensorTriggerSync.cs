using System;
using EOSExt.SecuritySensor;
using GTFO.API;
using HarmonyLib;

namespace CheckpointSensorVisual
{
    /// <summary>
    /// 센서 그룹 트리거를 모든 클라이언트의 DisabledLook 에 알린다. 트리거는 방장에서만 일어나므로
    /// 방장이 그룹 번호를 보내고, 받는 쪽은 OnGroupTriggered 로 쿨타임 창을 연다.
    /// </summary>
    [HarmonyPatch]
    internal static class SensorTriggerSync
    {
        private const string NET = "Bridetia.CheckpointSensorVisual.Trigger.v1";

        public struct pTrigger
        {
            public int Group;
        }

        internal static void Register()
        {
            NetworkAPI.RegisterEvent<pTrigger>(NET, OnReceive);
        }

        private static void OnReceive(ulong sender, pTrigger p)
        {
            DisabledLook.OnGroupTriggered(p.Group);
        }

        [HarmonyPatch(typeof(SensorGroup), nameof(SensorGroup.TriggerSensor))]
        [HarmonyPostfix]
        private static void PostTriggerSensor(SensorGroup __instance, IntPtr __0, bool __result)
        {
            if (!__result)
            {
                return;
            }

            // The triggering sensor's own look names the group; without one the group's index is
            // used. Groups without any look are not sent.
            var look = DisabledLook.Of(__0);
            int group = look != null ? look.Group : __instance.SensorGroupIndex;
            if (!DisabledLook.IsSpecialGroup(group))
            {
                return;
            }

            DisabledLook.OnGroupTriggered(group);
            NetworkAPI.InvokeEvent(NET, new pTrigger { Group = group });
        }
    }
}
