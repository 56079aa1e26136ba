using System;
using System.Linq;

namespace Norvirex;

/// <summary>
/// Plain substring matching for row words, with no widening.
/// </summary>
public static class SearchMatch
{
    /// <summary>
    /// Whether a typed search lands on any of a row's words, as written or as
    /// translated.
    /// </summary>
    public static bool searchHit(string query, params string[] xs)
    {
        // With no usable queries, nothing matches.
        var qs = G.searchQs(query);
        return qs.Count > 0
            && xs.Any(x => qs.Any(q => G.searchBare(x).Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || G.searchBare(I18n.t(x)).Contains(q, StringComparison.CurrentCultureIgnoreCase)));
    }
}
