/*
 * Keeps key-value settings in memory. MemorySecretStore holds secrets in a locked dictionary for
 * the session, while Prefs holds JSON values and mirrors them to a JSON file. Prefs reads the file
 * once in its constructor. Every setter, removal or clear then rewrites the whole file while
 * holding the same lock the readers take. A null path keeps Prefs purely in memory.
 */
namespace Norvirex;

using System.Text.Json.Nodes;

/// <summary>
/// Keeps secrets in memory only, for the length of the session.
/// </summary>
public sealed class MemorySecretStore : SecretStore
{
    private readonly Dictionary<string, string> values = new();

    public string? get(string key) { lock (values) return values.TryGetValue(key, out string? v) ? v : null; }

    public void set(string key, string? value)
    {
        lock (values)
        {
            // A null value deletes the key, so get returns null for it afterwards.
            if (value is null) values.Remove(key); else values[key] = value;
        }
    }
}

public sealed class Prefs
{
    private readonly string? path;
    private readonly Dictionary<string, JsonNode?> values;
    private readonly object gate = new();

    public Prefs(string? path)
    {
        this.path = path;
        values = [];
        // A missing file, or one whose root is not a JSON object, leaves the settings empty.
        if (path is not null && File.Exists(path))
        {
            try
            {
                // Each value is cloned because a JsonNode can have only one parent, and these
                // still belong to the parsed object.
                if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject o)
                    foreach (var (key, value) in o) values[key] = value?.DeepClone();
            }
            catch { /* an unreadable file reads as a first run */ }
        }
    }

    /// <summary>
    /// Callers already hold gate, so the whole dictionary is written as one consistent snapshot.
    /// </summary>
    private void save()
    {
        if (path is null) return;
        try
        {
            var o = new JsonObject();
            // Cloned again so the stored nodes never become children of this temporary object.
            foreach (var (key, value) in values) o[key] = value?.DeepClone();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a side file and then moving it over the target means an interrupted write
            // does not leave a half-written settings file.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false }));
            File.Move(tmp, path, overwrite: true);
        }
        catch { /* a failed write leaves the previous file in place */ }
    }

    public bool has(string key) { lock (gate) return values.ContainsKey(key); }

    public string? @string(string key)
    {
        // A missing key or a value of another JSON type gives null; the bool and integer readers
        // likewise fall back to false and 0.
        lock (gate) return values.TryGetValue(key, out JsonNode? v) && v is JsonValue jv && jv.TryGetValue(out string? s) ? s : null;
    }

    public bool @bool(string key)
    {
        lock (gate) return values.TryGetValue(key, out JsonNode? v) && v is JsonValue jv && jv.TryGetValue(out bool b) && b;
    }

    public int integer(string key)
    {
        lock (gate) return values.TryGetValue(key, out JsonNode? v) && v is JsonValue jv && jv.TryGetValue(out int i) ? i : 0;
    }

    public List<string>? stringArray(string key)
    {
        lock (gate)
            return values.TryGetValue(key, out JsonNode? v) && v is JsonArray a
                ? a.Select(x => x?.GetValue<string>() ?? "").ToList()
                : null;
    }

    public void set(string key, string value) { lock (gate) { values[key] = JsonValue.Create(value); save(); } }

    public void set(string key, bool value) { lock (gate) { values[key] = JsonValue.Create(value); save(); } }

    public void set(string key, int value) { lock (gate) { values[key] = JsonValue.Create(value); save(); } }

    public void set(string key, IEnumerable<string> value)
    {
        lock (gate) { values[key] = new JsonArray(value.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()); save(); }
    }

    public void remove(string key)
    {
        // The file is rewritten only when the key was actually present.
        lock (gate) if (values.Remove(key)) save();
    }

    /// <summary>
    /// Returns a copy, so callers may change settings while iterating over it.
    /// </summary>
    public List<string> keys() { lock (gate) return values.Keys.ToList(); }

    public void clear(IEnumerable<string>? kept = null)
    {
        lock (gate)
        {
            // With no kept list every key is removed; the file is rewritten even when nothing
            // changed.
            HashSet<string> keep = (kept ?? []).ToHashSet();
            // The keys to drop are copied into a list first because removing from a dictionary
            // while enumerating its keys throws.
            foreach (string k in values.Keys.Where(k => !keep.Contains(k)).ToList()) values.Remove(k);
            save();
        }
    }
}
