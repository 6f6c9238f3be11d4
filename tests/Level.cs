// Test helpers: a fresh small level per test and the plugin's JSON settings folder.
using AIGraph;
using Agents;
using Enemies;
using Host;
using LevelGeneration;
using UnityEngine;

namespace Tests;

public static class Level
{
    /// <summary>The folder beside the plugin DLL where plugin 001 reads its JSON files.</summary>
    public static string CfgDir => Path.Combine(Path.GetDirectoryName(typeof(WorldEventAnimControl.EntryPoint).Assembly.Location)!, "WorldEventAnimControl");

    /// <summary>Ends the last level, loads a new scene with an empty floor and the local player, and removes every JSON file.</summary>
    public static void Fresh()
    {
        Game.Start();
        GameHost.Cleanup();
        FrameLoop.UnloadScene();
        if (Directory.Exists(CfgDir)) Directory.Delete(CfgDir, true);
        GameHost.MakeLevel();
    }

    public static void Cfg(string file, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(CfgDir, file))!);
        File.WriteAllText(Path.Combine(CfgDir, file), json);
    }

    /// <summary>A new object at a world position, under parent when one is given.</summary>
    public static Transform Go(string name, Vector3 pos, Transform? parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = pos;
        return go.transform;
    }

    /// <summary>A zone of the floor with one course node.</summary>
    public static LG_Zone Zone(int alias, LG_LayerType layer = LG_LayerType.MainLayer)
    {
        var z = new GameObject("Zone" + alias).AddComponent<LG_Zone>();
        z.Alias = alias;
        z.m_layer = new LG_Layer { m_type = layer };
        z.m_courseNodes.Add(new AIG_CourseNode { m_zone = z });
        Builder.CurrentFloor.allZones.Add(z);
        return z;
    }

    /// <summary>An enemy set up in the zone's course node.</summary>
    public static EnemyAgent Enemy(LG_Zone z, AgentMode mode, Vector3 pos = default, uint id = 0, GameObject? go = null)
    {
        go ??= new GameObject("Enemy");
        var en = go.AddComponent<EnemyAgent>();
        go.AddComponent<EnemyAI>();
        go.AddComponent<EnemyLocomotion>();
        go.AddComponent<Dam_EnemyDamageBase>().HealthMax = 100f;
        en.Setup(new pEnemySpawnData { enemyID = id, mode = mode, courseNode = z.m_courseNodes[0], position = pos, rotation = Quaternion.identity });
        return en;
    }
}
