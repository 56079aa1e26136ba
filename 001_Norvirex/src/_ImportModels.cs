// Norvirex — יבוא: מקורות היבוא מהשרת, תוצאות היבוא וישות האצווה.

namespace Norvirex;

/// <summary>שדה אחד במפה שהשרת מבקש ממקור יבוא.</summary>
/// <param name="key">המפתח בשאלה אשר שולחים לטבלה כשמפעילים יבוא.</param>
/// <param name="label">הכותרת שמוצגת בטופס.</param>
/// <param name="secret">האם השדה סודי, כך שאין להחזיר או להדפיס את ערכו.</param>
/// <param name="hint">רמז קבוע ליד השדה.</param>
public sealed record ImportField(string key, string label, bool secret, string hint)
{
    /// <summary>בונה שדה מתגובת השרת.</summary>
    /// <param name="j">ה-JSON של התשובה.</param>
    /// <returns>השדה שנבנה מהתשובה.</returns>
    public static ImportField of(JObj j) => new(
        key: j.text("key"), label: j.text("label"),
        secret: j.@bool("secret"), hint: j.text("hint"));
}

/// <summary>מקור יבוא כפי שהשרת מתאר אותו.</summary>
/// <param name="source">מפתח המקור.</param>
/// <param name="name">השם המוצג.</param>
/// <param name="kind">סוגו; "file" הוא יבוא מקובץ.</param>
/// <param name="fields">המפה — אילו שאלות השרת שואל.</param>
/// <param name="upload">לאן מעלים; מחרוזת ריקה משמעה המקור עצמו.</param>
/// <param name="hint">רמז שמוצג למקור.</param>
public sealed record ImportSource(
    string source, string name, string kind, VList<ImportField> fields,
    string upload = "", string hint = "")
{
    /// <summary>האם זהו יבוא מקובץ.</summary>
    public bool isFile => kind == "file";

    /// <summary>הערה קבועה למקור; מחרוזת ריקה אם אין.</summary>
    public string note => G.IMPORT_NOTES.TryGetValue(source, out var n) ? n : "";

    /// <summary>upload, ואם הוא ריק — source.</summary>
    public string uploadTo => upload.ifBlank(source);

    /// <summary>מנתח את רשימת המקורות מתשובת השרת.</summary>
    /// <param name="j">ה-JSON של התשובה.</param>
    /// <returns>רשימת המקורות.</returns>
    public static VList<ImportSource> list(JObj j) => j.objs("sources").Select(x => new ImportSource(
        source: x.text("source"),
        name: x.text("name"),
        kind: x.text("kind"),
        fields: x.objs("fields").Select(ImportField.of).toVList(),
        upload: x.text("upload"),
        hint: x.text("hint"))).toVList();
}

/// <summary>
/// תוצאת יבוא של סוג מסמך אחד.
/// </summary>
/// <param name="created">כמה נוספו לפנקס.</param>
/// <param name="matched">כמה כבר היו — התאמה עסקית.</param>
/// <param name="duplicate">כמה כבר יובאו — מזהה חיצוני/תווית יבוא.</param>
/// <param name="skipped">כמה דולגו — אין להם מה לייצג.</param>
/// <param name="failed">כמה נכשלו.</param>
/// <param name="noted">כמה נרשמו כהערה.</param>
public sealed record KindOutcome(
    long created = 0, long matched = 0, long duplicate = 0,
    long skipped = 0, long failed = 0, long noted = 0)
{
    /// <summary>שורה אחת: «N נוספו · N כבר היו · …».</summary>
    /// <returns>שורה אחת: «N נוספו · N כבר היו · …».</returns>
    public string line() => string.Join(" · ", new[]
    {
        created > 0 ? $"{created} נוספו" : null,
        matched > 0 ? $"{matched} כבר היו" : null,
        duplicate > 0 ? $"{duplicate} כבר יובאו קודם" : null,
        skipped > 0 ? $"{skipped} דולגו" : null,
        failed > 0 ? $"{failed} נכשלו" : null,
    }.OfType<string>());

    /// <summary>בונה מתגובת השרת.</summary>
    /// <param name="j">ה-JSON של התשובה.</param>
    /// <returns>התוצאה שנבנתה מהתשובה; ספירה חסרה היא 0.</returns>
    public static KindOutcome of(JObj j) => new(
        created: j.@long("created") ?? 0, matched: j.@long("matched") ?? 0,
        duplicate: j.@long("duplicate") ?? 0, skipped: j.@long("skipped") ?? 0,
        failed: j.@long("failed") ?? 0, noted: j.@long("noted") ?? 0);
}

/// <summary>
/// תוצאה מלאה של יבוא — כפי שמופיעה ב-Batch.result.
/// </summary>
/// <param name="byKind">מפת סוג המסמך לתוצאה שלו.</param>
/// <param name="numbering">המספר הבא לכל סוג מסמך אחרי היבוא.</param>
public sealed record ImportResult(VMap<string, KindOutcome> byKind,
    VList<(string type, long next)> numbering)
{
    /// <summary>כמה נוספו מכל סוג מסמך, בשורה אחת.</summary>
    /// <returns>שורה אחת עם הסוגים שנוספו בהם מסמכים.</returns>
    public string made() => string.Join(" · ",
        G.IMPORT_KINDS.Where(k => byKind.get(k.t) is { created: > 0 })
            .Select(k => $"{byKind[k.t].created} {k.n}"));

    /// <summary>מנתח את תוצאת היבוא מתגובת השרת.</summary>
    /// <param name="j">ה-JSON של התשובה.</param>
    /// <returns>התוצאה שנבנתה מהתשובה.</returns>
    public static ImportResult of(JObj j)
    {
        // If the server repeats a document type key, the later entry overwrites the earlier one.
        var kinds = new Dictionary<string, KindOutcome>();
        // A missing or non-object byKind leaves the map empty, so made() returns an empty string.
        // Entries whose value is not an object are skipped rather than failing the whole parse.
        if (j.obj("byKind") is { } bk)
            foreach (var (k, node) in bk.entries)
                if (node is JObj o) kinds[k] = KindOutcome.of(o);
        // Numbering entries keep the server's order. A missing next becomes 0 rather than dropping
        // the entry.
        return new ImportResult(new VMap<string, KindOutcome>(kinds),
            j.objs("numbering").Select(x => (type: x.text("type"), next: x.@long("next") ?? 0)).toVList());
    }
}

/// <summary>
/// אצווה אחת ברשומת היבוא.
/// </summary>
public sealed record ImportBatch
{
    /// <summary>מזהה האצווה.</summary>
    public string id { get; set; } = "";

    /// <summary>מפתח המקור.</summary>
    public string source { get; set; } = "";

    /// <summary>מצב האצווה.</summary>
    public string status { get; set; } = "";

    /// <summary>הספירות של האצווה.</summary>
    public VMap<string, long> counts { get; set; } = VMap<string, long>.Empty;

    /// <summary>תוצאת היבוא; null אם אין.</summary>
    public ImportResult? result { get; set; }

    /// <summary>הודעת השגיאה.</summary>
    public string error { get; set; } = "";
    /// <summary>מתי נוצרה האצווה.</summary>
    public string createdAt { get; set; } = "";

    /// <summary>מתי בוצעה האצווה; null אם לא.</summary>
    public string? committedAt { get; set; }
    /// <summary>מתי בוטלה האצווה; null אם לא.</summary>
    public string? undoneAt { get; set; }
    /// <summary>האם האצווה נכללת בדוחות.</summary>
    public bool inReports { get; set; }

    /// <summary>האם האצווה עדיין פתוחה.</summary>
    public bool isOpen => G.IMPORT_OPEN.Contains(status);

    /// <summary>שם המצב לתצוגה; המצב עצמו אם אין לו שם.</summary>
    public string statusName => G.IMPORT_STATUS.TryGetValue(status, out var n) ? n : status;

    /// <summary>שם המקור לתצוגה; המפתח עצמו אם אין לו שם.</summary>
    public string sourceName => G.IMPORT_NAMES.TryGetValue(source, out var n) ? n : source;

    /// <summary>האם אפשר לבטל את האצווה: רק אחרי שבוצעה ובתוך 30 יום.</summary>
    /// <param name="now">הרגע שממנו מחשבים; ברירת מחדל — עכשיו.</param>
    /// <returns>האם הביטול אפשרי במצב הנוכחי.</returns>
    public bool canUndo(DateTimeOffset? now = null)
    {
        // Only the exact status "done" can be undone. Any other status, including an empty one,
        // returns false before the commit time is read.
        if (status != "done") return false;
        // A batch whose committedAt is missing, or that G.importInstant cannot turn into a moment,
        // gives a null committed time, and the method then returns false. A done batch with no
        // usable commit time is never undoable.
        var committed = committedAt is { } c ? G.importInstant(c) : null;
        // 2,592,000 seconds is exactly 30 days (30 × 86,400). The test is strict, so a batch
        // committed 30 days ago to the second can no longer be undone. Callers may pass now to fix
        // the moment being compared, for example in tests; otherwise the current UTC time is used.
        return committed != null && ((now ?? DateTimeOffset.UtcNow) - committed.Value).TotalSeconds < 2_592_000;
    }

    /// <summary>בונה אצווה מהתשובה.</summary>
    /// <param name="j">ה-JSON של התשובה.</param>
    /// <returns>האצווה שנבנתה מהתשובה.</returns>
    public static ImportBatch of(JObj j) => new()
    {
        id = j.text("id"), source = j.text("source"), status = j.text("status"),
        counts = G.countsOf(j.obj("counts")),
        result = (j.obj("result") is { } r ? ImportResult.of(r) : null),
        error = j.text("error"),
        createdAt = j.text("createdAt"),
        committedAt = j.str("committedAt"),
        undoneAt = j.str("undoneAt"),
        inReports = j.obj("options")?.@bool("inReports") ?? false,
    };

    /// <summary>מפרש את רשימת האצוות מתשובת השרת.</summary>
    /// <param name="j">ה-JSON של התשובה.</param>
    /// <returns>רשימה מסודרת, בלי השמטת פריטים תקינים.</returns>
    public static VList<ImportBatch> list(JObj j) => j.objs("imports").Select(of).toVList();
}
