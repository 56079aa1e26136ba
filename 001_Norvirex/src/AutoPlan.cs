using System.Linq;
namespace Norvirex;

/// <summary>A run of automatic sends: its items, its notes and the service the data came from.</summary>
public sealed record AutoPlan {
    public VList<AutoItem> items { get; set; } = VList<AutoItem>.Empty;
    public VList<string> notes { get; set; } = VList<string>.Empty;
    public bool finished { get; set; } = false;
    public string source { get; set; } = "";
    /// <summary>
    /// A plan is live while at least one of its items is.
    /// </summary>
    public bool live => items.Any(i => i.live);
    public string from => G.backupFrom(source);
    public string fromHe => source switch {
        "ezcount" => "מ-EZcount",
        "sumit" => "מ-SUMIT",
        _ => "מחשבונית ירוקה",
    };
    public JObj toJson() => JsonText.obj(
        ("items", new JArr(items.Select(i => i.toJson()).ToList())),
        ("notes", notes.ToList()),
        ("finished", finished),
        ("source", source));

    /// <summary>Takes the progress the server reports for each item; names, amounts and order stay the ones
    /// this side sent.</summary>
    public AutoPlan @with(JObj j) {
        var got = j.objs("items");
        return this with {
            items = items.Select((it, i) => {
                // The server may report fewer items than were sent; any item past its list keeps
                // its last known state.
                if (i >= got.Count) return it;
                var g = got[i];
                // An item the server no longer knows is shown as cancelled rather than dropped, so
                // the list keeps its length and order.
                if (g.@bool("missing")) return it with { status = "cancelled" };
                var s = g.obj("state");
                var u = g.obj("upload");
                // An upload error wins over a state error, since it is the more specific cause.
                var err = u?.str("error") ?? "";
                return it with {
                    status = s?.str("status") ?? it.status,
                    counts = s?.obj("counts") is { } c ? G.countsOf(c) : it.counts,
                    error = err.isNotBlank() ? err : s?.text("error") ?? "",
                    held = u?.@bool("held") ?? false,
                    note = g.text("note"),
                    inReports = s?.obj("options")?.@bool("inReports") ?? it.inReports,
                };
            }).toVList(),
        };
    }

    public static AutoPlan of(JObj j) => new() {
        items = j.objs("items").Select(AutoItem.of).toVList(),
        notes = j.strings("notes").toVList(),
        finished = j.@bool("finished"),
        source = j.text("source"),
    };

    /// <summary>Null for anything that is not a plan, and for an empty one.</summary>
    public static AutoPlan? parse(string text) {
        var j = JsonParser.parseObj(text);
        if (j == null) return null;
        var p = of(j);
        // A plan with no items counts as no plan, so callers need only check for null.
        return p.items.isEmpty ? null : p;
    }
}
