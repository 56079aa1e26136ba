// A stand-in for the accounting server that lets the client's code run: the business's API keys.
// A new key is a random secret shown once; the list keeps its first letters, its scopes and its
// dates, and a revoked key stays listed as revoked.
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class ApiKeys
{
    public static void map(WebApplication app)
    {
        app.on("GET", "/api/api-keys", r => J.o(("apiKeys", J.a(r.biz.col("api-keys").Select(shown)))));
        app.on("POST", "/api/api-keys", create);
        app.on("DELETE", "/api/api-keys/{id}", r =>
        {
            Auth.confirmed(r);
            var k = r.biz.find("api-keys", r["id"]) ?? throw new Fail(404, "not_found", "המפתח לא נמצא");
            k["revokedAt"] ??= World.now;
            return null;
        });
    }

    static JsonObject shown(JsonObject k) => J.merge(J.copy(k), J.o(("active", k["revokedAt"] == null
        && string.CompareOrdinal(J.s(k, "expiresAt"), World.now) > 0)));

    static object? create(Req r)
    {
        Auth.confirmed(r);
        var days = (int)J.d(r.body, "days");
        var scopes = J.strs(r.body, "scopes").Where(s => s.Length > 0).ToList();
        if (r.str("name").Length == 0) throw new Fail(400, "no_name", "חסר שם למפתח");
        if (scopes.Count == 0 || days <= 0) throw new Fail(400, "bad_key", "בוחרים הרשאה אחת לפחות ותוקף");
        var key = "nvx_" + World.token(20);
        r.biz.col("api-keys").Add(J.o(("id", World.newId()), ("name", r.str("name")), ("prefix", key[..10]), ("scopes", scopes),
            ("createdAt", World.now), ("createdBy", r.user.fullName), ("expiresAt", DateTimeOffset.Now.AddDays(days).ToString("yyyy-MM-dd'T'HH:mm:sszzz"))));
        return J.o(("key", key));
    }
}
