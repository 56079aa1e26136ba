// A stand-in for the accounting server that lets the client's code run: income documents. It works
// out each line's net and VAT and the document's totals, numbers each type on its own when a draft
// is issued, makes credit notes, cancels, lists with the client's filters and paging, lists the
// payments received, and draws a small real PDF (Latin text only) of a document, or of a sample
// one in the design the client is trying.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Docs
{
    /// <summary>The document types the client's screens use, with the flags the editor reads.</summary>
    public static readonly JsonObject[] types =
    [
        type("tax_invoice", "חשבונית מס", "חשבונית", tax: true, lines: true, pays: false, sign: 1),
        type("tax_receipt", "חשבונית מס - קבלה", "חשבונית קבלה", tax: true, lines: true, pays: true, sign: 1),
        type("receipt", "קבלה", "קבלה", tax: false, lines: false, pays: true, sign: 0),
        type("credit_invoice", "חשבונית זיכוי", "זיכוי", tax: true, lines: true, pays: false, sign: -1),
        type("proforma", "חשבון עסקה", "חשבון עסקה", tax: false, lines: true, pays: false, sign: 0),
        type("quote", "הצעת מחיר", "הצעה", tax: false, lines: true, pays: false, sign: 0),
        type("order", "הזמנה", "הזמנה", tax: false, lines: true, pays: false, sign: 0),
    ];

    static readonly JsonObject[] methods =
    [
        J.o(("key", "transfer"), ("name", "העברה בנקאית"), ("needsBank", true)),
        J.o(("key", "cash"), ("name", "מזומן")),
        J.o(("key", "cheque"), ("name", "צ׳ק"), ("needsBank", true), ("needsCheque", true)),
        J.o(("key", "card"), ("name", "כרטיס אשראי"), ("needsCard", true)),
        J.o(("key", "bit"), ("name", "ביט")),
        J.o(("key", "app"), ("name", "אפליקציית תשלום")),
        J.o(("key", "other"), ("name", "אחר")),
    ];

    static JsonObject type(string key, string name, string @short, bool tax, bool lines, bool pays, int sign) =>
        J.o(("key", key), ("name", name), ("short", @short), ("isTaxDoc", tax), ("needsAllocation", tax),
            ("hasLines", lines), ("hasPayments", pays), ("sign", sign));

    public static JsonObject? typeOf(string key) => types.FirstOrDefault(t => J.s(t, "key") == key);

    /// <summary>The fields of a document the client writes; everything else on it is the server's.</summary>
    static readonly string[] written =
        ["type", "clientId", "currency", "currencyRate", "title", "notes", "lang", "roundAgorot", "dueDate",
         "basedOnId", "brandId", "creditReason", "creditRef", "lines", "payments"];

    public static readonly JsonObject notSent = J.o(("status", "failed"), ("message", "אין חיבור לשליחת דוא״ל בשרת הזה"));

    public static void map(WebApplication app)
    {
        app.on("GET", "/api/catalog", catalog);
        app.on("GET", "/api/documents", list);
        app.on("POST", "/api/documents", r => J.o(("id", save(r.biz, newDoc(), r.body, create: true))));
        app.on("GET", "/api/documents/practice", r => J.o(("offer", !r.biz.col("documents").Any(d => J.s(d, "status") != "draft"))));
        app.on("POST", "/api/documents/practice", r => detail(r.biz, practice(r)));
        app.on("POST", "/api/documents/practice/pdf", r => pdf(r.biz, practice(r)));
        app.on("GET", "/api/documents/uninvoiced", r => J.o(("documents", J.a())));   // no delivery-note type is offered
        app.on("POST", "/api/documents/credit", credit);
        app.on("GET", "/api/documents/{id}", r => detail(r.biz, find(r)));
        app.on("PUT", "/api/documents/{id}", r => { var d = draft(r); save(r.biz, d, r.body, create: false); return detail(r.biz, d); });
        app.on("DELETE", "/api/documents/{id}", r => { r.biz.col("documents").Remove(draft(r)); return null; });
        app.on("PUT", "/api/documents/{id}/draft-state", r => { find(r)["draftState"] = J.copy(r.body); return null; });
        app.on("POST", "/api/documents/{id}/issue", issue);
        app.on("POST", "/api/documents/{id}/cancel", r => { var d = issued(r); d["status"] = "cancelled"; d["cancelDocId"] = r.str("creditDocumentId"); return null; });
        app.on("POST", "/api/documents/{id}/void", r => { var d = issued(r); d["status"] = "cancelled"; d["voidReason"] = r.str("reason"); return null; });
        foreach (var kind in new[] { "pdf", "preview-pdf", "view-pdf" })
            app.on("POST", "/api/documents/{id}/" + kind, r => pdf(r.biz, find(r)));
        app.on("POST", "/api/documents/{id}/send", r => { find(r); throw Store.off("שליחת דוא״ל"); });
        app.on("GET", "/api/payments", payments);
        app.on("GET", "/api/clients/{id}/last-payment", r => J.o(("methodKey",
            paymentRows(r.biz).Where(p => J.s(p.doc, "clientId") == r["id"]).Select(p => J.s(p.row, "methodKey")).LastOrDefault())));
        app.on("GET", "/api/numbering", r => J.o(("series", J.a(types.Select(t => seriesOut(series(r.biz, J.s(t, "key"))))))));
        app.on("GET", "/api/numbering/next", nextNumber);
        app.on("PUT", "/api/numbering/{type}", setNumbering);
        app.on("POST", "/api/design/sample", r => sample(r.biz, r.body));
    }

    static object? catalog(Req r)
    {
        var b = r.biz;
        var settings = b.single("settings");
        return J.o(("documentTypes", J.a(types)), ("paymentMethods", J.a(methods)), ("vatRate", b.vatRate),
            ("itaConnected", false), ("booksLockedUntil", J.s(settings, "booksLockedUntil")),
            ("vatMonths", (int)(J.dn(settings, "vatMonths") ?? 1)));
    }

    // ── Drafts ──

    public static JsonObject find(Req r) => r.biz.find("documents", r["id"]) ?? throw new Fail(404, "not_found", "המסמך לא נמצא");

    static JsonObject draft(Req r)
    {
        var d = find(r);
        return J.s(d, "status") == "draft" ? d : throw new Fail(409, "not_draft", "המסמך כבר הופק ואי אפשר לשנות אותו");
    }

    static JsonObject issued(Req r)
    {
        var d = find(r);
        return J.s(d, "status") == "issued" ? d : throw new Fail(409, "not_issued", "רק מסמך שהופק אפשר לבטל");
    }

    public static JsonObject newDoc() => J.o(("id", World.newId()), ("status", "draft"), ("createdAt", World.now));

    /// <summary>A practice document: worked out from the body like a draft, and never kept.</summary>
    static JsonObject practice(Req r)
    {
        var d = newDoc();
        var body = J.copy(r.body);
        body.Remove("clientId");
        save(r.biz, d, body, create: false, keep: false);
        return d;
    }

    /// <summary>Writes what the client sent over a draft: the whole body replaces what the client
    /// wrote before, and the server's own fields stay.</summary>
    public static string save(Biz b, JsonObject d, JsonObject body, bool create, bool keep = true)
    {
        var type = J.s(body, "type");
        if (typeOf(type) == null) throw new Fail(400, "bad_type", "סוג המסמך אינו מוכר");
        var clientId = J.s(body, "clientId");
        if (clientId.Length > 0 && b.find("clients", clientId) == null) throw new Fail(404, "client_not_found", "הלקוח לא נמצא");
        var brand = J.s(body, "brandId");
        if (brand.Length > 0 && (b.find("business/names", brand) is not { } n || J.b(n, "hidden")))
            throw new Fail(409, "bad_brand", "השם שנבחר למסמך כבר אינו בשימוש");
        foreach (var k in written) d.Remove(k);
        foreach (var k in written) if (body[k] is { } v) d[k] = v.DeepClone();
        if (body["receiptOf"] is JsonArray receiptOf) d["baseIds"] = receiptOf.DeepClone();   // one receipt for several invoices
        // A draft based on other documents takes their lines when it brings none of its own.
        var bases = J.s(d, "basedOnId") is { Length: > 0 } baseId ? new[] { baseId } : [];
        if (create && bases.Length > 0 && !body.ContainsKey("lines"))
            d["lines"] = J.a(bases.SelectMany(id => J.objs(b.find("documents", id), "lines")));
        if (create && keep) b.col("documents").Add(d);
        return J.s(d, "id");
    }

    /// <summary>A credit draft for issued invoices of one client, with their lines.</summary>
    static object? credit(Req r)
    {
        var b = r.biz;
        var ids = J.strs(r.body, "ids");
        var bases = ids.Select(id => b.find("documents", id)).ToList();
        if (bases.Count == 0 || bases.Any(d => d == null || J.s(d, "status") != "issued" || J.s(d, "type") is not ("tax_invoice" or "tax_receipt")))
            throw new Fail(409, "not_creditable", "חשבונית זיכוי נעשית רק לחשבונית מס שהופקה");
        if (bases.Select(d => J.s(d, "clientId")).Distinct().Count() > 1)
            throw new Fail(409, "not_creditable", "כל המסמכים שמזכים צריכים להיות של אותו לקוח");
        var first = bases[0]!;
        var d = newDoc();
        save(b, d, J.o(("type", "credit_invoice"), ("clientId", J.s(first, "clientId")), ("currency", J.s(first, "currency")),
            ("currencyRate", first["currencyRate"]), ("lang", J.s(first, "lang")), ("basedOnId", J.s(first, "id")),
            ("lines", J.a(bases.SelectMany(x => J.objs(x, "lines"))))), create: true);
        d["baseIds"] = J.node(ids);
        return J.o(("id", J.s(d, "id")));
    }

    // ── Issuing ──

    static object? issue(Req r)
    {
        var b = r.biz;
        var d = draft(r);
        var type = J.s(d, "type");
        var t = typeOf(type)!;
        var (_, lines, pays) = work(b, d);
        if (J.b(t, "hasLines") && lines.Count == 0) throw new Fail(400, "no_lines", "אין שורות במסמך");
        if (J.b(t, "hasPayments") && pays.Count == 0) throw new Fail(400, "no_payments", "אין תשלומים במסמך");
        if (J.s(d, "clientId").Length == 0) throw new Fail(400, "no_client", "לפני ההפקה בוחרים לקוח");
        // A business never set up (a new account's starter business) gives its details first.
        if (J.b(b.info, "detailsPending")) throw new Fail(409, "business_confirm", "לפני המסמך הראשון ממלאים את פרטי העסק");
        var date = r.str("issueDate") is { Length: > 0 } x ? x : World.today;
        var original = issueDraft(b, d, date, J.b(r.body, "cancelOriginal"));
        return J.o(("document", work(b, d).doc), ("email", J.b(r.body, "sendEmail") ? notSent : null), ("original", original));
    }

    /// <summary>Gives the draft the next number of its type's series and freezes what it says of its
    /// client. A credit note asked to cancel what it credits does so, and says so.</summary>
    public static JsonObject? issueDraft(Biz b, JsonObject d, string date, bool cancelOriginal)
    {
        var s = series(b, J.s(d, "type"));
        var n = (long)J.d(s, "nextNumber");
        d["number"] = n;
        d["numberText"] = numberText(s, n);
        d["status"] = "issued";
        d["issueDate"] = date;
        d["issuedOn"] = date;
        d["issuedAt"] = World.now;
        d["clientSnapshot"] = snapshot(b.find("clients", J.s(d, "clientId")));
        s["nextNumber"] = n + 1;
        s["issuedCount"] = (long)J.d(s, "issuedCount") + 1;
        s["lastNumberText"] = J.s(d, "numberText");
        if (J.s(d, "type") != "credit_invoice" || !cancelOriginal) return null;
        foreach (var o in baseDocs(b, d).Where(o => J.s(o, "status") == "issued"))
        {
            o["status"] = "cancelled";
            o["cancelDocId"] = J.s(d, "id");
        }
        return J.o(("cancelled", true), ("message", ""));
    }

    static IEnumerable<JsonObject> baseDocs(Biz b, JsonObject d) =>
        ((d["baseIds"] as JsonArray)?.Select(x => x?.ToString() ?? "") ?? [J.s(d, "basedOnId")])
        .Select(id => b.find("documents", id)).OfType<JsonObject>();

    static JsonObject? snapshot(JsonObject? c) => c == null ? null : J.o(("name", J.s(c, "name")), ("kind", J.s(c, "kind")),
        ("taxId", J.s(c, "taxId")), ("email", J.s(c, "email")), ("phone", J.s(c, "phone")), ("contactName", J.s(c, "contactName")),
        ("address", c["address"]), ("paymentTermsDays", c["paymentTermsDays"]), ("currency", J.s(c, "currency")));

    // ── Numbering: one series per type ──

    public static JsonObject series(Biz b, string type)
    {
        var s = b.single("series:" + type);
        if (s.Count == 0) J.merge(s, J.o(("type", type), ("prefix", ""), ("digits", 1), ("resetYearly", false), ("nextNumber", 1L), ("issuedCount", 0L)));
        return s;
    }

    static string numberText(JsonObject s, long n) =>
        J.s(s, "prefix") + n.ToString(CultureInfo.InvariantCulture).PadLeft((int)J.d(s, "digits"), '0');

    static JsonObject seriesOut(JsonObject s) => J.merge(J.copy(s), J.o(("typeName", J.s(typeOf(J.s(s, "type")), "name")),
        ("locked", J.d(s, "issuedCount") > 0)));

    static object? setNumbering(Req r)
    {
        if (typeOf(r["type"]) == null) throw new Fail(404, "not_found", "סוג המסמך אינו מוכר");
        var s = series(r.biz, r["type"]);
        if (r.body["nextNumber"] != null && J.d(s, "issuedCount") > 0 && J.d(r.body, "nextNumber") != J.d(s, "nextNumber"))
            throw new Fail(409, "numbering_locked", "אחרי שהופק מסמך מהסוג הזה אי אפשר לשנות את המספר הבא");
        foreach (var k in new[] { "prefix", "digits", "resetYearly", "nextNumber" })
            if (r.body[k] is { } v) s[k] = v.DeepClone();
        return J.o(("series", seriesOut(s)));
    }

    static object? nextNumber(Req r)
    {
        var b = r.biz;
        if (typeOf(r.q("type")) == null) throw new Fail(404, "not_found", "סוג המסמך אינו מוכר");
        var s = series(b, r.q("type"));
        var n = (long)J.d(s, "nextNumber");
        var d = b.find("documents", r.q("draft"));
        var first = J.d(s, "issuedCount") == 0;
        var limits = d == null ? J.o(("booksLockedUntil", locked(b))) : dates(b, d);
        return J.merge(J.o(("numberText", numberText(s, n)), ("nextNumber", n), ("first", first), ("canSet", first)), limits);
    }

    static string? locked(Biz b) => J.s(b.single("settings"), "booksLockedUntil") is { Length: > 0 } l ? l : null;

    /// <summary>The earliest date a draft may take: after the last issued document of its type, not
    /// before what a credit note credits, and past locked books.</summary>
    static JsonObject dates(Biz b, JsonObject d)
    {
        var last = b.col("documents").Where(o => J.s(o, "type") == J.s(d, "type") && J.s(o, "status") != "draft")
            .Select(o => J.s(o, "issueDate")).DefaultIfEmpty("").Max(StringComparer.Ordinal)!;
        var creditBase = J.s(d, "type") == "credit_invoice"
            ? baseDocs(b, d).Select(o => J.s(o, "issueDate")).DefaultIfEmpty("").Max(StringComparer.Ordinal)! : "";
        var lockedUntil = locked(b);
        var afterLock = lockedUntil == null ? "" : DateTime.Parse(lockedUntil, CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd");
        var min = new[] { last, creditBase, afterLock }.Max(StringComparer.Ordinal)!;
        return J.o(("minIssueDate", min.Length > 0 ? min : null), ("creditBaseDate", creditBase.Length > 0 ? creditBase : null),
            ("booksLockedUntil", lockedUntil), ("canIssueEarlier", false));
    }

    // ── Working a document out ──

    /// <summary>The document as the client reads it, with its lines and payments: each line's net and
    /// VAT (VAT only on "standard" lines), the subtotal, line discounts, VAT, total, what was paid and
    /// what is still open.</summary>
    public static (JsonObject doc, JsonArray lines, JsonArray pays) work(Biz b, JsonObject d)
    {
        var type = J.s(d, "type");
        var t = typeOf(type)!;
        var status = J.s(d, "status");
        decimal rate = b.vatRate, subtotal = 0, discount = 0, vat = 0, paid = 0;
        var lines = new JsonArray();
        foreach (var l in J.b(t, "hasLines") ? J.objs(d, "lines") : [])
        {
            var kind = J.s(l, "vatKind") is { Length: > 0 } k ? k : "standard";
            var lineRate = kind == "standard" ? rate : 0m;
            var q = J.dn(l, "quantity") ?? 1m;
            var price = J.d(l, "unitPrice");
            var full = q * price;
            var after = full * (1 - J.d(l, "discountPct") / 100);
            var gross = J.b(l, "priceIncludesVat");
            // A price that includes VAT is split so that net and VAT add up to the amount asked for.
            var net = gross ? J.r2(J.r2(after) / (1 + lineRate)) : J.r2(after);
            var lineVat = gross ? J.r2(after) - net : J.r2(net * lineRate);
            var off = gross ? J.r2((full - after) / (1 + lineRate)) : J.r2(full) - net;
            subtotal += net; discount += off; vat += lineVat;
            lines.Add(J.o(("description", J.s(l, "description")), ("quantity", q),
                ("unitPrice", gross ? Math.Round(price / (1 + lineRate), 4, MidpointRounding.AwayFromZero) : price),
                ("grossUnitPrice", gross ? price : null), ("discountPct", J.d(l, "discountPct")), ("vatKind", kind),
                ("unit", J.s(l, "unit")), ("catalogKey", J.s(l, "catalogKey")), ("net", net), ("vat", lineVat),
                ("vatRate", lineRate), ("lineNo", lines.Count + 1)));
        }
        var pays = new JsonArray();
        foreach (var p in J.b(t, "hasPayments") ? J.objs(d, "payments") : [])
        {
            var m = methods.FirstOrDefault(x => J.s(x, "key") == J.s(p, "methodKey"));
            paid += J.d(p, "amount");
            pays.Add(J.merge(J.copy(p), J.o(("methodName", J.s(m, "name")), ("amount", J.d(p, "amount")), ("lineNo", pays.Count + 1))));
        }
        var total = subtotal + vat;
        var rounding = 0m;
        if (J.b(d, "roundAgorot")) { rounding = Math.Round(total, MidpointRounding.AwayFromZero) - total; total += rounding; }
        // What an issued invoice still waits for: its total less what was paid on it, credited
        // against it, or received for it in a receipt based on it.
        decimal covered() => b.col("documents").Where(o => J.s(o, "status") == "issued" && covers(b, o, J.s(d, "id")))
            .Sum(o => J.s(o, "type") == "receipt" ? paidOf(o) : J.d(work(b, o).doc, "total"));
        var owes = status == "issued" && type is "tax_invoice" or "tax_receipt" or "proforma";
        var open = owes ? Math.Max(0, total - paid - covered()) : 0m;
        var currency = J.s(d, "currency") is { Length: > 0 } c ? c : "ILS";
        var fx = J.dn(d, "currencyRate") is { } f && f > 0 ? f : 1m;
        var client = b.find("clients", J.s(d, "clientId"));
        var clientName = status == "draft" ? J.s(client, "name") : J.s(d["clientSnapshot"] as JsonObject, "name");
        JsonArray refs(IEnumerable<JsonObject> docs) => J.a(docs.Select(o => J.o(("id", J.s(o, "id")), ("type", J.s(o, "type")),
            ("typeName", J.s(typeOf(J.s(o, "type")), "name")), ("number", J.s(o, "numberText")), ("date", J.s(o, "issueDate")))));
        var bases = baseDocs(b, d).ToList();
        var doc = J.o(("id", J.s(d, "id")), ("type", type), ("typeName", J.s(t, "name")), ("status", status),
            ("number", d["number"]), ("numberText", d["numberText"]), ("issueDate", d["issueDate"]), ("dueDate", d["dueDate"]),
            ("clientId", J.s(d, "clientId") is { Length: > 0 } ci ? ci : null), ("clientName", clientName),
            ("currency", currency), ("currencyRate", fx), ("vatRate", rate),
            ("subtotal", subtotal), ("discountTotal", discount), ("vatTotal", vat), ("total", total), ("paidTotal", paid),
            ("openAmount", open), ("roundAgorot", J.b(d, "roundAgorot")), ("rounding", rounding),
            ("title", J.s(d, "title")), ("notes", J.s(d, "notes")), ("lang", J.s(d, "lang") is { Length: > 0 } lg ? lg : "he"),
            ("basedOnId", d["basedOnId"]), ("cancelDocId", d["cancelDocId"]), ("voidReason", d["voidReason"]),
            ("cancels", d["cancels"]), ("cancelledBy", d["cancelledBy"]),
            ("issuedOn", d["issuedOn"]), ("issuedAt", J.s(d, "issuedAt")), ("createdAt", J.s(d, "createdAt")),
            ("creditReason", J.s(d, "creditReason")), ("creditRef", d["creditRef"]),
            ("creditOf", type == "credit_invoice" ? refs(bases) : null), ("receiptOf", type == "receipt" ? refs(bases) : null),
            ("paymentMethods", pays.Select(p => J.s(p as JsonObject, "methodKey")).Distinct().ToList()),
            ("items", lines.Select(l => J.s(l as JsonObject, "description")).ToList()),
            ("brandId", J.s(d, "brandId")), ("brandName", J.s(b.find("business/names", J.s(d, "brandId")), "name")),
            ("totalIls", currency == "ILS" ? null : J.r2(total * fx)), ("vatTotalIls", currency == "ILS" ? null : J.r2(vat * fx)));
        return (doc, lines, pays);
    }

    static bool covers(Biz b, JsonObject o, string id) => J.s(o, "type") is "credit_invoice" or "receipt"
        && baseDocs(b, o).Any(x => J.s(x, "id") == id);

    static decimal paidOf(JsonObject o) => J.objs(o, "payments").Sum(p => J.d(p, "amount"));

    static JsonObject detail(Biz b, JsonObject d)
    {
        var (doc, lines, pays) = work(b, d);
        var draft = J.s(d, "status") == "draft";
        return J.merge(J.o(("document", doc), ("lines", lines), ("payments", pays), ("deliveries", J.a()),
            ("opens", J.o(("page", 0), ("pdf", 0))), ("draftState", d["draftState"]), ("related", J.a()),
            ("clientSnapshot", draft ? snapshot(b.find("clients", J.s(d, "clientId"))) : d["clientSnapshot"])),
            draft ? dates(b, d) : new JsonObject());
    }

    // ── Lists ──

    static object? list(Req r)
    {
        var b = r.biz;
        IEnumerable<JsonObject> all = b.col("documents").OrderByDescending(d => long.Parse(J.s(d, "id"), CultureInfo.InvariantCulture));
        if (r.q("clientId") is { Length: > 0 } client) all = all.Where(d => J.s(d, "clientId") == client);
        if (long.TryParse(r.q("before"), out var before)) all = all.Where(d => long.Parse(J.s(d, "id"), CultureInfo.InvariantCulture) < before);
        var shown = all.Select(d => work(b, d).doc);
        if (r.q("q") is { Length: > 0 } q)
            shown = shown.Where(d => new[] { J.s(d, "numberText"), J.s(d, "clientName"), J.s(d, "title"), J.s(d, "notes") }
                .Concat((d["items"] as JsonArray ?? []).Select(i => i?.ToString() ?? ""))
                .Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase)));
        var limit = int.TryParse(r.q("limit"), out var l) && l > 0 ? l : 500;
        var page = shown.Take(limit + 1).ToList();
        var more = page.Count > limit;
        if (more) page.RemoveAt(limit);
        return J.o(("documents", J.a(page)), ("more", more), ("next", more ? J.s(page[^1], "id") : ""));
    }

    /// <summary>Every payment received on an issued document, newest first.</summary>
    static List<(JsonObject doc, JsonObject row)> paymentRows(Biz b) =>
        b.col("documents").Where(d => J.s(d, "status") == "issued").SelectMany(d =>
        {
            var (doc, _, pays) = work(b, d);
            return pays.OfType<JsonObject>().Select(p => (doc: d, row: J.merge(J.o(("documentId", J.s(doc, "id")), ("typeName", J.s(doc, "typeName")),
                ("number", J.s(doc, "numberText")), ("clientName", J.s(doc, "clientName")), ("currency", J.s(doc, "currency")),
                ("amountIls", J.r2(J.d(p, "amount") * J.d(doc, "currencyRate")))), p)));
        }).OrderBy(x => J.s(x.row, "paidDate"), StringComparer.Ordinal).ToList();

    static object? payments(Req r)
    {
        var rows = paymentRows(r.biz).Select(x => x.row).Reverse().ToList();
        var top = rows.GroupBy(p => J.s(p, "methodKey")).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
        return J.o(("payments", J.a(rows)), ("total", rows.Sum(p => J.d(p, "amountIls"))), ("topMethod", top));
    }

    /// <summary>What a client still owes on issued documents.</summary>
    public static decimal openTotal(Biz b, string clientId) =>
        b.col("documents").Where(d => J.s(d, "clientId") == clientId && J.s(d, "status") == "issued").Sum(d => J.d(work(b, d).doc, "openAmount"));

    // ── The PDF ──

    /// <summary>A one-page PDF of the document: its type, number, date, lines and totals, in Latin
    /// letters with the built-in Helvetica font (Hebrew text is left out).</summary>
    public static Blob pdf(Biz b, JsonObject d)
    {
        var doc = work(b, d).doc;
        var name = $"{J.s(doc, "type")}-{(J.s(doc, "numberText") is { Length: > 0 } x ? x : J.s(doc, "id"))}.pdf";
        return new Blob(Pdf.page(pdfText(b, d)), "application/pdf", name);
    }

    static List<string> pdfText(Biz b, JsonObject d)
    {
        var (doc, lines, _) = work(b, d);
        string m(string k) => J.d(doc, k).ToString("0.00", CultureInfo.InvariantCulture);
        var text = new List<string>
        {
            $"{J.s(doc, "type")} {(J.s(doc, "numberText") is { Length: > 0 } n ? n : "draft")}",
            $"Business tax id: {J.s(b.info, "taxId")}",
            $"Date: {J.s(doc, "issueDate")}",
            $"Client tax id: {J.s(b.find("clients", J.s(doc, "clientId")), "taxId")}",
            "",
        };
        foreach (var l in lines.OfType<JsonObject>())
            text.Add($"{J.s(l, "lineNo")}. {J.s(l, "quantity")} x {J.s(l, "unitPrice")} = {J.d(l, "net"):0.00}");
        text.AddRange(["", $"Subtotal: {m("subtotal")}", $"VAT: {m("vatTotal")}", $"Total: {m("total")} {J.s(doc, "currency")}",
            $"Paid: {m("paidTotal")}", $"Open: {m("openAmount")}"]);
        return text;
    }

    /// <summary>The design preview: a sample invoice of one line, drawn as a document is, under a band
    /// in the design's colour, the business's name and the slogan, and with the bank details when
    /// the design shows them. Nothing is kept.</summary>
    static Blob sample(Biz b, JsonObject design)
    {
        var d = newDoc();
        save(b, d, J.o(("type", "tax_invoice"), ("lines", J.a([J.o(("description", "Sample"), ("quantity", 1), ("unitPrice", 100))]))),
            create: false, keep: false);
        var bank = design["bankParts"] as JsonObject;
        var lines = new List<string> { J.s(b.info, "nameEn") is { Length: > 0 } en ? en : b.name,
            J.s(design, "sloganEn") is { Length: > 0 } s ? s : J.s(design, "slogan"), "" };
        lines.AddRange(pdfText(b, d));
        if (J.b(design, "showBank"))
            lines.AddRange(["", $"Bank: {J.s(bank, "code")} Branch: {J.s(bank, "branch")} Account: {J.s(bank, "account")}",
                $"IBAN: {J.s(bank, "iban")}", J.s(design, "bankDetails")]);
        return new Blob(Pdf.page(lines, J.s(design, "accent")), "application/pdf", "sample.pdf");
    }
}

/// <summary>The smallest PDF writer that a real renderer opens: one A4 page of text lines.</summary>
public static class Pdf
{
    /// <summary>With an <paramref name="accent"/> of "#rrggbb", a band of that colour runs across the top.</summary>
    public static byte[] page(IEnumerable<string> lines, string accent = "")
    {
        var content = new StringBuilder();
        if (accent.Length == 7 && int.TryParse(accent[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            content.Append(string.Join(" ", new[] { 16, 8, 0 }.Select(s => ((rgb >> s & 255) / 255m).ToString("0.###", CultureInfo.InvariantCulture))))
                .Append(" rg 0 812 595 30 re f 0 g\n");
        content.Append("BT /F1 12 Tf 50 790 Td 18 TL\n");
        foreach (var l in lines)
        {
            var ascii = new string(l.Where(c => c >= ' ' && c < 127).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            content.Append('(').Append(ascii).Append(") Tj T*\n");
        }
        content.Append("ET");
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
