namespace Norvirex;

/// <summary>
/// The language the screens speak. The texts are written in Hebrew, and no translation table
/// ships, so Hebrew is the one bundled language: a choice of any other falls back to it.
/// </summary>
public static class I18n
{
    /// <summary>The languages a person may choose, on this device or on the server.</summary>
    public static readonly IReadOnlyCollection<string> LANGS = ["he", "en", "ar"];

    /// <summary>The languages whose texts ship with the program.</summary>
    public static readonly IReadOnlyCollection<string> bundled = ["he"];

    /// <summary>The language in use.</summary>
    public static string lang { get; private set; } = "he";

    /// <summary>What "follow the device" comes to: the first device language that is bundled, else Hebrew.</summary>
    public static string auto { get; private set; } = "he";

    public static bool rtl => lang == "he";

    /// <summary>
    /// Device languages are compared by their first part, so "he-IL" is "he". A stored choice wins
    /// over the device.
    /// </summary>
    public static void decide(string? stored, IEnumerable<string> deviceLangs, IReadOnlyCollection<string> bundled)
    {
        auto = deviceLangs.Select(l => l.Split('-', '_')[0].ToLowerInvariant()).FirstOrDefault(bundled.Contains) ?? "he";
        use(stored ?? auto, bundled);
    }

    public static void use(string lang, IReadOnlyCollection<string> bundled) => I18n.lang = bundled.Contains(lang) ? lang : "he";

    /// <summary>The text in the language in use: with Hebrew the only one bundled, the text itself.</summary>
    public static string t(string text) => text;

    /// <summary>The text as a short label, the key naming where it stands; with no table, as t.</summary>
    public static string tight(string text, string key) => t(text);
}
