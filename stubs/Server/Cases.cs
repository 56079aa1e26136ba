// A stand-in for the accounting server that lets the client's code run: a law office's matters.
// Matters, their hours, costs and trust moves live in the generic store; a matter as the client
// reads it carries them with plain sums of what was entered (unbilled hours, costs, what is held in
// trust, by purpose), and the page and the trust book add those up across matters. Hours are
// rounded up to the matter's billing unit, as the client tells its user. Billing, settlements and
// client links make documents and mail, which this stand-in does not do.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

/// <summary>
/// Registers the routes for matters, their hours, expenses, trust moves, files and the per-user
/// timer, each handler working on the request's business store, and many answering through reply,
/// which pairs the matter as shown with the caller's running timer. Records in case-time,
/// case-expenses and case-trust point back to their matter through caseId, and shown gathers them
/// with of (hours and expenses in reverse of their stored order), while page and book add those
/// figures across matters. The timer is one object per user: the timer route fills it, keep touches
/// it, and stop empties it and, when its matter still exists and time has passed, turns the elapsed
/// span into an hours entry through time. An hours, expense or trust post whose non-empty key is
/// already in its collection adds no second record, so a repeated send is kept once.
/// </summary>
public static class Cases
{
    static readonly string[] amounts = ["rate", "retainerAmount", "retainerHours", "totalFee", "percent", "percentMin"];

    public static void map(WebApplication app)
    {
        app.on("GET", "/api/cases", page);
        app.on("POST", "/api/cases", r => reply(r, save(r.biz, Store.create(r.biz, "cases", J.o(("closedOn", ""))), r.body)));
        app.on("GET", "/api/cases/lawyers", r => J.o(("lawyers", J.a(r.biz.members.Select(id => World.users.Values.FirstOrDefault(u => u.id == id))
            .OfType<User>().Select(u => J.o(("id", u.id), ("name", u.fullName.Length > 0 ? u.fullName : u.email)))))));
        app.on("GET", "/api/cases/conflicts", conflicts);
        app.on("GET", "/api/cases/register", register);
        app.on("PUT", "/api/cases/trust-account", r =>
        {
            var a = J.merge(r.biz.single("trust-account"), J.o(("bank", r.str("bank")), ("branch", r.str("branch")), ("account", r.str("account"))));
            return J.o(("account", a));
        });
        app.on("POST", "/api/cases/trust-check", r =>
        {
            r.biz.single("trust-check")["marked"] = J.o(("asOf", World.today), ("bankBalance", J.d(r.body, "bankBalance")),
                ("casesTotal", held(r.biz.col("case-trust"))));
            return book(r.biz);
        });
        app.on("GET", "/api/cases/{id}", r => reply(r, find(r)));
        app.on("PUT", "/api/cases/{id}", r => reply(r, save(r.biz, find(r), r.body)));
        app.on("POST", "/api/cases/{id}/close", r => { find(r)["closedOn"] = J.b(r.body, "undo") ? "" : World.today; return reply(r, find(r)); });
        app.on("POST", "/api/cases/{id}/time", r =>
        {
            var k = find(r);
            var hours = J.dn(r.body, "hours") ?? 0;
            if (hours <= 0) throw new Fail(400, "hours_required", "יש לכתוב כמה שעות");
            if (!r.biz.col("case-time").Any(t => J.s(t, "key").Length > 0 && J.s(t, "key") == r.str("key")))
                time(r.biz, k, hours, r.str("date") is { Length: > 0 } d ? d : World.today, r.str("description"),
                    r.str("workerId") is { Length: > 0 } w ? w : r.user.id, r.str("key"));
            return reply(r, k);
        });
        app.on("DELETE", "/api/case-time/{id}", r => reply(r, remove(r, "case-time")));
        app.on("POST", "/api/cases/{id}/timer", r =>
        {
            var k = find(r);
            var t = timer(r);
            t.Clear();
            J.merge(t, J.o(("caseId", J.s(k, "id")), ("caseName", J.s(k, "name")), ("clientName", clientName(r.biz, k)),
                ("startedAt", World.now), ("unitMinutes", unit(k)), ("checkedAt", World.now)));
            return reply(r, k);
        });
        app.on("POST", "/api/case-timer/keep", r =>
        {
            var t = timer(r);
            if (t.Count > 0) t["checkedAt"] = World.now;
            return J.o(("timer", t.Count > 0 ? t : null));
        });
        app.on("POST", "/api/case-timer/stop", stop);
        app.on("POST", "/api/cases/{id}/expenses", r =>
        {
            var k = find(r);
            var amount = J.dn(r.body, "amount") ?? 0;
            if (amount <= 0) throw new Fail(400, "amount_required", "יש לכתוב סכום");
            var cost = r.biz.col("case-expenses").FirstOrDefault(c => J.s(c, "key").Length > 0 && J.s(c, "key") == r.str("key"))
                ?? Store.create(r.biz, "case-expenses", J.o(("caseId", J.s(k, "id")), ("kind", r.str("kind")), ("description", r.str("description")),
                    ("amount", amount), ("date", r.str("spentOn") is { Length: > 0 } d ? d : World.today), ("clientName", J.b(r.body, "clientName")),
                    ("voucher", r.str("voucher")), ("state", "open"), ("key", r.str("key"))));
            return J.merge(reply(r, k), J.o(("expenseId", J.s(cost, "id"))));
        });
        app.on("DELETE", "/api/case-expenses/{id}", r => reply(r, remove(r, "case-expenses")));
        app.on("POST", "/api/cases/{id}/trust", trust);
        app.on("DELETE", "/api/case-trust/{id}", r => reply(r, remove(r, "case-trust")));
        app.on("POST", "/api/case-trust/{id}/reverse", r =>
        {
            var m = r.biz.find("case-trust", r["id"]) ?? throw notFound();
            if (J.b(m, "reversed")) throw new Fail(409, "reversed", "התנועה כבר בוטלה");
            m["reversed"] = true;
            Store.create(r.biz, "case-trust", J.o(("caseId", J.s(m, "caseId")), ("kind", "reverse"), ("amount", J.d(m, "amount")),
                ("sign", -J.d(m, "sign")), ("date", World.today), ("purpose", J.s(m, "purpose")), ("note", r.str("reason")),
                ("reverses", J.s(m, "id")), ("reversesKind", J.s(m, "kind")), ("reversesDate", J.s(m, "date"))));
            return reply(r, r.biz.find("cases", J.s(m, "caseId")) ?? throw notFound());
        });
        // A file of a matter, kept with the role and expense it was sent for.
        app.on("POST", "/api/cases/{id}/files", r =>
        {
            var k = find(r);
            var f = Store.create(r.biz, $"cases/{J.s(k, "id")}/files", J.o(("name", r.q("name")), ("contentType", r.http.Request.ContentType ?? ""),
                ("size", r.raw.Length), ("expenseId", r.q("expense")), ("role", r.q("role"))));
            r.biz.blobs["/api/case-files/" + J.s(f, "id")] = (r.raw, r.http.Request.ContentType ?? "application/octet-stream");
            return J.o(("file", f));
        });
        app.on("DELETE", "/api/case-files/{id}", r =>
        {
            r.biz.blobs.Remove("/api/case-files/" + r["id"]);
            foreach (var k in r.biz.col("cases")) r.biz.col($"cases/{J.s(k, "id")}/files").RemoveAll(f => J.s(f, "id") == r["id"]);
            return null;
        });
        app.on("GET", "/api/case-trust/{id}/ack", r =>
        {
            var m = r.biz.find("case-trust", r["id"]) ?? throw notFound();
            return new Blob(Pdf.page([$"Trust deposit {J.s(m, "id")}", $"Date: {J.s(m, "date")}",
                $"Amount: {J.d(m, "amount").ToString("0.00", CultureInfo.InvariantCulture)}", $"Reference: {J.s(m, "reference")}"]), "application/pdf");
        });
    }

    static Fail notFound() => new(404, "not_found", "התיק לא נמצא");
    static JsonObject find(Req r) => r.biz.find("cases", r["id"]) ?? throw notFound();
    static JsonObject timer(Req r) => r.biz.single("case-timer:" + r.user.id);
    static int unit(JsonObject k) => (int)(J.dn(k, "unitMinutes") ?? 6) is > 0 and var u ? u : 6;
    static string clientName(Biz b, JsonObject k) => J.s(b.find("clients", J.s(k, "clientId")), "name");
    static IEnumerable<JsonObject> of(Biz b, string col, JsonObject k) => b.col(col).Where(o => J.s(o, "caseId") == J.s(k, "id"));

    /// <summary>A record of a matter removed; the answer is its matter.</summary>
    static JsonObject remove(Req r, string col)
    {
        var o = r.biz.find(col, r["id"]) ?? throw notFound();
        r.biz.col(col).Remove(o);
        return r.biz.find("cases", J.s(o, "caseId")) ?? throw notFound();
    }

    /// <summary>The fields the client writes, with its figures as numbers and each milestone named.</summary>
    static JsonObject save(Biz b, JsonObject k, JsonObject body)
    {
        J.merge(k, body);
        foreach (var a in amounts) k[a] = J.node(J.dn(body, a));
        // Milestones are the fee of a milestones matter only; the form sends an empty one with any fee.
        if (J.s(k, "feeKind") != "milestones") k["milestones"] = J.a();
        foreach (var m in J.objs(k, "milestones"))
        {
            if (J.s(m, "id").Length == 0) m["id"] = World.newId();
            m["pct"] = J.node(J.dn(m, "pct"));
            m["amount"] = J.node(J.dn(m, "amount"));
            if (J.s(m, "state").Length == 0) m["state"] = "future";
        }
        foreach (var x in J.objs(k, "rates")) x["rate"] = J.node(J.dn(x, "rate") ?? 0);
        return k;
    }

    /// <summary>An hours entry, rounded up to the matter's billing unit and priced at its rate, or at the
    /// worker's own rate where the matter gives one.</summary>
    static void time(Biz b, JsonObject k, decimal hours, string date, string description, string worker, string key)
    {
        var u = (decimal)unit(k);
        var rounded = Math.Round(Math.Ceiling(hours * 60 / u) * u / 60, 2);
        var rate = J.objs(k, "rates").FirstOrDefault(x => J.s(x, "userId") == worker) is { } own ? J.d(own, "rate") : J.d(k, "rate");
        Store.create(b, "case-time", J.o(("caseId", J.s(k, "id")), ("date", date), ("hours", rounded), ("rate", rate),
            ("amount", J.r2(rounded * rate)), ("description", description), ("state", "open"), ("workerId", worker),
            ("worker", World.users.Values.FirstOrDefault(x => x.id == worker)?.fullName ?? ""), ("key", key)));
    }

    /// <summary>Stops the clock, now or at the hour the user says it really stopped, and logs its time.</summary>
    static object? stop(Req r)
    {
        var t = timer(r);
        if (t.Count == 0) return J.o();
        var k = r.biz.find("cases", J.s(t, "caseId"));
        var started = DateTimeOffset.Parse(J.s(t, "startedAt"), CultureInfo.InvariantCulture);
        var end = DateTimeOffset.Now;
        if (r.str("stoppedAt") is { Length: > 0 } at)
        {
            if (!TimeSpan.TryParseExact(at, ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var hm))
                throw new Fail(400, "bad_time", "יש לכתוב שעה כמו 10:30");
            // The hour is the user's, on the clock of Israel, as the client shows it.
            var il = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Israel Standard Time" : "Asia/Jerusalem");
            var day = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, il).Date + hm;
            end = new DateTimeOffset(day, il.GetUtcOffset(day));
            // An hour is to the minute: the minute the clock started in is not before it.
            if (end < started.AddMinutes(-1)) throw new Fail(400, "bad_time", "השעה לפני שהשעון התחיל");
            if (end < started) end = started;
        }
        t.Clear();
        if (k == null) return J.o();
        var hours = (decimal)(end - started).TotalHours;
        if (hours > 0) time(r.biz, k, hours, World.today, "", r.user.id, "");
        return reply(r, k);
    }

    /// <summary>Money into trust or out of it; a fee offset makes a document, which is not done here.</summary>
    static object? trust(Req r)
    {
        var k = find(r);
        var kind = r.str("kind");
        if (kind == "offset") throw new Fail(404, "not_served", "קיזוז שכר טרחה מפיק מסמך, ואינו זמין בשרת הזה");
        var amount = J.dn(r.body, "amount") ?? 0;
        if (amount <= 0) throw new Fail(400, "amount_required", "יש לכתוב סכום");
        if (!r.biz.col("case-trust").Any(m => J.s(m, "key").Length > 0 && J.s(m, "key") == r.str("key")))
            Store.create(r.biz, "case-trust", J.o(("caseId", J.s(k, "id")), ("kind", kind), ("amount", amount),
                ("sign", kind == "deposit" ? 1 : -1), ("date", r.str("movedOn") is { Length: > 0 } d ? d : World.today),
                ("party", r.str("party")), ("note", r.str("note")), ("reference", r.str("reference")),
                ("purpose", r.str("purpose") is { Length: > 0 } p ? p : "fees"), ("key", r.str("key"))));
        return reply(r, k);
    }

    static decimal held(IEnumerable<JsonObject> moves) => moves.Sum(m => J.d(m, "sign") * J.d(m, "amount"));

    /// <summary>A matter as the client reads it: its records, newest first, and the sums of them.</summary>
    static JsonObject shown(Biz b, JsonObject k)
    {
        var o = J.copy(k);
        var time = of(b, "case-time", k).Reverse().ToList();
        var costs = of(b, "case-expenses", k).Reverse().ToList();
        var moves = of(b, "case-trust", k).ToList();
        var used = time.Sum(t => J.d(t, "hours"));
        var files = b.col($"cases/{J.s(k, "id")}/files");
        J.merge(o, J.o(("clientName", clientName(b, k)), ("active", J.s(k, "closedOn").Length == 0), ("patur", b.vatRate == 0),
            ("time", J.a(time)), ("expenses", J.a(costs)), ("trustMoves", J.a(moves.Select(m => J.merge(J.copy(m),
                J.o(("balance", J.s(m, "kind") == "deposit" && !J.b(m, "reversed") ? J.d(m, "amount") : 0m)))))),
            ("files", J.a(files)), ("documents", J.a()), ("agreementFile", files.LastOrDefault(f => J.s(f, "role") == "agreement")),
            ("unbilled", time.Where(t => J.s(t, "state") == "open").Sum(t => J.d(t, "amount"))),
            ("costs", costs.Where(c => J.s(c, "state") == "open").Sum(c => J.d(c, "amount"))),
            ("trust", held(moves)), ("trustBy", J.o(moves.GroupBy(m => J.s(m, "purpose")).Select(g => (g.Key, (object?)held(g))).ToArray())),
            ("hoursUsed", used), ("hoursOpen", Math.Max(0, J.d(k, "retainerHours") - used)),
            ("milestoneCount", J.objs(k, "milestones").Count)));
        return o;
    }

    static JsonObject reply(Req r, JsonObject k)
    {
        var t = timer(r);
        return J.o(("case", shown(r.biz, k)), ("timer", t.Count > 0 ? t : null));
    }

    static object? page(Req r)
    {
        var b = r.biz;
        var cases = b.col("cases").AsEnumerable().Reverse().Select(k => shown(b, k)).ToList();
        var open = cases.Where(k => J.b(k, "active")).ToList();
        var t = timer(r);
        return J.o(("cases", J.a(cases)), ("sum", J.o(("unbilled", open.Sum(k => J.d(k, "unbilled"))), ("waiting", 0m), ("late", 0m),
                ("costs", open.Sum(k => J.d(k, "costs"))), ("trust", cases.Sum(k => J.d(k, "trust"))))),
            ("alerts", J.a()), ("timer", t.Count > 0 ? t : null), ("on", J.b(b.info, "lawyersOn")));
    }

    /// <summary>Who the new matter may be against: the opposing party among the clients, or the client
    /// named as the opposing party of another matter.</summary>
    static object? conflicts(Req r)
    {
        var b = r.biz;
        static bool same(string a, string c) => a.Trim().Length > 0 && string.Equals(a.Trim(), c.Trim(), StringComparison.OrdinalIgnoreCase);
        var client = b.find("clients", r.q("client"));
        var list = b.col("clients").Where(c => same(r.q("opposing"), J.s(c, "name")) || same(r.q("opposingId"), J.s(c, "taxId")))
            .Select(c => J.o(("kind", "opposing_client"), ("name", J.s(c, "name")))).ToList();
        if (client != null)
            list.AddRange(b.col("cases").Where(k => J.s(k, "id") != r.q("case")
                    && (same(J.s(k, "opposing"), J.s(client, "name")) || same(J.s(k, "opposingId"), J.s(client, "taxId"))))
                .Select(k => J.o(("kind", "opposing_party"), ("caseName", J.s(k, "name")))));
        return J.o(("conflicts", J.a(list)));
    }

    /// <summary>The trust book: every move with the running balance, each matter's total by purpose, the
    /// trust account and the month's check; as CSV when asked.</summary>
    static object? register(Req r)
    {
        var b = r.biz;
        if (r.q("format") == "csv")
        {
            var csv = new StringBuilder("date,case,client,kind,amount,party,reference,balance\n");
            foreach (var row in J.objs(book(b), "rows"))
                csv.AppendLine(string.Join(",", new[] { "date", "caseName", "clientName", "kind", "amount", "party", "reference", "balance" }
                    .Select(f => "\"" + J.s(row, f).Replace("\"", "\"\"") + "\"")));
            return new Blob(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray(), "text/csv", "trust-register.csv");
        }
        return book(b);
    }

    static JsonObject book(Biz b)
    {
        var balance = 0m;
        var rows = b.col("case-trust").OrderBy(m => J.s(m, "date"), StringComparer.Ordinal).Select(m =>
        {
            var k = b.find("cases", J.s(m, "caseId"));
            balance += J.d(m, "sign") * J.d(m, "amount");
            return J.o(("date", J.s(m, "date")), ("caseId", J.s(k, "id")), ("caseName", J.s(k, "name")), ("clientName", k == null ? "" : clientName(b, k)),
                ("kind", J.s(m, "kind")), ("amount", J.d(m, "amount")), ("party", J.s(m, "party")), ("reference", J.s(m, "reference")),
                ("balance", balance), ("sign", (int)J.d(m, "sign")));
        }).ToList();
        var byCase = b.col("cases").Select(k => (k, moves: of(b, "case-trust", k).ToList())).Where(x => x.moves.Count > 0)
            .Select(x => J.o(("caseId", J.s(x.k, "id")), ("caseName", J.s(x.k, "name")), ("clientName", clientName(b, x.k)), ("total", held(x.moves)),
                ("by", J.o(x.moves.GroupBy(m => J.s(m, "purpose")).Select(g => (g.Key, (object?)held(g))).ToArray()))));
        var account = b.single("trust-account");
        return J.o(("rows", J.a(rows)), ("total", balance), ("account", account.Count > 0 ? account : null), ("byCase", J.a(byCase)),
            ("check", J.o(("month", World.today[..7]), ("until", World.today), ("casesTotal", balance),
                ("marked", b.single("trust-check")["marked"]))));
    }
}
