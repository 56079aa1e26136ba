// A stand-in for the accounting server that lets the client's code run: a client's account
// statement, the issued documents still open with what is left on each. No mail goes out from
// here: a statement sent by e-mail is kept in the business's outbox and written to the console.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Statements
{
    public static void map(WebApplication app)
    {
        app.on("GET", "/api/clients/{id}/statement", r => statement(r.biz, client(r)));
        app.on("POST", "/api/clients/{id}/statement", send);
    }

    static JsonObject client(Req r) => r.biz.find("clients", r["id"]) ?? throw new Fail(404, "not_found", "הלקוח לא נמצא");

    static JsonObject statement(Biz b, JsonObject c)
    {
        var items = b.col("documents").Where(d => J.s(d, "clientId") == J.s(c, "id") && J.s(d, "status") == "issued")
            .Select(d => Docs.work(b, d).doc).Where(d => J.d(d, "openAmount") > 0)
            .OrderBy(d => J.s(d, "issueDate"), StringComparer.Ordinal)
            .Select(d => J.o(("id", J.s(d, "id")), ("typeName", J.s(d, "typeName")), ("number", J.s(d, "numberText")),
                ("date", J.s(d, "issueDate")), ("dueDate", J.s(d, "dueDate")), ("currency", J.s(d, "currency")),
                ("open", J.d(d, "openAmount")), ("openIls", J.r2(J.d(d, "openAmount") * J.d(d, "currencyRate"))),
                ("daysLate", DateTime.TryParse(J.s(d, "dueDate"), CultureInfo.InvariantCulture, out var due)
                    ? Math.Max(0, (DateTime.Today - due).Days) : 0)))
            .ToList();
        return J.o(("clientName", J.s(c, "name")), ("email", J.s(c, "email")), ("phone", J.s(c, "phone")),
            ("items", J.a(items)), ("total", items.Sum(i => J.d(i, "openIls"))));
    }

    /// <summary>The message and a line for each open document; by e-mail it goes to the outbox.</summary>
    static object? send(Req r)
    {
        var b = r.biz;
        var s = statement(b, client(r));
        var text = string.Join("\n", new[] { r.str("message") }.Concat(J.objs(s, "items").Select(i =>
            $"{J.s(i, "typeName")} {J.s(i, "number")}: {J.d(i, "open"):0.00} {J.s(i, "currency")}"))
            .Append($"סה״כ לתשלום: {J.d(s, "total"):0.00} ₪"));
        if (r.str("channel") == "share") return J.o(("text", text));
        if (r.str("to").Length == 0) throw new Fail(400, "no_address", "כתבו לאן לשלוח");
        b.col("outbox").Add(J.o(("id", World.newId()), ("to", r.str("to")), ("text", text), ("sentAt", World.now)));
        Console.WriteLine($"stand-in: statement to {r.str("to")}:\n{text}");
        return null;
    }
}
