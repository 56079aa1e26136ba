// A stand-in for the accounting server that lets the client's code run: signing in, the account
// (/api/me), businesses and who works in them. E-mail codes are written to the console, since no
// mail goes out from here; Google, Apple, passkeys and SMS answer that they are not connected.
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Auth
{
    /// <summary>Every permission the client checks; whoever works in a business here holds them all.</summary>
    static readonly string[] permissions =
    [
        "documents.view", "documents.draft", "documents.issue", "documents.send", "documents.csv",
        "clients.view", "clients.edit", "expenses.view", "expenses.edit", "vat.view", "vat.pdf", "bank.view",
        "settings.business", "settings.numbering", "users.view", "users.invite", "users.manage",
        "payroll.edit", "ita.connect", "data.import",
    ];

    static readonly Dictionary<string, string> roles = new()
    {
        ["owner"] = "בעלים", ["admin"] = "מנהל", ["accountant"] = "רואה חשבון", ["employee"] = "עובד",
        ["partner"] = "שותף", ["bookkeeper"] = "תפעול שוטף",
    };

    public static void map(WebApplication app)
    {
        app.on("GET", "/api/version", r => J.o(("demo", true)));
        app.on("GET", "/api/notices", r => J.o(("notices", J.a())));
        app.on("GET", "/api/app/min-version", r => J.o(("min", ""), ("mode", "")));
        app.on("POST", "/api/auth/demo", demo);
        app.on("POST", "/api/auth/login", login);
        app.on("POST", "/api/auth/logout", r => { if (r.sessionToken is { } t) World.sessions.Remove(t); return null; });
        app.on("POST", "/api/auth/register", register);
        app.on("POST", "/api/auth/register/confirm", registerConfirm);
        app.on("POST", "/api/auth/code", r => { World.sendCode("sign-in", email(r)); return null; });
        app.on("POST", "/api/auth/code/verify", codeVerify);
        app.on("POST", "/api/auth/forgot/code", r => { if (World.users.ContainsKey(email(r))) World.sendCode("forgot", email(r)); return null; });
        app.on("POST", "/api/auth/forgot/check", r => World.takeCode("forgot", email(r), r.str("code"), keep: true) ? null : throw badCode());
        app.on("POST", "/api/auth/forgot/reset", forgotReset);
        app.on("POST", "/api/auth/password", password);
        app.on("POST", "/api/auth/step-up", r =>
        {
            if (r.user.password.Length == 0) return J.o(("passwordSet", false));
            if (r.user.password != J.s(r.body, "password")) throw badPassword();
            r.session!.steppedUp = true;
            return J.o(("passwordSet", true));
        });
        app.on("POST", "/api/auth/trust", r => { _ = r.user; return null; });
        app.on("GET", "/api/me", me);
        app.on("PUT", "/api/me/{key}", setMe);
        app.on("GET", "/api/businesses", businesses);
        // The session moves into the business it made, as the client reads /api/me again after.
        app.on("POST", "/api/businesses", r => J.o(("id", r.session!.bizId = newBusiness(r.user, r.body, pending: false).id)));
        app.on("POST", "/api/businesses/starter", r => J.o(("id", newBusiness(r.user, new JsonObject(), pending: true).id)));
        app.on("POST", "/api/businesses/{id}/activate", r => { mine(r.user, r["id"]).active = true; return null; });
        app.on("POST", "/api/business/deactivate", r => { r.biz.active = false; r.session!.bizId = null; return null; });
        app.on("POST", "/api/session/business", r => { r.session!.bizId = mine(r.user, r.str("businessId")).id; return null; });
        app.on("GET", "/api/invitations/mine", r => J.o(("invitations", J.a(invitationsFor(r.user).Select(x =>
            J.o(("id", J.s(x.inv, "id")), ("businessName", x.biz.name), ("roleName", J.s(x.inv, "roleName")),
                ("inviterName", J.s(x.inv, "inviterName"))))))));
        app.on("POST", "/api/invitations/mine/{id}/{verb}", answerInvitation);
        app.on("GET", "/api/members", members);
        app.on("POST", "/api/members/invite", invite);
        app.on("POST", "/api/members/leave", r => { r.biz.members.Remove(r.user.id); r.session!.bizId = null; return null; });
        app.on("DELETE", "/api/members/{id}", r => { confirmed(r); return r["id"] == r.user.id ? throw new Fail(409, "self", "אי אפשר להסיר את עצמך")
            : r.biz.members.Remove(r["id"]) ? null : throw new Fail(404, "not_found", "המשתמש לא נמצא"); });
    }

    /// <summary>An account-level write (API keys, members, Drive) asks for the password once a session
    /// on an account that has one, until /api/auth/step-up takes it.</summary>
    public static void confirmed(Req r)
    {
        if (r.user.password.Length > 0 && !r.session!.steppedUp)
            throw new Fail(403, "password_required", "כדי להמשיך מזינים שוב את סיסמת החשבון");
    }

    static string email(Req r) => r.str("email").ToLowerInvariant();
    public static Fail badCode() => new(400, "bad_code", "הקוד שגוי או שפג תוקפו");
    static Fail badPassword() => new(401, "bad_password", "הסיסמה שגויה");

    // ── Signing in ──

    /// <summary>A fresh demo account each time. Kind "veteran" is a business already in use, seeded
    /// from demo.json; any other kind starts with an empty business.</summary>
    static object? demo(Req r)
    {
        var seed = Seed.load();
        var owner = seed["owner"] as JsonObject;
        var u = newUser($"demo{World.newId()}@demo.invalid", J.s(owner, "fullName"), "");
        var info = J.s(r.body, "kind") == "veteran" ? J.copy((JsonObject)seed["business"]!) : new JsonObject();
        var b = newBusiness(u, info, pending: info.Count == 0);
        if (J.s(r.body, "kind") == "veteran") Seed.fill(b, seed);
        return r.signIn(u, b.id);
    }

    static object? login(Req r)
    {
        if (!World.users.TryGetValue(email(r), out var u) || u.password.Length == 0 || u.password != J.s(r.body, "password"))
            throw new Fail(401, "bad_credentials", "האימייל או הסיסמה אינם נכונים");
        return r.signIn(u, null);
    }

    static object? register(Req r)
    {
        if (World.users.ContainsKey(email(r))) throw new Fail(409, "email_taken", "כבר יש חשבון עם האימייל הזה. נכנסים אליו.");
        if (J.s(r.body, "password").Length < 8) throw new Fail(400, "weak_password", "הסיסמה צריכה להיות באורך 8 תווים לפחות");
        World.codes["register-password:" + email(r)] = J.s(r.body, "password");
        World.codes["register-name:" + email(r)] = r.str("fullName");
        World.sendCode("register", email(r));
        return null;
    }

    static object? registerConfirm(Req r)
    {
        var e = email(r);
        if (!World.takeCode("register", e, r.str("code"))) throw badCode();
        var u = newUser(e, World.codes.GetValueOrDefault("register-name:" + e, ""), World.codes["register-password:" + e]);
        return r.signIn(u, null, created: true);
    }

    static object? codeVerify(Req r)
    {
        var e = email(r);
        if (!World.takeCode("sign-in", e, r.str("code"))) throw badCode();
        var created = !World.users.ContainsKey(e);
        return r.signIn(created ? newUser(e, "", "") : World.users[e], null, created);
    }

    static object? forgotReset(Req r)
    {
        var e = email(r);
        if (!World.users.TryGetValue(e, out var u) || !World.takeCode("forgot", e, r.str("code"))) throw badCode();
        u.password = J.s(r.body, "password");
        return r.signIn(u, null);
    }

    /// <summary>A new password, proven by the current one, by a code, or the first one set.</summary>
    static object? password(Req r)
    {
        var u = r.user;
        if (r.body.ContainsKey("current") && J.s(r.body, "current") != u.password) throw badPassword();
        if (r.body.ContainsKey("code") && !World.takeCode("password", u.email, r.str("code"))) throw badCode();
        if (!r.body.ContainsKey("current") && !r.body.ContainsKey("code") && u.password.Length > 0)
            throw new Fail(403, "password_set", "כבר יש סיסמה לחשבון");
        u.password = J.s(r.body, "new");
        return J.o(("revoked", World.endSessions(u, r.sessionToken)));
    }

    static User newUser(string email, string fullName, string password)
    {
        var u = new User { id = World.newId(), email = email, fullName = fullName, password = password };
        World.users[email] = u;
        return u;
    }

    // ── The account ──

    static object? me(Req r)
    {
        var u = r.user;
        var s = r.session!;
        var biz = s.bizId != null && World.businesses.TryGetValue(s.bizId, out var b) && b.active ? b : null;
        var me = J.o(("userId", u.id), ("fullName", u.fullName), ("email", u.email), ("businessId", biz?.id ?? ""),
            ("permissions", permissions), ("mfaMethods", J.a()), ("mfaEnrolled", false),
            ("hasPassword", u.password.Length > 0), ("passwordUnset", u.password.Length == 0),
            ("device", J.o(("trusted", false), ("trustable", false))), ("businessPending", biz != null && J.b(biz.info, "detailsPending")),
            ("hasPasskey", false), ("passkeyOfferOff", true), ("rentals", true), ("lawyers", true), ("lawyersChecked", true));
        return J.merge(me, u.prefs);
    }

    static object? setMe(Req r)
    {
        var p = r.user.prefs;
        switch (r["key"])
        {
            case "theme": p["theme"] = r.str("theme"); break;
            case "lang": p["lang"] = r.str("lang"); break;
            case "passkey-offer": p["passkeyOfferOff"] = J.b(r.body, "off"); break;
            case "owner-copy":
                p["ownerCopy"] = J.b(r.body, "on");
                var on = J.strs(r.body, "types").ToHashSet();
                p["ownerCopyTypes"] = J.a(Docs.types.Select(t => J.o(("key", J.s(t, "key")), ("name", J.s(t, "name")), ("on", on.Contains(J.s(t, "key"))))));
                return J.o(("ownerCopy", p["ownerCopy"]), ("ownerCopyTypes", p["ownerCopyTypes"]));
            default: throw Store.notServed();
        }
        return null;
    }

    // ── Businesses ──

    static IEnumerable<Biz> of(User u) => World.businesses.Values.Where(b => b.members.Contains(u.id));

    static Biz mine(User u, string id) =>
        World.businesses.TryGetValue(id, out var b) && b.members.Contains(u.id) ? b : throw new Fail(404, "not_found", "העסק לא נמצא");

    static object? businesses(Req r)
    {
        JsonObject refOf(Biz b)
        {
            var role = roleOf(b, r.user);
            return J.o(("id", b.id), ("legalName", J.s(b.info, "legalName")), ("tradeName", J.s(b.info, "tradeName")),
                ("taxId", J.s(b.info, "taxId")), ("roleKey", role), ("roleName", roles.GetValueOrDefault(role, role)));
        }
        return J.o(("businesses", J.a(of(r.user).Where(b => b.active).Select(refOf))),
                   ("inactive", J.a(of(r.user).Where(b => !b.active).Select(refOf))));
    }

    public static Biz newBusiness(User owner, JsonObject info, bool pending)
    {
        var taxId = J.s(info, "taxId");
        if (taxId.Length > 0 && of(owner).FirstOrDefault(b => J.s(b.info, "taxId") == taxId) is { } held)
            throw new Fail(409, "taxid_taken", "כבר יש לך עסק עם מספר העוסק הזה") { data = J.o(("businessId", held.id), ("businessName", held.name)) };
        var b = new Biz { id = World.newId() };
        b.info = J.merge(J.o(("legalName", ""), ("tradeName", ""), ("taxId", ""), ("entityType", "company"), ("detailsPending", pending),
            ("createdAt", World.now)), info);
        b.info["ownerId"] = owner.id;
        b.members.Add(owner.id);
        World.businesses[b.id] = b;
        return b;
    }

    // ── People with access ──

    static IEnumerable<(Biz biz, JsonObject inv)> invitationsFor(User u) =>
        World.businesses.Values.SelectMany(b => b.col("invitations")
            .Where(i => J.s(i, "email").Equals(u.email, StringComparison.OrdinalIgnoreCase) && J.s(i, "status") == "pending")
            .Select(i => (b, i)));

    static object? answerInvitation(Req r)
    {
        var (b, inv) = invitationsFor(r.user).FirstOrDefault(x => J.s(x.inv, "id") == r["id"]);
        if (inv == null) throw new Fail(404, "invite_invalid", "ההזמנה אינה בתוקף");
        var accept = r["verb"] == "accept";
        inv["status"] = accept ? "accepted" : "declined";
        if (accept) { b.members.Add(r.user.id); inv["userId"] = r.user.id; }
        return accept ? J.o(("businessId", b.id)) : null;
    }

    /// <summary>The owner, else the role of the last invitation the person accepted, else an employee.</summary>
    static string roleOf(Biz b, User u) => J.s(b.info, "ownerId") == u.id ? "owner"
        : b.col("invitations").LastOrDefault(i => J.s(i, "userId") == u.id) is { } i && J.s(i, "roleKey") is { Length: > 0 } k ? k : "employee";

    static object? members(Req r)
    {
        var b = r.biz;
        var people = World.users.Values.Where(u => b.members.Contains(u.id)).Select(u =>
        {
            var role = roleOf(b, u);
            return J.o(("userId", u.id), ("fullName", u.fullName), ("email", u.email), ("roleKey", role), ("roleName", roles.GetValueOrDefault(role, role)),
                ("status", "active"), ("isMe", u.id == r.user.id), ("canManage", role != "owner"));
        });
        return J.o(("members", J.a(people)), ("invitations", J.a(b.col("invitations").Where(i => J.s(i, "status") == "pending"))));
    }

    static object? invite(Req r)
    {
        var b = r.biz;
        var e = email(r);
        var old = b.col("invitations").FirstOrDefault(i => J.s(i, "email") == e && J.s(i, "status") == "pending");
        if (old != null) { old["lastSentAt"] = World.now; return J.o(("resent", true)); }
        var key = r.str("roleKey") is { Length: > 0 } k ? k : "employee";
        b.col("invitations").Add(J.o(("id", World.newId()), ("email", e), ("fullName", r.str("fullName")), ("roleKey", key),
            ("roleName", roles.GetValueOrDefault(key, key)), ("status", "pending"), ("isExternal", J.b(r.body, "isExternal")),
            ("inviterName", r.user.fullName), ("createdAt", World.now), ("lastSentAt", World.now)));
        return J.o(("resent", false));
    }
}
