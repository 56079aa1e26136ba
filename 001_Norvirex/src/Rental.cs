/*
 * Holds one rental agreement's terms, tenant, unit, guarantee, billing months, files, checks and
 * charges as a mutable record, filled from a parsed JSON object by the static factory `of`. `of`
 * reads each field by key and passes nested arrays to the RentalMonth, RentalFile, RentalCheck and
 * RentalCharge factories. `rentAt` resolves the rent for a period from the dated `rents` steps,
 * and `what` builds a short display label.
 */
namespace Norvirex;

public sealed record Rental
{
    public string id { get; set; } = "";
    public string clientId { get; set; } = "";
    public string clientName { get; set; } = "";
    public string address { get; set; } = "";
    public string description { get; set; } = "";
    public decimal rent { get; set; }
    public bool rentIncludesVat { get; set; }
    public decimal monthAmount { get; set; }
    /// <summary>
    /// Defaults to 1, and `of` also falls back to 1 when the JSON gives no integer for payDay.
    /// </summary>
    public int payDay { get; set; } = 1;
    public string payMethod { get; set; } = "";
    public string startsOn { get; set; } = "";
    public string endsOn { get; set; } = "";
    public string endedOn { get; set; } = "";
    public string guaranteeKind { get; set; } = "";
    public decimal? guaranteeAmount { get; set; }
    public string guaranteeUntil { get; set; } = "";
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    public bool autoDraft { get; set; }
    public bool remind { get; set; }
    public bool active { get; set; }
    public int? endsInDays { get; set; }
    /// <summary>
    /// Stays null when the JSON has no "month" object.
    /// </summary>
    public RentalMonth? month { get; set; }
    public List<(string period, string status)> year { get; set; } = new();
    public decimal open { get; set; }
    public List<RentalMonth> months { get; set; } = new();
    public List<RentalFile> files { get; set; } = new();
    public string buildingId { get; set; } = "";
    public string buildingName { get; set; } = "";
    public string unitId { get; set; } = "";
    public string unitName { get; set; } = "";
    public string countFrom { get; set; } = "";
    public string firstMonth { get; set; } = "";
    public decimal openDebt { get; set; }
    public string termStartsOn { get; set; } = "";
    public bool pastEnd { get; set; }
    /// <summary>
    /// Dated rent steps: each entry's rent applies from its `from` period onward, as resolved by
    /// `rentAt`.
    /// </summary>
    public List<(string from, decimal rent)> rents { get; set; } = new();
    public string kind { get; set; } = "";
    public decimal? sizeM2 { get; set; }
    public string nextMonth { get; set; } = "";
    public List<RentalCheck> checks { get; set; } = new();
    public List<RentalCharge> charges { get; set; } = new();

    /// <summary>
    /// Picks the last step, in ordinal order of `from`, whose `from` is not after p. For example,
    /// steps "03"→900 and "07"→950 give 900 for p "05" and 950 for p "09". For p "01" no step
    /// matches, so the default tuple's null `from` fails the length test and base `rent` is
    /// returned; an empty `from` falls back the same way. Periods must sort correctly as strings.
    /// </summary>
    public decimal rentAt(string p)
        => rents.OrderBy(s => s.from, StringComparer.Ordinal).LastOrDefault(s => string.CompareOrdinal(s.from, p) <= 0).from is { Length: > 0 }
            ? rents.OrderBy(s => s.from, StringComparer.Ordinal).Last(s => string.CompareOrdinal(s.from, p) <= 0).rent
            : rent;

    /// <summary>
    /// Joins the address with the unit name, or with the description when the unit name is empty,
    /// and drops empty parts. "Main 5" with description "Flat 2" gives "Main 5 · Flat 2"; if both
    /// parts are empty the result is "".
    /// </summary>
    public string what => string.Join(" · ", new[] { address, unitName.Length > 0 ? unitName : description }.Where(s => s.Length > 0));

    /// <summary>
    /// Nested arrays become lists of tuples or child records, so `year` and `rents` keep the order
    /// of the JSON.
    /// </summary>
    public static Rental of(JObj j) => new()
    {
        id = j.text("id"), clientId = j.text("clientId"), clientName = j.text("clientName"),
        address = j.text("address"), description = j.text("description"), rent = j.money("rent"),
        rentIncludesVat = j.@bool("rentIncludesVat"), monthAmount = j.money("monthAmount"),
        payDay = j.@int("payDay") ?? 1, payMethod = j.text("payMethod"),
        startsOn = j.text("startsOn"), endsOn = j.text("endsOn"), endedOn = j.text("endedOn"),
        guaranteeKind = j.text("guaranteeKind"), guaranteeAmount = j.dec("guaranteeAmount"),
        guaranteeUntil = j.text("guaranteeUntil"), type = j.text("type"), typeName = j.text("typeName"),
        autoDraft = j.@bool("autoDraft"), remind = j.@bool("remind"), active = j.@bool("active"),
        endsInDays = j.@int("endsInDays"),
        month = j.obj("month") is { } m ? RentalMonth.of(m) : null,
        year = j.objs("year").Select(y => (period: y.text("period"), status: y.text("status"))).ToList(),
        open = j.money("open"),
        months = j.objs("months").Select(RentalMonth.of).ToList(),
        files = j.objs("files").Select(RentalFile.of).ToList(),
        buildingId = j.text("buildingId"), buildingName = j.text("buildingName"),
        unitId = j.text("unitId"), unitName = j.text("unitName"),
        countFrom = j.text("countFrom"), firstMonth = j.text("firstMonth"),
        openDebt = j.money("openDebt"), termStartsOn = j.text("termStartsOn"), pastEnd = j.@bool("pastEnd"),
        rents = j.objs("rents").Select(s => (from: s.text("from"), rent: s.money("rent"))).ToList(),
        kind = j.text("kind"), sizeM2 = j.dec("sizeM2"), nextMonth = j.text("nextMonth"),
        checks = j.objs("checks").Select(RentalCheck.of).ToList(),
        charges = j.objs("charges").Select(RentalCharge.of).ToList()
    };
}
