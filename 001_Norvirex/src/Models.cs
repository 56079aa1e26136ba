using System.Text.Json.Serialization;

namespace Norvirex;

/// <summary>A document reference: its number and date.</summary>
public sealed record CreditRef
{
    public string number { get; set; } = "";
    public string date { get; set; } = "";
}

/// <summary>The document the credit refers to.</summary>
public sealed record CreditOf
{
    public string id { get; set; } = "";
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    public string number { get; set; } = "";
    public string date { get; set; } = "";

    /// <summary>"סוג | מספר" – the shape that reads well as the anchor line.</summary>
    public string label { get => typeName + " | " + number; }
}

/// <summary>A document being linked (/v1/linkdocs).</summary>
public sealed record DocLink
{
    public string id { get; set; } = "";
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    public string number { get; set; } = "";
    public decimal amount { get; set; }
    public string currency { get; set; } = "ILS";
    public string kind { get; set; } = "";
    public bool manual { get; set; }
    public string payments { get; set; } = "";

    /// <summary>
    /// A missing currency falls back to "ILS", the same default the property starts with, so a
    /// parsed link and a new one agree.
    /// </summary>
    public static DocLink of(JObj j) => new()
    {
        id = j.text("id"),
        type = j.text("type"),
        typeName = j.text("typeName"),
        number = j.text("number"),
        amount = j.money("amount"),
        currency = j.str("currency") ?? "ILS",
        kind = j.text("kind"),
        manual = j.@bool("manual"),
        payments = j.text("payments"),
    };
}

/// <summary>
/// What NORVIREX settles against an account (/v1/linkdocs): the invoices and the
/// receipts to link, with their totals.
/// </summary>
public sealed record LinkPlan
{
    public string token { get; set; } = "";
    public string clientName { get; set; } = "";
    public string currency { get; set; } = "ILS";
    public VList<LinkPlanDoc> invoices { get; set; } = VList<LinkPlanDoc>.Empty;
    public VList<LinkPlanDoc> receipts { get; set; } = VList<LinkPlanDoc>.Empty;
    public decimal invoicesTotal { get; set; }
    public decimal receiptsTotal { get; set; }
    public bool closesAll { get; set; }
    public string action { get; set; } = "";
    public string outcome { get; set; } = "";

    /// <summary>Documents the service refused to link to. A count, not a list.</summary>
    public int ignored { get; set; }

    /// <summary>The plan's documents in titled groups. Replies without them get two
    /// groups built from the invoices and the receipts.</summary>
    public VList<LinkPlanGroup> groups { get; set; } = VList<LinkPlanGroup>.Empty;

    /// <summary>Absent on old replies: then it warns whenever the plan does not
    /// close everything.</summary>
    public bool warn { get; set; }

    public static LinkPlan of(JObj j)
    {
        // Both lists are built before the groups, because a reply without groups reuses these same
        // lists as the docs of its two built groups.
        var invoices = j.objs("invoices").Select(LinkPlanDoc.of).toVList();
        var receipts = j.objs("receipts").Select(LinkPlanDoc.of).toVList();
        var closesAll = j.@bool("closesAll");
        /* The groups the reply carries are used as they are. A reply without
           groups gets one group of invoices and one of receipts, built from the
           two lists. */
        var groups = j.has("groups")
            ? j.objs("groups").Select(LinkPlanGroup.of).toVList()
            : new VList<LinkPlanGroup>(new LinkPlanGroup[]
            {
                new() { kind = "invoices", title = invoices.Count == 1 ? "חשבונית" : "חשבוניות", docs = invoices, total = j.money("invoicesTotal") },
                new() { kind = "receipts", title = receipts.Count == 1 ? "קבלה" : "קבלות", docs = receipts, total = j.money("receiptsTotal") },
            });
        // invoicesTotal and receiptsTotal are read from the reply, not summed from the lists, so
        // they can differ from the sum of the document amounts.
        return new LinkPlan
        {
            token = j.text("token"),
            clientName = j.text("clientName"),
            currency = j.str("currency") ?? "ILS",
            invoices = invoices,
            receipts = receipts,
            invoicesTotal = j.money("invoicesTotal"),
            receiptsTotal = j.money("receiptsTotal"),
            closesAll = closesAll,
            action = j.text("action"),
            outcome = j.text("outcome"),
            ignored = j.arr("ignored").Count,
            groups = groups,
            warn = j.has("warn") ? j.@bool("warn") : !closesAll,
        };
    }
}

/// <summary>One group of a plan's documents: its kind, title, documents and the
/// total the reply gives for it.</summary>
public sealed record LinkPlanGroup
{
    public string kind { get; set; } = "";
    public string title { get; set; } = "";
    public VList<LinkPlanDoc> docs { get; set; } = VList<LinkPlanDoc>.Empty;
    public decimal total { get; set; }

    public static LinkPlanGroup of(JObj j) => new()
    {
        kind = j.text("kind"),
        title = j.text("title"),
        docs = j.objs("docs").Select(LinkPlanDoc.of).toVList(),
        total = j.money("total"),
    };
}
