using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>
/// One month of the rent ledger: what the renter owes and what is paid for that
/// due month. `docs` carries that month's documents. `kind` "debt" marks an
/// opening-balance debt invoice rather than an ordinary rent month.
/// </summary>
public sealed record RentalMonth
{
    public string period { get; set; } = "";
    public string due { get; set; } = "";
    public decimal amount { get; set; }
    /// <summary>
    /// Paid is kept apart from amount, so a partly paid month shows both, e.g. amount 1000 and paid
    /// 400 leaves 600 owed.
    /// </summary>
    public decimal paid { get; set; }
    public string status { get; set; } = "";
    public string paidOn { get; set; } = "";
    public int lateDays { get; set; }
    public List<RentalDoc> docs { get; set; } = new();
    public string kind { get; set; } = "";
    /// <summary>
    /// Only the exact lowercase "debt" counts; an empty or differently cased kind reads as an
    /// ordinary rent month.
    /// </summary>
    public bool debt => kind == "debt";
    /// <summary>The check (if any) paying this due-month: its id, number, date,
    /// amount and status.</summary>
    public RentalCheckRef? check { get; set; }
    /// <summary>Recurring-charge months (utilities…) attached to this period,
    /// each with its own amount and paid balance.</summary>
    public List<RentalChargeMonth> charges { get; set; } = new();

    /// <summary>
    /// Missing keys come back as empty text and zero money rather than null, so every field is
    /// non-null after reading; only check and charge docs stay null when absent.
    /// </summary>
    public static RentalMonth of(JObj j) => new()
    {
        period = j.text("period"),
        due = j.text("due"),
        amount = j.money("amount"),
        paid = j.money("paid"),
        status = j.text("status"),
        paidOn = j.text("paidOn"),
        lateDays = j.@int("lateDays") ?? 0,
        docs = j.objs("docs").Select(RentalDoc.of).ToList(),
        kind = j.text("kind"),
        check = j.obj("check") is { } ck ? RentalCheckRef.of(ck) : null,
        charges = j.objs("charges").Select(RentalChargeMonth.of).ToList()
    };
}

/// <summary>The check attached to a rent/charge month: the row id plus the
/// number, date, amount and status the month UI needs.</summary>
public sealed record RentalCheckRef
{
    /// <summary>
    /// Id links back to the full RentalCheck row; the other fields are copies needed for display.
    /// </summary>
    public string id { get; set; } = "";
    public string number { get; set; } = "";
    public string date { get; set; } = "";
    public decimal amount { get; set; }
    public string status { get; set; } = "";

    public static RentalCheckRef of(JObj j) => new()
    {
        id = j.text("id"),
        number = j.text("number"),
        date = j.text("date"),
        amount = j.money("amount"),
        status = j.text("status")
    };
}

/// <summary>One check record with its bank details, status and supporting doc.</summary>
public sealed record RentalCheck
{
    public string id { get; set; } = "";
    public string bank { get; set; } = "";
    public string branch { get; set; } = "";
    public string account { get; set; } = "";
    public string number { get; set; } = "";
    public string date { get; set; } = "";
    public decimal amount { get; set; }
    public string period { get; set; } = "";
    public string status { get; set; } = "";
    public string statusOn { get; set; } = "";
    /// <summary>
    /// Null when the JSON has no "doc" object.
    /// </summary>
    public RentalDoc? doc { get; set; }

    public static RentalCheck of(JObj j) => new()
    {
        id = j.text("id"),
        bank = j.text("bank"),
        branch = j.text("branch"),
        account = j.text("account"),
        number = j.text("number"),
        date = j.text("date"),
        amount = j.money("amount"),
        period = j.text("period"),
        status = j.text("status"),
        statusOn = j.text("statusOn"),
        doc = j.obj("doc") is { } d ? RentalDoc.of(d) : null
    };
}

/// <summary>One month's row of a recurring charge (utilities…): the charge's
/// name, the month's amount, what's paid so far, and the charge's doc when
/// one was posted.</summary>
public sealed record RentalChargeMonth
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public decimal amount { get; set; }
    public decimal paid { get; set; }
    public RentalDoc? doc { get; set; }

    public static RentalChargeMonth of(JObj j) => new()
    {
        id = j.text("id"),
        name = j.text("name"),
        amount = j.money("amount"),
        paid = j.money("paid"),
        doc = j.obj("doc") is { } d ? RentalDoc.of(d) : null
    };
}
