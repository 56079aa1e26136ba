/*
 * Defines records for businesses the user belongs to or has left, each built from a JSON object by
 * field name. It also defines the texts and rows of a business menu, where each row is either one
 * business, flagged when current, or the single add row.
 */
using VList = Norvirex.VList<Norvirex.BusinessMenuRow>;

namespace Norvirex;

/// <summary>Business roster row (id column is `id`).</summary>
public sealed record BusinessRef {
    public string id { get; set; } = "";
    public string legalName { get; set; } = "";
    public string tradeName { get; set; } = "";
    public string roleName { get; set; } = "";
    public string roleKey { get; set; } = "";
    public string taxId { get; set; } = "";
    /// <summary>
    /// The display name falls back to the legal name when the trade name is blank.
    /// </summary>
    public string name => tradeName.ifBlank(() => legalName);
    public static BusinessRef of(JObj j) => new() {
        id = j.text("id"), legalName = j.text("legalName"), tradeName = j.text("tradeName"),
        roleName = j.text("roleName"), roleKey = j.text("roleKey"), taxId = j.text("taxId") };
}

/// <summary>Business the user is no longer active in.</summary>
public sealed record InactiveBusiness {
    public string id { get; set; } = "";
    public string legalName { get; set; } = "";
    public string tradeName { get; set; } = "";
    public string taxId { get; set; } = "";
    /// <summary>
    /// Uses the same fallback as the active roster: trade name first, else legal name.
    /// </summary>
    public string name => tradeName.ifBlank(() => legalName);
    public static InactiveBusiness of(JObj j) => new() {
        id = j.text("id"), legalName = j.text("legalName"),
        tradeName = j.text("tradeName"), taxId = j.text("taxId") };
}

/// <summary>Business menu choice — one per business + the add row.</summary>
public abstract record BusinessMenuRow {
    public sealed record biz(string id, string name, string desc, bool current) : BusinessMenuRow;
    public sealed record add : BusinessMenuRow;
}

/// <summary>Business menu: desktop, entry and long-press texts plus its rows.</summary>
public sealed record BusinessMenu {
    public string desktop { get; set; } = "";
    public string entry { get; set; } = "";
    public string longPress { get; set; } = "";
    public bool opensForm { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate rows without a null
    /// check.
    /// </summary>
    public VList rows { get; set; } = VList.Empty;
}
