// A stand-in for the accounting server that lets the client's code run: the reports. It sums what
// was entered (issued documents, expenses, payments received) for a period: the VAT report, the
// year's closing figures, and the report files (PDF through the small writer in Docs.cs, CSV, or a
// plain xlsx sheet) of income, expenses, profit and loss, advance tax, the receipts and payments
// book, numbering continuity and VAT. Mail does not go out from here, and no 6111 file is made.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Reports
{
    public static void map(WebApplication app)
    {
        app.on("GET", "/api/reports/vat", r => vat(r.biz, r.q("period"), r.q("period") is { Length: 7 } p
            ? DateTime.ParseExact(p, "yyyy-MM", CultureInfo.InvariantCulture).AddMonths(Math.Max(1, int.TryParse(r.q("months"), out var m) ? m : 1) - 1).ToString("yyyy-MM") : ""));
        app.on("POST", "/api/reports/file/{kind}", file);
        app.on("GET", "/api/year-end", yearEnd);
        app.on("PUT", "/api/year-end/settings", r => { J.merge(r.biz.single("year-end"), J.o(("branch", r.str("branch")), ("kind", r.body["kind"]))); return null; });
    }

    static readonly CultureInfo inv = CultureInfo.InvariantCulture;
    static string money(decimal d) => d.ToString("0.00", inv);

    /// <summary>"2025-03" is the month's first day as a start and its last as an end; a date stays.</summary>
    static string start(string d) => d.Length == 7 ? d + "-01" : d;
    static string end(string d) => d.Length == 7 ? d + "-31" : d;
    static bool within(string date, string from, string to) =>
        string.CompareOrdinal(date, start(from)) >= 0 && string.CompareOrdinal(date, end(to)) <= 0;

    /// <summary>Issued (or since cancelled) documents of the period, worked out, with the sign of their type.</summary>
    static List<(JsonObject doc, JsonArray lines, JsonArray pays, int sign)> docs(Biz b, string from, string to) =>
        b.col("documents").Where(d => J.s(d, "status") is "issued" or "cancelled" && within(J.s(d, "issueDate"), from, to))
            .Select(d => Docs.work(b, d)).Select(w => (w.doc, w.lines, w.pays,
                sign: (int)J.d(Docs.typeOf(J.s(w.doc, "type")), "sign")))
            .OrderBy(w => J.s(w.doc, "issueDate"), StringComparer.Ordinal).ToList();

    static bool isTax(JsonObject doc) => J.b(Docs.typeOf(J.s(doc, "type")), "isTaxDoc");
    static decimal ils(JsonObject doc, decimal v) => J.r2(v * J.d(doc, "currencyRate"));

    static List<JsonObject> expenses(Biz b, string from, string to, bool byMonth = false) =>
        b.col("expenses").Where(e => byMonth ? string.CompareOrdinal(J.s(e, "reportMonth"), from) >= 0 && string.CompareOrdinal(J.s(e, "reportMonth"), to) <= 0
            : within(J.s(e, "date"), from, to)).OrderBy(e => J.s(e, "date"), StringComparer.Ordinal).ToList();

    /// <summary>The net income of the period: tax documents, credit notes taken off.</summary>
    static decimal income(Biz b, string from, string to) =>
        docs(b, from, to).Where(w => isTax(w.doc)).Sum(w => w.sign * ils(w.doc, J.d(w.doc, "subtotal")));

    // ── VAT ──

    /// <summary>Sales: each tax document's lines, taxable where VAT was charged, exempt where not.
    /// Inputs: the expenses reported in those months and the VAT claimed on them.</summary>
    static JsonObject vat(Biz b, string from, string to)
    {
        decimal taxable = 0, vat = 0, exempt = 0;
        var sales = docs(b, from, to).Where(w => isTax(w.doc)).ToList();
        foreach (var w in sales)
            foreach (var l in w.lines.OfType<JsonObject>())
            {
                var net = w.sign * ils(w.doc, J.d(l, "net"));
                if (J.d(l, "vatRate") > 0) { taxable += net; vat += w.sign * ils(w.doc, J.d(l, "vat")); } else exempt += net;
            }
        var inputs = expenses(b, from, to, byMonth: true);
        var claimed = inputs.Sum(e => J.d(e, "vatClaimed"));
        return J.o(("from", from), ("to", to),
            ("sales", J.o(("taxable", taxable), ("vat", vat), ("exempt", exempt), ("count", sales.Count))),
            ("inputs", J.o(("net", inputs.Sum(e => J.d(e, "net"))), ("assetsVat", 0m), ("otherVat", claimed), ("count", inputs.Count),
                ("unclaimedVat", inputs.Sum(e => J.d(e, "vat")) - claimed), ("unallocated", 0), ("invalidAllocation", 0))),
            ("due", vat - claimed), ("pending", 0));
    }

    // ── Report files ──

    /// <summary>One table of a report: its heading, the columns (Hebrew|English: the PDF writer has
    /// Latin letters only) and the rows.</summary>
    sealed record Table(string title, string[] cols, List<string[]> rows);

    static object? file(Req r)
    {
        var b = r.biz;
        string from = r.str("from"), to = r.str("to"), kind = r["kind"], by = r.str("by");
        if (from.Length == 0 || to.Length == 0) throw new Fail(400, "bad_dates", "חסרים תאריכים לדוח");
        if (string.CompareOrdinal(start(from), start(to)) > 0) throw new Fail(400, "bad_dates", "תאריך הסיום לפני תאריך ההתחלה");
        var tables = kind switch
        {
            "income" => incomeReport(b, from, to, (r.body["types"] as JsonArray)?.Select(t => t?.ToString() ?? "").ToHashSet()),
            "expenses" => expenseReport(b, from, to, by),
            "pnl" => pnl(b, from, to, by),
            "advance" => advance(b, from, to),
            "book" => book(b, from, to),
            "continuity" => continuity(b, from, to),
            "vat" => vatReport(b, from, to),
            _ => throw new Fail(404, "not_served", "הדוח הזה אינו זמין בשרת הזה"),
        };
        var format = r.str("format") is { Length: > 0 } f ? f : "pdf";
        var name = $"{kind}-{from}-{to}.{format}";
        // No mail goes out from here: every address asked for is reported as not reached.
        if (r.body["emails"] is JsonArray em && em.Count > 0) r.http.Response.Headers["X-Report-Failed"] = string.Join(",", em);
        return format switch
        {
            "csv" => new Blob(csv(tables), "text/csv; charset=utf-8", name),
            "xlsx" => new Blob(xlsx(tables), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", name),
            _ => new Blob(Pdf.page(new[] { $"{kind} {from} - {to}", $"Business tax id: {J.s(b.info, "taxId")}" }.Concat(tables.SelectMany(t =>
                new[] { "", t.title.Split('|')[^1], string.Join("  ", t.cols.Select(c => c.Split('|')[^1])) }
                    .Concat(t.rows.Select(row => string.Join("  ", row.Select(c => c.Split('|')[^1]))))))), "application/pdf", name),
        };
    }

    static List<Table> incomeReport(Biz b, string from, string to, HashSet<string>? types)
    {
        var rows = docs(b, from, to).Where(w => types == null || types.Contains(J.s(w.doc, "type"))).ToList();
        var lines = rows.Select(w => new[] { J.s(w.doc, "issueDate"), J.s(w.doc, "typeName"), J.s(w.doc, "numberText"), J.s(w.doc, "clientName"),
            money(w.sign * ils(w.doc, J.d(w.doc, "subtotal"))), money(w.sign * ils(w.doc, J.d(w.doc, "vatTotal"))),
            money((w.sign == 0 ? 1 : w.sign) * ils(w.doc, w.sign == 0 ? J.d(w.doc, "paidTotal") : J.d(w.doc, "total"))) }).ToList();
        lines.Add(["", "", "", "סה״כ", money(rows.Sum(w => w.sign * ils(w.doc, J.d(w.doc, "subtotal")))),
            money(rows.Sum(w => w.sign * ils(w.doc, J.d(w.doc, "vatTotal")))), ""]);
        return [new("דוח הכנסות|Income", ["תאריך|Date", "סוג|Type", "מספר|Number", "לקוח|Client", "לפני מע״מ|Net", "מע״מ|VAT", "סכום|Total"], lines)];
    }

    static Table grouped(List<JsonObject> list, string by) => new(by == "supplier" ? "לפי ספק|By supplier" : "לפי סיווג|By category",
        [by == "supplier" ? "ספק|Supplier" : "סיווג|Category", "מסמכים|Count", "לפני מע״מ|Net", "מע״מ|VAT"],
        list.GroupBy(e => J.s(e, by == "supplier" ? "supplierName" : "categoryName"))
            .Select(g => new[] { g.Key, $"{g.Count()}", money(g.Sum(e => J.d(e, "net"))), money(g.Sum(e => J.d(e, "vat"))) }).ToList());

    static List<Table> expenseReport(Biz b, string from, string to, string by)
    {
        var list = expenses(b, from, to);
        var rows = list.Select(e => new[] { J.s(e, "date"), J.s(e, "supplierName"), J.s(e, "reference"), J.s(e, "categoryName"),
            money(J.d(e, "net")), money(J.d(e, "vat")), money(J.d(e, "total")) }).ToList();
        rows.Add(["", "סה״כ", "", "", money(list.Sum(e => J.d(e, "net"))), money(list.Sum(e => J.d(e, "vat"))), money(list.Sum(e => J.d(e, "total")))]);
        return [new("דוח הוצאות|Expenses", ["תאריך|Date", "ספק|Supplier", "אסמכתא|Reference", "סיווג|Category", "לפני מע״מ|Net", "מע״מ|VAT", "סכום|Total"], rows),
            grouped(list, by)];
    }

    static List<Table> pnl(Biz b, string from, string to, string by)
    {
        var list = expenses(b, from, to);
        var inc = income(b, from, to);
        var spent = list.Sum(e => J.d(e, "net"));
        return [new("רווח והפסד|Profit and loss", ["סעיף|Item", "סכום|Amount"],
                [["הכנסות|Income", money(inc)], ["הוצאות|Expenses", money(spent)], ["רווח|Profit", money(inc - spent)]]), grouped(list, by)];
    }

    static List<Table> advance(Biz b, string from, string to)
    {
        var turnover = income(b, from, to);
        var rate = J.d(b.single("settings"), "advanceTaxRate");
        var due = J.r2(turnover * rate / 100);
        return [new("מקדמות|Advance tax", ["מחזור|Turnover", "שיעור|Rate %", "מקדמה|Advance"], [[money(turnover), money(rate), money(due)]])];
    }

    static List<Table> book(Biz b, string from, string to)
    {
        var got = docs(b, from, to).SelectMany(w => w.pays.OfType<JsonObject>().Select(p => new[] { J.s(p, "paidDate") is { Length: > 0 } d ? d : J.s(w.doc, "issueDate"),
            J.s(w.doc, "numberText"), J.s(w.doc, "clientName"), J.s(p, "methodName"), money(ils(w.doc, J.d(p, "amount"))) })).ToList();
        var paid = expenses(b, from, to).Select(e => new[] { J.s(e, "date"), J.s(e, "reference"), J.s(e, "supplierName"), J.s(e, "categoryName"), money(J.d(e, "total")) }).ToList();
        got.Add(["", "", "סה״כ", "", money(got.Sum(x => decimal.Parse(x[4], inv)))]);
        paid.Add(["", "", "סה״כ", "", money(paid.Sum(x => decimal.Parse(x[4], inv)))]);
        return [new("תקבולים|Receipts", ["תאריך|Date", "מסמך|Document", "לקוח|Client", "אמצעי|Method", "סכום|Amount"], got),
            new("תשלומים|Payments", ["תאריך|Date", "אסמכתא|Reference", "ספק|Supplier", "סיווג|Category", "סכום|Amount"], paid)];
    }

    /// <summary>Each type's numbers issued in the period, and any number missing between the first and the last.</summary>
    static List<Table> continuity(Biz b, string from, string to) =>
        [new("רציפות מספור|Numbering continuity", ["סוג|Type", "מסמכים|Count", "מ-|First", "עד|Last", "חסרים|Missing"],
            docs(b, from, to).GroupBy(w => J.s(w.doc, "type")).Select(g =>
            {
                var n = g.Select(w => (long)J.d(w.doc, "number")).Order().ToList();
                var missing = Enumerable.Range(0, (int)(n[^1] - n[0] + 1)).Select(i => n[0] + i).Except(n);
                return new[] { J.s(g.First().doc, "typeName") + "|" + g.Key, $"{n.Count}", $"{n[0]}", $"{n[^1]}", string.Join(" ", missing) };
            }).ToList())];

    static List<Table> vatReport(Biz b, string from, string to)
    {
        var v = vat(b, from, to);
        JsonObject s = (JsonObject)v["sales"]!, i = (JsonObject)v["inputs"]!;
        return [new("דוח מע״מ|VAT", ["סעיף|Item", "סכום|Amount"],
        [
            ["עסקאות חייבות|Taxable sales", money(J.d(s, "taxable"))], ["מע״מ עסקאות|Sales VAT", money(J.d(s, "vat"))],
            ["עסקאות פטורות|Exempt sales", money(J.d(s, "exempt"))], ["תשומות|Inputs", money(J.d(i, "net"))],
            ["מע״מ תשומות|Input VAT", money(J.d(i, "otherVat"))], ["לתשלום|Due", money(J.d(v, "due"))],
        ])];
    }

    static IEnumerable<string[]> sheet(List<Table> tables) => tables.SelectMany(t =>
        new[] { new[] { t.title.Split('|')[0] is { Length: > 0 } h ? h : t.title }, t.cols.Select(c => c.Split('|')[0]).ToArray() }
            .Concat(t.rows.Select(row => row.Select(c => c.Split('|')[0]).ToArray())).Append([]));

    static byte[] csv(List<Table> tables)
    {
        static string q(string s) => s.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var text = string.Join("\r\n", sheet(tables).Select(row => string.Join(",", row.Select(q))));
        return [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(text)];
    }

    /// <summary>A one-sheet workbook: numbers as numbers, everything else as inline text.</summary>
    static byte[] xlsx(List<Table> tables)
    {
        static string x(string s) => System.Security.SecurityElement.Escape(s);
        var rows = sheet(tables).Select((row, i) => $"<row r=\"{i + 1}\">" + string.Concat(row.Select(c =>
            decimal.TryParse(c, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, inv, out _) && c.Length > 0
                ? $"<c><v>{c}</v></c>" : $"<c t=\"inlineStr\"><is><t>{x(c)}</t></is></c>")) + "</row>");
        const string ns = "http://schemas.openxmlformats.org/", rel = ns + "officeDocument/2006/relationships";
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = $"<Types xmlns=\"{ns}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{ns}spreadsheetml/2006/main\" xmlns:r=\"{rel}\"><sheets><sheet name=\"Report\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{ns}spreadsheetml/2006/main\"><sheetData>{string.Concat(rows)}</sheetData></worksheet>",
        };
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (path, xml) in parts)
                using (var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false)))
                    w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        return ms.ToArray();
    }

    // ── The year's closing figures ──

    /// <summary>The year's income and expenses by what was entered, the expenses by their category's
    /// 6111 section, the part not recognised for tax, and what is still missing.</summary>
    static object? yearEnd(Req r)
    {
        var b = r.biz;
        var dates = b.col("documents").Where(d => J.s(d, "status") != "draft").Select(d => J.s(d, "issueDate"))
            .Concat(b.col("expenses").Select(e => J.s(e, "date"))).Where(d => d.Length >= 4).ToList();
        var years = dates.Select(d => int.Parse(d[..4], inv)).Append(DateTime.Today.Year).Distinct().Order().ToList();
        var year = int.TryParse(r.q("year"), out var y) && y > 0 ? y : years.Last(x => x < DateTime.Today.Year || x == years[0]);
        string from = $"{year}-01-01", to = $"{year}-12-31";
        var patur = J.s(b.info, "entityType") == "osek_patur";
        // A business exempt from VAT counts what it received: its receipts, and any document of a signed type in full.
        var income = patur ? docs(b, from, to).Sum(w => ils(w.doc, w.sign != 0 ? w.sign * J.d(w.doc, "total")
                : J.s(w.doc, "type") == "receipt" ? J.d(w.doc, "paidTotal") : 0))
            : Reports.income(b, from, to);
        var list = expenses(b, from, to);
        var cat = (JsonObject e) => b.find("expense-categories", J.s(e, "categoryId"));
        var spent = list.Sum(e => J.d(e, patur ? "total" : "net"));
        var excess = list.Sum(e => J.r2(J.d(e, patur ? "total" : "net") * (100 - (J.dn(cat(e), "taxShare") ?? 100)) / 100));
        var first = dates.DefaultIfEmpty("").Min(StringComparer.Ordinal)!;
        var settings = b.single("year-end");
        var problems = new List<string>();
        if (J.s(settings, "branch").Length == 0) problems.Add("חסר מספר הענף");
        if (J.d(settings, "kind") == 0) problems.Add("חסר סוג העסק");
        return J.o(("year", year), ("years", J.a(years.Select(x => (JsonNode?)x))), ("patur", patur), ("income", income), ("expenses", spent),
            ("profit", income - spent), ("turnover", income), ("over", income > 300000),
            ("sections", J.a(list.Where(e => J.dn(cat(e), "taxCode") != null).GroupBy(e => (int)J.d(cat(e), "taxCode"))
                .Select(g => J.o(("code", g.Key), ("label", J.s(cat(g.First()), "name")), ("amount", g.Sum(e => J.d(e, patur ? "total" : "net"))))))),
            ("excess", excess), ("taxable", income - spent + excess),
            ("startsAt", first.StartsWith($"{year}-") && first != from ? first : ""),
            ("missing", J.o(("noDocument", list.Count(e => e["original"] == null)), ("noSection", list.Count(e => J.dn(cat(e), "taxCode") == null)))),
            ("branch", J.s(settings, "branch")), ("kind", (int)J.d(settings, "kind")), ("problems", problems),
            ("company", J.s(b.info, "entityType") == "company"), ("balance", false), ("parts", 1), ("asOf", World.today));
    }
}
