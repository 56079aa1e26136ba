// A stand-in for the accounting server that lets the client's code run: what the document page
// asks beyond the documents themselves. A link to share an issued document (the link opens the
// document's PDF, with no sign-in), and the cancel of a receipt by a minus receipt: first what it
// would reopen, then the minus receipt itself, issued against the receipt it cancels. No mail goes
// out from here.
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class DocPage
{
    public static void map(WebApplication app)
    {
        app.on("POST", "/api/documents/{id}/share", share);
        app.on("GET", "/d/{token}", opened);
        app.on("GET", "/api/documents/{id}/minus-receipt", r => minusPreview(r.biz, Docs.find(r)));
        app.on("POST", "/api/documents/{id}/minus-receipt", minus);
    }

    // ── Sharing ──

    /// <summary>The document's own link, made once, and a line to send with it.</summary>
    static object? share(Req r)
    {
        var d = Docs.find(r);
        if (J.s(d, "status") is not ("issued" or "cancelled")) throw new Fail(409, "not_issued", "רק מסמך שהופק אפשר לשתף");
        if (J.s(d, "shareToken").Length == 0)
            d["shareToken"] = World.token(12);
        var url = $"{r.http.Request.Scheme}://{r.http.Request.Host}/d/{J.s(d, "shareToken")}";
        var shown = Docs.work(r.biz, d).doc;
        var text = $"{J.s(shown, "typeName")} {J.s(shown, "numberText")} מ{J.s(r.biz.info, "tradeName")}: {url}";
        return J.o(("text", text), ("url", url));
    }

    /// <summary>A shared link, opened by whoever holds it: the document's PDF.</summary>
    static object? opened(Req r)
    {
        foreach (var b in World.businesses.Values)
            if (b.col("documents").FirstOrDefault(d => J.s(d, "shareToken") == r["token"]) is { } d)
                return Docs.pdf(b, d);
        throw new Fail(404, "not_found", "הקישור אינו בתוקף");
    }

    // ── Minus receipts ──

    static string? refusal(JsonObject d, JsonObject shown) =>
        J.s(d, "type") != "receipt" ? "רק קבלה מבטלים בקבלה במינוס"
        : J.s(d, "status") != "issued" ? "הקבלה כבר בוטלה"
        : J.d(shown, "paidTotal") <= 0 ? "קבלה במינוס היא ביטול של קבלה אחרת, ואינה מתבטלת בעצמה."
        : null;

    /// <summary>What cancelling the receipt would do: each invoice it paid, with what would be open on
    /// it again, and where the minus receipt would be sent.</summary>
    static JsonObject minusPreview(Biz b, JsonObject d)
    {
        var shown = Docs.work(b, d).doc;
        if (refusal(d, shown) is { } why) return J.o(("refused", J.o(("message", why))));
        var paid = J.d(shown, "paidTotal");
        var invoices = (shown["receiptOf"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(x => b.find("documents", J.s(x, "id"))).OfType<JsonObject>().Select(o =>
            {
                var inv = Docs.work(b, o).doc;
                return J.o(("id", J.s(inv, "id")), ("typeName", J.s(inv, "typeName")), ("number", J.s(inv, "numberText")),
                    ("currency", J.s(inv, "currency")), ("openAfter", Math.Min(J.d(inv, "total"), J.d(inv, "openAmount") + paid)),
                    ("paidBy", J.a()));
            });
        var email = J.s(b.find("clients", J.s(d, "clientId")), "email");
        return J.o(("invoices", J.a(invoices)), ("sendTo", email.Length > 0 ? new[] { email } : Array.Empty<string>()), ("sentBefore", false));
    }

    /// <summary>Issues the minus receipt: the receipt's payments with their signs turned, based on the
    /// receipt, which is cancelled by it. The two point at each other.</summary>
    static object? minus(Req r)
    {
        var b = r.biz;
        var d = Docs.find(r);
        var shown = Docs.work(b, d).doc;
        if (refusal(d, shown) is { } why) throw new Fail(409, "not_cancellable", why);
        var reason = r.str("reason");
        if (reason.Length == 0) throw new Fail(400, "no_reason", "כתבו למה הקבלה מתבטלת");
        var m = Docs.newDoc();
        var pays = J.objs(d, "payments").Select(p => (JsonNode?)J.merge(J.copy(p), J.o(("amount", -J.d(p, "amount")))));
        Docs.save(b, m, J.o(("type", "receipt"), ("clientId", J.s(d, "clientId")), ("currency", J.s(shown, "currency")),
            ("currencyRate", J.d(shown, "currencyRate")), ("lang", J.s(shown, "lang")), ("basedOnId", J.s(d, "id")),
            ("creditReason", reason), ("payments", J.a(pays))), create: true);
        Docs.issueDraft(b, m, World.today, cancelOriginal: false);
        m["cancels"] = pair(shown);
        var made = Docs.work(b, m).doc;
        d["status"] = "cancelled";
        d["voidReason"] = reason;
        d["cancelDocId"] = J.s(m, "id");
        d["cancelledBy"] = pair(made);
        return J.o(("document", made), ("email", J.b(r.body, "send") ? Docs.notSent : null));
    }

    static JsonObject pair(JsonObject shown) => J.o(("id", J.s(shown, "id")), ("typeName", J.s(shown, "typeName")),
        ("number", J.s(shown, "numberText")), ("date", J.s(shown, "issueDate")), ("amount", J.d(shown, "paidTotal")));
}
