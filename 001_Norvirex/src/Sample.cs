/*
 * Builds fixed demo data for a workspace with no issued documents: clients, items, documents,
 * their lines and payments, and expenses. Dates are counted back from G.today(). Documents are
 * written as JSON text from the rows table and parsed into Doc. lines() turns a document id back
 * into its row, and each client's open balance is summed from docs().
 */
namespace Norvirex;

using static DecimalExt;

public static class Sample
{
    public const string URL = "https://norvirex.example/d/sample";

    /// <summary>Demo on for this workspace. A business raises it for itself and lowers it for others.</summary>
    public static bool on(IReadOnlyList<Doc> docs, Business? b)
    {
        // Shows the demo only when it is not turned off and no document has left draft status, so
        // an empty list counts as a demo workspace.
        if (off(b) || docs == null) return false;
        return !docs.Any(d => d.status != "draft");
    }

    public static bool off(Business? b) => b?.sampleOff ?? false;

    /// <summary>
    /// A client with a logo gets logo -1, and any other client gets 0.
    /// </summary>
    static Client client(string id, int number, string name, bool logo = false)
        => new()
        {
            id = id, number = number, name = name, kind = "company",
            taxId = "", email = "", phone = "", contactName = "",
            address = new(), paymentTermsDays = 30, currency = "ILS",
            notes = "", status = "active", openTotal = 0, logo = logo ? -1 : 0,
        };

    static List<Client>? _clients;

    /// <summary>
    /// Built once on first use and then kept, so openTotal reflects the documents at that moment.
    /// </summary>
    public static List<Client> clients => _clients ??= makeClients();

    static List<Client> makeClients()
    {
        var list = new List<Client>
        {
            client("sample-c1", 1, "מאפיית השדה", logo: true),
            client("sample-c2", 2, "טל אנרגיה בע״מ"),
            client("sample-c3", 3, "נועה פרץ"),
            client("sample-c4", 4, "ענבל אופנה בע״מ"),
            client("sample-c5", 5, "גל הנדסה בע״מ"),
        };
        var all = docs();
        // openTotal is the sum of openAmount per client; sample-c3 ends at 708, because its only
        // unpaid tax invoice is 708 and its other documents are paid.
        return list.Select(c => c with
        {
            openTotal = all.Where(d => d.clientId == c.id).Aggregate(0m, (a, d) => a + (d.openAmount ?? 0)),
        }).ToList();
    }

    public static Client? clientOf(string id) => clients.FirstOrDefault(c => c.id == id);

    /// <summary>
    /// A new list is built on every access, and names and descriptions go through I18n.t.
    /// </summary>
    public static List<Item> items =>
    [
        new()
        {
            id = "sample-i1", name = I18n.t("עיצוב קטלוג סתיו"), sku = "",
            description = I18n.t("עיצוב קטלוג לעונה, עד 24 עמודים"), unitPrice = 2500,
        },
        new()
        {
            id = "sample-i2", name = I18n.t("הדפסת עותקים"), sku = "",
            description = I18n.t("לעותק"), unitPrice = 4,
        },
    ];

    static readonly Dictionary<string, string> typeNames = new()
    {
        ["tax_invoice"] = "חשבונית מס",
        ["receipt"] = "קבלה",
        ["quote"] = "הצעת מחיר",
        ["tax_receipt"] = "חשבונית מס - קבלה",
    };

    // client, type, gross, days ago issued, days until due (null = none), paid, lines (desc, qty, unit net)
    sealed record Row(string client, string type, int gross, int ago, int? dueIn, bool paid, (string, int, string)[] lines);

    /// <summary>
    /// Nine fixed rows, then nine paid monthly invoices. Their clients cycle by k % 5 and their
    /// gross is net × 1.18, so 4100 gives 4838. They were issued 30 × (k + 3) + 5 days ago, which
    /// is 95 days for k = 0 and 335 days for k = 8.
    /// </summary>
    static readonly List<Row> rows = new[]
    {
        new Row("sample-c3", "tax_invoice", 708, 2, 30, false, [("ייעוץ שיווקי", 1, "600")]),
        new Row("sample-c1", "tax_invoice", 2140, 6, 24, false, [("צילום מוצרים לאתר", 1, "1813.56")]),
        new Row("sample-c3", "receipt", 1180, 9, null, true, []),
        new Row("sample-c5", "quote", 3776, 14, null, false, [("תכנון מערכת השקיה", 1, "3200")]),
        new Row("sample-c2", "tax_invoice", 4956, 20, 4, false, [("תחזוקה חודשית", 1, "4200")]),
        new Row("sample-c4", "tax_invoice", 3422, 28, -12, false, [("עיצוב קטלוג סתיו", 1, "2500"), ("הדפסת 100 עותקים", 100, "4")]),
        new Row("sample-c5", "tax_receipt", 2360, 33, null, true, [("פגישת ייעוץ", 2, "1000")]),
        new Row("sample-c2", "tax_invoice", 1888, 45, -15, true, [("התקנת ציוד", 1, "1600")]),
        new Row("sample-c4", "tax_invoice", 5900, 60, -30, true, [("עיצוב קטלוג קיץ", 1, "5000")]),
    }
    .Concat(new[] { 4100, 4600, 5300, 4800, 3900, 4400, 5100, 3600, 4200 }.Select((net, k) =>
        new Row(new[] { "sample-c2", "sample-c4", "sample-c3", "sample-c5", "sample-c1" }[k % 5],
            "tax_invoice", (int)Math.Round(net * 1.18, MidpointRounding.ToEven), 30 * (k + 3) + 5, 0, true,
            [("שירותים חודשיים", 1, $"{net}")])))
    .ToList();

    /// <summary>
    /// Gives a JSON null literal or a quoted string.
    /// </summary>
    static string q(string? s) => s == null ? "null" : "\"" + s + "\"";

    /// <summary>
    /// Text that does not parse gives 0.
    /// </summary>
    static decimal dec(string s) => DecimalExt.strict(s) ?? 0;

    public static List<Doc> docs()
    {
        var now = G.today();
        return rows.Select((r, i) =>
        {
            var total = (decimal)r.gross;
            // Subtotal sums quantity × unit net per line and is rounded half-up to 2 places, and
            // VAT is gross minus that, so the second row gives 2140 − 1813.56 = 326.44. A row
            // without lines gets 0 for both.
            var subtotal = r.lines.Length == 0 ? 0 : r.lines.Aggregate(0m, (a, l) => a + dec(l.Item3) * l.Item2).setScale(2, DecimalRounding.halfUp);
            var vat = r.lines.Length == 0 ? 0 : total - subtotal;
            // A negative dueIn gives a past date, which makes the document overdue, and a missing
            // one is written as JSON null.
            var due = r.dueIn == null ? null : now.plusDays(r.dueIn.Value).ToString();
            // Only an unpaid tax invoice is open; it and a quote get paid 0, and any other type
            // counts as paid in full.
            var invoiced = r.type == "tax_invoice" && !r.paid;
            var paid = invoiced || r.type == "quote" ? 0 : total;
            // Numbers run down from 10018 for the first row, while the id suffix is the row index
            // + 1.
            var n = 10018 - i;
            var json = $$"""
            {"id":"sample-d{{i + 1}}","type":"{{r.type}}","typeName":"{{typeNames.GetValueOrDefault(r.type, "")}}","status":"issued",
             "number":{{n}},"numberText":"{{n}}","issueDate":"{{now.minusDays(r.ago)}}","dueDate":{{q(due)}},
             "clientId":"{{r.client}}","clientName":"{{clientName(r.client)}}","currency":"ILS","vatRate":"0.18",
             "subtotal":"{{subtotal.toPlainString()}}","discountTotal":"0","vatTotal":"{{vat.toPlainString()}}",
             "total":"{{(r.type == "receipt" ? "0" : total.toPlainString())}}",
             "paidTotal":"{{paid.toPlainString()}}","openAmount":"{{(invoiced ? total : 0).toPlainString()}}",
             "issuedOn":"{{now.minusDays(r.ago)}}",
             "issuedAt":"{{now.minusDays(r.ago)}}T09:00:00+03:00"}
            """;
            // If parsing fails, an empty object is turned into a Doc.
            return Doc.of(JsonParser.parseObj(json) ?? new JObj());
        }).ToList();
    }

    /// <summary>
    /// These names match the ones given in makeClients, and an unknown id gives an empty string.
    /// </summary>
    static string clientName(string id) => id switch
    {
        "sample-c1" => "מאפיית השדה",
        "sample-c2" => "טל אנרגיה בע״מ",
        "sample-c3" => "נועה פרץ",
        "sample-c4" => "ענבל אופנה בע״מ",
        "sample-c5" => "גל הנדסה בע״מ",
        _ => "",
    };

    public static List<Line> lines(string id)
    {
        // The id must be "sample-d" followed by a row number from 1 to the row count, otherwise
        // there are no lines, so "sample-d6" maps to rows[5].
        if (!id.StartsWith("sample-d")
            || !int.TryParse(id.AsSpan("sample-d".Length), out var k)
            || k < 1 || k > rows.Count) return [];
        return rows[k - 1].lines.Select(l =>
        {
            var price = dec(l.Item3);
            // Each line's net is rounded half-up to 2 places and its VAT is 18% of that, so 100 ×
            // 4 gives a net of 400 and VAT of 72.
            var net = (price * l.Item2).setScale(2, DecimalRounding.halfUp);
            return new Line
            {
                description = l.Item1, quantity = l.Item2, unitPrice = price,
                discountPct = 0, vatKind = "standard",
                net = net, vat = (net * dec("0.18")).setScale(2, DecimalRounding.halfUp),
            };
        }).ToList();
    }

    /// <summary>
    /// Receipts and tax receipts get one bank-transfer payment for the paid total on the issue
    /// date, and other types get none.
    /// </summary>
    public static List<Payment> payments(Doc d) =>
        d.type is "receipt" or "tax_receipt"
            ? [new() { methodKey = "bank_transfer", methodName = "העברה בנקאית", amount = d.paidTotal, paidDate = d.issueDate ?? "" }]
            : [];

    public static List<Expense> expenses()
    {
        var now = G.today();
        return new[]
        {
            ("sample-e1", "חשמל למשרד", 3, "412.30", "62.89", "חשמל", "88412"),
            ("sample-e2", "דפוס הגליל", 6, "590.00", "90.00", "דפוס ופרסום", "3341"),
            ("sample-e3", "תחנת דלק הכרמל", 10, "296.00", "45.15", "רכב", "5120"),
        }.Select(x =>
        {
            var (id, sup, ago, total, vat, cat, refd) = x;
            // Net is total minus VAT, so the first expense gives 412.30 − 62.89 = 349.41.
            var net = dec(total) - dec(vat);
            return Expense.of(JsonParser.parseObj(
                $$"""
                {"id":"{{id}}","date":"{{now.minusDays(ago)}}","supplierName":"{{sup}}","reference":"{{refd}}",
                "categoryName":"{{cat}}","total":"{{total}}","vat":"{{vat}}","vatDeductible":"{{vat}}","net":"{{net.toPlainString()}}",
                "vatClaimed":"{{vat}}"}
                """) ?? new JObj());
        }).ToList();
    }
}
