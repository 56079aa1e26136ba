/*
 * Turns JSON objects returned by the document services into read-only view records. Each record
 * has a static of factory that reads fields by key from a JObj. Nested arrays are mapped through
 * the child type's own of factory and collected into a VList. DocDetail is the largest view: it
 * also pulls in related documents, a client snapshot and the brand found inside the document
 * object.
 */
using System.Text.Json;

namespace Norvirex;

/// <summary>The full document view the admin / client services return.</summary>
public sealed record DocDetail
{
    public Doc doc { get; set; } = new();
    public VList<Line> lines { get; set; } = VList<Line>.Empty;
    public VList<Payment> payments { get; set; } = VList<Payment>.Empty;
    public VList<Delivery> deliveries { get; set; } = VList<Delivery>.Empty;
    public int opens { get; set; }
    public string? lastOpenedAt { get; set; }
    public Client? snapshot { get; set; }
    public JObj? draftState { get; set; }
    public LocalDate? minIssueDate { get; set; }
    public LocalDate? booksLockedUntil { get; set; }
    public bool canIssueEarlier { get; set; }
    public LocalDate? earlierMinIssueDate { get; set; }
    public LocalDate? creditBaseDate { get; set; }
    public VList<RelDoc> related { get; set; } = VList<RelDoc>.Empty;
    public BrandView? brand { get; set; }

    /// <summary>
    /// A missing "document" key still gives a Doc, built from an empty JObj, so doc is never null;
    /// the list fields stay empty when their arrays are absent.
    /// </summary>
    public static DocDetail of(JObj j)
    {
        var opens = j.obj("opens");
        var r = new DocDetail
        {
            doc = Doc.of(j.obj("document") ?? new JObj()),
            lines = j.objs("lines").Select(Line.of).toVList(),
            payments = j.objs("payments").Select(Payment.of).toVList(),
            deliveries = j.objs("deliveries").Select(Delivery.of).toVList(),
        };
        // The view-count total adds the page and pdf counters, so page 3 and pdf 2 give 5; without
        // an "opens" object both terms fall back to 0.
        r.opens = (opens?.@int("page") ?? 0) + (opens?.@int("pdf") ?? 0);
        r.lastOpenedAt = opens?.str("last");
        var snap = j.obj("clientSnapshot");
        // The snapshot stays null unless a "clientSnapshot" object is present, and only then is
        // Client.ofSnapshot called.
        r.snapshot = snap != null ? Client.ofSnapshot(snap) : null;
        r.draftState = j.obj("draftState");
        // Each date arrives as a string and is turned into a LocalDate by G.parseIso.
        r.minIssueDate = G.parseIso(j.str("minIssueDate"));
        r.booksLockedUntil = G.parseIso(j.str("booksLockedUntil"));
        r.canIssueEarlier = j.@bool("canIssueEarlier");
        r.earlierMinIssueDate = G.parseIso(j.str("earlierMinIssueDate"));
        r.creditBaseDate = G.parseIso(j.str("creditBaseDate"));
        r.related = j.objs("related").Select(RelDoc.of).toVList();
        // The brand sits inside the document object, not at the top level, so it is null when
        // either level is absent.
        var brand = j.obj("document")?.obj("brand");
        r.brand = brand != null ? BrandView.of(brand) : null;
        return r;
    }
}

/// <summary>A pick-list row: a draft or its #N.</summary>
public sealed record DocRef(string id, string type, string number)
{
    public static DocRef of(JObj j) => new(j.text("id"), j.text("type"), j.text("number"));
}

/// <summary>A linked document shown in the banner.</summary>
public sealed record RelDoc
{
    public string id { get; set; } = "";
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    public string number { get; set; } = "";
    public string date { get; set; } = "";
    public decimal total { get; set; }
    public string currency { get; set; } = "ILS";
    public string kind { get; set; } = "";

    public static RelDoc of(JObj j) => new()
    {
        id = j.text("id"), type = j.text("type"), typeName = j.text("typeName"),
        number = j.text("number"), date = j.text("date"), total = j.money("total"),
        currency = j.str("currency") ?? "ILS", kind = j.text("kind"),
    };
}

/// <summary>The document a new note copies its lines from.</summary>
public sealed record OpenNote
{
    public string id { get; set; } = "";
    public string type { get; set; } = "";
    public string number { get; set; } = "";
    public string date { get; set; } = "";
    public decimal total { get; set; }
    public VList<Line> lines { get; set; } = VList<Line>.Empty;

    /// <summary>
    /// Lines are parsed the same way as in DocDetail, so a new note can copy them unchanged.
    /// </summary>
    public static OpenNote of(JObj j) => new()
    {
        id = j.text("id"), type = j.text("type"), number = j.text("number"),
        date = j.text("date"), total = j.money("total"),
        lines = j.objs("lines").Select(Line.of).toVList(),
    };
}
