// A stand-in for the accounting server that lets the client's code run: the account's own
// settings (the devices it is signed in on, changing its e-mail, deleting it) and locking the
// books. The new address's code is written to the console, since no mail goes out from here.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Norvirex.Server;

public static class Settings
{
    public static void map(WebApplication app)
    {
        app.on("GET", "/api/session/devices", r => J.o(("devices", J.a(World.sessions.Values.Where(s => s.user == r.user).Select(s =>
        {
            var (agent, ip, at) = s.seen;
            return J.o(("id", idOf(s.token)), ("current", s.token == r.sessionToken), ("userAgent", agent), ("ip", ip), ("lastSeen", at));
        })))));
        app.on("POST", "/api/session/devices/revoke", r => J.o(("revoked", World.endSessions(r.user, r.sessionToken))));
        app.on("POST", "/api/account/email", changeEmail);
        app.on("POST", "/api/account/email/confirm", confirmEmail);
        app.on("GET", "/api/account/delete", r => plan(r.user));
        app.on("POST", "/api/account/delete", deleteAccount);
        app.on("POST", "/api/reports/vat/lock", r =>
        {
            if (!DateOnly.TryParse(r.str("period") + "-01", out var from)) throw new Fail(400, "bad_period", "התקופה אינה תקינה");
            var until = from.AddMonths(Math.Max(1, (int)J.d(r.body, "months"))).AddDays(-1).ToString("yyyy-MM-dd");
            r.biz.single("settings")["booksLockedUntil"] = until;
            return J.o(("booksLockedUntil", until));
        });
        app.on("DELETE", "/api/reports/vat/lock", r => { r.biz.single("settings").Remove("booksLockedUntil"); return null; });
    }

    static string idOf(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..12].ToLowerInvariant();

    static Fail badEmail() => new(400, "bad_email", "כתובת הדוא״ל אינה תקינה");
    public static bool isEmail(string e) => Regex.IsMatch(e, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

    static object? changeEmail(Req r)
    {
        var u = r.user;
        var e = r.str("email").ToLowerInvariant();
        if (!isEmail(e)) throw badEmail();
        if (World.users.ContainsKey(e)) throw new Fail(409, "email_taken", "כבר יש חשבון עם האימייל הזה");
        World.codes["email-to:" + u.id] = e;
        World.sendCode("email", e);
        return J.o(("sentTo", e));
    }

    static object? confirmEmail(Req r)
    {
        var u = r.user;
        if (!World.codes.TryGetValue("email-to:" + u.id, out var e) || !World.takeCode("email", e, r.str("code")))
            throw Auth.badCode();
        if (World.users.ContainsKey(e)) throw new Fail(409, "email_taken", "כבר יש חשבון עם האימייל הזה");
        World.codes.Remove("email-to:" + u.id);
        World.users.Remove(u.email);
        u.email = e;
        World.users[e] = u;
        return J.o(("email", e));
    }

    // ── Deleting the account ──

    static JsonObject row(Biz b) => J.o(("id", b.id), ("name", b.name),
        ("others", b.members.Count - 1), ("status", b.active ? "active" : "inactive"));

    /// <summary>A business the person owns with others in it blocks; one owned alone closes; any other is left.</summary>
    static (List<Biz> blocked, List<Biz> close, List<Biz> leave) sort(User u)
    {
        var all = World.businesses.Values.Where(b => b.members.Contains(u.id)).ToList();
        bool owns(Biz b) => J.s(b.info, "ownerId") == u.id;
        return (all.Where(b => owns(b) && b.members.Count > 1).ToList(), all.Where(b => owns(b) && b.members.Count == 1).ToList(),
            all.Where(b => !owns(b)).ToList());
    }

    static object? plan(User u)
    {
        var (blocked, close, leave) = sort(u);
        return J.o(("email", u.email), ("confirm", u.password.Length > 0 ? "password" : "code"), ("methods", J.a()),
            ("blocked", J.a(blocked.Select(row))), ("close", J.a(close.Select(row))), ("leave", J.a(leave.Select(row))),
            ("blockedMessage", blocked.Count > 0 ? "יש עוד אנשים בעסק שבבעלותך. לפני מחיקת החשבון צריך להסיר אותם, או להעביר את העסק לבעלים אחר." : ""));
    }

    static object? deleteAccount(Req r)
    {
        var u = r.user;
        if (!J.b(r.body, "confirm")) throw new Fail(400, "confirm_required", "צריך לאשר את המחיקה");
        if (u.password.Length > 0 && J.s(r.body, "password") != u.password) throw new Fail(401, "bad_password", "הסיסמה שגויה");
        var (blocked, close, leave) = sort(u);
        if (blocked.Count > 0) throw new Fail(409, "delete_blocked", "יש עוד אנשים בעסק שבבעלותך");
        close.ForEach(b => World.businesses.Remove(b.id));
        leave.ForEach(b => b.members.Remove(u.id));
        World.endSessions(u);
        World.users.Remove(u.email);
        return null;
    }
}
