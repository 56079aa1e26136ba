// A stand-in for the accounting server that lets the client's code run: the bank movements. A
// business's movements come from its bank's feed, a third party that can't be had here, so the demo
// business is seeded with a few (demo.json) and this file serves what the client does with them:
// the list under the filter it sends, with its count and sums; one movement updated; several marked
// at once.
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Bank
{
    public static void map(WebApplication app)
    {
        app.on("GET", "/api/bank/transactions", list);
        app.on("POST", "/api/bank/transactions/bulk", r =>
        {
            var ids = J.strs(r.body, "ids");
            var changed = 0;
            foreach (var t in r.biz.col("bank/transactions").Where(t => ids.Contains(J.s(t, "id"))))
            {
                var before = t.ToJsonString();
                if (r.body["handled"] is { } h) t["handled"] = h.DeepClone();
                if (r.str("classification") is { Length: > 0 } c) t["classification"] = c;
                if (t.ToJsonString() != before) changed++;
            }
            return J.o(("updated", changed));
        });
        app.on("POST", "/api/bank/transactions/{id}", r =>
        {
            var t = r.biz.find("bank/transactions", r["id"]) ?? throw new Fail(404, "not_found", "התנועה לא נמצאה");
            foreach (var k in new[] { "details", "classification", "handled" })
                if (r.body[k] is { } v) t[k] = v.DeepClone();
            return J.o(("transaction", J.copy(t)));
        });
    }

    /// <summary>A movement that waits for a document: money in, of the business, with none linked and
    /// not marked handled.</summary>
    static bool needsDoc(JsonObject t) =>
        J.s(t, "type") == "credit" && J.s(t, "classification") != "personal" && t["document"] == null && !J.b(t, "handled");

    /// <summary>The movements of the range, accounts, state, class, direction and text asked for, newest
    /// first, one page of them with the count and sums of them all and the count of each day shown.</summary>
    static object? list(Req r)
    {
        var accounts = r.q("accounts").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var q = r.q("q");
        var all = r.biz.col("bank/transactions").Where(t =>
                (r.q("from") is not { Length: > 0 } f || string.CompareOrdinal(J.s(t, "date"), f) >= 0)
                && (r.q("to") is not { Length: > 0 } to || string.CompareOrdinal(J.s(t, "date"), to) <= 0)
                && (accounts.Length == 0 || accounts.Contains(J.s(t, "accountId")))
                && (r.q("status") != "need" || needsDoc(t))
                && (r.q("class") is not { Length: > 0 } c || (J.s(t, "classification") is { Length: > 0 } k ? k : "business") == c)
                && (r.q("type") is not { Length: > 0 } d || J.s(t, "type") == d)
                && (q.Length == 0 || new[] { "name", "description", "reference", "details" }.Any(x => J.s(t, x).Contains(q, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(t => J.s(t, "date"), StringComparer.Ordinal).ToList();
        int.TryParse(r.q("offset"), out var offset);
        var page = all.Skip(offset).Take(int.TryParse(r.q("limit"), out var limit) && limit > 0 ? limit : all.Count).ToList();
        var days = new JsonObject();
        foreach (var day in page.Select(t => J.s(t, "date")).Distinct())
            days[day] = all.Count(t => J.s(t, "date") == day);
        decimal sum(string type) => all.Where(t => J.s(t, "type") == type).Sum(t => J.d(t, "amount"));
        return J.o(("transactions", J.a(page.Select(J.copy))), ("total", all.Count), ("credit", sum("credit")), ("debit", sum("debit")), ("days", days));
    }
}
