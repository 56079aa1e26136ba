using System;
using System.Globalization;

namespace Norvirex;

/// One code-table type in the import as the backend read it, each to be imported only if this business
/// has no codes of that type on hand.
public sealed record ReviewDocs(string type, string name, long n, string from, string to, decimal? total,
    long? minNumber, long? maxNumber) {

    /// Shown as-is. The backend normally copies the business's own table name and says so only when it cannot.
    public string shownName =>
        name is { } shown && shown.isNotBlank() ? shown : $"לא ייובא: {type.ifBlank("סוג לא מוכר")}";

    /// The source numbers this type spans, between the lowest and the highest (6–9, and 6 alone).
    public string numbers {
        get {
            // An absent minimum contributes nothing rather than "0", and invariant culture keeps
            // digits free of local grouping.
            var s = minNumber?.ToString(CultureInfo.InvariantCulture) ?? "";
            // The range suffix is added only when the highest differs from the lowest, so 6 and 6
            // read "6" while 6 and 9 read "6–9"; a missing minimum with a maximum of 9 reads "–9".
            if (maxNumber is { } m && m != minNumber) {
                s += $"–{m}";
            }
            return s;
        }
    }

    /// <summary>
    /// A missing count is read as 0; total and the number bounds stay null when absent.
    /// </summary>
    public static ReviewDocs of(JObj j) =>
        new(j.text("type"), j.str("name"), j.@long("n") ?? 0, j.str("from"), j.str("to"), j.dec("total"),
            j.@long("minNumber"), j.@long("maxNumber"));
}

/// The next-number readout for one imported series: what the source system last numbered, what this business's
/// series stands on now, and the number the series would issue next (the larger of the two, 1 if both are 0).
public sealed record ReviewNumbering(string type, string name, long? importedMax, long? current) {
    /// <summary>
    /// If importedMax is 7 and current is 3, next is 8; if importedMax is null and current is 0 or
    /// negative, next is 1, so a series never issues a number below 1.
    /// </summary>
    public long next => Math.Max((importedMax ?? 0) + 1, (current ?? 0) <= 0 ? 1 : current ?? 0);

    public static ReviewNumbering of(JObj j) => new(j.text("type"), j.text("name"), j.@long("importedMax"), j.@long("current"));
}

/// The business the file was exported from.
public sealed record ImportBusiness(string legalName, string taxId, string entityType, bool pending) {
    /// <summary>
    /// A missing business object still yields a record, with empty strings and pending set to
    /// false.
    /// </summary>
    public static ImportBusiness of(JObj? j) =>
        new(j?.text("legalName") ?? "", j?.text("taxId") ?? "", j?.text("entityType") ?? "", j?.@bool("pending") ?? false);
}

/// A source master the backend has set aside and offers to create once its owner (a stock code's first warehouse,
/// a customer price book's customer, a serial or owner-assigned line's part) is wholly absent — `kind`, its source
/// `ref` as it appears in the file, and why. Such a line neither fails nor needs fixing; approving the review
/// creates what these point to, so `<kind, ref, message>` shows what is being asked for.
public sealed record ImportNote(string kind, string @ref, string message) {
    public static ImportNote of(JObj j) => new(j.text("kind"), j.text("ref"), j.text("message"));
}

/// A parsed record the backend cannot always import — `kind`, source `ref`, the `outcome` it would give (a
/// warning or an error) and the reason. Used for a **problem** (a warning/error): one whose `kind` the
/// importer can never recover, shown once the import is applied so there is something to go back to fix (a
/// multi-currency book, a rate it cannot convert, a share of a number another part owns, a missing
/// account). A wholly absent referenced master is never one — that becomes an `ImportNote` instead,
/// which the review always lets you create.
public sealed record ImportProblem(string kind, string @ref, string outcome, string? error) {
    /// <summary>
    /// Falls back to the outcome when the backend sent no error or only whitespace.
    /// </summary>
    public string text => error.ifBlank(outcome);

    public static ImportProblem of(JObj j) => new(j.text("kind"), j.text("ref"), j.text("outcome"), j.text("error"));
}
