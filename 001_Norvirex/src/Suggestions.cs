using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// The bot's suggestion package. Titles/notes are pools to draw from, not lists to display all.
/// By document type the pool narrows to that type's own titles and notes.
public sealed record Suggestions
{
    /// <summary>
    /// Kept as read, blank included; unlike the lists it is never filtered.
    /// </summary>
    public string activity { get; set; } = "";

    /// Every title across all doc types, for when the type isn't known yet.
    public VList<string> titles { get; set; } = VList<string>.Empty;

    public VList<string> notes { get; set; } = VList<string>.Empty;

    /// <summary>
    /// Drawn from the same blank-filtered read as titles and notes, with no per-type narrowing.
    /// </summary>
    public VList<string> items { get; set; } = VList<string>.Empty;

    /// <summary>
    /// True while the server has not finished the package; read as false when absent.
    /// </summary>
    public bool pending { get; set; }

    /// Label pools by document type, keyed by doc type key. Absent: the top-level values stand.
    public VMap<string, SuggestGroup> byType { get; set; } = VMap<string, SuggestGroup>.Empty;

    /// Slogan ideas as {he, en} pairs.
    public VList<SloganIdea> slogans { get; set; } = VList<SloganIdea>.Empty;

    /// Product names for the items' product picker.
    public VList<string> catalog { get; set; } = VList<string>.Empty;

    /// Pools for one doc type; its own first, then the common pool behind, without duplicates.
    public VList<string> titlesFor(string type) =>
        (type is null ? null : byType.get(type)?.titles) is { } own
            // A credit's pool IS its titles and replaces the common pool.
            ? type == "credit_invoice" ? own
            // Per-type first, common as a fallback.
            : [.. own.Concat(titles).Distinct()]
            : titles;

    /// <summary>
    /// Unlike titlesFor, a type's own notes replace the common pool outright, even when that list
    /// is empty; the common notes apply only for a null or unlisted type.
    /// </summary>
    public VList<string> notesFor(string type) =>
        type is null ? notes : byType.get(type)?.notes ?? notes;

    public static Suggestions of(JObj j)
    {
        Suggestions s = new()
        {
            activity = j.text("activity"),
            titles = nonBlank(j, "titles"),
            notes = nonBlank(j, "notes"),
            items = nonBlank(j, "items"),
            // Optional on read: a server that predates the field is not pending.
            pending = j.@bool("pending"),
            byType = new VMap<string, SuggestGroup>(j.obj("byType") is { } byTypeObj
                // An entry that is not an object is skipped.
                ? byTypeObj.map.Where(kv => kv.Value is JObj).ToDictionary(
                    kv => kv.Key, kv => new SuggestGroup
                    {
                        titles = nonBlank((JObj)kv.Value, "titles"),
                        notes = nonBlank((JObj)kv.Value, "notes"),
                    })
                : new Dictionary<string, SuggestGroup>()),
            slogans = [.. j.objs("slogans").Select(o => new SloganIdea(o.text("he"), o.text("en")))
                // A blank Hebrew line means "no line here".
                .Where(s => s.he.isNotBlank())],

            // Optional on read: endpoints that predate catalogs have none.
            catalog = nonBlank(j, "catalog"),
        };
        // byType keeps only object entries; a key whose value is anything else falls back to the
        // top-level pools in titlesFor and notesFor.
        return s;

        // Blank strings are dropped so every pool holds only drawable entries; a missing key
        // yields an empty list.
        static VList<string> nonBlank(JObj o, string key) =>
            [.. o.strings(key).Where(s => s.isNotBlank())];
    }
}

/// One slogan line: `he` is the Hebrew draft line; `en` is its English translation.
public sealed record SloganIdea(string he, string en);

/// Pools narrowed to one doc type.
public sealed record SuggestGroup
{
    public VList<string> titles { get; set; } = VList<string>.Empty;

    public VList<string> notes { get; set; } = VList<string>.Empty;
}

/// One document type's label and behaviour flags. A kind the server doesn't describe reads as sign 0.
public sealed record DocType
{
    public string key { get; set; } = "";
    public string name { get; set; } = "";
    public string @short { get; set; } = "";
    public bool isTaxDoc { get; set; }
    public bool needsAllocation { get; set; }
    public bool hasLines { get; set; }
    public bool hasPayments { get; set; }
    /// <summary>
    /// Read as 0 when the server omits it, so callers cannot tell a missing sign from an explicit
    /// zero.
    /// </summary>
    public int sign { get; set; }

    public static DocType of(JObj j) => new()
    {
        key = j.text("key"), name = j.text("name"), @short = j.text("short"),
        isTaxDoc = j.@bool("isTaxDoc"), needsAllocation = j.@bool("needsAllocation"),
        hasLines = j.@bool("hasLines"), hasPayments = j.@bool("hasPayments"),
        sign = j.@int("sign") ?? 0,
    };
}

public sealed record PayMethod
{
    public string key { get; set; } = "";
    public string name { get; set; } = "";
    /// <summary>
    /// Each needs flag is read independently and defaults to false when the key is absent, so a
    /// method may ask for several kinds of detail or none.
    /// </summary>
    public bool needsBank { get; set; }
    public bool needsCheque { get; set; }
    public bool needsCard { get; set; }

    public static PayMethod of(JObj j) => new()
    {
        key = j.text("key"), name = j.text("name"),
        needsBank = j.@bool("needsBank"), needsCheque = j.@bool("needsCheque"),
        needsCard = j.@bool("needsCard"),
    };
}
