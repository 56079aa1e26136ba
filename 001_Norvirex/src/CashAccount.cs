using System.Linq;

namespace Norvirex;

/// One of the user's cash accounts at a bank, as read from a JSON row.
public sealed record CashAccount
{
    public string id { get; set; } = "";
    public string bankCode { get; set; } = "";
    public string branch { get; set; } = "";
    public string number { get; set; } = "";
    public string kind { get; set; } = "";
    /// <summary>
    /// Filled in by of(); a record built another way keeps "".
    /// </summary>
    public string currency { get; set; } = "";     // "ILS" when the row has none
    public decimal? balance { get; set; }
    public string? balanceDate { get; set; }
    public int transactions { get; set; }          // how many statement lines
    public int undocumented { get; set; }          // lines with no expense/doc attached
    public string? lastImport { get; set; }
    public bool businessOnly { get; set; }
    public bool @sealed { get; set; }              // true when the row carries a sealed value

    /// bank-branch-number, skipping empty parts.
    public string label => string.Join("-", new[] { bankCode, branch, number }.Where(x => x.Length > 0));

    /// Bank 12 (הפועלים), leading zeros ignored.
    public bool fromPoalim => bankCode.TrimStart('0') == "12";

    /// <summary>
    /// Fields missing from the row become "" (or null for the nullable ones), so label still works
    /// and just drops them. A row with no counts gives 0 transactions and 0 undocumented. The
    /// sealed flag checks only that the row carries a value, so any string there, even "false",
    /// sets it true.
    /// </summary>
    public static CashAccount of(JObj j) => new()
    {
        id = j.text("id"), bankCode = j.text("bankCode"), branch = j.text("branch"),
        number = j.text("accountNumber"), kind = j.text("kind"),
        currency = j.text("currency").ifEmpty("ILS"), balance = j.dec("balance"), balanceDate = j.str("balanceDate"),
        transactions = j.@int("transactions") ?? 0, undocumented = j.@int("undocumented") ?? 0,
        lastImport = j.str("lastImport"), businessOnly = j.@bool("businessOnly"),
        @sealed = j.str("sealed") != null,
    };
}
