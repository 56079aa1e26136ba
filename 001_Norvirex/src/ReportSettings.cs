using System;
using System.Linq;

namespace Norvirex;

/// <summary>The Reports card's saved state — where you keep your accountant's email and
///     the checkboxes. One per account, lives at data/reports.json beside the account's
///     other files. Plain value object.</summary>
public sealed record ReportSettings : IEquatable<ReportSettings>
{
    /// <summary>
    /// Only 1, 2 or 4 are meant here; the setter enforces nothing, so consumers must cope with
    /// other values.
    /// </summary>
    public int    vatMonths        { get; set; } = 1;                 // VAT report period: 1, 2 or 4 months
    public string accountantEmail  { get; set; } = "";                // where the hot documents go (the row's default)
    public bool   monthlyExport    { get; set; }                      // mail hot documents each month
    public bool   lockAfterReport  { get; set; } = true;              // lock the books once a report goes out
    public string booksLockedUntil { get; set; } = "";                // ISO — latest date locked, "" = unlocked
    public string lastMonthlyExport{ get; set; } = "";                // ISO month bucket of the last auto-send, "" = never
    public decimal advanceTaxRate  { get; set; }                      // statutory advance tax % — set from the form's table
    public bool   pcnReport        { get; set; }                      // periodic control report — keep it next to the books
    public bool   autoIncomeReport { get; set; } = false;             // the app mails your income report by itself
    /// <summary>
    /// Kept within 1 to 28 so the chosen day exists in every month, February included.
    /// </summary>
    public int    reportDay        { get; set; } = 5;                 // which day to send it — 1…28
    /// <summary>
    /// Plain strings, not an enum, so an unknown value read from JSON passes through unchanged.
    /// </summary>
    public string reportFrequency  { get; set; } = "monthly";         // "monthly" | "bimonthly" — cumulative every N months
    public string incomeReportFormat { get; set; } = "pdf";           // "xls" (spreadsheet) | "pdf" (page image)
    public VList<string> extraEmails { get; set; } = VList<string>.Empty; // extra recipients for the income report
    public bool   extraGetReports    { get; set; }                    // those extras also get report copies
    public bool   extraGetDocCopies  { get; set; }                    // and get copies of the documents
    /// <summary>
    /// Stored as decimal like the other rates, even though only 0 or 1 is expected.
    /// </summary>
    public decimal advanceNiRate     { get; set; }                    // ni advance % — 0 or 1
    public decimal withholdingRate   { get; set; }                    // % withheld where the client withholds
    public string  withholdingFile   { get; set; } = "";              // where the exemption certificate sits
    public string  incomeMethod      { get; set; } = "unset";         // "cash" | "accrual" — your basis, asked once
    public string  encoding          { get; set; } = "auto";          // "auto" | "cp862" — how non-Hebrew letters map into the .INI
    public bool    dueReminders      { get; set; } = true;            // mail yourself a heads-up before a report is due

    /// <summary>
    /// Serialises the settings into one JSON object, so every value added here also needs a
    /// matching read in of().
    /// </summary>
    public JObj toJson() => JsonText.obj(
        ("vatMonths", vatMonths),
        ("accountantEmail", accountantEmail), ("monthlyExport", monthlyExport),
        ("lockAfterReport", lockAfterReport),
        ("autoIncomeReport", autoIncomeReport), ("reportDay", reportDay),
        ("reportFrequency", reportFrequency), ("incomeReportFormat", incomeReportFormat),
        ("extraEmails", extraEmails.ToList()), ("extraGetReports", extraGetReports), ("extraGetDocCopies", extraGetDocCopies),
        ("advanceTaxRate", advanceTaxRate), ("advanceNiRate", advanceNiRate),
        ("withholdingRate", withholdingRate), ("withholdingFile", withholdingFile),
        ("incomeMethod", incomeMethod), ("encoding", encoding),
        ("pcnReport", pcnReport), ("dueReminders", dueReminders));

    /// <summary>
    /// Rebuilds settings from saved JSON, falling back to each property's own default where a key
    /// has no value.
    /// </summary>
    public static ReportSettings of(JObj j)
    {
        // A null object gives a fresh default instance, so an account with nothing saved still
        // gets usable settings.
        if (j is null) return new ReportSettings();
        // The ?? fallbacks repeat the property initialisers (1, 5, "monthly", "pdf", "unset",
        // "auto"), so keep both in step when changing a default.
        return new ReportSettings
        {
            vatMonths        = j.@int("vatMonths") ?? 1,
            accountantEmail  = j.text("accountantEmail"),
            monthlyExport    = j.@bool("monthlyExport"),
            lockAfterReport  = j.@bool("lockAfterReport"),
            booksLockedUntil = j.text("booksLockedUntil"),
            lastMonthlyExport = j.text("lastMonthlyExport"),
            advanceTaxRate   = j.money("advanceTaxRate"),
            pcnReport        = j.@bool("pcnReport"),
            autoIncomeReport = j.@bool("autoIncomeReport"),
            reportDay        = j.@int("reportDay") ?? 5,
            reportFrequency  = j.str("reportFrequency") ?? "monthly",
            incomeReportFormat = j.str("incomeReportFormat") ?? "pdf",
            extraEmails      = j.strings("extraEmails").toVList(),
            extraGetReports  = j.@bool("extraGetReports"),
            extraGetDocCopies = j.@bool("extraGetDocCopies"),
            advanceNiRate    = j.money("advanceNiRate"),
            withholdingRate  = j.money("withholdingRate"),
            withholdingFile  = j.text("withholdingFile"),
            incomeMethod     = j.str("incomeMethod") ?? "unset",
            encoding         = j.str("encoding") ?? "auto",
            dueReminders     = (j["dueReminders"] as JBool)?.value ?? true,
        };
    }
}
