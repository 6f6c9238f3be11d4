/*
 * Registers the plugin with BepInEx and binds every configuration entry that the other classes
 * read through these static fields. It then applies the Harmony patches and starts the sensor
 * hooks. The entries are bound before patching because patched code, such as the pause postfix in
 * DisabledLook, reads them through .Value.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ExtraObjectiveSetup.Utils;

namespace CheckpointSensorVisual
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Inas.ExtraObjectiveSetup", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Inas.EOSExt.SecuritySensor", BepInDependency.DependencyFlags.HardDependency)]
    public class EntryPoint : BasePlugin
    {
        public const string GUID = "Bridetia.CheckpointSensorVisual";
        public const string NAME = "CheckpointSensorVisual";
        public const string VERSION = "1.8.1";

        /// <summary>
        /// Declared null! because Load assigns them; reading .Value before Load runs would throw.
        /// </summary>
        internal static ConfigEntry<bool> UseSensorColor = null!;
        internal static ConfigEntry<bool> ShowSensorText = null!;
        /// <summary>
        /// −1 acts as a sentinel that is out of the 0–1 range, meaning the sensor colour's own
        /// alpha is kept.
        /// </summary>
        internal static ConfigEntry<float> ZoneAlpha = null!;
        internal static ConfigEntry<bool> CollapseCenterQuad = null!;
        internal static ConfigEntry<VisibilityMode> Visibility = null!;
        internal static ConfigEntry<float> ShowDistance = null!;
        internal static ConfigEntry<bool> DumpHierarchy = null!;
        internal static ConfigEntry<RingStyle> RingStyle = null!;
        internal static ConfigEntry<float> EmissionIntensity = null!;
        internal static ConfigEntry<bool> ShowZoneDisc = null!;
        internal static ConfigEntry<bool> PlainZoneDisc = null!;
        internal static ConfigEntry<bool> ShowDisabledGray = null!;
        internal static ConfigEntry<string> DisabledColor = null!;

        private Harmony m_Harmony = null!;

        public override void Load()
        {
            UseSensorColor = Config.Bind("General", "UseSensorColor", true,
                "true = 센서 JSON의 Color 사용, false = 체크포인트 기본 색");
            ZoneAlpha = Config.Bind("General", "ZoneAlpha", -1f,
                "원판 색 알파 덮어쓰기 (0~1). -1 = 센서 JSON Color의 a 그대로");
            CollapseCenterQuad = Config.Bind("General", "CollapseCenterQuad", false,
                "체크포인트 링 메시에서 루트 본(Zone) 평면 삼각형 제거 (Eternal은 안 함)");
            RingStyle = Config.Bind("Look", "RingStyle", CheckpointSensorVisual.RingStyle.Emissive,
                "Emissive = Eternal 무빙 센서처럼 Standard 발광 재질 (중앙 네모 없음) / Hologram = 체크포인트 원래 홀로 재질");
            EmissionIntensity = Config.Bind("Look", "EmissionIntensity", 0.1f,
                "링 발광 세기 = 센서 Color x 이 값 (Eternal 빨강 ≈ 0.1)");
            ShowZoneDisc = Config.Bind("Look", "ShowZoneDisc", true,
                "true = 원본 EOS 홀로 원판을 링 아래에 같이 표시 (Eternal 구조)");
            ShowDisabledGray = Config.Bind("Look", "ShowDisabledGray", true,
                "true = 센서 그룹이 비활성화(쿨타임)되면 숨기지 않고 그 자리에 회색으로 멈춰 있음");
            // Parsed by DisabledLook.ParseColor; malformed text falls back to mid gray.
            DisabledColor = Config.Bind("Look", "DisabledColor", "0.5,0.5,0.5",
                "비활성화 상태 색 R,G,B (0~1). 알파는 원래 값 유지");
            PlainZoneDisc = Config.Bind("Look", "PlainZoneDisc", true,
                "true = 원판을 일반 동그란 스캔 메시로 (MOVABLE의 T스캔 방향표 제거)");
            ShowSensorText = Config.Bind("General", "ShowSensorText", true,
                "true = 원래 EOS 센서 텍스트 표시, false = 텍스트 숨김");
            // Read by CullingVisibility on each evaluation, so a change applies within its check
            // interval.
            Visibility = Config.Bind("Visibility", "Mode", VisibilityMode.Proximity,
                "Proximity = 바닐라 OnlyShowHUDWhenPlayerIsClose처럼 가까이 있을 때만 / Raycast = 벽·사물 뒤면 숨김 / Both = 둘 다 / Always = 항상 보임");
            // CullingVisibility floors whatever distance it receives at 0.5 m.
            ShowDistance = Config.Bind("Visibility", "ShowDistance", 0f,
                "표시 거리(m, 센서 가장자리 기준). 0 = 바닐라 체크포인트 값 사용");
            // Also enables per-sensor distance logs and renderer dumps in CullingVisibility and
            // HideOriginalVisual.
            DumpHierarchy = Config.Bind("Debug", "DumpHierarchy", false,
                "체크포인트 프리팹 구조 / 적용 로그 출력");

            // The Harmony id is the GUID. PatchAll applies the attribute patches in this assembly,
            // such as the MovableSensor pause and resume postfixes. Patch_SensorFileChanged is
            // applied separately through the same instance.
            m_Harmony = new Harmony(GUID);
            m_Harmony.PatchAll();
            Patch_SensorFileChanged.Apply(m_Harmony);
            SensorTriggerSync.Register();
            SpecialSensorType.ReloadSensorDefinitions();

            EOSLogger.Log($"{NAME} {VERSION} loaded.");
        }
    }
}
