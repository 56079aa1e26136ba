using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>The trust bank account: bank code and name, branch and account number.</summary>
public sealed record TrustAccount
{
    public string bank { get; set; } = "";
    public string bankName { get; set; } = "";
    public string branch { get; set; } = "";
    public string account { get; set; } = "";

    public static TrustAccount of(JObj j) => new()
    {
        bank = j.text("bank"), bankName = j.text("bankName"),
        branch = j.text("branch"), account = j.text("account"),
    };
}

/// <summary>A month's trust check: the cases total up to a date and the last mark made on it. Example: <c>casesTotal: 12000</c>.</summary>
public sealed record TrustCheck
{
    public string month { get; set; } = "";
    public string until { get; set; } = "";
    public decimal casesTotal { get; set; }
    public TrustMark? marked { get; set; }
    /// <summary>Example: <c>true</c> when the latest mark matches the book.</summary>
    public bool done => marked is { } m && m.asOf == until && m.casesTotal == casesTotal;

    public static TrustCheck of(JObj j) => new()
    {
        month = j.text("month"), until = j.text("until"),
        casesTotal = j.money("casesTotal"), marked = j.obj("marked") is { } m ? TrustMark.of(m) : null,
    };
}

/// <summary>When someone stamped the check and what they saw. Example: <c>bankBalance: 53000</c>.</summary>
public sealed record TrustMark
{
    public string asOf { get; set; } = "";
    public decimal bankBalance { get; set; }
    public decimal casesTotal { get; set; }

    public static TrustMark of(JObj j) => new()
    {
        asOf = j.text("asOf"), bankBalance = j.money("bankBalance"), casesTotal = j.money("casesTotal"),
    };
}

/// <summary>A case's trust total and its breakdown by key.</summary>
public sealed record TrustByCase
{
    public string caseId { get; set; } = "";
    public string caseName { get; set; } = "";
    public string clientName { get; set; } = "";
    public decimal total { get; set; }
    public Dictionary<string, decimal> by { get; set; } = new();

    public static TrustByCase of(JObj j)
    {
        var b = j.obj("by");
        return new()
        {
            caseId = j.text("caseId"), caseName = j.text("caseName"), clientName = j.text("clientName"),
            total = j.money("total"),
            by = b is null ? new() : b.keys.ToDictionary(k => k, k => b.money(k)),
        };
    }
}

/// <summary>The online trust report: register rows, per-case breakdown, and current account. Example: <c>{"total": 15000, "rows": []}</c>.</summary>
public sealed record TrustBook
{
    public List<RegisterRow> rows { get; set; } = new();
    public decimal total { get; set; }
    public TrustAccount? account { get; set; }
    public TrustCheck? check { get; set; }
    public List<TrustByCase> byCase { get; set; } = new();

    public static TrustBook of(JObj j) => new()
    {
        rows = j.objs("rows").Select(RegisterRow.of).ToList(), total = j.money("total"),
        account = j.obj("account") is { } a ? TrustAccount.of(a) : null,
        check = j.obj("check") is { } c ? TrustCheck.of(c) : null,
        byCase = j.objs("byCase").Select(TrustByCase.of).ToList(),
    };
}

/// <summary>The wordings of the law: Hebrew names for fee kinds, fields, trust moves, costs, purposes, payment methods, banks and months. Example: <c>purposeName("fees")</c> is "לשכר טרחה ולהוצאות".</summary>
public static class LawWords
{
    /// <summary>
    /// The ids are the stored values and the texts are for display, so renaming an id breaks
    /// existing data.
    /// </summary>
    public static readonly (string id, string text)[] KINDS = {
        ("hourly", "שעתי"), ("retainer", "ריטיינר"), ("milestones", "אבני דרך"), ("percent", "מותנה בתוצאה"),
    };

    public static readonly string[] FIELDS = {
        "ליטיגציה", "מקרקעין", "מסחרי", "נזיקין", "משפחה", "עבודה", "פלילי", "צוואות וירושות", "אחר",
    };

    /// <summary>Example: <c>"offset"</c> names the trust move "קיזוז שכר טרחה".</summary>
    public static readonly Dictionary<string, string> TRUST = new()
    {
        ["deposit"] = "הפקדה", ["third"] = "העברה לצד ג׳", ["refund"] = "החזר ללקוח", ["fee"] = "אגרה או הוצאה",
        ["offset"] = "קיזוז שכר טרחה", ["costs"] = "החזר אגרות והוצאות", ["reverse"] = "ביטול ברישום נגדי",
    };

    public static readonly (string id, string text)[] COSTS = {
        ("court", "אגרת בימ״ש"), ("registry", "טאבו / רשמים"), ("courier", "שליחות"),
        ("appraiser", "שמאי"), ("other", "אחר"),
    };

    /// <summary>Example: <c>PURPOSE_SHORT["deal"]</c> is "לעסקה".</summary>
    public static readonly Dictionary<string, string> PURPOSE_SHORT = new()
    {
        ["fees"] = "לשכר טרחה ולהוצאות", ["deal"] = "לעסקה", ["compensation"] = "פיצויים",
    };

    /// <summary>The months by their index: <c>MONTHS[2]</c> is "מרץ".</summary>
    public static readonly string[] MONTHS = {
        "ינואר", "פברואר", "מרץ", "אפריל", "מאי", "יוני",
        "יולי", "אוגוסט", "ספטמבר", "אוקטובר", "נובמבר", "דצמבר",
    };
    public static readonly (string id, string text)[] METHODS = {
        ("transfer", "העברה בנקאית"), ("cheque", "המחאה"), ("cash", "מזומן"),
        ("card", "כרטיס אשראי"), ("other", "אחר"),
    };

    /// <summary>The month behind a date string. Example: <c>monthOf("2026-04-17")</c> is "אפריל".</summary>
    public static string monthOf(string iso) =>
        iso.Length >= 7 && int.TryParse(iso.Substring(5, 2), out var m) && m is >= 1 and <= 12 ? MONTHS[m - 1] : "";

    /// <summary>Example: <c>purposeName("compensation")</c> is "פיצויים עבור הלקוח".</summary>
    public static readonly (string id, string text)[] PURPOSES = {
        ("fees", "לשכר טרחה ולהוצאות"), ("deal", "נאמנות לעסקה"), ("compensation", "פיצויים עבור הלקוח"),
    };
    /// <summary>
    /// Ids are bank codes kept as strings, so lookups must use the code's text form, as in "12",
    /// not a number.
    /// </summary>
    public static readonly (string id, string name)[] BANKS = {
        ("4", "בנק יהב"), ("9", "בנק הדואר"), ("10", "בנק לאומי"), ("11", "בנק דיסקונט"),
        ("12", "בנק הפועלים"), ("13", "בנק אגוד"), ("14", "בנק אוצר החייל"), ("17", "בנק מרכנתיל"),
        ("18", "וואן זירו"), ("20", "בנק מזרחי טפחות"), ("22", "סיטיבנק"), ("23", "HSBC"),
        ("26", "יובנק"), ("31", "הבנק הבינלאומי"), ("34", "בנק ערבי ישראלי"), ("46", "בנק מסד"),
        ("52", "בנק פועלי אגודת ישראל"), ("54", "בנק ירושלים"),
    };
    /// <summary>
    /// Covers only deposit, third, refund and fee. Lookups for other TRUST keys will not find an
    /// entry.
    /// </summary>
    public static readonly Dictionary<string, string> TRUST_UNDO = new()
    {
        ["deposit"] = "ביטול הפקדה", ["third"] = "ביטול העברה לצד ג׳",
        ["refund"] = "ביטול החזר ללקוח", ["fee"] = "ביטול אגרה או הוצאה",
    };
    /// <summary>
    /// {0} is a composite-format slot meant for string.Format. Only the same four moves as
    /// TRUST_UNDO have a wording here.
    /// </summary>
    public static readonly Dictionary<string, string> TRUST_OF = new()
    {
        ["deposit"] = "נגד ההפקדה של {0}", ["third"] = "נגד ההעברה של {0}",
        ["refund"] = "נגד ההחזר של {0}", ["fee"] = "נגד האגרה של {0}",
    };
    public static readonly int[] UNITS = { 1, 6, 15, 30, 60 };
    /// <summary>
    /// An unknown id makes FirstOrDefault return the default tuple, whose text is null, so the
    /// result is "".
    /// </summary>
    public static string purposeName(string p) => PURPOSES.FirstOrDefault(x => x.id == p).text ?? "";

    /// <summary>Example: <c>hours(1.50m)</c> is "1.5".</summary>
    public static string hours(decimal? v) => (v ?? 0).stripTrailingZeros().toPlainString();
    public static string clock(long seconds)
    {
        // Negative input clamps to zero. Hours are not wrapped at 24: 3725 gives "01:02:05" and
        // 360000 gives "100:00:00".
        var s = Math.Max(0L, seconds);
        return $"{s / 3600L:00}:{s % 3600L / 60L:00}:{s % 60L:00}";
    }
}
