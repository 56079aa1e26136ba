// A stand-in for the accounting server that lets the client's code run: the business's own
// accountants, from the invitations sent with the accountant role: those waiting, and those who
// accepted and work in the business, each with the two mail switches the owner set for them.
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Accountants
{
    public static void map(WebApplication app)
    {
        app.on("GET", "/api/accountant/mine", mine);
        app.on("PUT", "/api/accountant/mine/{id}", r =>
        {
            var s = r.biz.single("accountant:" + r["id"]);
            foreach (var k in new[] { "monthlyMail", "missingNotice" }) if (r.body[k] is { } v) s[k] = v.DeepClone();
            return null;
        });
    }

    static object? mine(Req r)
    {
        var b = r.biz;
        var sent = b.col("invitations").Where(i => J.s(i, "roleKey") == "accountant").ToList();
        var joined = sent.Where(i => J.s(i, "status") == "accepted")
            .Select(i => World.users.GetValueOrDefault(J.s(i, "email").ToLowerInvariant())).OfType<User>().Where(u => b.members.Contains(u.id))
            .Select(u => J.merge(J.o(("userId", u.id), ("fullName", u.fullName), ("email", u.email), ("status", "active"),
                ("monthlyMail", true), ("missingNotice", true)), b.single("accountant:" + u.id)));
        return J.o(("accountants", J.a(joined)), ("invitations", J.a(sent.Where(i => J.s(i, "status") == "pending"))));
    }
}
