namespace Norvirex;

/// <summary>Text and a link to share.</summary>
public sealed record DocShare(string text, string url);

/// <summary>When alerts were last opened, overall and per chat.</summary>
public sealed record AlertsOpened
{
    public long? all { get; set; }
    public VMap<string, long> marks { get; set; } = VMap<string, long>.Empty;

    public static AlertsOpened of(JObj j)
    {
        var marks = new Dictionary<string, long>();
        JObj? raw = j.obj("marks");
        if (raw is not null)
            foreach (var (chatId, tv) in raw.map)
                if (tv is JStr { value: string s } && G.epochMillis(s) is long v)
                    marks[chatId] = v;
        // A missing "all" leaves all null, distinct from a time that G.epochMillis cannot read.
        string? allText = j.str("all");
        return new AlertsOpened { all = allText is null ? null : G.epochMillis(allText), marks = new VMap<string, long>(marks) };
    }
}

/// <summary>One mark in a list: its id, kind and time.</summary>
public sealed record ShipMark(string id, string kind, string at);
