using EOSExt.SecuritySensor;
using HarmonyLib;

namespace CheckpointSensorVisual
{
    /// <summary>
    /// EOS 보안 센서마다 체크포인트 모양을 얹는다: 센서 그룹이 만들어질 때 한 번,
    /// 센서 정의 파일이 바뀌어 다시 만들어진 뒤에는 ReloadSensorDefinitions 로 전부 다시.
    /// 무빙 센서는 movableGO 에, 일반 센서는 센서 오브젝트에 붙는다.
    /// </summary>
    [HarmonyPatch(typeof(SecuritySensorManager), nameof(SecuritySensorManager.BuildSensorGroup))]
    internal static class SpecialSensorType
    {
        private static void Postfix(SensorGroup __result)
        {
            if (__result != null)
            {
                ApplyTo(__result);
            }
        }

        internal static void ReloadSensorDefinitions()
        {
            // The old sensors' looks leave the group lookups as they are destroyed; the rebuilt
            // sensors' looks were registered by the BuildSensorGroup postfix and stay.
            var manager = SecuritySensorManager.Current;
            if (manager == null)
            {
                return;
            }

            foreach (var group in manager.SensorGroups)
            {
                ApplyTo(group);
            }
        }

        private static void ApplyTo(SensorGroup group)
        {
            foreach (var sensor in group.BasicSensors)
            {
                Apply(sensor.gameObject, sensor.Settings, group.SensorGroupIndex);
            }

            foreach (var sensor in group.MovableSensors)
            {
                Apply(sensor.movableGO, sensor.Settings, group.SensorGroupIndex);
            }
        }

        private static void Apply(UnityEngine.GameObject root, EOSExt.SecuritySensor.Definition.SensorSettings setting, int group)
        {
            // A sensor that already carries the look is left as it is.
            if (root == null || setting == null || root.GetComponent<DisabledLook>() != null)
            {
                return;
            }

            CheckpointVisual.Apply(root, setting, group);
        }
    }
}
