using System.Text.Json;

namespace Norvirex;
/// <summary>
/// Matters, unbilled work, unpaid bills, costs, money held, alerts and the running timer, as read from
/// one page reply.
/// </summary>
public sealed record CasesPage
{
    /// <summary>Open matters, the home.</summary>
    public List<LegalCase> cases { get; set; } = new();
    /// <summary>Time nobody has billed.</summary>
    public decimal unbilled { get; set; }
    /// <summary>Bills out and unpaid.</summary>
    public decimal waiting { get; set; }
    /// <summary>Of that, how late.</summary>
    public decimal late { get; set; }
    /// <summary>Disbursements not yet added to a bill.</summary>
    public decimal costs { get; set; }
    /// <summary>What is held.</summary>
    public decimal trust { get; set; }
    /// <summary>Stale matters; deadlines.</summary>
    public List<CaseAlert> alerts { get; set; } = new();
    /// <summary>A running timer.</summary>
    public CaseTimer? timer { get; set; }
    /// <summary>Whether time is being captured.</summary>
    public bool on { get; set; }

    /// <summary>
    /// Builds the page from one reply. Lists default to empty and the timer to null when their keys
    /// are absent, so callers never see a null list.
    /// </summary>
    public static CasesPage of(JObj j)
    {
        // A missing "sum" object falls back to an empty one, so every total reads as zero instead
        // of failing.
        JObj s = j.obj("sum") ?? JsonText.obj();
        // Totals come from "sum" while matters, alerts, timer and the capture flag sit at the top
        // level of the reply.
        return new CasesPage
        {
            cases = j.objs("cases").Select(LegalCase.of).ToList(),
            unbilled = s.money("unbilled"), waiting = s.money("waiting"), late = s.money("late"),
            costs = s.money("costs"), trust = s.money("trust"),
            alerts = j.objs("alerts").Select(CaseAlert.of).ToList(),
            timer = j.obj("timer") is { } t ? CaseTimer.of(t) : null,
            on = j.@bool("on"),
        };
    }
}

/// <summary>The answer to creating a matter.</summary>
public sealed record CaseReply
{
    /// <summary>The new matter, or null.</summary>
    public LegalCase? lcase { get; set; }
    /// <summary>Time started on it, if asked.</summary>
    public CaseTimer? timer { get; set; }
    /// <summary>Documents generated for it.</summary>
    public List<string> docs { get; set; } = new();
    /// <summary>Non-empty when a disbursement went to payment.</summary>
    public string expenseId { get; set; } = "";
    /// <summary>Whether confirmations were sent.</summary>
    public string notified { get; set; } = "";
    /// <summary>Set when sending failed.</summary>
    public string notifyError { get; set; } = "";
    /// <summary>Set when a report was generated.</summary>
    public string reportFileId { get; set; } = "";
    /// <summary>Set when that failed.</summary>
    public string reportError { get; set; } = "";

    /// <summary>
    /// Absent text fields come back as empty strings, so emptiness rather than null is the signal
    /// that nothing happened. Each document contributes only its "id".
    /// </summary>
    public static CaseReply of(JObj j) => new()
    {
        lcase = j.obj("case") is { } c ? LegalCase.of(c) : null,
        timer = j.obj("timer") is { } t ? CaseTimer.of(t) : null,
        docs = j.objs("documents").Select(d => d.text("id")).ToList(),
        expenseId = j.text("expenseId"), notified = j.text("notified"), notifyError = j.text("notifyError"),
        reportFileId = j.text("reportFileId"), reportError = j.text("reportError"),
    };
}
