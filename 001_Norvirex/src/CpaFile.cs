namespace Norvirex;

/// One person or company the admin's CPA does bookkeeping for — the numbers that
/// make the work visible, and the VAT filing (`vatMonths` 1 = monthly, 2 = bi-monthly).
public sealed record CpaFile {
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string entityType { get; set; } = "";
    public string taxId { get; set; } = "";
    /// <summary>
    /// Income, expenses and VAT due are decimal, so money sums keep exact cents.
    /// </summary>
    public decimal income { get; set; }
    public decimal expenses { get; set; }
    public decimal vatDue { get; set; }
    /// <summary>
    /// The three counters fall back to 0 when the row omits them, so a missing key counts as
    /// nothing pending.
    /// </summary>
    public int waiting { get; set; }
    public int unbilled { get; set; }
    public int unallocated { get; set; }
    public bool ready { get; set; }
    /// <summary>
    /// Defaults to 1 (monthly) both here and when the row omits vatMonths; 2 means bi-monthly.
    /// </summary>
    public int vatMonths { get; set; } = 1;
    /// <summary>
    /// vatFrom and vatTo bound the filing period and read as empty strings when absent.
    /// </summary>
    public string vatFrom { get; set; } = "";
    public string vatTo { get; set; } = "";

    /// Whether the entity is an exempt small dealer (osek patur).
    public bool patur => entityType == "osek_patur";

    /// Reads one row of the dashboard's `files` list.
    public static CpaFile of(JObj j) => new() {
        id = j.text("id"), name = j.text("name"), entityType = j.text("entityType"),
        taxId = j.text("taxId"),
        income = j.money("income"), expenses = j.money("expenses"),
        vatDue = j.money("vatDue"), waiting = j.@int("waiting") ?? 0,
        unbilled = j.@int("unbilled") ?? 0, unallocated = j.@int("unallocated") ?? 0,
        ready = j.@bool("ready"), vatMonths = j.@int("vatMonths") ?? 1,
        vatFrom = j.text("vatFrom"), vatTo = j.text("vatTo"),
    };
}
