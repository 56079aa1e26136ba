// A stand-in for the accounting server that lets the client's code run: the tax authority's uniform
// format ("מבנה אחיד", version 1.31) for a period, built from what was entered: issued documents
// with their lines and payments (C100, D110, D120) and expenses as journal lines on their accounts
// (B100, B110), between the opening and closing records (A100, Z900), with INI.TXT beside it, both
// in one ZIP. Fixed-width records in ISO-8859-8, as the format asks. Sending it on is not done
// here (see Store.cs).
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class OpenFormat
{
    public static void map(WebApplication app) => app.on("POST", "/api/export/openformat", export);

    const string constant = "&OF1.31&";
    static readonly CultureInfo inv = CultureInfo.InvariantCulture;

    /// <summary>The format's code for each document type the client issues; quotes have none.</summary>
    static readonly Dictionary<string, int> codes = new()
    {
        ["order"] = 100, ["proforma"] = 300, ["tax_invoice"] = 305, ["tax_receipt"] = 320, ["credit_invoice"] = 330, ["receipt"] = 400,
    };

    /// <summary>How each payment method is written: 1 cash, 2 cheque, 3 card, 4 transfer, 9 other.</summary>
    static int method(string key) => key switch { "cash" => 1, "cheque" => 2, "card" => 3, "transfer" or "bank_transfer" => 4, _ => 9 };

    static readonly Dictionary<string, string> names = new()
    {
        ["A100"] = "רשומת פתיחה", ["B100"] = "תנועות בהנהלת חשבונות", ["B110"] = "חשבונות בהנהלת חשבונות", ["C100"] = "כותרות מסמכים",
        ["D110"] = "פרטי מסמכים", ["D120"] = "פרטי קבלות", ["Z900"] = "רשומת סגירה",
    };

    // ── Fields: text padded with spaces (gershayim and geresh written as quotes, which the code page
    // holds), numbers with zeros, amounts signed with two decimals. ──

    static string x(string? s, int n) => new string((s ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('״', '"').Replace('׳', '\'').Take(n).ToArray()).PadRight(n);
    static string n(long v, int w) => Math.Abs(v).ToString(inv).PadLeft(w, '0')[^w..];
    static string digits(string? s, int w) => n(long.TryParse(new string((s ?? "").Where(char.IsAsciiDigit).TakeLast(w).ToArray()), out var v) ? v : 0, w);
    static string amount(decimal d, int w = 15, int places = 2) =>
        (d < 0 ? "-" : "+") + n((long)Math.Round(Math.Abs(d) * (decimal)Math.Pow(10, places), MidpointRounding.AwayFromZero), w - 1);
    static string date(string? iso) => digits(iso, 8);

    static object? export(Req r)
    {
        var b = r.biz;
        string from = r.str("from"), to = r.str("to");
        if (!DateTime.TryParseExact(from, "yyyy-MM-dd", inv, DateTimeStyles.None, out var start)
            || !DateTime.TryParseExact(to, "yyyy-MM-dd", inv, DateTimeStyles.None, out var end))
            throw new Fail(400, "bad_dates", "חסרים תאריכים לייצוא");
        if (start > end) throw new Fail(400, "bad_dates", "תאריך הסיום לפני תאריך ההתחלה");
        bool within(string d) => string.CompareOrdinal(d, from) >= 0 && string.CompareOrdinal(d, to) <= 0;
        var docs = b.col("documents").Where(d => J.s(d, "status") is "issued" or "cancelled" && codes.ContainsKey(J.s(d, "type")) && within(J.s(d, "issueDate")))
            .OrderBy(d => J.s(d, "issueDate"), StringComparer.Ordinal).ThenBy(d => (long)J.d(d, "number")).ToList();
        var expenses = b.col("expenses").Where(e => within(J.s(e, "date"))).OrderBy(e => J.s(e, "date"), StringComparer.Ordinal).ToList();
        if (docs.Count == 0 && expenses.Count == 0) throw new Fail(422, "empty_period", "אין בתקופה הזאת מסמכים או הוצאות לייצוא");

        var taxId = digits(J.s(b.info, "taxId"), 9);
        var primary = (Random.Shared.NextInt64(100_000_000_000_000, 1_000_000_000_000_000)).ToString(inv);
        var now = DateTime.Now;
        var lines = new List<string>();
        var counts = new Dictionary<string, int>();
        void add(string code, params string[] fields)
        {
            lines.Add(code + n(lines.Count + 1, 9) + taxId + string.Concat(fields));
            counts[code] = counts.GetValueOrDefault(code) + 1;
        }

        add("A100", n(long.Parse(primary, inv), 15), constant, x("", 50));
        var types = new Dictionary<int, (string name, int count, decimal total)>();
        foreach (var d in docs)
        {
            var (doc, docLines, pays) = Docs.work(b, d);
            var code = codes[J.s(d, "type")];
            var number = J.s(doc, "numberText");
            var issued = date(J.s(doc, "issueDate"));
            var c = d["clientSnapshot"] as JsonObject;
            var address = c?["address"] as JsonObject;
            var fx = J.d(doc, "currencyRate");
            var foreign = J.s(doc, "currency") != "ILS";
            decimal ils(string k) => J.r2(J.d(doc, k) * fx);
            add("C100", n(code, 3), x(number, 20), issued, n(0, 4), x(J.s(c, "name"), 50), x(J.s(address, "street"), 50), x("", 10),
                x(J.s(address, "city"), 30), x(J.s(address, "zip"), 8), x("", 30), x(J.s(address, "country"), 2), x(J.s(c, "phone"), 15),
                digits(J.s(c, "taxId"), 9), issued, amount(foreign ? J.d(doc, "total") : 0), x(foreign ? J.s(doc, "currency") : "", 3),
                amount(ils("subtotal") + ils("discountTotal")), amount(ils("discountTotal")), amount(ils("subtotal")), amount(ils("vatTotal")),
                amount(ils("total")), amount(0, 12), x(J.s(d, "clientId"), 15), x("", 10), x(J.s(d, "status") == "cancelled" ? "1" : "", 1),
                issued, x("", 7), x("", 9), n(0, 7), x("", 13));
            foreach (var l in docLines.OfType<JsonObject>())
            {
                var q = J.d(l, "quantity");
                add("D110", n(code, 3), x(number, 20), n((long)J.d(l, "lineNo"), 4), n(0, 3), x("", 20), "1", x(J.s(l, "catalogKey"), 20),
                    x(J.s(l, "description"), 30), x("", 50), x("", 30), x(J.s(l, "unit"), 20), amount(q, 17, 4), amount(J.r2(J.d(l, "unitPrice") * fx)),
                    amount(J.r2((q * J.d(l, "unitPrice") - J.d(l, "net")) * fx)), amount(J.r2(J.d(l, "net") * fx)),
                    n((long)Math.Round(J.d(l, "vatRate") * 10000), 4), x("", 7), issued, n(0, 7), x("", 7), x("", 21));
            }
            foreach (var p in pays.OfType<JsonObject>())
                add("D120", n(code, 3), x(number, 20), n((long)J.d(p, "lineNo"), 4), n(method(J.s(p, "methodKey")), 1),
                    digits(J.s(p, "bankCode"), 10), digits(J.s(p, "branchCode"), 10), digits(J.s(p, "accountNumber"), 15),
                    digits(J.s(p, "chequeNumber"), 10), date(J.s(p, "chequeDue") is { Length: > 0 } due ? due : J.s(p, "paidDate")),
                    amount(J.r2(J.d(p, "amount") * fx)), n(0, 1), x(J.s(p, "cardBrand"), 20), n(0, 1), x("", 7), issued, n(0, 7), x("", 60));
            var (typeName, count, total) = types.GetValueOrDefault(code, (J.s(doc, "typeName"), 0, 0m));
            types[code] = (typeName, count + 1, total + ils("total"));
        }

        // Each expense is one journal entry: its category and the VAT on the debit side, the
        // supplier on the credit side (the other way round for a credit invoice).
        var accounts = new Dictionary<string, (string name, string group, string taxId, decimal debit, decimal credit)>();
        var suppliers = new List<string>();
        var entry = 0;
        foreach (var e in expenses)
        {
            entry++;
            var supplier = J.s(e, "supplierName");
            if (!suppliers.Contains(supplier)) suppliers.Add(supplier);
            var credit = J.s(e, "docKind") == "credit";
            var legs = new List<(string key, string name, string group, string taxId, decimal sum, bool debit)>
            {
                ("E" + J.s(e, "categoryId"), J.s(e, "categoryName") is { Length: > 0 } cn ? cn : "הוצאות", "הוצאות", "", J.d(e, "net"), !credit),
                ("VAT-IN", "מע״מ תשומות", "מע״מ", "", J.d(e, "vat"), !credit),
                ("S" + (suppliers.IndexOf(supplier) + 1), supplier, "ספקים", J.s(e, "supplierTaxId"), J.d(e, "total"), credit),
            };
            var line = 0;
            foreach (var (key, name, group, id, sum, debit) in legs.Where(l => l.sum != 0))
            {
                var contra = debit ? legs[2].key : legs[0].key;
                add("B100", n(entry, 10), n(++line, 5), n(0, 8), x("הוצאה", 15), x(J.s(e, "reference"), 20), n(0, 3), x("", 20), n(0, 3),
                    x(string.Join(" ", new[] { supplier, J.s(e, "description") }.Where(s => s.Length > 0)), 50), date(J.s(e, "date")),
                    date(J.s(e, "date")), x(key, 15), x(contra, 15), debit ? "1" : "2", x("", 3), amount(sum), amount(0), amount(0, 12),
                    x("", 10), x("", 10), x("", 7), date(J.s(e, "createdAt")), x("", 9), x("", 25));
                var (_, _, _, sumDebit, sumCredit) = accounts.GetValueOrDefault(key);
                accounts[key] = (name, group, id, sumDebit + (debit ? sum : 0), sumCredit + (debit ? 0 : sum));
            }
        }
        foreach (var (key, a) in accounts)
            add("B110", x(key, 15), x(a.name, 50), x(a.group, 15), x(a.group, 30), x("", 50), x("", 10), x("", 30), x("", 8), x("", 30),
                x("", 2), x("", 15), amount(0), amount(a.debit), amount(a.credit), n(0, 4), digits(a.taxId, 9), x("", 7), amount(0), x("", 3), x("", 16));
        add("Z900", n(long.Parse(primary, inv), 15), constant, n(lines.Count + 1, 15), x("", 50));

        var dir = $"OPENFRMT/{taxId[..8]}.{start:yy}/{now:MMddHHmm}";
        var address2 = b.info["address"] as JsonObject;
        var businessName = b.name;
        var ini = new List<string>
        {
            "A000" + x("", 5) + n(lines.Count, 15) + taxId + primary + constant + n(0, 8) + x("Norvirex", 20) + x("1.0", 20) + n(0, 9)
                + x("Norvirex", 20) + "2" + x(dir, 50) + (expenses.Count > 0 ? "2" : "0") + "0" + n(0, 9) + n(0, 9) + x("", 10)
                + x(businessName, 50) + x(J.s(address2, "street"), 50) + x("", 10) + x(J.s(address2, "city"), 30) + x(J.s(address2, "zip"), 8)
                + n(start.Year, 4) + date(from) + date(to) + now.ToString("yyyyMMddHHmm", inv) + "0" + "1" + x("zip", 20) + "ILS" + "0" + x("", 46),
        };
        ini.AddRange(counts.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + n(c.Value, 15)));

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var hebrew = Encoding.GetEncoding("iso-8859-8");
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in new[] { ("INI.TXT", ini), ("BKMVDATA.TXT", lines) })
            {
                using var s = archive.CreateEntry(dir + "/" + name).Open();
                s.Write(hebrew.GetBytes(string.Concat(text.Select(l => l + "\r\n"))));
            }

        return J.o(("dir", dir), ("primaryId", primary), ("from", from), ("to", to), ("createdAt", World.now), ("businessName", businessName),
            ("taxId", taxId), ("software", J.o(("name", "Norvirex"), ("version", "1.0"), ("regNumber", 0))),
            ("records", J.a(counts.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => J.o(("code", c.Key), ("name", names[c.Key]), ("count", c.Value))))),
            ("total", lines.Count),
            ("documentTypes", J.a(types.OrderBy(t => t.Key).Select(t => J.o(("code", t.Key), ("name", t.Value.name), ("count", t.Value.count), ("total", t.Value.total))))),
            ("voided", docs.Count(d => J.s(d, "status") == "cancelled")),
            ("warnings", J.s(b.info, "taxId").Length == 0 ? new[] { "לעסק אין מספר עוסק, ולכן הקבצים לא יתקבלו ברשות המיסים" } : Array.Empty<string>()),
            ("fileName", $"OPENFRMT-{taxId}-{from}-{to}.zip"), ("zip", Convert.ToBase64String(zip.ToArray())));
    }
}
