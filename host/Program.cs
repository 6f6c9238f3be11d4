// The start: dotnet run --project host -- [--frames N] [--event ID[:Field=Value,...]]...
using System.Globalization;
using GameData;
using Host;

int frames = 60;
var events = new List<(uint Id, string Fields)>();
for (int i = 0; i < args.Length; i++)
{
    // Each option needs a following argument. An option without one, or any other argument, prints
    // the usage and exits with code 2. A non-number makes int.Parse throw.
    if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
    else if (args[i] == "--event" && i + 1 < args.Length)
    {
        // The split is at the first colon only: "8674:Count=3" gives Id 8674 and the fields
        // "Count=3". Without a colon, the fields are empty.
        var parts = args[++i].Split(':', 2);
        events.Add((uint.Parse(parts[0]), parts.Length > 1 ? parts[1] : ""));
    }
    else { Console.Error.WriteLine("usage: Host [--frames N] [--event ID[:Field=Value,...]]..."); return 2; }
}

// Plugins load before the level exists, and the build-done and enter-level hooks fire before any
// frame runs. The given frame count then runs once at the start and again after each event.
BepInExHost.Start();
GameHost.MakeLevel();
GameHost.BuildDone();
GameHost.EnterLevel();
GameHost.Frames(frames);
foreach (var (id, fields) in events)
{
    GameHost.WardenEvent(id, e => SetFields(e, fields));
    GameHost.Frames(frames);
}
GameHost.Cleanup();
return 0;

// Field=Value pairs set the event's fields by name (numbers, true/false, enum names, text).
static void SetFields(WardenObjectiveEventData e, string fields)
{
    foreach (var pair in fields.Split(',', StringSplitOptions.RemoveEmptyEntries))
    {
        var kv = pair.Split('=', 2);
        var f = typeof(WardenObjectiveEventData).GetField(kv[0]);
        var p = f == null ? typeof(WardenObjectiveEventData).GetProperty(kv[0]) : null;
        var type = f?.FieldType ?? p?.PropertyType ?? throw new ArgumentException($"no event field '{kv[0]}'");
        // Enum names match without regard to case. Other values go through Convert.ChangeType with
        // the invariant culture, so "1.5" reads the same under any locale. A pair without '='
        // throws at kv[1].
        object v = type.IsEnum ? Enum.Parse(type, kv[1], true) : Convert.ChangeType(kv[1], type, CultureInfo.InvariantCulture);
        if (f != null) f.SetValue(e, v); else p!.SetValue(e, v);
    }
}
