// Stand-in for the game's Localization namespace: text lookup by id and localized text.
namespace Localization
{
    /// <summary>The game's text table for the current language, filled by the host or a test.</summary>
    public static partial class Text
    {
        public static readonly Dictionary<uint, string> Texts = new();
        /// <summary>The text for an id; an unknown id gives an empty string.</summary>
        public static string Get(uint id) => Texts.TryGetValue(id, out var s) ? s : "";
    }

    /// <summary>A text given by id (looked up in the text table) or as untranslated text.</summary>
    public partial class LocalizedText : Il2CppSystem.Object
    {
        public uint Id;
        public uint OldId;
        public string UntranslatedText;
        public override string ToString() => Id != 0 ? Text.Get(Id) : UntranslatedText ?? "";
    }
}
