using System.Globalization;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace Norvirex;

/// <summary>
/// The program's own shared rules and tables: dates and amounts as the user types and reads them,
/// what a document owes and earns, cookies, retries, and the Hebrew labels of the import and
/// receipt screens.
/// </summary>
public static class G
{
    public const string appBuild = "1.0.0";

    // ---- dates ----

    public static LocalDate today() => LocalDate.now();

    public static LocalDate? parseIso(string? s) => LocalDate.parseOrNull(s);

    /// <summary>dd/mm/yyyy, as the date fields show it: 2025-03-05 is "05/03/2025"; no date is "".</summary>
    public static string heDate(LocalDate? date) => date is { } d ? $"{d.dayOfMonth:D2}/{d.monthValue:D2}/{d.year:D4}" : "";

    /// <summary>
    /// Only the first ten characters are read, so a timestamp shows its date; text that is not a
    /// date comes back as it is, and no date as "".
    /// </summary>
    public static string heDate(string? iso) => parseIso(iso?.take(10)) is { } d ? heDate(d) : iso ?? "";

    /// <summary>The local calendar day of an instant, or null when it does not parse.</summary>
    public static string? heDateOf(string instant) => parseInstant(instant) is { } t ? heDate(LocalDate.of(t)) : null;

    public static LocalDate dueFrom(LocalDate issued, int days) => issued.plusDays(days);

    /// <summary>A time without an offset is taken as UTC.</summary>
    public static DateTimeOffset? parseInstant(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public static long? epochMillis(string s) => parseInstant(s)?.ToUnixTimeMilliseconds();

    public static DateTimeOffset? mailInstant(string s) => parseInstant(s);

    public static DateTimeOffset? importInstant(string s) => parseInstant(s);

    public static IReadOnlyList<string> MONTHS_LONG => RentalWords.MONTHS;

    /// <summary>A two-month period: "מרץ–אפריל".</summary>
    public static string twoMonths(string first, string second) => first + "–" + second;

    /// <summary>The first day of the twelve months the home figures cover, this one included.</summary>
    public static string homeExpensesFrom() => YearMonth.from(today()).minusMonths(11).atDay(1).toString();

    // ---- amounts and text ----

    /// <summary>
    /// An amount as typed, made plain for the parser: spaces, ₪ and direction marks go; commas
    /// between groups of three digits are thousands ("1,234.50" is "1234.50"); otherwise a single
    /// comma is the decimal point ("12,50" is "12.50"). Anything else is left for the parser to
    /// refuse.
    /// </summary>
    public static string amountText(string text)
    {
        var s = new string(text.Where(c => !char.IsWhiteSpace(c) && c is not ('₪' or '\u200E' or '\u200F' or (>= '\u2066' and <= '\u2069'))).ToArray());
        if (Regex.IsMatch(s, @"^-?\d{1,3}(,\d{3})+(\.\d*)?$")) return s.Replace(",", "");
        return !s.Contains('.') && s.Count(c => c == ',') == 1 ? s.Replace(',', '.') : s;
    }

    /// <summary>A typed amount, or null when it is blank or not a number.</summary>
    public static decimal? parseDecimal(string? text) => text == null ? null : DecimalExt.strict(amountText(text));

    /// <summary>An amount as it is put back into a field: plain digits, no trailing zeros; null is blank.</summary>
    public static string editable(decimal? v) => v?.toPlainString() ?? "";

    /// <summary>"₪1,234.50", with the sign in front: "-$426.02"; no amount is "".</summary>
    public static string money(decimal? v, string currency = "ILS")
    {
        if (v is not { } d) return "";
        var sym = currency switch { "ILS" => "₪", "USD" => "$", "EUR" => "€", "GBP" => "£", _ => currency + " " };
        return (d < 0 ? "-" : "") + sym + Math.Abs(d).ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    public static string asciiDigitsOf(string? s) => (s ?? "").filterChars(CharExt.isDigit);

    /// <summary>The digits of any script, as ASCII digits, so "١٢٣" reads as "123".</summary>
    public static string digitsAsAscii(string? s) =>
        new((s ?? "").Where(char.IsDigit).Select(c => (char)('0' + (int)char.GetNumericValue(c))).ToArray());

    /// <summary>
    /// Bare letters: without niqqud, accents, direction marks or quote marks, so "צ׳ק" finds "צק"
    /// and "café" finds "cafe". Case and spacing are left as they are.
    /// </summary>
    public static string searchBare(string s) => new string(s.Normalize(System.Text.NormalizationForm.FormD)
        .Where(c => char.GetUnicodeCategory(c) is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.Format)
                    && c is not ('"' or '\'' or '״' or '׳')).ToArray()).Normalize();

    /// <summary>
    /// A name after a Hebrew one-letter prefix ("ל", "מ", "ב"): a name that does not start with a
    /// Hebrew letter takes a hyphen, "ל-Acme".
    /// </summary>
    public static string heGlue(string name) => name.Length > 0 && name[0] is >= 'א' and <= 'ת' ? name : "-" + name;

    public static string formEncode(string v) => LorvarexApi.enc(v);

    /// <summary>The number text with its last run of digits set to 1, keeping its zero padding: "INV-0042" is "INV-0001".</summary>
    public static string firstNumText(string text)
    {
        var m = Regex.Match(text, @"\d+(?=\D*$)");
        if (!m.Success) return text;
        var one = m.Value[0] == '0' ? "1".PadLeft(m.Length, '0') : "1";
        return text[..m.Index] + one + text[(m.Index + m.Length)..];
    }

    // ---- documents and clients ----

    /// <summary>What the server says is still owed on the document; nothing when it says nothing.</summary>
    public static decimal openBalance(Doc d) => d.openAmount ?? 0m;

    /// <summary>An issued document with something still owed on it.</summary>
    public static bool isOpen(Doc d) => d.status == "issued" && openBalance(d) > 0;

    /// <summary>
    /// What the document adds to revenue, in shekels: its total with or without VAT, times its
    /// type's sign. Like the VAT figure, only issued or cancelled documents in the reports count.
    /// </summary>
    public static decimal revenueOf(Doc d, int sign, bool withVat) =>
        sign == 0 || d.status is not ("issued" or "cancelled") || !d.inReports
            ? 0m : d.ils(withVat ? d.total : d.total - d.vatTotal) * sign;

    /// <summary>What was received on the document, in shekels, when its payments count.</summary>
    public static decimal receivedOf(Doc d) => d.paysCount ? d.ils(d.paidTotal) : 0m;

    /// <summary>The document's allocation number, its refusal or its wait; null where no allocation is in play.</summary>
    public static AllocInfo? allocInfo(Doc d) =>
        d.allocationNumber is { Length: > 0 } n ? new(Tone.good, "מספר הקצאה", n)
        : d.allocationError is { Length: > 0 } e ? new(Tone.crit, "מספר ההקצאה לא התקבל", e)
        : d.allocationState is not ("" or "none") ? new(Tone.warn, "מחכה למספר הקצאה", "המסמך יקבל מספר הקצאה כשרשות המיסים תשיב.")
        : null;

    public static Doc allocDoc(JObj j) => Doc.of(j);

    /// <summary>"חשבונית מס 1001 הופקה"; a חשבון עסקה is masculine.</summary>
    public static string issuedText(string type, string typeName, string shownNumber) =>
        $"{typeName} {shownNumber} {(type == "proforma" ? "הופק" : "הופקה")}";

    /// <summary>The name the server gave the file, or one made from the document.</summary>
    public static string copyPdfName(string? name, string typeName, string shownNumber) =>
        name ?? $"{typeName} {shownNumber}.pdf";

    public static string importedFileName(string? name, string typeName, string shownNumber) =>
        copyPdfName(name, typeName, shownNumber);

    public static string previewPdfName(string? name) => name ?? "תצוגה מקדימה.pdf";

    /// <summary>
    /// A catalog product's price for a line: with VAT when the line is typed with VAT and has a
    /// rate, else without. exact says the catalog's own price was taken as it is; a price worked
    /// from the other one is rounded to agorot.
    /// </summary>
    public static (string price, bool exact, bool gross) catalogPrice(Item it, decimal rate, bool incVat)
    {
        var gross = incVat && rate.signum() > 0;
        if (gross)
            return it.grossUnitPrice is { } g ? (editable(g), true, true)
                : (editable((it.unitPrice * (1 + rate)).setScale(2)), false, true);
        return it.grossUnitPrice is { } gp && rate.signum() > 0
            ? (editable((gp / (1 + rate)).setScale(2)), false, false)
            : (editable(it.unitPrice), true, false);
    }

    public static List<Client> byName(IEnumerable<Client> clients) => [.. clients.OrderBy(c => c.name, StringComparer.Ordinal)];

    public static readonly Client PRACTICE_CLIENT = new() { id = "practice", name = "לקוח לדוגמה" };

    /// <summary>Types that are settled on issue, so payment terms give them no due date.</summary>
    public static readonly IReadOnlyCollection<string> NO_TERMS_TYPES = ["tax_receipt", "credit_invoice", "donation_receipt"];

    public static readonly IReadOnlyCollection<string> CREDIT_REASONS = ["החזרת סחורה", "הנחה בדיעבד", "טעות בחשבונית", "ביטול עסקה"];

    public static readonly (string t, string n)[] ENTITY_TYPES =
        [("osek_murshe", "עוסק מורשה"), ("osek_patur", "עוסק פטור"), ("company", "חברה בע״מ"), ("nonprofit", "עמותה")];

    /// <summary>
    /// What became of each sent document, newest first: the client's decision on it, else a
    /// bounce, an open, or a delivery that has waited long unopened. Unseen until the server
    /// holds a seen mark for that kind at that time. docId keeps one document's alerts.
    /// </summary>
    public static List<ShipAlert> shipAlerts(IEnumerable<Doc> docs, string? docId = null)
    {
        var all = new List<ShipAlert>();
        foreach (var d in docs)
        {
            if (docId != null && d.id != docId) continue;
            var s = d.delivery;
            var (kind, at) = d.decision.Length > 0 && d.decidedAt.Length > 0 ? ("decided", d.decidedAt)
                : s?.state is "bounced" or "failed" ? ("bounced", s.failedAt)
                : s?.state == "opened" ? ("opened", s.openedAt)
                : s?.stale == true ? ("stale", s.deliveredAt.ifBlank(s.sentAt))
                : ((string?)null, "");
            if (kind == null) continue;
            all.Add(new ShipAlert(d, kind, at, d.decision.Length > 0 ? d.decision : null, (s?.seen.get(kind) ?? "") != at));
        }
        return [.. all.OrderByDescending(a => a.at, StringComparer.Ordinal)];
    }

    /// <summary>
    /// The businesses to switch between, and the add row. With no business but the current one
    /// there is nothing to switch to, so the menu opens the new-business form instead.
    /// </summary>
    public static BusinessMenu businessMenu(IReadOnlyList<BusinessRef> refs, string? currentId)
    {
        var opensForm = refs.All(b => b.id == currentId);
        return new BusinessMenu
        {
            desktop = refs.FirstOrDefault(b => b.id == currentId)?.name ?? "",
            entry = opensForm ? "פתיחת עסק נוסף" : "החלפת עסק",
            opensForm = opensForm,
            rows = [.. refs.Select(b => (BusinessMenuRow)new BusinessMenuRow.biz(b.id, b.name, businessPickDesc(b), b.id == currentId)),
                new BusinessMenuRow.add()],
        };
    }

    // ---- receipts and expenses ----

    public static ReceiptNote missingNote(MissingPage page) =>
        new(Tone.warn, "נראה שחסר עמוד בקובץ", "אפשר להוסיף את העמוד החסר, והוא ייקרא יחד עם השאר.") { addPage = page };

    public static ReceiptNote filledNote(int n) => new(Tone.good, $"מולאו {n} פרטים מהמסמך", "בדקו אותם לפני השמירה.");

    public static readonly IReadOnlyDictionary<string, string> NOT_INVOICE_TITLE = new Dictionary<string, string>
    {
        ["receipt"] = "זו קבלה, לא חשבונית",
        ["quote"] = "זו הצעת מחיר, לא חשבונית",
        ["order"] = "זו הזמנה, לא חשבונית",
        ["proforma"] = "זה חשבון עסקה, לא חשבונית מס",
        ["delivery"] = "זו תעודת משלוח, לא חשבונית",
    };

    public static readonly IReadOnlyDictionary<string, string> NOT_INVOICE_TEXT = new Dictionary<string, string>
    {
        ["proforma"] = "חשבון עסקה אינו חשבונית מס. ההוצאה נרשמת לפי חשבונית המס שהספק שולח אחרי התשלום. כשהיא מגיעה, מצלמים אותה כאן.",
    };

    /// <summary>The fields a read fills, by the names the note lists them under.</summary>
    public static readonly IReadOnlyDictionary<string, string> RECEIPT_NAMES = new Dictionary<string, string>
    {
        ["supplierName"] = "שם הספק", ["supplierTaxId"] = "מספר העוסק", ["date"] = "התאריך",
        ["reference"] = "האסמכתא", ["total"] = "הסכום", ["vat"] = "המע״מ", ["description"] = "התיאור",
        ["categoryId"] = "הקטגוריה", ["allocationNumber"] = "מספר ההקצאה",
    };

    public static readonly IReadOnlyDictionary<string, string> RECEIPT_CURRENCY = new Dictionary<string, string>
    {
        ["USD"] = "החשבונית בדולרים", ["EUR"] = "החשבונית ביורו", ["GBP"] = "החשבונית בלירות שטרלינג",
    };

    /// <summary>"3 תנועות סומנו כפרטיות" for a bulk change of bank movements.</summary>
    public static string cashBulkToast(int n, bool? handled, string? cls)
    {
        var (one, many) = handled == true ? ("סומנה כמטופלת", "סומנו כמטופלות")
            : handled == false ? ("סומנה כלא מטופלת", "סומנו כלא מטופלות")
            : cls == "personal" ? ("סומנה כפרטית", "סומנו כפרטיות")
            : cls == "business" ? ("סומנה כעסקית", "סומנו כעסקיות")
            : ("עודכנה", "עודכנו");
        return n == 1 ? "תנועה אחת " + one : $"{n} תנועות {many}";
    }

    // ---- mail, http and session ----

    /// <summary>Addresses as typed or pasted, split on commas, semicolons and spaces.</summary>
    public static List<string> mailSplit(string text) => [.. text.Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)];

    public static bool mailOk(string address) => Regex.IsMatch(address, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

    /// <summary>The session cookie and the device-trust cookie, as one Cookie header; null when neither is held.</summary>
    public static string? cookieHeader(string? cookie, string? trust)
    {
        var parts = new[] { cookie == null ? null : "nvx_sess=" + cookie, trust == null ? null : "nvx_trust=" + trust }.OfType<string>().ToList();
        return parts.Count == 0 ? null : string.Join("; ", parts);
    }

    /// <summary>
    /// Set-Cookie values joined into one header are split at the commas that start a new
    /// name=value, not at the comma inside an Expires date.
    /// </summary>
    public static IEnumerable<string> splitSetCookie(string header) => Regex.Split(header, @",\s*(?=[^;,=\s]+=)");

    /// <summary>The name and value before the attributes; null when there is none, or the value is cleared.</summary>
    public static (string name, string value)? parseSetCookie(string piece)
    {
        var pair = piece.Split(';')[0];
        var i = pair.IndexOf('=');
        if (i <= 0) return null;
        var (name, value) = (pair[..i].Trim(), pair[(i + 1)..].Trim());
        return name.Length == 0 || value.Length == 0 ? null : (name, value);
    }

    public static bool isTrustCookie(string name) => name == "nvx_trust";

    /// <summary>The download's file name, the UTF-8 filename* first; null when the header names none.</summary>
    public static string? dispositionName(string? header) =>
        ContentDispositionHeaderValue.TryParse(header, out var d) ? d.FileNameStar ?? d.FileName?.Trim('"') : null;

    /// <summary>A write makes stale every remembered reply of the same area, the segment after /api/.</summary>
    public static bool staleAfter(string path, string key) => area(path) == area(key);

    static string area(string path)
    {
        var s = path.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        return s.Length > 1 && s[0] == "api" ? s[1] : string.Join("/", s);
    }

    /// <summary>The files an accountant's zip left out, with why: "file=reason" pairs, percent-encoded, joined by "&amp;".</summary>
    public static IReadOnlyList<(string, string)> zipLeftOf(string? header) =>
        (header ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Select(p => (Uri.UnescapeDataString(p[0]), p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "")).ToList();

    /// <summary>The address is sent as typed, trimmed only, the same as the confirm call.</summary>
    public static JObj signUpBody(string email, string password) => JsonText.obj(("email", email.trim()), ("password", password));

    // ---- retries ----

    /// <summary>
    /// Runs a sensitive write. When the server asks first to confirm the business, for a code or
    /// for the password, the person is asked with the server's reason, and the write runs again
    /// once they confirm; a refusal ends it with the server's error.
    /// </summary>
    public static async Task<T> graveRetry<T>(Func<Task<T>> block, Func<string, Task<bool>> askBusiness,
        Func<string, Task<bool>> askCode, Func<string, Task<bool>> askPassword)
    {
        while (true)
        {
            try { return await block(); }
            catch (ApiException e) when (e.code is "business_confirm" or "mfa_required" or "password_required")
            {
                var ask = e.code == "business_confirm" ? askBusiness : e.code == "mfa_required" ? askCode : askPassword;
                if (!await ask(e.message)) throw;
            }
        }
    }

    /// <summary>A failure in transit: the request may or may not have reached the server.</summary>
    public static bool unsure(ApiException e) => e.code is "network" or "timeout" or "cut";

    /// <summary>
    /// The first read of a session. A failed connection is tried again, up to three times, after
    /// wait(0), wait(1), wait(2); an answer from the server is never retried.
    /// </summary>
    public static async Task<T> startupWithRetry<T>(Func<Task<T>> block, Func<int, Task> wait)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return await block(); }
            catch (ApiException e) when (e.code is "network" or "timeout" && attempt < 3) { await wait(attempt); }
        }
    }

    /// <summary>Asks again while the server is still putting the suggestions together, up to six times.</summary>
    public static async Task<Suggestions> suggestionsWithRetry(Func<Task<Suggestions>> block, Func<Task> wait)
    {
        var s = await block();
        for (var i = 0; i < 6 && s.pending; i++)
        {
            await wait();
            s = await block();
        }
        return s;
    }

    /// <summary>The passkey sign-in goes first once a run, on the sign-in screen, unless this device just signed out or it is already offered.</summary>
    public static bool shouldAskPasskeyFirst(bool onSignIn, bool asked, bool loggedOutHere, bool offered) =>
        onSignIn && !asked && !loggedOutHere && !offered;

    /// <summary>
    /// After a sign-in or a new account, offer a passkey to someone who has none and has not
    /// refused it; not while the guide carries on from before the sign-in.
    /// </summary>
    public static bool shouldOfferPasskey(Me me, bool signedIn, bool newAccount, bool guideCarried) =>
        (signedIn || newAccount) && !me.hasPasskey && !me.passkeyOfferOff && !guideCarried;

    // ---- import ----

    /// <summary>The statuses of a batch that is still under way.</summary>
    public static readonly IReadOnlyCollection<string> IMPORT_OPEN = ["reading", "ready", "committing"];

    public static readonly IReadOnlyDictionary<string, string> IMPORT_NAMES = new Dictionary<string, string>
    {
        ["openformat"] = "קובץ במבנה אחיד", ["morning"] = "חשבונית ירוקה", ["ezcount"] = "EZcount", ["sumit"] = "SUMIT",
    };

    public static readonly IReadOnlyDictionary<string, string> IMPORT_NOTES = new Dictionary<string, string>
    {
        ["openformat"] = "הקובץ שהתוכנה הקודמת מפיקה לרשות המיסים במבנה האחיד (BKMVDATA), או קובץ ה-ZIP שלו.",
    };

    public static readonly IReadOnlyDictionary<string, string> IMPORT_STATUS = new Dictionary<string, string>
    {
        ["reading"] = "בקריאה", ["ready"] = "מוכן לבדיקה", ["committing"] = "נכנס ל-Norvirex", ["done"] = "בוצע",
        ["failed"] = "נכשל", ["cancelled"] = "הופסק", ["undone"] = "בוטל",
    };

    public static readonly (string t, string n)[] IMPORT_KINDS =
    [
        ("tax_invoice", "חשבוניות מס"), ("tax_receipt", "חשבוניות מס קבלה"), ("receipt", "קבלות"),
        ("credit_invoice", "חשבוניות זיכוי"), ("proforma", "חשבונות עסקה"), ("quote", "הצעות מחיר"),
    ];

    /// <summary>How far along each status of a plan's item is, from 0 to 1.</summary>
    public static readonly IReadOnlyDictionary<string, double> UP_STEP = new Dictionary<string, double>
    {
        ["reading"] = 0.2, ["ready"] = 0.5, ["committing"] = 0.7, ["done"] = 1, ["cancelled"] = 1,
    };

    public static readonly IReadOnlyDictionary<string, string> AUTO_STATE = new Dictionary<string, string>
    {
        ["reading"] = "קוראים את הגיבוי", ["ready"] = "מכינים את הנתונים", ["committing"] = "הנתונים נכנסים", ["done"] = "הסתיים",
    };

    /// <summary>The counts by key; entries that are not numbers are left out.</summary>
    public static VMap<string, long> countsOf(JObj? j) =>
        new((j?.keys ?? []).Where(k => j!.@long(k) != null).Select(k => new KeyValuePair<string, long>(k, j!.@long(k)!.Value)));

    /// <summary>Where a backup came from, by name; a source with none is the green-invoice backup.</summary>
    public static string backupFrom(string source) => IMPORT_NAMES.GetValueOrDefault(source) ?? IMPORT_NAMES["morning"];

    /// <summary>
    /// How long to wait before stepping a batch again after a failure: only a failure in transit,
    /// a busy server or a server error is tried again, 2 seconds more a try up to 15, eight times.
    /// </summary>
    public static int? importRetryDelay(string code, int fails, int status) =>
        fails <= 8 && (code is "network" or "timeout" or "cut" || status is 429 or >= 500) ? Math.Min(2000 * fails, 15000) : null;

    public static long fileSize(string path) => new FileInfo(path).Length;

    public static byte[] readPicked(string path) => File.ReadAllBytes(path);

    public static string backupZipName(string path) => Path.GetFileName(path);

    // ---- what the screens ask ----

    public static readonly IReadOnlyList<string> MONTHS = ["ינו׳", "פבר׳", "מרץ", "אפר׳", "מאי", "יוני", "יולי", "אוג׳", "ספט׳", "אוק׳", "נוב׳", "דצמ׳"];

    /// <summary>"מרץ 2025".</summary>
    public static string monthLabel(YearMonth ym) => ReportMonth.report(ym, false);

    /// <summary>A payroll month, "2025-03", as "מרץ 2025"; text that is not a month stays as it is.</summary>
    public static string payrollMonthName(string month) => YearMonth.parseOrNull(month) is { } ym ? monthLabel(ym) : month;

    /// <summary>The calendar month before this one, first day to last.</summary>
    public static (LocalDate from, LocalDate to) lastMonthRange()
    {
        var m = YearMonth.from(today()).minusMonths(1);
        return (m.atDay(1), m.atEndOfMonth());
    }

    /// <summary>
    /// The first month of the VAT period before the current one: periods of two months start in an
    /// odd month, so in April (March–April) the period before starts in January.
    /// </summary>
    public static YearMonth previousPeriod(int months)
    {
        var now = YearMonth.from(today());
        return now.minusMonths((now.monthValue - 1) % months + months);
    }

    public static string periodLabel(YearMonth start, int months) => ReportMonth.report(start, months == 2);

    /// <summary>The local time of an instant, "14:30"; "" when it does not parse.</summary>
    public static string hhmm(string instant) =>
        parseInstant(instant) is { } t ? TimeZoneInfo.ConvertTime(t, TimeZoneInfo.Local).ToString("HH:mm", CultureInfo.InvariantCulture) : "";

    /// <summary>"05/03/2025 14:30"; text that is not a time comes back as it is.</summary>
    public static string heDateTime(string instant) => heDateOf(instant) is { } d ? d + " " + hhmm(instant) : instant;

    /// <summary>"היום 14:30", "אתמול 14:30", or the date further back.</summary>
    public static string mailWhen(string instant)
    {
        if (parseInstant(instant) is not { } t) return instant;
        var days = LocalDate.daysBetween(LocalDate.of(t), today());
        return days == 0 ? I18n.t("היום") + " " + hhmm(instant) : days == 1 ? I18n.t("אתמול") + " " + hhmm(instant) : heDate(LocalDate.of(t));
    }

    /// <summary>An amount in whole units, "₪1,235", rounded half away from zero.</summary>
    public static string money0(decimal v, string currency = "ILS") => money(Math.Round(v, MidpointRounding.AwayFromZero), currency)[..^3];

    /// <summary>A number with no trailing zeros: 12.50 is "12.5", 25.00 is "25".</summary>
    public static string plain(decimal v) => v.toPlainString();

    /// <summary>An amount split at its decimal point, so the point can be drawn small: "₪1,234.50" is ("₪1,234", ".", "50").</summary>
    public static (string whole, string sep, string part)? agorotSplit(string text) =>
        text.LastIndexOf('.') is var i and >= 0 ? (text[..i], ".", text[(i + 1)..]) : null;

    /// <summary>The avatar letter: the name's first letter or digit, upper case; "" for none.</summary>
    public static string firstLetter(string name) =>
        name.FirstOrDefault(char.IsLetterOrDigit) is var c and not '\0' ? char.ToUpperInvariant(c).ToString() : "";

    /// <summary>The words of a search, bare (see searchBare); none for a blank one.</summary>
    public static List<string> searchQs(string query) => [.. searchBare(query).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>Every word of the search is found in one of the texts, any case; a blank search finds all.</summary>
    static bool hitAll(string query, params string?[] texts) =>
        searchQs(query).All(q => texts.Any(t => t != null && searchBare(t).Contains(q, StringComparison.CurrentCultureIgnoreCase)));

    /// <summary>Catalog items whose name, SKU or description holds the search.</summary>
    public static List<Item> matching(IEnumerable<Item> items, string query) => [.. items.Where(it => hitAll(query, it.name, it.sku, it.description))];

    /// <summary>Active clients whose name or tax number holds the search, by name; keep stays even when archived.</summary>
    public static List<Client> visibleClients(IEnumerable<Client> clients, string query, string? keep = null) =>
        byName(clients.Where(c => (c.isActive || c.id == keep) && hitAll(query, c.name, c.taxId)));

    public static bool docSearchHit(Doc d, string query) =>
        searchQs(query).Count > 0 && hitAll(query, d.shownNumber, d.clientName, I18n.t(d.typeName), d.title);

    /// <summary>Suppliers by what was spent with them, the most first, then by name.</summary>
    public static List<Supplier> supplierOrder(IEnumerable<Supplier> suppliers) =>
        [.. suppliers.OrderByDescending(s => s.net).ThenBy(s => s.name, StringComparer.CurrentCulture)];

    /// <summary>"3 חשבוניות מהמייל": what came in the mail and waits for a check or for its details.</summary>
    public static string mailTitle(int toCheck, int waiting) =>
        toCheck + waiting == 1 ? I18n.t("חשבונית אחת מהמייל") : I18n.t("{0} חשבוניות מהמייל").Replace("{0}", $"{toCheck + waiting}");

    /// <summary>What the second sign-in step asks for: a recovery code, the app's code, or the code sent by mail.</summary>
    public static string mfaStepHint(string method, bool recovery, string? to) =>
        recovery ? "כותבים את אחד מקודי השחזור שנשמרו כשהאימות הופעל."
        : method == "totp" ? "כותבים את הקוד שמופיע באפליקציית האימות."
        : to is { Length: > 0 } ? I18n.t("שלחנו קוד ל-{0}. הקוד תקף לעשר דקות.").Replace("{0}", "\u2068" + to + "\u2069")
        : "שלחנו קוד לדוא״ל שלכם. הקוד תקף לעשר דקות.";

    /// <summary>The role and tax number under a business's name in the picker.</summary>
    public static string businessPickDesc(BusinessRef b) => string.Join(" · ", new[] { b.roleName, b.taxId }.Where(x => x.isNotBlank()));

    /// <summary>A company's number (5…) is a ח.פ., a nonprofit's (58…) a מספר עמותה; any other a dealer's number.</summary>
    public static string taxIdLabelFor(string taxId) =>
        taxId.StartsWith("58") ? "מספר עמותה" : taxId.StartsWith('5') ? "ח.פ." : "מספר עוסק";

    /// <summary>Payment terms to pick from, the client's own days added when they are not among them.</summary>
    public static List<(int days, string label)> termsOptions(int current) =>
        [.. new[] { 0, 7, 14, 30, 45, 60, 90 }.Append(current).Distinct().Order()
            .Select(d => (d, d == 0 ? I18n.t("מיידי") : I18n.t("{0} ימים").Replace("{0}", $"{d}")))];

    /// <summary>The next number of a series as it will print: prefix, then the number padded to its digits.</summary>
    public static string seriesPreview(Series s) => s.prefix + s.nextNumber.ToString(CultureInfo.InvariantCulture).PadLeft(s.digits, '0');

    public static string numberingSub(Series s) => s.resetYearly ? "מתחיל מחדש בכל שנה" : "מספור רציף";

    /// <summary>Yearly restart may be turned on only before the series has issued anything; off, always.</summary>
    public static bool resetYearlyAllowed(Series s, bool on) => !on || s.issuedCount == 0;

    /// <summary>"צ׳ק 1234": the method, and with detail the cheque number, the card's last digits or the reference.</summary>
    public static string payLabel(Payment p, bool detail)
    {
        var name = p.methodName.ifBlank(p.methodKey);
        var more = !detail ? "" : p.chequeNumber.isNotBlank() ? p.chequeNumber : p.cardLast4.isNotBlank() ? "••" + p.cardLast4 : p.reference;
        return more.isBlank() ? name : name + " " + more;
    }

    public static readonly (string t, string n)[] CLIENT_KINDS = [.. ENTITY_TYPES, ("private", "אדם פרטי")];

    public static readonly (string value, string label)[] RP_FORMATS = [("pdf", "PDF"), ("xlsx", "Excel"), ("csv", "CSV")];

    /// <summary>The documents the income report counts.</summary>
    public static readonly (string t, string n)[] RP_INCOME_TYPES =
        [("tax_invoice", "חשבוניות מס"), ("tax_receipt", "חשבוניות מס קבלה"), ("receipt", "קבלות"), ("credit_invoice", "חשבוניות זיכוי")];

    /// <summary>The kinds of business form 6111 asks for.</summary>
    public static readonly (int code, string name)[] YE_KINDS = [(1, "תעשייה"), (2, "מסחר"), (3, "שירותים")];

    public static readonly (string group, (string label, string value)[] items)[] TITLE_SUGGESTIONS =
    [
        ("שירות", [("ריטיינר חודשי", "ריטיינר לחודש"), ("שעות עבודה", "שעות עבודה לפי דיווח"), ("ייעוץ", "שירותי ייעוץ")]),
        ("מכירה", [("מוצרים", "מכירת מוצרים"), ("הזמנה", "אספקה לפי הזמנה")]),
    ];

    // ---- document rules ----

    /// <summary>Documents that ask to be paid, and so run late.</summary>
    public static readonly IReadOnlyCollection<string> PAYABLE_TYPES = ["tax_invoice", "proforma"];

    /// <summary>What each type may be followed by: a quote becomes an order, a proforma or an invoice.</summary>
    public static readonly IReadOnlyDictionary<string, List<string>> FOLLOW_TYPES = new Dictionary<string, List<string>>
    {
        ["quote"] = ["order", "proforma", "tax_invoice", "tax_receipt"],
        ["order"] = ["proforma", "tax_invoice", "tax_receipt"],
        ["proforma"] = ["tax_invoice", "tax_receipt"],
    };

    public static readonly (string key, string label)[] STATUS_FILTER = [("open", "פתוח"), ("paid", "שולם"), ("issued", "הופק"), ("cancelled", "בוטל")];

    /// <summary>An exempt dealer issues no tax documents.</summary>
    public static bool paturBlocked(string? entityType, string type) =>
        entityType == "osek_patur" && type is "tax_invoice" or "tax_receipt" or "credit_invoice";

    public static bool showsDueOnPaper(string type) => PAYABLE_TYPES.Contains(type);

    /// <summary>Days past the date the document is due (its issue date when it has none); 0 when not past.</summary>
    public static int daysLate(Doc d, LocalDate? on = null) =>
        parseIso(d.dueDate ?? d.issueDate) is { } due ? (int)Math.Max(0, LocalDate.daysBetween(due, on ?? today())) : 0;

    /// <summary>Oldest due first.</summary>
    public static List<Doc> dueOrder(IEnumerable<Doc> docs) => [.. docs.OrderBy(d => d.dueDate ?? d.issueDate ?? "", StringComparer.Ordinal)];

    /// <summary>What the documents still owe, in shekels, and how much of it is late.</summary>
    public static (decimal totalOpen, decimal late) dueTotals(IReadOnlyList<Doc> open, LocalDate on) =>
        (open.Sum(d => d.ils(openBalance(d))), open.Where(d => daysLate(d, on) > 0).Sum(d => d.ils(openBalance(d))));

    static string statusKey(Doc d) =>
        d.isDraft ? "draft" : d.status is "cancelled" or "void" ? "cancelled" : d.status != "issued" ? d.status
        : isOpen(d) ? "open" : PAYABLE_TYPES.Contains(d.type) ? "paid" : "issued";

    /// <summary>The document's status as the lists show it: open documents read "פתוח", red once late.</summary>
    public static StatusLabel statusOf(Doc d) => statusKey(d) switch
    {
        "draft" => new("טיוטה", Tone.plain),
        "open" => new("פתוח", daysLate(d) > 0 ? Tone.crit : Tone.warn),
        "paid" => new("שולם", Tone.good),
        "cancelled" => new("בוטל", Tone.plain),
        _ => new("הופק", Tone.info),
    };

    /// <summary>The periods the documents list filters by; "range" is a range of dates picked elsewhere.</summary>
    public static IReadOnlyList<(string key, string label)> docPeriods() =>
        [("", "כל התקופות"), ("month", "החודש"), ("lastMonth", "החודש הקודם"), ("year", "השנה"), ("lastYear", "השנה הקודמת"), ("range", "טווח תאריכים")];

    /// <summary>The days a period of docPeriods covers; null for all, or for a range not chosen here.</summary>
    public static (LocalDate from, LocalDate to)? docPeriodRange(string key)
    {
        var m = YearMonth.from(today());
        var y = LocalDate.of(m.year, 1, 1);
        return key switch
        {
            "month" => (m.atDay(1), m.atEndOfMonth()),
            "lastMonth" => lastMonthRange(),
            "year" => (y, y.plusYears(1).minusDays(1)),
            "lastYear" => (y.minusYears(1), y.minusDays(1)),
            _ => null,
        };
    }

    /// <summary>The documents that pass every filter set; an empty set or blank value lets all through.</summary>
    public static List<Doc> filterDocs(IEnumerable<Doc> docs, IReadOnlySet<string> types, IReadOnlySet<string> statuses, string query,
        (LocalDate from, LocalDate to)? range, string method, decimal? min, decimal? max) =>
        [.. docs.Where(d => (types.Count == 0 || types.Contains(d.type))
            && (statuses.Count == 0 || statuses.Contains(statusKey(d)))
            && (query.isBlank() || docSearchHit(d, query))
            && (range is not { } r || parseIso(d.issueDate) is { } day && day >= r.from && day <= r.to)
            && (method.Length == 0 || d.paymentMethods.Contains(method))
            && (min is not { } lo || d.shownTotal >= lo) && (max is not { } hi || d.shownTotal <= hi))];

    /// <summary>Several documents credited together: issued tax invoices, not yet credited, of one client and currency.</summary>
    public static bool creditable(IReadOnlyList<Doc> docs) =>
        docs.Count > 0 && docs[0].clientId != null && docs.All(d => d.status == "issued" && d.cancelDocId == null
            && d.type is "tax_invoice" or "tax_receipt" && d.clientId == docs[0].clientId && d.currency == docs[0].currency);

    public static bool canFollow(Doc d) => d.status == "issued" && FOLLOW_TYPES.ContainsKey(d.type);

    /// <summary>A tax invoice for a receipt: an issued receipt of this program with something not yet invoiced.</summary>
    public static bool canInvoiceReceipt(Doc d, string? entityType) =>
        d.type == "receipt" && d.status == "issued" && !d.isMinusReceipt && !d.isImported
        && (d.uninvoiced ?? 0) > 0 && !paturBlocked(entityType, "tax_invoice");

    /// <summary>
    /// A new draft's body from a document: its client, currency, rate, language, title and notes,
    /// with the lines and payments given. basedOn links it to the document it comes from; the
    /// brand goes along while the business still shows that name.
    /// </summary>
    static JObj draftOf(DocDetail f, string type, Business? b, IEnumerable<Line> lines, IEnumerable<Payment> pays, string? basedOn) =>
        JsonText.obj(("type", type), ("clientId", f.doc.clientId), ("currency", f.doc.currency),
            ("currencyRate", f.doc.currencyRate), ("title", f.doc.title), ("notes", f.doc.notes), ("lang", f.doc.lang),
            ("roundAgorot", f.doc.roundAgorot), ("basedOnId", basedOn),
            ("brandId", b?.nameOf(f.doc.brandId) is { hidden: false } ? f.doc.brandId : null),
            ("lines", lines.Select(l => l.toJson()).ToList()), ("payments", pays.Select(p => p.toJson()).ToList()));

    /// <summary>A credit invoice for the whole document.</summary>
    public static JObj creditDraft(DocDetail f, Business? b) => draftOf(f, "credit_invoice", b, f.lines, [], f.doc.id);

    public static JObj duplicateDraft(DocDetail f, Business? b) => draftOf(f, f.doc.type, b, f.lines, f.payments, null);

    /// <summary>A document of the given type from this one's lines, such as an invoice from a quote.</summary>
    public static JObj followDraft(DocDetail f, string type, Business? b) => draftOf(f, type, b, f.lines, [], f.doc.id);

    /// <summary>
    /// A tax invoice for what the receipt's payments paid, with VAT inside, up to what the receipt
    /// has not had invoiced yet; with no payments picked, all of that.
    /// </summary>
    public static JObj receiptInvoiceDraft(DocDetail f, IReadOnlyList<Payment> pays)
    {
        var left = f.doc.uninvoiced ?? 0m;
        var amount = pays.Count == 0 ? left : Math.Min(pays.Sum(p => p.amount ?? 0m), left);
        var line = new Line { description = I18n.t("לפי קבלה") + " " + f.doc.shownNumber, grossUnitPrice = amount };
        return draftOf(f, "tax_invoice", null, [line], [], f.doc.id);
    }
}
