namespace Norvirex;

/// <summary>Wizard draft: every form field as loose text. Numbers stay text so partial input round-trips.</summary>
public sealed record CaseInput
{
    public string clientId { get; set; } = "";
    public string name { get; set; } = "";
    public string field { get; set; } = "";
    public string caseNumber { get; set; } = "";
    public string court { get; set; } = "";
    public string opposing { get; set; } = "";
    public string opposingId { get; set; } = "";
    /// <summary>
    /// feeKind picks which amount fields matter, but json() sends all of them; only rates depend on
    /// it being "hourly".
    /// </summary>
    public string feeKind { get; set; } = "hourly";
    public string rate { get; set; } = "";
    /// <summary>
    /// Billing unit in minutes; 6 gives tenth-hour steps, so 45 minutes is 7.5 units.
    /// </summary>
    public int unitMinutes { get; set; } = 6;
    public string retainerAmount { get; set; } = "";
    public string retainerHours { get; set; } = "";
    /// <summary>
    /// Day of the month the retainer falls due; sent as is, with no range check here.
    /// </summary>
    public int retainerDay { get; set; } = 1;
    public string totalFee { get; set; } = "";
    /// <summary>
    /// Starts with one empty milestone so the wizard always shows a row; json() sends it with null
    /// pct and amount rather than dropping it.
    /// </summary>
    public List<MilestoneInput> milestones { get; set; } = [new()];
    public string percent { get; set; } = "";
    public string percentMin { get; set; } = "";
    public string feeDoc { get; set; } = "proforma";
    public bool trustOn { get; set; }
    public bool pageTrust { get; set; }
    public bool remind { get; set; } = true;
    /// <summary>
    /// A per-lawyer rate left blank is sent as "0", while a blank top-level rate is sent as null.
    /// </summary>
    public List<CaseRate>? rates { get; set; }

    /// <summary>
    /// Whitespace-only input also counts as blank, so "  " is sent as null, not as text the
    /// receiver must parse.
    /// </summary>
    static string? blankNull(string s) => s.isBlank() ? null : s;

    /// <summary>Maps the shape, never the values: blank amounts go as null rather than zero, and rates are sent
    /// only for hourly fees.</summary>
    public JObj json() => JsonText.obj(
        ("clientId", clientId), ("name", name), ("field", field), ("caseNumber", caseNumber), ("court", court),
        ("opposing", opposing), ("opposingId", opposingId), ("feeKind", feeKind),
        ("rate", blankNull(rate)), ("unitMinutes", unitMinutes),
        ("retainerAmount", blankNull(retainerAmount)), ("retainerHours", blankNull(retainerHours)), ("retainerDay", retainerDay),
        ("totalFee", blankNull(totalFee)),
        ("milestones", milestones.Select(m => JsonText.obj(("id", m.id), ("title", m.title), ("pct", blankNull(m.pct)), ("amount", blankNull(m.amount)))).ToList()),
        ("percent", blankNull(percent)), ("percentMin", blankNull(percentMin)),
        ("feeDoc", feeDoc), ("trustOn", trustOn), ("pageTrust", pageTrust), ("remind", remind),
        ("rates", feeKind == "hourly" && rates is not null ? rates.Select(r => JsonText.obj(("userId", r.userId), ("rate", r.rate.isBlank() ? "0" : r.rate))).ToList() : null));

    /// <summary>Rehydrates a draft for edit: amounts as plain text with trailing zeros stripped.</summary>
    static string plain(decimal? v) => v is { } x ? x.stripTrailingZeros().toPlainString() : "";

    /// <summary>
    /// Round-trips json(): a null retainerDay comes back as 1, the same default a new draft starts
    /// with, and an empty rates list becomes null so it maps back to no rates sent.
    /// </summary>
    public static CaseInput of(LegalCase k) => new()
    {
        clientId = k.clientId, name = k.name, field = k.field, caseNumber = k.caseNumber, court = k.court,
        opposing = k.opposing, opposingId = k.opposingId, feeKind = k.feeKind, rate = plain(k.rate), unitMinutes = k.unitMinutes,
        retainerAmount = plain(k.retainerAmount), retainerHours = plain(k.retainerHours), retainerDay = k.retainerDay ?? 1, totalFee = plain(k.totalFee),
        milestones = k.steps.Select(st => new MilestoneInput { id = st.id, title = st.title, pct = plain(st.pct), amount = plain(st.amount) }).ToList(),
        percent = plain(k.percent), percentMin = plain(k.percentMin), feeDoc = k.feeDoc, trustOn = k.trustOn, pageTrust = k.pageTrust, remind = k.remind,
        rates = k.rates.Count > 0 ? k.rates.ToList() : null,
    };
}

/// <summary>A register row for the before-pay confirm.</summary>
public sealed record RegisterRow
{
    /// <summary>
    /// Dates and kinds stay text as read; an absent field is taken as whatever text() returns for
    /// it.
    /// </summary>
    public string date { get; set; } = "";
    public string caseId { get; set; } = "";
    public string caseName { get; set; } = "";
    public string clientName { get; set; } = "";
    public string kind { get; set; } = "";
    public decimal amount { get; set; }
    public string party { get; set; } = "";
    public string reference { get; set; } = "";
    public decimal balance { get; set; }
    /// <summary>Direction from the daemon, not paint; 0 when a pending movement needs the kind.</summary>
    public int sign { get; set; }

    /// <summary>Prefers the daemon's sign so the confirm speaks what it will post; otherwise a deposit is 1 and anything else -1.</summary>
    public int dir => sign != 0 ? sign : kind == "deposit" ? 1 : -1;

    /// <summary>
    /// A missing "sign" reads as 0, so dir falls back to the kind; a row with kind "deposit" counts
    /// as inflow and every other kind, including blank, as outflow.
    /// </summary>
    public static RegisterRow of(JObj j) => new()
    {
        date = j.text("date"), caseId = j.text("caseId"), caseName = j.text("caseName"), clientName = j.text("clientName"),
        kind = j.text("kind"), amount = j.money("amount"), party = j.text("party"), reference = j.text("reference"),
        balance = j.money("balance"), sign = j.@int("sign") ?? 0,
    };
}
