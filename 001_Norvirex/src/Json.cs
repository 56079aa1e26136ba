/*
 * Models JSON values as a small class tree whose description property writes each value back as
 * JSON text, with objects and arrays building their text from their children's. JObj keeps
 * first-seen key order in keys next to a dictionary for lookup. Its typed readers return null,
 * empty or zero defaults instead of throwing when a key is absent or holds another kind of value.
 * JsonText turns plain .NET values into this tree and holds the string quoting shared by object
 * keys and string values.
 */
namespace Norvirex;

using System.Globalization;
using System.Text;

/** A JSON value. */
public abstract class Json
{
    /** The value written as JSON text. */
    public abstract string description { get; }

    /// <summary>
    /// Makes string interpolation and concatenation of any value yield its JSON text.
    /// </summary>
    public override string ToString() => this.description;
    /** Alias for `ToString()`. */
    public string toString() => this.description;
}
/** A JSON object — preserves key order via `keys`, lookup via `map`. */
public sealed class JObj : Json
{
    public IReadOnlyList<string> keys { get; }
    public IReadOnlyDictionary<string, Json> map { get; }
    /// <summary>
    /// A repeated key keeps the position of its first occurrence but the value of its last; for
    /// pairs a=1, b=2, a=3 the keys are a, b and the text is {"a":3,"b":2}.
    /// </summary>
    public JObj(IEnumerable<(string, Json)> pairs)
    {
        var ks = new List<string>();
        var m = new Dictionary<string, Json>();
        foreach (var (k, v) in pairs)
        {
            // Checking before the assignment keeps keys free of duplicates, so keys and map always
            // hold the same set of names.
            if (!m.ContainsKey(k))
                ks.Add(k);
            m[k] = v;
        }
        this.keys = ks;
        this.map = m;
    }
    /// <summary>
    /// Dictionary enumeration order is not dependable, so keys are sorted ordinally to make the
    /// written text repeatable; ordinal comparison puts "B" before "a" because it compares
    /// character codes.
    /// </summary>
    public static JObj fromMap(IReadOnlyDictionary<string, Json> map) =>
        new JObj(map.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => (k, map[k])));
    public JObj() : this([]) { }
    /// <summary>
    /// Null means the key is absent; a key holding JSON null yields a JNull instance, not null.
    /// </summary>
    public Json? this[string key] => this.map.TryGetValue(key, out var v) ? v : null;
    public bool has(string key) => this.map.ContainsKey(key);
    public string? str(string key) => (this[key] as JStr)?.value;
    public string text(string key) => this.str(key) ?? "";
    /// <summary>
    /// Numbers sent as JSON strings are accepted as well as JSON numbers, both through
    /// DecimalExt.strict; any other kind of value, or an absent key, gives null.
    /// </summary>
    public decimal? dec(string key)
    {
        return this[key] switch
        {
            JNum n => n.@decimal,
            JStr s => DecimalExt.strict(s.value),
            _ => null,
        };
    }
    /** Numeric value at `key`, or 0 when absent or not a number (no throw) — money columns are only ever summed or shown. */
    public decimal money(string key) => this.dec(key) ?? 0m;
    /// <summary>
    /// Null only when dec is null; otherwise the result is whatever DecimalExt.toLong gives for the
    /// decimal.
    /// </summary>
    public long? @long(string key)
    {
        var d = this.dec(key);
        return d.HasValue ? DecimalExt.toLong(d.GetValueOrDefault()) : null;
    }
    public int? @int(string key)
    {
        var d = this.dec(key);
        return d.HasValue ? DecimalExt.toInt(d.GetValueOrDefault()) : null;
    }
    /// <summary>
    /// Only a JSON true counts; a string "true", a number or an absent key all read as false.
    /// </summary>
    public bool @bool(string key) => (this[key] as JBool)?.value ?? false;
    public JObj? obj(string key) => this[key] as JObj;
    /// <summary>
    /// An absent key or a non-array value reads as an empty list, so callers can iterate without
    /// null checks.
    /// </summary>
    public IReadOnlyList<Json> arr(string key) => (this[key] as JArr)?.list ?? [];
    /** Object entries of the array at `key` — non-object entries are dropped. */
    public List<JObj> objs(string key) => [.. this.arr(key).OfType<JObj>()];
    /** String entries of the array at `key` — non-string entries are dropped. */
    public List<string> strings(string key) => [.. this.arr(key).OfType<JStr>().Select(s => s.value)];
    /// <summary>
    /// Pairs come out in keys order, the same order description writes them.
    /// </summary>
    public List<(string, Json)> entries => [.. keys.Select(k => (k, map[k]))];
    public override string description
    {
        get
        {
            var sb = new StringBuilder("{");
            for (var i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Keys go through the same escaping as string values.
                JsonText.appendQuoted(sb, keys[i]);
                sb.Append(':');
                sb.Append(map[keys[i]].description);
            }
            sb.Append('}');
            return sb.ToString();
        }
    }
}
/** A JSON array. */
public sealed class JArr : Json
{
    public JArr(IReadOnlyList<Json> list) { this.list = list; }
    public IReadOnlyList<Json> list { get; }
    public override string description =>
        "[" + string.Join(",", list.Select(j => j.description)) + "]";
}
/** A JSON string. */
public sealed class JStr : Json
{
    public JStr(string value) { this.value = value; }
    public string value { get; }
    public override string description
    {
        get
        {
            var sb = new StringBuilder();
            JsonText.appendQuoted(sb, this.value);
            return sb.ToString();
        }
    }
}
/** A JSON number, kept as its exact source literal; value reads go through `decimal`. */
public sealed class JNum : Json
{
    public JNum(string literal) { this.literal = literal; }
    public string literal { get; }
    /** The literal's value, or 0 when it does not parse. */
    public decimal @decimal => DecimalExt.strict(this.literal) ?? 0m;
    public override string description => this.literal;
}
/** A JSON boolean. */
public sealed class JBool : Json
{
    public JBool(bool value) { this.value = value; }
    public bool value { get; }
    public override string description => this.value ? "true" : "false";
}
/** A JSON null. */
public sealed class JNull : Json
{
    public override string description => "null";
}
public static class JsonText
{
    internal static void appendQuoted(StringBuilder s, string v)
    {
        s.Append('"');
        foreach (var c in v)
        {
            switch (c)
            {
                case '"': s.Append("\\\""); break;
                case '\\': s.Append("\\\\"); break;
                case '\n': s.Append("\\n"); break;
                case '\r': s.Append("\\r"); break;
                case '\t': s.Append("\\t"); break;
                default:
                    if (c < 0x20)
                        s.Append("\\u").Append(((int)c).ToString("x4"));
                    else
                        s.Append(c);
                    break;
            }
        }
        s.Append('"');
    }
    /// <summary>
    /// Pairs whose value is null are left out rather than written as JSON null, so obj(("a", null),
    /// ("b", 1)) gives {"b":1}; passing no pairs gives an empty object.
    /// </summary>
    public static JObj obj(params (string, object?)[] pairs)
    {
        var kept = new List<(string, Json)>();
        foreach (var (k, raw) in pairs)
        {
            if (raw == null) continue;
            kept.Add((k, toJson(raw)));
        }
        return new JObj(kept);
    }
    /// <summary>
    /// The order of checks matters: string must come before IEnumerable or it would become an array
    /// of characters, and IDictionary before IEnumerable or a dictionary would become an array of
    /// its entries.
    /// </summary>
    public static Json toJson(object? v)
    {
        if (v == null) return new JNull();
        if (v is Json ja) return ja;
        if (v is string s) return new JStr(s);
        if (v is bool b) return new JBool(b);
        if (v is decimal d) return new JNum(DecimalExt.toPlainString(d));
        // Invariant culture keeps the current culture's formatting out of the literal, so the text
        // stays valid JSON.
        if (v is int i) return new JNum(i.ToString(CultureInfo.InvariantCulture));
        if (v is long l) return new JNum(l.ToString(CultureInfo.InvariantCulture));
        if (v is System.Collections.IDictionary dict)
        {
            // Each key is cast to string, so a dictionary with non-string keys throws
            // InvalidCastException; values convert recursively and fromMap sorts the keys.
            return JObj.fromMap(dict.Keys.Cast<object>().ToDictionary(k => (string)k, k => toJson(dict[k])));
        }
        if (v is System.Collections.IEnumerable e) return new JArr([.. e.Cast<object>().Select(toJson)]);
        // Any type not matched above, such as double or float, is rejected.
        throw new InvalidOperationException($"not JSON: {v.GetType()}");
    }
}
public sealed class JsonParseException : Exception
{
    public JsonParseException(string message) : base(message) { }
}
