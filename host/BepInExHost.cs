// The start, BepInEx's part: a BepInEx folder beside the host, the plugins in its plugins folder,
// each [BepInPlugin] class made in dependency order and its Load() called.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace Host;

public static class BepInExHost
{
    /// <summary>GUIDs of the mods that the stand-ins in stubs/ play (GTFO.API, ExtraObjectiveSetup, ...).</summary>
    public static readonly string[] StandInMods = { "dev.gtfomodding.gtfo-api", "Inas.ExtraObjectiveSetup", "Inas.EOSExt.SecuritySensor" };

    public static readonly List<BasePlugin> Plugins = new();
    private static bool s_started;

    /// <summary>Loads every plugin of BepInEx/plugins once per process.</summary>
    public static IReadOnlyList<BasePlugin> Start(string? root = null)
    {
        if (s_started) return Plugins;
        s_started = true;
        root ??= Path.Combine(AppContext.BaseDirectory, "BepInEx");
        Paths.BepInExRootPath = root;
        string dir = Path.Combine(root, "plugins");
        Directory.CreateDirectory(dir);
        var types = new Dictionary<string, Type>();
        foreach (var file in Directory.GetFiles(dir, "*.dll").OrderBy(f => f))
        {
            var asm = LoadAssembly(file);
            foreach (var t in asm.GetTypes())
            {
                var info = t.GetCustomAttribute<BepInPlugin>();
                if (info != null && typeof(BasePlugin).IsAssignableFrom(t)) types[info.GUID] = t;
            }
        }
        var loaded = new HashSet<string>(StandInMods);
        var pending = types.Keys.ToList();
        // Dependency order: a plugin loads once every hard dependency has loaded; a missing one
        // keeps it out, as BepInEx does.
        for (bool progress = true; progress && pending.Count > 0;)
        {
            progress = false;
            foreach (var guid in pending.ToArray())
            {
                var deps = types[guid].GetCustomAttributes<BepInDependency>().ToArray();
                if (deps.Any(d => !loaded.Contains(d.DependencyGUID) && types.ContainsKey(d.DependencyGUID))) continue;
                pending.Remove(guid);
                progress = true;
                var missing = deps.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !loaded.Contains(d.DependencyGUID) && !types.ContainsKey(d.DependencyGUID)).ToArray();
                if (missing.Length > 0)
                {
                    Console.WriteLine($"[Error  :   BepInEx] Could not load [{guid}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID))}");
                    continue;
                }
                var info = types[guid].GetCustomAttribute<BepInPlugin>()!;
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                var plugin = (BasePlugin)Activator.CreateInstance(types[guid])!;
                plugin.Load();
                Plugins.Add(plugin);
                loaded.Add(guid);
            }
        }
        foreach (var guid in pending) Console.WriteLine($"[Error  :   BepInEx] Could not load [{guid}]: dependency cycle");
        return Plugins;
    }

    /// <summary>An assembly the process already knows (a test that references it) is used as it is; otherwise it is loaded from the file.</summary>
    private static Assembly LoadAssembly(string file)
    {
        var name = AssemblyName.GetAssemblyName(file);
        var known = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
        if (known != null) return known;
        try { return Assembly.Load(name); }
        catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
    }
}
