/*
 * Holds one legal case as a mutable record: who it is for, its fee terms, running money and
 * progress totals, and lists of time, cost, milestone, trust, document, file and conflict entries.
 * The static of builds a case from a parsed JSON object, and the computed properties sub and timed
 * derive display and fee-type values from fields already on the record.
 */
namespace Norvirex;
public sealed record LegalCase {
    public string id { get; set; } = "";
    public string clientId { get; set; } = "";
    public string clientName { get; set; } = "";
    public string name { get; set; } = "";
    public string field { get; set; } = "";
    public string caseNumber { get; set; } = "";
    public string court { get; set; } = "";
    public string opposing { get; set; } = "";
    public string opposingId { get; set; } = "";
    public string feeKind { get; set; } = "";
    public decimal? rate { get; set; }
    /// <summary>
    /// Defaults to 6 minutes, the same fallback of uses when the source has no unitMinutes value.
    /// </summary>
    public int unitMinutes { get; set; } = 6;
    public decimal? retainerAmount { get; set; }
    public decimal? retainerHours { get; set; }
    public int? retainerDay { get; set; }
    public decimal? totalFee { get; set; }
    public decimal? percent { get; set; }
    public decimal? percentMin { get; set; }
    public string feeDoc { get; set; } = "";
    public bool trustOn { get; set; }
    public bool pageTrust { get; set; }
    public bool remind { get; set; }
    public string closedOn { get; set; } = "";
    public bool active { get; set; }
    /// <summary>
    /// These totals and counts are read as given by of; nothing here recomputes them from the time,
    /// costsList or moves lists, so they can differ from those lists.
    /// </summary>
    public decimal unbilled { get; set; }
    public decimal waiting { get; set; }
    public decimal late { get; set; }
    public int lateDays { get; set; }
    public decimal costs { get; set; }
    public decimal trust { get; set; }
    public decimal hoursUsed { get; set; }
    public decimal hoursOpen { get; set; }
    public string ready { get; set; } = "";
    public int readyIndex { get; set; }
    public int milestoneCount { get; set; }
    public string status { get; set; } = "";
    public int drafts { get; set; }
    public int links { get; set; }
    public string linkUntil { get; set; } = "";
    public Dictionary<string, decimal> trustBy { get; set; } = new(); // party display → held amount
    public CaseFile? agreementFile { get; set; }                      // the uploaded agreement
    public List<CaseRate> rates { get; set; } = new();
    public CaseSettle? settle { get; set; }
    /// <summary>
    /// Lookup is by exact key in trustBy; a party with no entry reads as 0 rather than throwing.
    /// </summary>
    public decimal trustOf(string p) // held amount for one party (0 when none)
        => trustBy.TryGetValue(p, out var a) ? a : 0m;
    public bool patur { get; set; }
    public List<CaseTime> time { get; set; } = new();           // timesheet, every billable hour
    public List<CaseCost> costsList { get; set; } = new();      // disbursements
    public List<CaseStep> steps { get; set; } = new();          // case-plan milestones, in order
    public List<CaseMove> moves { get; set; } = new();          // client-trust moves
    public List<CaseDoc> docs { get; set; } = new();            // draft stages
    public List<CaseFile> files { get; set; } = new();
    public List<CaseConflict> conflicts { get; set; } = new();

    /// <summary>
    /// Joins only the non-blank parts, in the order caseNumber then name: caseNumber "12-3" with a
    /// blank name gives "12-3", and both blank gives an empty string.
    /// </summary>
    public string sub => string.Join(" · ", new[] { caseNumber, name }.Where(s => !s.isBlank()));
    /// <summary>
    /// Only the exact values "hourly" and "retainer" count; any other feeKind, including an empty
    /// one, gives false.
    /// </summary>
    public bool timed => feeKind is "hourly" or "retainer";

    /// the deal's standing money line: what's owed now, waiting for you, or already spent
    public decimal main => waiting > 0 ? waiting : unbilled > 0 ? unbilled : costs;

    /// <summary>
    /// Several JSON keys differ from the property names: "expenses" fills costsList, "milestones"
    /// fills steps, "trustMoves" fills moves and "documents" fills docs. Missing whole-number
    /// fields fall back to 0, except unitMinutes, which falls back to 6. The optional nested
    /// objects agreementFile and settle stay null when j.obj finds nothing. trustBy copies each key
    /// of the nested "trustBy" object with its money value, and becomes an empty dictionary when
    /// that object is absent.
    /// </summary>
    public static LegalCase of(JObj j) => new LegalCase {
        id = j.text("id"), clientId = j.text("clientId"), clientName = j.text("clientName"),
        name = j.text("name"), field = j.text("field"), caseNumber = j.text("caseNumber"), court = j.text("court"),
        opposing = j.text("opposing"), opposingId = j.text("opposingId"),
        feeKind = j.text("feeKind"), rate = j.dec("rate"), unitMinutes = j.@int("unitMinutes") ?? 6,
        retainerAmount = j.dec("retainerAmount"), retainerHours = j.dec("retainerHours"), retainerDay = j.@int("retainerDay"),
        totalFee = j.dec("totalFee"), percent = j.dec("percent"), percentMin = j.dec("percentMin"), feeDoc = j.text("feeDoc"),
        trustOn = j.@bool("trustOn"), pageTrust = j.@bool("pageTrust"),
        remind = j.@bool("remind"), closedOn = j.text("closedOn"), active = j.@bool("active"),
        unbilled = j.money("unbilled"), waiting = j.money("waiting"), late = j.money("late"), lateDays = j.@int("lateDays") ?? 0,
        costs = j.money("costs"), trust = j.money("trust"), hoursUsed = j.money("hoursUsed"), hoursOpen = j.money("hoursOpen"),
        ready = j.text("ready"), readyIndex = j.@int("readyIndex") ?? 0, milestoneCount = j.@int("milestoneCount") ?? 0,
        status = j.text("status"), drafts = j.@int("drafts") ?? 0, links = j.@int("links") ?? 0,
        linkUntil = j.text("linkUntil"),
        trustBy = j.obj("trustBy") is { } tb ? tb.keys.ToDictionary(k => k, k => tb.money(k)) : new Dictionary<string, decimal>(),
        agreementFile = j.obj("agreementFile") is { } agf ? CaseFile.of(agf) : null,
        rates = j.objs("rates").Select(CaseRate.of).ToList(),
        patur = j.@bool("patur"), settle = j.obj("settle") is { } st ? CaseSettle.of(st) : null,
        time = j.objs("time").Select(CaseTime.of).ToList(),
        costsList = j.objs("expenses").Select(CaseCost.of).ToList(),
        steps = j.objs("milestones").Select(CaseStep.of).ToList(),
        moves = j.objs("trustMoves").Select(CaseMove.of).ToList(),
        docs = j.objs("documents").Select(CaseDoc.of).ToList(),
        files = j.objs("files").Select(CaseFile.of).ToList(),
        conflicts = j.objs("conflicts").Select(CaseConflict.of).ToList(),
    };
}
