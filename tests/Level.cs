// Test helpers: a fresh small level per test and the plugin's JSON settings folder.
using Host;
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
}
