/*
 * Four records are filled from a JObj by their static of factories, one property per same-named
 * key, read through JObj's money, text, int and bool accessors. CaseSettle reads a nested "last"
 * object and passes it to CaseSettled.of, so a settlement can carry its latest completed snapshot.
 * Integer keys that are missing fall back to fixed defaults instead of failing.
 */
using System.Text.Json.Nodes;

namespace Norvirex;

/// <summary>
/// Holds the figures of a settlement not yet finalised; the nested last keeps the previous
/// finalised one.
/// </summary>
public sealed record CaseSettle
{
    public decimal compensation { get; set; } = 0;
    public decimal percent { get; set; } = 0;
    public decimal fee { get; set; } = 0;
    public bool minUsed { get; set; } = false;

    public decimal vatRate   { get; set; } = 0;
    public decimal vat       { get; set; } = 0;
    public decimal costs     { get; set; } = 0;
    public decimal toClient  { get; set; } = 0;
    public decimal transfer  { get; set; } = 0;
    public CaseSettled? last { get; set; } = null;

    /// <summary>
    /// Computed each time from compensation, so it is never stored or read from JSON: 0 or a
    /// negative amount gives false, 1500 gives true.
    /// </summary>
    public bool pending { get { return compensation > 0; } }

    public static CaseSettle of(JObj j)
    {
        CaseSettle s = new CaseSettle
        {
            compensation = j.money("compensation"),
            percent = j.money("percent"),
            fee = j.money("fee"),
            minUsed = j.@bool("minUsed"),
            vatRate = j.money("vatRate"),
            vat = j.money("vat"),
            costs = j.money("costs"),
            toClient = j.money("toClient"),
            transfer = j.money("transfer"),
        };
        // A missing "last" object leaves last null rather than an empty CaseSettled, so callers
        // must null-check it.
        JObj? lst = j.obj("last");
        s.last = lst != null ? CaseSettled.of(lst) : null;
        return s;
    }
}

/// <summary>
/// Records a finished settlement; it has no vatRate, minUsed or transfer, so those values are not
/// kept once a settlement is stored here.
/// </summary>
public sealed record CaseSettled
{
    public string id { get; set; } = "";
    public string date { get; set; } = "";
    public decimal compensation { get; set; } = 0;
    public decimal percent { get; set; } = 0;
    public decimal fee { get; set; } = 0;
    public decimal vat { get; set; } = 0;
    public decimal costs { get; set; } = 0;
    public decimal toClient { get; set; } = 0;
    public string feeDocId { get; set; } = "";
    public string reportFileId { get; set; } = "";

    public static CaseSettled of(JObj j)
    {
        return new CaseSettled
        {
            id = j.text("id"),
            date = j.text("date"),
            compensation = j.money("compensation"),
            percent = j.money("percent"),
            fee = j.money("fee"),
            vat = j.money("vat"),
            costs = j.money("costs"),
            toClient = j.money("toClient"),
            feeDocId = j.text("feeDocId"),
            reportFileId = j.text("reportFileId"),
        };
    }
}

public sealed record CaseTimer
{
    public string caseId { get; set; } = "";
    public string caseName { get; set; } = "";
    public string clientName { get; set; } = "";
    public string startedAt { get; set; } = "";
    /// <summary>
    /// The 6 here and the fallback in of must stay equal, or new timers and timers read from JSON
    /// would bill in different units.
    /// </summary>
    public int unitMinutes { get; set; } = 6;
    public string checkedAt { get; set; } = "";

    public static CaseTimer of(JObj j)
    {
        return new CaseTimer
        {
            caseId = j.text("caseId"),
            caseName = j.text("caseName"),
            clientName = j.text("clientName"),
            startedAt = j.text("startedAt"),
            unitMinutes = j.@int("unitMinutes") ?? 6,
            checkedAt = j.text("checkedAt"),
        };
    }
}

public sealed record CaseAlert
{
    public string key { get; set; } = "";
    public string kind { get; set; } = "";
    public string caseId { get; set; } = "";
    public string caseName { get; set; } = "";
    public string clientName { get; set; } = "";
    public int days { get; set; } = 0;
    public int count { get; set; } = 0;
    public decimal amount { get; set; } = 0;
    public decimal costs { get; set; } = 0;

    public static CaseAlert of(JObj j)
    {
        return new CaseAlert
        {
            key = j.text("key"),
            kind = j.text("kind"),
            caseId = j.text("caseId"),
            caseName = j.text("caseName"),
            clientName = j.text("clientName"),
            days = j.@int("days") ?? 0,
            count = j.@int("count") ?? 0,
            amount = j.money("amount"),
            costs = j.money("costs"),
        };
    }
}
