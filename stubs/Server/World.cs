// A stand-in for the accounting server that lets the client's code run: what it remembers.
// Everything lives in memory for the life of the process; nothing is written to disk.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public sealed class User
{
    public string id = "", email = "", fullName = "", password = "";
    /// <summary>theme, lang, ownerCopy, passkeyOfferOff: what the person set through /api/me.</summary>
    public JsonObject prefs = new();
}

public sealed class Session
{
    public string token = "";
    public User user = null!;
    public string? bizId;
    /// <summary>Whether the password was given again (/api/auth/step-up) in this session.</summary>
    public bool steppedUp;
    /// <summary>What the session was last seen with: the browser or program, the address and the time.</summary>
    public (string agent, string ip, string at) seen = ("", "", "");
}

/// <summary>One business: its own record, its collections, its one-of-a-kind settings and its files.</summary>
public sealed class Biz
{
    public string id = "";
    public bool active = true;
    public JsonObject info = new();
    public readonly HashSet<string> members = new();
    public readonly Dictionary<string, List<JsonObject>> cols = new();
    public readonly Dictionary<string, JsonObject> singles = new();
    public readonly Dictionary<string, (byte[] bytes, string type)> blobs = new();

    public List<JsonObject> col(string key) => cols.TryGetValue(key, out var l) ? l : cols[key] = new();
    public JsonObject? find(string key, string id) => col(key).FirstOrDefault(o => J.s(o, "id") == id);
    public JsonObject single(string key) => singles.TryGetValue(key, out var o) ? o : singles[key] = new();
    public decimal vatRate => J.s(info, "entityType") == "osek_patur" ? 0m : 0.18m;
    /// <summary>The name it trades under, else its legal name.</summary>
    public string name => J.s(info, "tradeName") is { Length: > 0 } t ? t : J.s(info, "legalName");
}

public static class World
{
    /// <summary>Every request runs under this one lock, so a handler sees and leaves a whole state.</summary>
    public static readonly object gate = new();
    public static readonly Dictionary<string, User> users = new();        // by lower-case e-mail
    public static readonly Dictionary<string, Session> sessions = new();  // by cookie value
    public static readonly Dictionary<string, Biz> businesses = new();
    /// <summary>E-mail codes waiting to be typed, by purpose and address; with no mail service here they go to the console.</summary>
    public static readonly Dictionary<string, string> codes = new();
    /// <summary>Counts every write; /api/changes hands it out as the change mark.</summary>
    public static long mark;
    static long seq;

    public static string newId() => (++seq).ToString(CultureInfo.InvariantCulture);
    /// <summary>A secret of <paramref name="bytes"/> random bytes, in lower-case hex.</summary>
    public static string token(int bytes) =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string now => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    public static string sendCode(string purpose, string email)
    {
        var code = Random.Shared.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
        codes[purpose + ":" + email] = code;
        Console.WriteLine($"stand-in: {purpose} code for {email}: {code}");
        return code;
    }

    /// <summary>Ends every session of <paramref name="u"/> but <paramref name="keep"/>; answers how many ended.</summary>
    public static int endSessions(User u, string? keep = null)
    {
        var ended = sessions.Where(s => s.Value.user == u && s.Key != keep).Select(s => s.Key).ToList();
        ended.ForEach(t => sessions.Remove(t));
        return ended.Count;
    }

    public static bool takeCode(string purpose, string email, string code, bool keep = false)
    {
        var ok = code.Length > 0 && codes.TryGetValue(purpose + ":" + email, out var c) && c == code;
        if (ok && !keep) codes.Remove(purpose + ":" + email);
        return ok;
    }
}

/// <summary>Reading and building JSON the way the client's parsers read it.</summary>
public static class J
{
    public static readonly JsonSerializerOptions options = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static JsonNode? node(object? v) => v switch
    {
        null => null,
        JsonNode n => n.DeepClone(),
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        decimal d => JsonValue.Create(d),
        IEnumerable<JsonNode?> e => a(e),
        IEnumerable<string> e => new JsonArray(e.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
        _ => throw new ArgumentException("not JSON: " + v.GetType().Name),
    };

    /// <summary>An object of the pairs given; a null value leaves its key out. Nodes are copied, so a
    /// reply never holds a stored record itself.</summary>
    public static JsonObject o(params (string k, object? v)[] pairs)
    {
        var o = new JsonObject();
        foreach (var (k, v) in pairs) if (v != null) o[k] = node(v);
        return o;
    }

    public static JsonArray a(IEnumerable<JsonNode?>? items = null) =>
        new((items ?? []).Select(x => x?.DeepClone()).ToArray());

    public static JsonObject copy(JsonObject o) => (JsonObject)o.DeepClone();

    /// <summary>Every key of <paramref name="from"/> laid over <paramref name="into"/>.</summary>
    public static JsonObject merge(JsonObject into, JsonObject from)
    {
        foreach (var (k, v) in from) into[k] = v?.DeepClone();
        return into;
    }

    public static string s(JsonObject? o, string k) => o?[k] is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.String => v.GetValue<string>(),
        JsonValueKind.Number => v.ToJsonString(),
        _ => "",
    } : "";

    public static decimal? dn(JsonObject? o, string k) => o?[k] is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.Number => decimal.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture),
        JsonValueKind.String => decimal.TryParse(v.GetValue<string>(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null,
    } : null;

    public static decimal d(JsonObject? o, string k) => dn(o, k) ?? 0m;
    public static bool b(JsonObject? o, string k) => o?[k] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
    public static List<JsonObject> objs(JsonObject? o, string k) => (o?[k] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
    public static List<string> strs(JsonObject? o, string k) => (o?[k] as JsonArray)?.Select(x => x?.ToString() ?? "").ToList() ?? new();
    public static decimal r2(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);
}
