// A stand-in for the accounting server that lets the client's code run: the host, the routes,
// sessions and the error format. It keeps everything in memory, listens on 127.0.0.1 only (the
// port comes from --urls) and answers from what the client sent before.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The server, ready to start. Tests pass "--urls http://127.0.0.1:0" and read the bound
    /// address from <c>app.Urls</c> once it has started.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var asked = builder.Configuration["urls"]?.Split(';')[0];
        var port = Uri.TryCreate(asked, UriKind.Absolute, out var u) ? u.Port : 5080;
        builder.WebHost.UseUrls($"http://{IPAddress.Loopback}:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        Auth.map(app);
        Docs.map(app);
        Store.map(app);
        Settings.map(app);
        Expenses.map(app);
        Bank.map(app);
        OpenFormat.map(app);
        Reports.map(app); Statements.map(app); ApiKeys.map(app); Accountants.map(app);
        Rentals.map(app); Cases.map(app); Payroll.map(app); Import.map(app);
        DocPage.map(app);
        app.MapFallback("{**path}", run(Store.fallback));   // every path, dotted ones too
        return app;
    }

    public static void on(this WebApplication app, string verb, string pattern, Func<Req, object?> handler) =>
        app.MapMethods(pattern, [verb], run(handler));

    /// <summary>Reads the body, then runs the handler under the one lock and writes what it gave:
    /// a JSON object, a file, or nothing (an empty object).</summary>
    static RequestDelegate run(Func<Req, object?> handler) => async h =>
    {
        using var ms = new MemoryStream();
        await h.Request.Body.CopyToAsync(ms);
        var r = new Req(h, ms.ToArray());
        int status = 200;
        byte[] bytes;
        string type = "application/json; charset=utf-8";
        string? name = null;
        lock (World.gate)
        {
            if (r.session is { } s) s.seen = (h.Request.Headers.UserAgent.ToString(), h.Connection.RemoteIpAddress?.ToString() ?? "", World.now);
            try
            {
                var result = handler(r);
                if (h.Request.Method != "GET") World.mark++;
                if (result is Blob f) { bytes = f.bytes; type = f.type; name = f.name; }
                else bytes = Encoding.UTF8.GetBytes((result as JsonNode ?? new JsonObject()).ToJsonString(J.options));
            }
            catch (Exception e)
            {
                var f = e as Fail ?? new Fail(500, "server_error", "אירעה שגיאה בשרת: " + e.Message);
                status = f.status;
                bytes = Encoding.UTF8.GetBytes(J.o(("error", J.o(("code", f.code), ("message", f.Message), ("data", f.data)))).ToJsonString(J.options));
            }
        }
        h.Response.StatusCode = status;
        h.Response.ContentType = type;
        if (name != null) h.Response.Headers.ContentDisposition = $"attachment; filename=\"{name}\"";
        if (r.cookieOut != null) h.Response.Headers.Append("Set-Cookie", $"nvx_sess={r.cookieOut}; Path=/; HttpOnly");
        await h.Response.Body.WriteAsync(bytes);
    };
}

/// <summary>An answer the client branches on: the status and <c>{"error":{"code","message"}}</c>.</summary>
public sealed class Fail(int status, string code, string message) : Exception(message)
{
    public readonly int status = status;
    public readonly string code = code;
    /// <summary>What the client reads beside the message (the business a tax number is held by).</summary>
    public JsonObject? data { get; init; }
}

/// <summary>A file answer: the bytes, their type and, for downloads, a file name.</summary>
public sealed record Blob(byte[] bytes, string type, string? name = null);

/// <summary>One request as a handler sees it.</summary>
public sealed class Req(HttpContext http, byte[] raw)
{
    public readonly HttpContext http = http;
    public readonly byte[] raw = raw;
    /// <summary>A session begun by this request, sent back as the session cookie.</summary>
    public string? cookieOut;
    JsonObject? parsed;

    public string method => http.Request.Method;
    public string path => (http.Request.Path.Value ?? "").TrimEnd('/');
    public string this[string route] => http.Request.RouteValues[route]?.ToString() ?? "";
    public string q(string key) => http.Request.Query[key].ToString();
    public bool isJson => raw.Length == 0 || (http.Request.ContentType ?? "").StartsWith("application/json");

    public JsonObject body
    {
        get
        {
            if (parsed != null) return parsed;
            try { parsed = isJson && raw.Length > 0 ? JsonNode.Parse(raw) as JsonObject : null; } catch (JsonException) { }
            return parsed ??= new JsonObject();
        }
    }
    public string str(string key) => J.s(body, key).Trim();

    /// <summary>The session is found by the value of any cookie the client sent, whatever its name.</summary>
    public Session? session => sessionToken is { } t ? World.sessions[t] : null;
    public string? sessionToken => http.Request.Cookies.Select(c => c.Value).FirstOrDefault(World.sessions.ContainsKey);

    public User user => session?.user ?? throw new Fail(401, "unauthenticated", "החיבור הסתיים. נכנסים שוב.");

    public Biz biz
    {
        get
        {
            var s = session ?? throw new Fail(401, "unauthenticated", "החיבור הסתיים. נכנסים שוב.");
            return s.bizId != null && World.businesses.TryGetValue(s.bizId, out var b) && b.active && b.members.Contains(s.user.id)
                ? b : throw new Fail(409, "no_business", "לא נבחר עסק לעבודה");
        }
    }

    /// <summary>A new session for <paramref name="u"/>, answered the way every sign-in is.</summary>
    public JsonObject signIn(User u, string? bizId, bool created = false)
    {
        var token = World.token(24);
        World.sessions[token] = new Session { token = token, user = u, bizId = bizId };
        cookieOut = token;
        return J.o(("mfaRequired", false), ("businessId", bizId ?? ""), ("mfaMethods", J.a()), ("created", created));
    }
}
