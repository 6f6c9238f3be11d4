using Agents;
using Enemies;
using HarmonyLib;
using System.Text.Json;
namespace WorldEventAnimControl;

// 웨이브 살아 있는 적 상한 (플러그인 폴더의 WorldEventAnimControl/WaveAliveCap.json 이 있고 "Enabled" 일 때만).
// 레벨의 깨어 있는 적이 Max 마리 이상이면 웨이브가 다음 무리를 내보내지 않는다.
[HarmonyPatch]
internal static class WaveAliveCap
{
	private sealed class Config
	{
		public bool Enabled { get; set; } = true;

		public int Max { get; set; } = 30;
	}
	private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
	{
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		PropertyNameCaseInsensitive = true,
	};

	private static Config s_cfg;

	private static int s_logged;

	private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(WaveAliveCap).Assembly.Location) ?? "", "WorldEventAnimControl", "WaveAliveCap.json");

	public static void Clear()
	{
		s_cfg = null;
		s_logged = 0;
	}

	/// <summary>
	/// Read once until Clear, like BirthCap; a missing or broken file is a disabled config.
	/// </summary>
	private static Config Cfg()
	{
		if (s_cfg != null) return s_cfg;
		try
		{
			s_cfg = File.Exists(ConfigPath)
				? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false }
				: new Config { Enabled = false };
		}
		catch (Exception ex)
		{
			s_cfg = new Config { Enabled = false };
			EntryPoint.L.LogWarning("WAVECAP config: " + ex.Message);
		}
		return s_cfg;
	}

	[HarmonyPatch(typeof(SurvivalWave), nameof(SurvivalWave.SpawnGroup))]
	[HarmonyPrefix]
	private static bool PreSpawnGroup(SurvivalWave __instance)
	{
		try
		{
			var cfg = Cfg();
			if (!cfg.Enabled || cfg.Max <= 0) return true;
			int awake = 0;
			foreach (var e in PerfExp.AllEnemies())
				if (e != null && e.Alive && e.AI != null && e.AI.Mode == AgentMode.Agressive) awake++;
			if (awake < cfg.Max) return true;
			if (s_logged++ < 12) EntryPoint.L.LogInfo($"WAVECAP 깨어 있는 적 {awake}마리 (상한 {cfg.Max}) - 웨이브 무리 보류");
			return false;
		}
		catch (Exception ex)
		{
			if (s_logged++ < 12) EntryPoint.L.LogWarning("WAVECAP: " + ex.Message);
			return true;
		}
	}
}
