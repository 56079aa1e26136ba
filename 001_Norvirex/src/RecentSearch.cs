namespace Norvirex;

/// <summary>What the mobile account last put on its search screen — read back without a server.</summary>
public sealed record RecentSearchData(VList<RecentOpen> opened, VList<string> qs)
{
    public static readonly RecentSearchData Empty = new(VList<RecentOpen>.Empty, VList<string>.Empty);
}

/// <summary>One card it last had open.</summary>
public sealed record RecentOpen(string k, string id, string t = "", string d = "");

/// <summary>
/// What the mobile account last put on its search screen, per business: the cards it had open
/// and the last queries. Kept on the phone.
/// </summary>
public static class RecentSearch
{
    /// <summary>
    /// The screen shows this many entries while up to keepN are stored, so removing one can surface
    /// an older one.
    /// </summary>
    public const int show = 3;
    private const int keepN = 6;

    public static RecentSearchData load(SessionStore store, string biz)
    {
        try
        {
            // A blank store reads as "{}", and anything that is not an object, or fails to parse,
            // gives Empty.
            if (JsonParser.parse(store.recentSearch(biz).ifBlank(() => "{}")) is not JObj o)
                return RecentSearchData.Empty;
            return new RecentSearchData(
                new VList<RecentOpen>(o.objs("opened").Select(o => new RecentOpen(o.text("k"), o.text("id"), o.text("t"), o.text("d")))
                    .Where(o => o.k.Length > 0 && o.id.Length > 0).ToList()),
                new VList<string>(o.strings("qs").Where(q => q.isNotBlank()).ToList()));
        }
        catch { return RecentSearchData.Empty; }
    }

    private static void save(SessionStore store, string biz, IEnumerable<RecentOpen> opened, IEnumerable<string> qs)
    {
        var o = JsonText.obj(("opened", opened.Select(x => (object?)JsonText.obj(("k", x.k), ("id", x.id), ("t", x.t), ("d", x.d))).ToList()),
                             ("qs", qs.ToList()));
        store.setRecentSearch(biz, o.description);
    }

    /// <summary>Records a query and, when given, an opened card; pass null to record the query alone.</summary>
    public static void keep(SessionStore store, string biz, RecentOpen? opened, string q)
    {
        var r = load(store, biz);
        var t = q.trim();
        // Queries under two characters are not stored. A new query goes first and replaces any
        // older one that compares equal under searchBare, then the list is cut to six.
        var qs = t.Length < 2 ? r.qs.ToList() : new[] { t }.Concat(r.qs.Where(x => G.searchBare(x) != G.searchBare(t))).Take(keepN).ToList();
        var ops = opened != null
            ? new[] { opened }.Concat(r.opened.Where(x => x.k != opened.k || x.id != opened.id)).Take(keepN).ToList()
            : r.opened.ToList();
        save(store, biz, ops, qs);
    }

    /// <summary>Drops one opened card.</summary>
    public static void removeOpened(SessionStore store, string biz, RecentOpen o)
    {
        var r = load(store, biz);
        save(store, biz, r.opened.Where(x => x.k != o.k || x.id != o.id), r.qs);
    }

    /// <summary>Drops one query by hand.</summary>
    public static void removeQuery(SessionStore store, string biz, string q)
    {
        var r = load(store, biz);
        // Removal matches the exact stored text, unlike keep, which compares searchBare forms.
        save(store, biz, r.opened, r.qs.Where(x => x != q));
    }

    public static void clear(SessionStore store, string biz) =>
        save(store, biz, Array.Empty<RecentOpen>(), Array.Empty<string>());
}
