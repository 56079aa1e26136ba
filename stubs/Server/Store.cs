// A stand-in for the accounting server that lets the client's code run: the business and its
// settings, one generic store for every other collection the client lists or edits (create, read,
// update, delete, list under the key the client reads, plus the few fields the client shows that
// come from other records), stored files, and the answers of what only a third party could do,
// which here say "not connected" or "unread".
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Store
{
    /// <summary>Each collection by its path under /api/, with the key its list and its record are read under.</summary>
    static readonly Dictionary<string, (string list, string one)> collections = new()
    {
        ["clients"] = ("clients", "client"), ["items"] = ("items", "item"), ["expenses"] = ("expenses", "expense"),
        ["expense-categories"] = ("categories", "category"), ["recurring"] = ("recurring", "recurring"),
        ["time"] = ("entries", "entry"), ["retainers"] = ("retainers", "retainer"), ["leads"] = ("leads", "lead"),
        ["rentals"] = ("rentals", "rental"), ["rentals/units"] = ("units", "unit"),
        ["rentals/checks"] = ("checks", "check"), ["rentals/charges"] = ("charges", "charge"),
        ["payroll"] = ("months", "payroll"), ["invitations"] = ("invitations", "invitation"),
        ["passkeys"] = ("passkeys", "passkey"), ["business/names"] = ("names", "name"), ["import"] = ("imports", "import"),
        ["import/backups"] = ("backups", "backup"), ["bank/accounts"] = ("accounts", "account"),
        ["bank/transactions"] = ("transactions", "transaction"), ["accountant/files"] = ("files", "file"),
    };

    /// <summary>What a record may be told to do: the field it sets, and the value (null: today).</summary>
    static readonly Dictionary<string, (string field, object? value)> verbs = new()
    {
        ["archive"] = ("status", "archived"), ["activate"] = ("status", "active"), ["verify"] = ("mailCheck", false),
        ["restore"] = ("hidden", false), ["stop"] = ("stoppedOn", null),
        ["resend"] = ("lastSentAt", null), ["keep"] = ("kept", true),
    };

    /// <summary>Paths whose GET is a file: a missing one is a 404, which the client reads as "none".</summary>
    static bool isFile(string path) =>
        path.StartsWith("/api/design/") || path.StartsWith("/api/business/logos/") || path.StartsWith("/api/payroll/files/")
        || path.StartsWith("/api/rentals/files/") || path.StartsWith("/api/case-files/")
        || path.EndsWith("/logo") || path.EndsWith("/file") || path.EndsWith("/ack") || path.EndsWith("/trust-statement");

    public static void map(WebApplication app)
    {
        app.on("GET", "/api/business", r => J.o(("business", business(r.biz))));
        app.on("PUT", "/api/business", r => setBusiness(r, "tradeName", "address", "phone", "email", "activity", "nameEn", "legalName", "entityType", "taxId"));
        app.on("PUT", "/api/business/setup", r =>
        {
            setBusiness(r, "legalName", "tradeName", "entityType", "taxId", "email", "activity");
            r.biz.info["detailsPending"] = false;
            return J.o(("emailVerified", J.s(r.biz.info, "email").Equals(r.user.email, StringComparison.OrdinalIgnoreCase)));
        });
        app.on("PUT", "/api/business/prices-include-vat", r => flag(r, "pricesIncludeVat", J.b(r.body, "pricesIncludeVat")));
        app.on("PUT", "/api/business/round-agorot", r => flag(r, "roundAgorot", J.b(r.body, "roundAgorot")));
        app.on("PUT", "/api/business/sample", r => flag(r, "sampleOff", J.b(r.body, "off")));
        app.on("PUT", "/api/business/due-reset", r => flag(r, "dueResetAt", J.b(r.body, "reset") ? World.now : null));
        app.on("PUT", "/api/business/licensed", r => flag(r, "licensedFrom", r.str("from")));
        app.on("GET", "/api/business/name-uses/{id}", r => J.o(("uses", J.a(r.biz.col("documents")
            .Where(d => J.s(d, "brandId") == r["id"] && J.s(d, "status") != "draft").Select(d => Docs.work(r.biz, d).doc)))));
        app.on("GET", "/api/business/names/for-client/{id}", r => J.o(("brandId", r.biz.col("documents")
            .Where(d => J.s(d, "clientId") == r["id"]).Select(d => J.s(d, "brandId")).LastOrDefault() ?? "")));
        app.on("PUT", "/api/business/names/{id}/logo", r =>
        {
            var n = r.biz.find("business/names", r["id"]) ?? throw notFound();
            r.biz.blobs["/api/business/logos/" + r["id"]] = (r.raw, r.http.Request.ContentType ?? "image/png");
            n["logoId"] = r["id"];
            return null;
        });
        app.on("GET", "/api/changes", r => { _ = r.biz; return J.o(("mark", World.mark.ToString())); });
        app.on("GET", "/api/design", r => J.o(("design", design(r.biz))));
        app.on("PUT", "/api/design", r => { J.merge(r.biz.single("design"), r.body)["updatedAt"] = World.now; return J.o(("design", design(r.biz))); });
        app.on("PUT", "/api/design/texts/{scope}", r =>
        {
            var texts = r.biz.single("design")["texts"] as JsonArray ?? (JsonArray)(r.biz.single("design")["texts"] = new JsonArray());
            foreach (var t in texts.OfType<JsonObject>().Where(t => J.s(t, "type") == r["scope"]).ToList()) texts.Remove(t);
            texts.Add(J.merge(J.o(("type", r["scope"])), r.body));
            return J.o(("design", design(r.biz)));
        });
        app.on("GET", "/api/report-settings", r => J.o(("settings", r.biz.single("settings"))));
        app.on("PUT", "/api/report-settings", r => J.o(("settings", J.merge(r.biz.single("settings"), r.body))));
        app.on("GET", "/api/rentals/switch", r => J.o(("on", J.b(r.biz.info, "rentalsOn"))));
        app.on("PUT", "/api/rentals/switch", r => J.o(("on", flagOnly(r, "rentalsOn"))));
        app.on("GET", "/api/cases/switch", r => J.o(("on", J.b(r.biz.info, "lawyersOn"))));
        app.on("PUT", "/api/cases/switch", r => J.o(("on", flagOnly(r, "lawyersOn"))));
        app.on("GET", "/api/clients/recent", r => J.o(("ids", r.biz.single("recent:" + r.user.id)["ids"] ?? J.a())));
        app.on("POST", "/api/clients/{id}/recent", r =>
        {
            var ids = J.strs(r.biz.single("recent:" + r.user.id), "ids");
            r.biz.single("recent:" + r.user.id)["ids"] = J.node(ids.Where(x => x != r["id"]).Prepend(r["id"]).Take(20).ToList());
            return null;
        });
        app.on("GET", "/api/expenses", expenses);
        app.on("GET", "/api/suppliers", suppliers);
        app.on("POST", "/api/leads/{id}/convert", convertLead);
        foreach (var (verb, path, answer) in thirdParties)
            app.on(verb, path, r =>
            {
                if (verb == "POST" && path.StartsWith("/api/drive/")) Auth.confirmed(r);
                else _ = r.user;
                return answer is Fail f ? throw f : J.copy((JsonObject)answer);
            });
        foreach (var (path, to) in signInByThirdParty) app.on("POST", path, r => throw off(to));
    }

    static Fail notFound() => new(404, "not_found", "הרשומה לא נמצאה");
    public static Fail notServed() => new(404, "not_served", "הפעולה הזאת אינה זמינה בשרת הזה");

    // ── The business ──

    static JsonObject business(Biz b) => J.merge(J.copy(b.info), J.o(("id", b.id), ("vatRate", b.vatRate),
        ("names", J.a(b.col("business/names")))));

    static object? setBusiness(Req r, params string[] keys)
    {
        if (r.str("email") is { Length: > 0 } e && !Settings.isEmail(e)) throw new Fail(422, "bad_email", "כתובת הדוא״ל אינה תקינה");
        foreach (var k in keys) if (r.body[k] is { } v) r.biz.info[k] = v.DeepClone();
        return J.o(("business", business(r.biz)));
    }

    static object? flag(Req r, string key, object? value)
    {
        r.biz.info[key] = J.node(value);
        return J.o(("business", business(r.biz)));
    }

    static bool flagOnly(Req r, string key)
    {
        var on = J.b(r.body, "on");
        r.biz.info[key] = on;
        return on;
    }

    static JsonObject design(Biz b) => J.merge(J.merge(J.o(("template", "classic"), ("accent", "#2a78d6"), ("showLogo", true),
            ("copies", "both"), ("logoClean", true), ("texts", J.a())), b.single("design")),
        J.o(("hasLogo", b.blobs.ContainsKey("/api/design/logo")), ("hasSignature", b.blobs.ContainsKey("/api/design/signature"))));

    // ── Derived fields ──

    /// <summary>A stored record as the client reads it: the client's name beside a client id, and the
    /// few figures each kind shows that come from other records.</summary>
    static JsonObject shown(Biz b, string col, JsonObject rec)
    {
        var o = J.copy(rec);
        if (J.s(rec, "clientId") is { Length: > 0 } c && !rec.ContainsKey("clientName")) o["clientName"] = J.s(b.find("clients", c), "name");
        switch (col)
        {
            case "clients":
                o["openTotal"] = Docs.openTotal(b, J.s(rec, "id"));
                break;
            case "items":
                var rate = 1 + b.vatRate;
                var gross = J.b(rec, "priceIncludesVat");
                o["unitPrice"] = gross ? J.r2(J.d(rec, "unitPrice") / rate) : J.d(rec, "unitPrice");
                o["grossUnitPrice"] = gross ? J.d(rec, "unitPrice") : null;
                break;
            case "expense-categories":
                o["count"] = b.col("expenses").Count(e => J.s(e, "categoryId") == J.s(rec, "id"));
                break;
            case "recurring":
                o["typeName"] = J.s(Docs.typeOf(J.s(rec, "type")), "name");
                break;
        }
        return o;
    }

    /// <summary>Fields worked out when a record is written: an expense's VAT, net, category name and
    /// whether it lacks its document.</summary>
    public static void written(Biz b, string col, JsonObject rec)
    {
        if (col != "expenses") return;
        var total = J.d(rec, "total");
        var vat = J.dn(rec, "vat") ?? J.r2(total * b.vatRate / (1 + b.vatRate));
        rec["total"] = total;
        rec["vat"] = vat;
        rec["net"] = total - vat;
        rec["vatDeductible"] = J.dn(rec, "vatDeductible") ?? vat;
        rec["vatClaimed"] = J.d(rec, "vatDeductible");
        rec["categoryName"] = J.s(b.find("expense-categories", J.s(rec, "categoryId")), "name");
        if (J.s(rec, "reportMonth").Length == 0 && J.s(rec, "date").Length >= 7) rec["reportMonth"] = J.s(rec, "date")[..7];
        rec["missingDoc"] = rec["original"] == null;
    }

    static object? expenses(Req r)
    {
        var b = r.biz;
        var list = b.col("expenses").Where(e => (r.q("from") is not { Length: > 0 } f || string.CompareOrdinal(J.s(e, "date"), f) >= 0)
                && (r.q("to") is not { Length: > 0 } t || string.CompareOrdinal(J.s(e, "date"), t) <= 0))
            .OrderByDescending(e => J.s(e, "date"), StringComparer.Ordinal).ToList();
        if (int.TryParse(r.q("limit"), out var limit) && limit > 0) list = list.Take(limit).ToList();
        return J.o(("expenses", J.a(list.Select(e => shown(b, "expenses", e)))), ("totals", J.o(("net", list.Sum(e => J.d(e, "net"))),
            ("vat", list.Sum(e => J.d(e, "vat"))), ("vatClaimed", list.Sum(e => J.d(e, "vatClaimed"))), ("count", list.Count))));
    }

    /// <summary>Suppliers are whoever the expenses were paid to, summed by name.</summary>
    static object? suppliers(Req r) => J.o(("suppliers", J.a(r.biz.col("expenses").Where(e => J.s(e, "supplierName").Length > 0)
        .GroupBy(e => J.s(e, "supplierName")).Select(g =>
        {
            var main = g.GroupBy(e => J.s(e, "categoryId")).OrderByDescending(c => c.Count()).First();
            return J.o(("name", g.Key), ("taxId", g.Select(e => J.s(e, "supplierTaxId")).FirstOrDefault(t => t.Length > 0) ?? ""),
                ("categoryId", main.Key), ("mainCategory", J.s(main.First(), "categoryName")), ("count", g.Count()),
                ("net", g.Sum(e => J.d(e, "net"))));
        }))));

    static object? convertLead(Req r)
    {
        var b = r.biz;
        var lead = b.find("leads", r["id"]) ?? throw notFound();
        if (J.s(lead, "clientId") is { Length: > 0 } done) return J.o(("clientId", done));
        var client = create(b, "clients", J.o(("name", J.s(lead, "name")), ("contactName", J.s(lead, "contactName")),
            ("phone", J.s(lead, "phone")), ("email", J.s(lead, "email")), ("kind", "company"), ("currency", "ILS"), ("paymentTermsDays", 30)));
        lead["clientId"] = J.s(client, "id");
        return J.o(("clientId", J.s(client, "id")));
    }

    // ── The generic store ──

    public static JsonObject create(Biz b, string col, JsonObject body, string? id = null)
    {
        var rec = J.merge(J.o(("id", id ?? World.newId()), ("createdAt", World.now)), body);
        if (col == "clients") J.merge(rec, J.o(("status", "active"), ("number", b.col(col).Count + 1)));
        if (col == "invitations") rec["status"] = "pending";
        written(b, col, rec);
        b.col(col).Add(rec);
        return rec;
    }

    /// <summary>Whatever no route above names. Files are kept and handed back by their path; a
    /// collection is served by the generic store; a read of anything else finds nothing stored
    /// (an empty object, which the client reads as empty lists, zeros and no); any other write
    /// is not served here.</summary>
    public static object? fallback(Req r)
    {
        var path = r.path;
        if (!path.StartsWith("/api/")) throw new Fail(404, "not_found", "הכתובת לא נמצאה");
        if (noted.Contains(path) || path.EndsWith("/shared") || path.EndsWith("/close") && path.StartsWith("/api/norvirex-notices/"))
        { _ = r.user; return null; }
        var b = r.biz;
        if (!r.isJson && r.method is "PUT" or "POST") return putFile(r, b);
        if (b.blobs.TryGetValue(path, out var blob) && r.method == "GET") return new Blob(blob.bytes, blob.type);
        if (r.method == "DELETE" && b.blobs.Remove(path)) return null;
        if (r.method == "GET" && isFile(path)) throw new Fail(404, "not_found", "הקובץ לא נמצא");
        var segs = path[5..].Split('/');
        foreach (var n in new[] { 2, 1 })
            if (segs.Length >= n && collections.TryGetValue(string.Join('/', segs[..n]), out var keys))
                return collection(r, b, string.Join('/', segs[..n]), keys, segs[n..]);
        if (r.method == "GET") return null;
        throw notServed();
    }

    static object? collection(Req r, Biz b, string col, (string list, string one) keys, string[] rest)
    {
        var list = b.col(col);
        var rec = rest.Length > 0 ? b.find(col, rest[0]) : null;
        if (col == "clients" && r.method is "POST" or "PUT" && rest.Length < 2 && r.str("name").Length == 0)
            throw new Fail(422, "no_name", "חסר שם הלקוח");
        switch (r.method, rest.Length)
        {
            case ("GET", 0):
                var status = r.q("status");
                return J.o((keys.list, J.a(list.Where(o => status is "" or "all" || J.s(o, "status") == status).Select(o => shown(b, col, o)))));
            case ("POST", 0):
                if (col == "clients" && J.b(r.body, "occasional") && r.str("taxId") is { Length: > 0 } taxId
                    && list.FirstOrDefault(c => J.s(c, "taxId") == taxId) is { } existing)
                    return J.o(("id", J.s(existing, "id")), ("existing", J.s(existing, "id")));
                var made = create(b, col, r.body);
                return J.o(("id", J.s(made, "id")), (keys.one, shown(b, col, made)));
            case ("GET", 1):
                return J.o((keys.one, shown(b, col, rec ?? throw notFound())));
            case ("PUT", 1):
                if (rec == null) throw notFound();
                J.merge(rec, r.body);
                written(b, col, rec);
                return J.o((keys.one, shown(b, col, rec)));
            case ("DELETE", 1):
                if (rec == null) throw notFound();
                if (col == "business/names" && r.q("keep").Length > 0) rec["hidden"] = true;
                else list.Remove(rec);
                return null;
            case ("POST", 2) when rec != null && verbs.TryGetValue(rest[1], out var v):
                var undo = J.b(r.body, "undo");
                rec[v.field] = undo ? null : J.node(v.value ?? World.today);
                return J.o((keys.one, shown(b, col, rec)));
            case ("PUT", 2) when rec != null:
                // One field of a record: {"notes": "…"} sets notes; a body of several fields (a bank account) is the field.
                rec[rest[1]] = r.body.Count == 1 && r.body[rest[1]] is { } only ? only.DeepClone() : J.copy(r.body);
                return J.o((keys.one, shown(b, col, rec)));
            case ("GET", 2):
                return null;
        }
        throw notServed();
    }

    /// <summary>A file sent as raw bytes is kept under its path. Under …/files?name= it becomes a new
    /// file record too, fetched later by its own id; a client's logo moves the client's logo mark.</summary>
    static object? putFile(Req r, Biz b)
    {
        var type = r.http.Request.ContentType ?? "application/octet-stream";
        if (r.path.EndsWith("/files"))
        {
            var id = World.newId();
            b.blobs[r.path[..(r.path.IndexOf('/', 5) + 1)] + "files/" + id] = (r.raw, type);
            var file = J.o(("id", id), ("name", r.q("name")), ("contentType", type), ("size", r.raw.Length));
            b.col(r.path[5..]).Add(file);
            return J.o(("file", file));
        }
        b.blobs[r.path] = (r.raw, type);
        if (r.path.StartsWith("/api/clients/") && r.path.EndsWith("/logo") && b.find("clients", r.path.Split('/')[3]) is { } c)
            c["logo"] = World.mark + 1;
        return null;
    }

    /// <summary>Notes the client sends and reads nothing back from (alerts opened, push devices, what
    /// was measured): taken and answered with nothing.</summary>
    static readonly HashSet<string> noted =
        ["/api/alerts/opened", "/api/push/devices", "/api/measure", "/api/auth/trusted"];

    // ── Third parties ──

    public static Fail off(string to) => new(503, "not_connected", $"אין חיבור ל{to} בשרת הזה");
    static Fail itaOff() => new(503, "ita_not_configured", "החיבור לרשות המסים אינו מוגדר בשרת הזה");

    /// <summary>What only a third party can do: its state reads as not connected, reading a file
    /// reads nothing, and asking it to act answers that it is not connected.</summary>
    static readonly (string verb, string path, object answer)[] thirdParties =
    [
        ("GET", "/api/expenses/read", J.o(("pdf", false), ("photo", false))),
        ("POST", "/api/expense-uploads/{id}/read", J.o(("pages", 1), ("documents", J.a()))),
        ("POST", "/api/rentals/checks/read", J.o(("unread", true))),
        ("POST", "/api/rentals/charges/read", J.o(("unread", true))),
        ("GET", "/api/expenses/whatsapp", J.o(("available", false))),
        ("POST", "/api/expenses/mailbox/replace", off("תיבת דואר לקבלות")),
        ("POST", "/api/expenses/whatsapp/replace", off("-WhatsApp")),
        ("GET", "/api/ita/consent", J.o(("consent", J.o(("configured", false), ("connected", false))))),
        ("GET", "/api/ita/attention", J.o(("documents", J.a()))),
        ("POST", "/api/ita/connect", itaOff()),
        ("POST", "/api/ita/check", itaOff()),
        ("POST", "/api/ita/verify", itaOff()),
        ("POST", "/api/documents/{id}/allocate", itaOff()),
        ("POST", "/api/export/openformat/send", itaOff()),
        ("GET", "/api/exchange-rate", off("שערי החליפין של בנק ישראל")),
        ("GET", "/api/registry", J.o(("results", J.a()))),
        ("GET", "/api/drive", J.o(("drive", J.o(("configured", false), ("canConnect", false))))),
        ("POST", "/api/drive/connect", off("-Google Drive")),
        ("POST", "/api/drive/pick/start", off("-Google Drive")),
        ("POST", "/api/drive/sync", off("-Google Drive")),
        ("POST", "/api/drive/reports", off("-Google Drive")),
        ("GET", "/api/shopify", J.o(("on", true))),
        ("GET", "/api/wix", J.o(("on", true))),
        ("GET", "/api/woo", J.o(("on", true))),
        ("POST", "/api/woo/connect", off("-WooCommerce")),
        ("GET", "/api/zap/connections", J.o(("on", false), ("connections", J.a()))),
        ("GET", "/api/ai/connections", J.o(("connections", J.a()), ("canIssue", false))),
        ("POST", "/api/design/slogans", J.o(("slogans", J.a()))),
        ("GET", "/api/mfa", J.o(("sms", J.o(("available", false))))),
        ("POST", "/api/mfa/sms", off("שליחת SMS")),
        ("POST", "/api/auth/mfa/sms", off("שליחת קוד בטלפון")),
        ("POST", "/api/auth/mfa/call", off("שליחת קוד בטלפון")),
        ("POST", "/api/auth/mfa/whatsapp", off("שליחת קוד בטלפון")),
        ("POST", "/api/passkeys/begin", off("מפתחות גישה")),
        ("POST", "/api/account/google/exchange", off("-Google")),
    ];

    /// <summary>Signing in through Google, Apple or a passkey: before any session, so it needs none.</summary>
    static readonly (string path, string to)[] signInByThirdParty =
    [
        ("/api/auth/google/exchange", "-Google"), ("/api/auth/apple/nonce", "-Apple"), ("/api/auth/apple/idtoken", "-Apple"),
        ("/api/auth/passkey/begin", "מפתחות גישה"), ("/api/auth/passkey/finish", "מפתחות גישה"),
    ];
}

/// <summary>The demo business "veteran": a business already in use, read from demo.json beside the
/// server: its clients, items, expense categories and expenses, and documents issued some days ago.</summary>
public static class Seed
{
    public static JsonObject load() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "demo.json")))!;

    static string daysAgo(JsonObject o) => DateTime.Today.AddDays(-(int)J.d(o, "daysAgo")).ToString("yyyy-MM-dd");

    public static void fill(Biz b, JsonObject seed)
    {
        foreach (var (type, next) in seed["numbering"]?.AsObject() ?? [])
            Docs.series(b, type)["nextNumber"] = (long)next!;
        foreach (var (col, key) in new[] { ("clients", "clients"), ("items", "items"), ("expense-categories", "categories") })
            foreach (var o in J.objs(seed, key)) Store.create(b, col, J.copy(o));
        foreach (var o in J.objs(seed, "expenses"))
        {
            var e = J.merge(J.copy(o), J.o(("date", daysAgo(o)), ("categoryId", J.s(b.col("expense-categories")[(int)J.d(o, "category")], "id"))));
            e.Remove("daysAgo");
            e.Remove("category");
            Store.create(b, "expenses", e);
        }
        foreach (var o in J.objs(seed, "bankAccounts")) Store.create(b, "bank/accounts", J.copy(o));
        foreach (var o in J.objs(seed, "bankMovements"))
        {
            var t = J.merge(J.copy(o), J.o(("date", daysAgo(o)), ("accountId", J.s(b.col("bank/accounts")[(int)J.d(o, "account")], "id"))));
            t.Remove("daysAgo");
            t.Remove("account");
            Store.create(b, "bank/transactions", t);
        }
        foreach (var o in J.objs(seed, "documents"))
        {
            var d = Docs.newDoc();
            var body = J.merge(J.copy(o), J.o(("clientId", J.s(b.col("clients")[(int)J.d(o, "client")], "id"))));
            foreach (var p in J.objs(body, "payments")) p["paidDate"] = daysAgo(o);
            Docs.save(b, d, body, create: true);
            Docs.issueDraft(b, d, daysAgo(o), cancelOriginal: false);
        }
    }
}
