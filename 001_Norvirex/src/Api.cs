using System.Net.Http;
using System.Text.Json;

namespace Norvirex;

/// <summary>
/// One file on Google Drive (also the status/error shape of a failed
/// remote copy — both are name + url + status + error).
/// </summary>
public sealed record DriveFile(string name, string url, string status, string error)
{
    /// <summary>
    /// Serves both a listed file and a failed copy, so url and error are read with str while name
    /// and status use text.
    /// </summary>
    public static DriveFile of(JObj j) =>
        new(j.text("name"), j.str("url"), j.text("status"), j.str("error"));
}

/// <summary>
/// A document awaiting the user: a leftover transient failure, or a
/// forced retention copy to Drive. <c>actions</c> names what the row
/// offers right now, so the client never reconstructs them.
/// </summary>
public sealed record Attention
{
    public string? documentId { get; set; } = "";
    public string? type { get; set; } = "";
    public string? numberText { get; set; }
    public string issueDate { get; set; } = "";
    public decimal totalIls { get; set; }
    public string? allocationState { get; set; } = "";
    public string? status { get; set; } = "";
    public string? errorText { get; set; }
    public VList<string>? actions { get; set; } = VList<string>.Empty;

    /// <summary>
    /// issueDate and numberText use str while the others use text, so an absent value may map
    /// differently; keep each reader matched to its field.
    /// </summary>
    public static Attention of(JObj j) => new()
    {
        documentId = j.text("documentId"),
        type = j.text("type"),
        numberText = j.str("numberText"),
        issueDate = j.str("issueDate"),
        totalIls = j.money("totalIls"),
        allocationState = j.text("allocationState"),
        status = j.text("status"),
        errorText = j.str("errorText"),
        actions = j.strings("actions").toVList(),
    };
}

/// <summary>
/// Re-auth status for the next sensitive write: whether a success
/// inside the freshness window is still on the books, and which
/// challenge channels exist right now (email is configured policy;
/// SMS needs a verified, ready number).
/// </summary>
public sealed record MfaStatus
{
    public bool fresh { get; set; }
    public int freshWindowHours { get; set; }
    public bool email { get; set; } = true;
    public SmsStatus sms { get; set; } = new();

    public static MfaStatus of(JObj j) => new()
    {
        fresh = j.@bool("fresh"),
        freshWindowHours = j.@int("freshWindowHours") ?? 0,
        email = j.@bool("email"),
        sms = SmsStatus.of(j.obj("sms")),
    };
}

/// <summary>One identifier series, with its next-number rules resolved server-side.</summary>
public sealed record Series
{
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    public string prefix { get; set; } = "";
    public int digits { get; set; }
    public bool resetYearly { get; set; }
    /// <summary>
    /// Defaults to 1 when the reply omits nextNumber, so a new series starts at 1, not 0.
    /// </summary>
    public long nextNumber { get; set; } = 1;
    public long issuedCount { get; set; }
    public string? lastNumberText { get; set; }
    public bool locked { get; set; }
    /// <summary>
    /// Left null when the reply carries no seriesYear; there is no fallback as there is for the
    /// other numbers.
    /// </summary>
    public int? seriesYear { get; set; }

    public static Series of(JObj j) => new()
    {
        type = j.text("type"),
        typeName = j.text("typeName"),
        prefix = j.text("prefix"),
        digits = j.@int("digits") ?? 0,
        resetYearly = j.@bool("resetYearly"),
        nextNumber = j.@long("nextNumber") ?? 1,
        issuedCount = j.@long("issuedCount") ?? 0,
        lastNumberText = j.str("lastNumberText"),
        locked = j.@bool("locked"),
        seriesYear = j.@int("seriesYear"),
    };
}

/// <summary>
/// The next number to be issued for the active series, with the
/// computed bounds the client renders directly (minIssueDate rather
/// than a hardcoded "year start", bookkeeping-start excluded when no
/// book exists yet). <c>text</c> must equal the document's
/// resolved number text character-for-character.
/// </summary>
public sealed record NextNumber
{
    public string text { get; set; } = "";
    public long number { get; set; } = 1;
    public bool first { get; set; }
    public bool canSet { get; set; }
    public LocalDate? minIssueDate { get; set; }
    public LocalDate? booksLockedUntil { get; set; }
    public bool canIssueEarlier { get; set; }
    public LocalDate? earlierMinIssueDate { get; set; }
    public LocalDate? creditBaseDate { get; set; }

    /// <summary>
    /// Reads "numberText" and "nextNumber" into text and number; the JSON keys differ from the
    /// property names here.
    /// </summary>
    public static NextNumber of(JObj j) => new()
    {
        text = j.text("numberText"),
        number = j.@long("nextNumber") ?? 1,
        first = j.@bool("first"),
        canSet = j.@bool("canSet"),
        minIssueDate = G.parseIso(j.str("minIssueDate")),
        booksLockedUntil = G.parseIso(j.str("booksLockedUntil")),
        canIssueEarlier = j.@bool("canIssueEarlier"),
        earlierMinIssueDate = G.parseIso(j.str("earlierMinIssueDate")),
        creditBaseDate = G.parseIso(j.str("creditBaseDate")),
    };
}
