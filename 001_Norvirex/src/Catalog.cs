namespace Norvirex;

/// <summary>
/// הקטלוגים שעליהם בנוי המסמך — סוגי המסמכים, אמצעי התשלום, סף מספר ההקצאה,
/// שיעור המע"מ, החיבור לרשות המסים ותאריך נעילת הספרים.
/// </summary>
public sealed record Catalog
{
    public VList<DocType> types { get; set; } = VList<DocType>.Empty;
    public VList<PayMethod> methods { get; set; } = VList<PayMethod>.Empty;
    public decimal? threshold { get; set; }
    public decimal vatRate { get; set; }
    public bool itaConnected { get; set; }
    public LocalDate? booksLockedUntil { get; set; }

    /// <summary>
    /// תקופת הדיווח למע"מ בחודשים: 1 או 2.
    /// </summary>
    public int vatMonths { get; set; } = 1;

    /// <summary>
    /// With duplicate keys the first entry wins; an unknown key gives null.
    /// </summary>
    public DocType? type(string key) => types.FirstOrDefault(t => t.key == key);
    public PayMethod? method(string key) => methods.FirstOrDefault(m => m.key == key);

    /// <summary>
    /// A missing vatMonths falls back to monthly reporting.
    /// </summary>
    public static Catalog of(JObj j) => new()
    {
        types = j.objs("documentTypes").Select(DocType.of).toVList(),
        methods = j.objs("paymentMethods").Select(PayMethod.of).toVList(),
        threshold = j.dec("allocationThreshold"),
        vatRate = j.money("vatRate"),
        itaConnected = j.@bool("itaConnected"),
        booksLockedUntil = LocalDate.parseOrNull(j.text("booksLockedUntil").isBlank()
            ? null
            : j.text("booksLockedUntil")),
        vatMonths = j.@int("vatMonths") ?? 1
    };
}

/// <summary>
/// חודש הדיווח של מסמך: חודש שספריו נעולים (יומו הראשון אינו אחרי תאריך הנעילה)
/// אינו ניתן לבחירה.
/// </summary>
public static class ReportMonth
{
    /// <summary>
    /// A lock date anywhere in a month locks that whole month: with a lock on 15 March, 1 March is
    /// not after it, so March is locked.
    /// </summary>
    public static bool locked(YearMonth ym, LocalDate? until) =>
        until is { } u && !ym.atDay(1).isAfter(u);

    /// <summary>החודש הפתוח הראשון אחרי הנעילה.</summary>
    private static YearMonth firstOpen(LocalDate until) => YearMonth.from(until).plusMonths(1);

    /// <summary>
    /// חודש המסמך, ואם הוא נעול — החודש הפתוח הראשון אחרי הנעילה.
    /// </summary>
    public static YearMonth defaultMonth(YearMonth inv, LocalDate? until) =>
        until is { } u && locked(inv, u) ? firstOpen(u) : inv;

    /// <summary>
    /// החודשים לבחירה: מברירת המחדל ועד שישה חודשים אחרי חודש המסמך, בלי חודשים
    /// נעולים, לכל היותר 13, ולעולם לא רשימה ריקה.
    /// </summary>
    public static List<YearMonth> options(YearMonth inv, LocalDate? until)
    {
        var ys = new List<YearMonth>();
        // The loop keeps going past six months after the document month while the list is still
        // empty, so a lock far ahead still yields an open month; 13 entries is the hard cap.
        for (var ym = defaultMonth(inv, until);
             ys.Count < 13 && (!ym.isAfter(inv.plusMonths(6)) || ys.Count == 0);
             ym = ym.plusMonths(1))
            if (!locked(ym, until)) ys.Add(ym);
        // This fallback returns the default month when no unlocked month was found within 13
        // steps.
        return ys.Count == 0 ? [defaultMonth(inv, until)] : ys;
    }

    /// <summary>
    /// שם תקופת הדיווח: בדו-חודשי — צמד החודשים (אי-זוגי וזוגי שאחריו), ובחודשי —
    /// החודש עצמו; עם השנה או בלעדיה.
    /// </summary>
    public static string report(YearMonth ym, bool two, bool year = true)
    {
        // In bi-monthly mode an even month folds onto the odd month before it, so April (4) gives
        // m = 3 and names March and April; odd months pass through unchanged.
        var m = two && ym.monthValue % 2 == 0 ? ym.monthValue - 1 : ym.monthValue;
        var name = !two ? G.MONTHS_LONG[ym.monthValue - 1] : G.twoMonths(G.MONTHS_LONG[m - 1], G.MONTHS_LONG[m]);
        return year ? $"{name} {ym.year}" : name;
    }
}

public sealed record BankAccount
{
    public string bank { get; set; } = "";
    public string branch { get; set; } = "";
    public string account { get; set; } = "";

    /// <summary>
    /// ספרות בלבד, בלי אפסים מובילים. חשבון קיים כשבבנק ובחשבון נשארת ספרה.
    /// </summary>
    private static string trim(string? s) => G.digitsAsAscii(s).TrimStart('0');
    /// <summary>
    /// The branch is not required. Digits of only zeros trim to empty, so "000" counts as no bank.
    /// </summary>
    public bool has => trim(bank).isNotEmpty() && trim(account).isNotEmpty();

    /// <summary>
    /// מזהה החשבון (בנק|סניף|חשבון) בספרות בלבד ובלי אפסים מובילים; ריק כשאין חשבון.
    /// </summary>
    public string key() => has ? string.Join("|", G.digitsAsAscii(bank).TrimStart('0'),
        G.digitsAsAscii(branch).TrimStart('0'), G.digitsAsAscii(account).TrimStart('0')) : "";

    public string text() =>
        "בנק " + bank + (branch.isNotBlank() ? " · סניף " + branch : "") + " · חשבון " + account;

    public JObj toJson() => JsonText.obj(("bank", bank), ("branch", branch), ("account", account));
    public static BankAccount of(JObj? j) => new()
    {
        bank = j?.text("bank") ?? "",
        branch = j?.text("branch") ?? "",
        account = j?.text("account") ?? ""
    };
}

/// <summary>
/// הצעה לשייך טיוטה ללקוח, עם סוג ההצעה והסיבה לה.
/// </summary>
public sealed record ClientSuggestion(string clientId, string kind, string why, string draftId)
{
    public bool monthly { get; set; }
}
