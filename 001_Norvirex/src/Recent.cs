using System.Globalization;

namespace Norvirex;

/// <summary>
/// How often a business picks each client, kept as a score that fades with time, so a client
/// picked a lot long ago ranks below one picked a few times lately. Stored in prefs as a JSON
/// object: {"id":{"score":2.5,"at":1735689600000}}.
/// </summary>
public static class Recent
{
    /// <summary>A score halves over 30 days without a pick.</summary>
    private const double HALF_LIFE_MS = 30d * 24 * 60 * 60 * 1000;

    /// <summary>Text that is not such an object reads as no history.</summary>
    public static Dictionary<string, FreqEntry> decodeFreq(string text)
    {
        var d = new Dictionary<string, FreqEntry>();
        foreach (var (id, v) in JsonParser.parseObj(text)?.entries ?? [])
            if (v is JObj o && o.dec("score") is { } s && o.@long("at") is { } at)
                d[id] = new FreqEntry((double)s, at);
        return d;
    }

    public static string encodeFreq(Dictionary<string, FreqEntry> freq) =>
        new JObj(freq.Select(e => (e.Key, (Json)new JObj([
            ("score", new JNum(e.Value.score.ToString("R", CultureInfo.InvariantCulture))),
            ("at", new JNum(e.Value.at.ToString(CultureInfo.InvariantCulture)))])))).description;

    /// <summary>One more pick of id at now: its score, faded by the time since its last pick, plus one.</summary>
    public static Dictionary<string, FreqEntry> bumpFreq(Dictionary<string, FreqEntry> freq, string id, long now)
    {
        var old = freq.GetValueOrDefault(id);
        var faded = old == null ? 0 : old.score * Math.Pow(0.5, Math.Max(0, now - old.at) / HALF_LIFE_MS);
        return new Dictionary<string, FreqEntry>(freq) { [id] = new FreqEntry(faded + 1, now) };
    }
}
