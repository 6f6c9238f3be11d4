/*
 * Appends a configured line to the watermark text after each UpdateWatermark call. The JSON file
 * is read again on every call, so edits show at the next update. Any exception is logged as a
 * warning and leaves the watermark as it was.
 */
using System.Text.Json;
using HarmonyLib;

namespace WorldEventAnimControl;

// 화면 구석 워터마크에 이름 한 줄을 덧붙인다 (WorldEventAnimControl/WatermarkName.json 의 Text, 파일이 없으면 그대로).
[HarmonyPatch(typeof(PUI_Watermark), nameof(PUI_Watermark.UpdateWatermark))]
internal static class WatermarkName
{
    private sealed class Config
    {
        public bool Enabled { get; set; } = true;
        public string Text { get; set; } = "";
    }

    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(WatermarkName).Assembly.Location) ?? "",
        "WorldEventAnimControl", "WatermarkName.json");

    [HarmonyPostfix]
    private static void Postfix(PUI_Watermark __instance)
    {
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            // A file that parses to null, has Enabled false or has an empty Text leaves the
            // watermark unchanged.
            if (cfg == null || !cfg.Enabled || string.IsNullOrEmpty(cfg.Text) || __instance.m_watermarkText == null) return;
            __instance.m_watermarkText.SetText(__instance.m_watermarkText.text + "\n" + cfg.Text);
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"WATERMARK: {ex.Message}"); }
    }
}
