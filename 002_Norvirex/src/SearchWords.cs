using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Norvirex;

/// <summary>
/// The widened query terms: a word found in a name maps to further queries
/// that should find that name. The JSON holds groups of word to an array of
/// queries; "=word" matches a whole name only, "word" any name containing it.
/// A top-level "_" entry is skipped.
/// </summary>
public static class SearchWords
{
    static readonly object gate = new();
    static List<(string word, List<string> qs)>? entries;
    // name to its widened queries, built once per name.
    static readonly Dictionary<string, List<string>> cache = new();

    /// <summary>
    /// Replaces the words, normalised the way search folds them, and drops
    /// every cached lookup.
    /// </summary>
    public static void set(IEnumerable<(string word, IEnumerable<string> qs)> list)
    {
        // Normalising happens outside the lock, so readers are held only while the list and cache
        // are swapped.
        List<(string word, List<string> qs)> next =
            list.Select(x => (norm(x.word), x.qs.Select(norm).Distinct().ToList())).ToList();
        lock (gate)
        {
            entries = next;
            // Cached lookups were built from the old words, so they are dropped together with
            // them.
            cache.Clear();
        }
    }

    /// <summary>Parsed in file order. An unreadable file gives no words, so search simply runs unwidened.</summary>
    public static List<(string word, IEnumerable<string> qs)> parse(string json)
    {
        List<string> order = [];
        Dictionary<string, List<string>> by = [];
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                if (p.Name == "_" || p.Value.ValueKind != JsonValueKind.Object) continue;
                foreach (JsonProperty w in p.Value.EnumerateObject())
                {
                    if (w.Value.ValueKind != JsonValueKind.Array) continue;
                    // A word that appears in several groups keeps its first position, and its
                    // queries from every group are merged.
                    if (!by.ContainsKey(w.Name)) { order.Add(w.Name); by[w.Name] = []; }
                    foreach (JsonElement e in w.Value.EnumerateArray())
                    {
                        string? s = e.GetString();
                        // Non-string array items give null and are left out.
                        if (s != null) by[w.Name].Add(s);
                    }
                }
            }
        }
        catch (JsonException) { return []; }
        return order.Select(k => (k, (IEnumerable<string>)by[k])).ToList();
    }

    /// <summary>Loads the words on first use.</summary>
    static List<(string word, List<string> qs)> list()
    {
        // The load runs outside the lock, so two first callers may both parse the file; the later
        // set simply replaces the earlier one.
        lock (gate) if (entries != null) return entries;
        set(parse(AppPaths.dictionary("search-words") ?? "{}"));
        // Falls back to an empty list if the words were cleared in between.
        lock (gate) return entries ?? [];
    }

    /// <summary>The widened queries for a name.</summary>
    public static List<string> of(string name)
    {
        string n = norm(name);
        if (n.Length == 0) return [];
        var e = list();
        // The cache check comes after loading, so a set during the load cannot leave an entry
        // built from the old words.
        lock (gate) if (cache.TryGetValue(n, out List<string>? hit)) return hit;
        List<string> qs = e
            .Where(x => x.word.StartsWith('=') ? n == x.word[1..] : n.Contains(x.word))
            .SelectMany(x => x.qs).Distinct().ToList();
        lock (gate) cache[n] = qs;
        return qs;
    }

    /// <summary>
    /// True when a typed query of at least two letters is found in one of the
    /// name's widened queries.
    /// </summary>
    public static bool hit(string query, string name)
    {
        // One-letter queries are dropped, since they would match almost every widened query.
        var qs = G.searchQs(query).Select(q => q.ToLowerInvariant()).Where(q => q.Length >= 2).ToList();
        return qs.Count > 0 && of(name).Any(w => qs.Any(q => w.Contains(q)));
    }

    /// <summary>Folds a word the way search does: bare letters, lower case, trimmed.</summary>
    static string norm(string s) => G.searchBare(s).ToLowerInvariant().Trim();
}
