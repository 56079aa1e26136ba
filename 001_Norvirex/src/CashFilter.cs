using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>The cash page filter, in one place: it gives the date range,
/// the query string and the number of extra sheets the filter implies.</summary>
public sealed record CashFilter {
    /// <summary>
    /// Any unrecognised period falls back to the three-month window in range.
    /// </summary>
    public string period { get; set; } = "3m";
    public string from { get; set; }
    public string to { get; set; }
    public VSet<string> accounts { get; set; } = VSet<string>.Empty;
    public string status { get; set; } = "";
    public string cls { get; set; } = "";
    public string type { get; set; } = "";
    public string q { get; set; } = "";

    /// <summary>(from,to); both null is the all/unbounded case, not a bug.</summary>
    public (string? from, string? to) range(LocalDate today) => period switch {
        "month" => (today.withDayOfMonth(1).toString(), null),
        "6m" => (today.minusMonths(6).toString(), null),
        "12m" => (today.minusMonths(12).toString(), null),
        "year" => (LocalDate.of(today.year, 1, 1).toString(), null),
        "range" => (from, to),
        "all" => (null, null),
        _ => (today.minusMonths(3).toString(), null),
    };

    /// <summary>The filter as one query string. Accounts are sorted
    /// ordinally so a repeated request is textually identical; empty
    /// values are left out.</summary>
    public string query(LocalDate today) {
        (string? from, string? to) = range(today);
        // Parts is a struct passed by ref, so every addParam call adds to the same list field.
        Parts a;
        a.list = new List<string>();
        addParam("from", from, ref a);
        addParam("to", to, ref a);
        // An empty account set sends no accounts key at all, never an empty one.
        if(accounts.Count > 0)
            addParam("accounts", string.Join(",", accounts.OrderBy(x => x, System.StringComparer.Ordinal)), ref a);
        addParam("status", status, ref a);
        addParam("class", cls, ref a);
        addParam("type", type, ref a);
        addParam("q", trimWhitespaces(q), ref a);
        return string.Join("&", a.list);
    }

    /// <summary>Trims tabs and space separators from both ends.</summary>
    static string trimWhitespaces(string s) {
        // Tab is matched separately because it is a control character, not a space separator; line
        // breaks are kept, so a query ending in a newline is not trimmed.
        static bool ws(char c) => c == '\t' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator;
        int a = 0, b = s.Length;
        while(a < b && ws(s[a])) a++;
        while(b > a && ws(s[b - 1])) b--;
        // When every character is whitespace, a meets b and the result is empty, which addParam then
        // omits.
        return s.Substring(a, b - a);
    }

    /// <summary>Omits, never sends empty.</summary>
    static void addParam(string k, string? v, ref Parts a) {
        if(v == null || v.isBlank())
            return;
        a.list.Add(k + "=" + G.formEncode(v));
    }

    struct Parts {
        public List<string> list;
    }

    /// <summary>How many sheet slots <see cref="query"/> implies.</summary>
    public int sheetCount =>
        new[] { period != "3m", accounts.Count > 0, status.Length > 0 && status != "need", cls.Length > 0 }.Count(x => x);
}
