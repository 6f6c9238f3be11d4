/*
 * Changes each EAB_Birthing once, the first time it triggers. The rules come from an optional JSON
 * file that is read once and cached. Both Harmony prefixes call Apply, and a set of native
 * pointers stops the same instance being processed twice. Clear drops the cached config, the
 * processed set and the log count, so the file is read again and instances can be changed again.
 */
using Enemies;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using LevelGeneration;
using System.Text.Json;
using UnityEngine;
namespace WorldEventAnimControl;

// 출산 상한 (플러그인 폴더의 WorldEventAnimControl/BirthCap.json 이 있고 "Enabled" 일 때만).
// config 에 적은 개체의 EAB_Birthing 에 자식 상한 제한과 0 인 자식 비용의 대체값을 붙인다.
[HarmonyPatch]
internal static class BirthCap
{
	private sealed class Config
	{
		public bool Enabled { get; set; } = true;

		public List<Rule> Rules { get; set; } = new();
	}
	private sealed class Rule
	{
		public List<uint> EnemyIDs { get; set; } = new();

		public int ChildrenMax { get; set; } = 8;

		public float ChildCostIfZero { get; set; } = 1f;
	}
	private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
	{
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		PropertyNameCaseInsensitive = true,
	};

	private static Config s_cfg;

	private static int s_logged;

	private static readonly HashSet<IntPtr> s_done = new();

	/// <summary>
	/// The file sits under a WorldEventAnimControl folder next to the plugin assembly.
	/// </summary>
	private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(BirthCap).Assembly.Location) ?? "", "WorldEventAnimControl", "BirthCap.json");

	public static void Clear()
	{
		s_cfg = null;
		s_done.Clear();
		s_logged = 0;
	}

	private static Config Cfg()
	{
		// A missing file, a null result or a parse error each give a disabled config, which stays
		// cached until Clear.
		if (s_cfg != null) return s_cfg;
		try
		{
			if (!File.Exists(ConfigPath))
				s_cfg = new Config
				{
					Enabled = false
				};
			else
			{
				var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
				s_cfg = c ?? new Config
				{
					Enabled = false
				};
			}
		}
		catch (Exception ex)
		{
			s_cfg = new Config { Enabled = false };
			EntryPoint.L.LogWarning("BIRTHCAP config: " + ex.Message);
		}
		return s_cfg;
	}

	private static void Apply(EAB_Birthing b)
	{
		try
		{
			// Add returns false for a pointer already processed, so repeated triggers do nothing.
			if (b == null || !s_done.Add(b.Pointer)) return;
			var cfg = Cfg();
			if (!cfg.Enabled || cfg.Rules.Count == 0) return;
			EnemyAgent ea = b.m_owner;
			// The pointer is removed again so that a later trigger can retry once the owner is
			// set.
			if (ea == null) { s_done.Remove(b.Pointer); return; }
			var id = ea.EnemyDataID;
			foreach (var r in cfg.Rules)
			{
				if (r.EnemyIDs == null || !r.EnemyIDs.Contains(id)) continue;
				var oldMax = b.m_childrenMax;
				var oldCost = b.m_childrenCost;
				// A negative ChildrenMax turns the cap off. The cap only lowers the value: a max
				// of 20 with a rule of 8 becomes 8, while a max of 5 stays 5.
				if (r.ChildrenMax >= 0 && b.m_childrenMax > r.ChildrenMax) b.m_childrenMax = r.ChildrenMax;
				// The cost is replaced only when it is zero or negative.
				if (b.m_childrenCost <= 0f && r.ChildCostIfZero > 0f) b.m_childrenCost = r.ChildCostIfZero;
				if (b.m_childrenAllowedSpawn > b.m_childrenMax) b.m_childrenAllowedSpawn = b.m_childrenMax;
				// The counter is shared with the warning below, so there are at most 12 lines
				// until Clear. The return means only the first matching rule is applied.
				if (s_logged++ < 12) EntryPoint.L.LogInfo($"BIRTHCAP enemy {id} {ea.name}: children max {oldMax} -> {b.m_childrenMax}, child cost {oldCost:0.##} -> {b.m_childrenCost:0.##} (per birth {b.m_childrenPerBirthMin}-{b.m_childrenPerBirth}, delay {b.m_minDelayUntilNextBirth:0.##}-{b.m_maxDelayUntilNextBirth:0.##} s, allowed now {b.m_childrenAllowedSpawn})");
				return;
			}
		}
		catch (Exception ex)
		{
			if (s_logged++ < 12) EntryPoint.L.LogWarning("BIRTHCAP: " + ex.Message);
		}
	}

	/// <summary>
	/// Trigger and DoTrigger are both patched, and whichever runs first applies the rule.
	/// </summary>
	[HarmonyPatch(typeof(EAB_Birthing), "Trigger")]
	[HarmonyPrefix]
	private static void PreTrigger(EAB_Birthing __instance)
	{
		Apply(__instance);
	}

	[HarmonyPatch(typeof(EAB_Birthing), "DoTrigger")]
	[HarmonyPrefix]
	private static void PreDoTrigger(EAB_Birthing __instance)
	{
		Apply(__instance);
	}
}
