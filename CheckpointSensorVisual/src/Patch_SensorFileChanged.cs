using ExtraObjectiveSetup.Utils;
using HarmonyLib;

namespace CheckpointSensorVisual
{
    /// <summary>
    /// EOS 가 센서 정의 파일 변경을 받아 센서를 다시 만든 뒤, 모양을 다시 얹는다.
    /// 처리 함수가 공개되지 않아 이름으로 찾아 직접 패치한다.
    /// </summary>
    internal static class Patch_SensorFileChanged
    {
        internal static void Apply(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(EOSExt.SecuritySensor.SecuritySensorManager), "FileChanged");
            if (target == null)
            {
                EOSLogger.Error("CheckpointSensorVisual: SecuritySensorManager.FileChanged not found");
                return;
            }

            harmony.Patch(target, postfix: new HarmonyMethod(typeof(Patch_SensorFileChanged), nameof(Postfix)));
        }

        private static void Postfix()
        {
            SpecialSensorType.ReloadSensorDefinitions();
        }
    }
}
