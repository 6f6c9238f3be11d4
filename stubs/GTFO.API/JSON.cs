// Stand-in for GTFO.API.JSON and GTFO.API.Utilities: System.Text.Json with the API's lenient settings; live-edit file events.
using System.Text.Json;

namespace GTFO.API.JSON
{
    public static partial class JsonSerializer
    {
        public static readonly JsonSerializerOptions DefaultOptions = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, IncludeFields = true,
            PropertyNameCaseInsensitive = true, WriteIndented = true,
        };

        public static T Deserialize<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, DefaultOptions);
        public static string Serialize<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, DefaultOptions);
    }
}

namespace GTFO.API.Utilities
{
    public enum LiveEditEventType { Created, Deleted, Renamed, Changed }

    /// <summary>A change of a watched file, as passed to live-edit listeners.</summary>
    public partial class LiveEditEventArgs
    {
        public LiveEditEventType Type { get; set; }
        public string FileName { get; set; }
    }
}
