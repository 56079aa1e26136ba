// A stand-in for the accounting server that lets the client's code run: expenses as they are saved
// and edited (the amount, date and supplier checked, VAT worked out when none is given, a repeated
// save of one form kept once), and the list of invoices that wait to become expenses. No mail or
// WhatsApp reaches this server and nothing reads a file here, so the list holds the files the client
// sent to be read from outside the form (dropped, handed over, or from the watched folder), each
// unread; saving an expense from an item marks the item saved.
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Expenses
{
    public static void map(WebApplication app)
    {
        app.on("POST", "/api/expenses", create);
        app.on("PUT", "/api/expenses/{id}", update);
        app.on("GET", "/api/expenses/mailbox", r => J.o(("available", false), ("waiting", waiting(r.biz).Count()),
            ("waitingAt", waiting(r.biz).Select(i => J.s(i.group, "receivedAt")).DefaultIfEmpty("").Max(StringComparer.Ordinal)),
            ("waitingSeen", J.s(r.biz.single("mailbox"), "seen"))));
        // The time the mailbox alert was last seen; the other marks are only noted, as before.
        app.on("POST", "/api/alerts/seen", r => { if (r.str("mail") is { Length: > 0 } at) r.biz.single("mailbox")["seen"] = at; else _ = r.user; return null; });
        app.on("GET", "/api/expenses/mail", r => J.o(("mails", J.a(r.biz.col("mail").Where(g => waiting(r.biz).Any(x => x.group == g))))));
        app.on("DELETE", "/api/expenses/mail/{id}", r =>
        {
            var (g, i) = item(r.biz, r["id"]) ?? throw new Fail(404, "not_found", "הפריט כבר לא ברשימה");
            items(g).Remove(i);
            if (items(g).Count == 0) r.biz.col("mail").Remove(g);
            return null;
        });
        app.on("POST", "/api/expenses/read", read);
    }

    /// <summary>What a saved expense must carry: a supplier, an amount above zero and a date.</summary>
    static void check(Req r)
    {
        if (r.str("supplierName").Length == 0) throw new Fail(422, "no_supplier", "חסר שם הספק");
        if (J.dn(r.body, "total") is not > 0) throw new Fail(422, "bad_total", "חסר סכום ההוצאה");
        if (!DateTime.TryParseExact(r.str("date"), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _))
            throw new Fail(422, "bad_date", "חסר תאריך ההוצאה");
    }

    static object? create(Req r)
    {
        var b = r.biz;
        check(r);
        var key = r.str("saveKey");
        if (key.Length > 0 && b.col("expenses").FirstOrDefault(e => J.s(e, "saveKey") == key) is { } again)
            return J.o(("id", J.s(again, "id")), ("expense", again));
        var body = J.copy(r.body);
        body.Remove("mailItem");
        var from = item(b, r.str("mailItem"));
        // The original is the shared file the item came with.
        if (body["original"] is JsonObject o && all(b).FirstOrDefault(x => J.s(x.item, "upload") == J.s(o, "upload")) is { item: { } src })
            body["original"] = J.copy((JsonObject)src["file"]!);
        var e = Store.create(b, "expenses", body);
        if (from is { } f)
        {
            f.item["state"] = "saved";
            f.item["expense"] = J.copy(e);
        }
        return J.o(("id", J.s(e, "id")), ("expense", e));
    }

    /// <summary>The whole form again: what it leaves blank (VAT, the deductible part, the report
    /// month) is worked out anew from what it sends.</summary>
    static object? update(Req r)
    {
        var e = r.biz.find("expenses", r["id"]) ?? throw new Fail(404, "not_found", "ההוצאה לא נמצאה");
        check(r);
        foreach (var k in new[] { "vat", "vatDeductible", "reportMonth" }) e.Remove(k);
        J.merge(e, r.body);
        Store.written(r.biz, "expenses", e);
        return J.o(("expense", e));
    }

    /// <summary>A file to read. Nothing is read here; a whole file sent from outside the form
    /// (all) is kept and waits in the list as one unread item.</summary>
    static object? read(Req r)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(r.str("file")); }
        catch (FormatException) { throw new Fail(400, "bad_file", "הקובץ לא התקבל"); }
        var upload = World.newId();
        if (J.b(r.body, "all"))
        {
            var name = r.str("name");
            var type = Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "application/octet-stream",
            };
            r.biz.blobs["/api/expense-uploads/" + upload + "/file"] = (bytes, type);
            r.biz.col("mail").Add(J.o(("id", World.newId()), ("channel", "share"), ("subject", name), ("from", ""), ("receivedAt", World.now),
                ("items", J.a([J.o(("id", World.newId()), ("state", "waiting"), ("upload", upload), ("pageFrom", 1), ("pageTo", 1),
                    ("file", J.o(("name", name), ("type", type), ("size", bytes.Length), ("pages", 1))))]))));
        }
        return J.o(("unread", true), ("upload", upload), ("pages", 1), ("documents", J.a()));
    }

    static JsonArray items(JsonObject g) => g["items"] as JsonArray ?? (JsonArray)(g["items"] = new JsonArray());

    static IEnumerable<(JsonObject group, JsonObject item)> all(Biz b) =>
        b.col("mail").SelectMany(g => items(g).OfType<JsonObject>().Select(i => (g, i)));

    static IEnumerable<(JsonObject group, JsonObject item)> waiting(Biz b) => all(b).Where(x => J.s(x.item, "state") != "saved");

    static (JsonObject group, JsonObject item)? item(Biz b, string id) =>
        all(b).Where(x => J.s(x.item, "id") == id).Select(x => ((JsonObject, JsonObject)?)x).FirstOrDefault();
}
