using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>
/// The client's place in its bookkeeper's own book: the last twelve months' revenue per
/// anonymized client (the privacy line — the bookkeeper's «סה״כ» is the same prefix of the
/// same sums, and they see no client beyond it), `mine` the signed total behind `percent`%
/// of `total`, `place` the 1-based rank and `count` the clients counted, `place` 0 where
/// this client has no revenue — so the overview says where the year stands without ever
/// reading another client. A pure derive; `percent` is the chart line's height for this
/// client alone.
/// </summary>
public sealed record ClientShare(decimal mine, decimal total, int place, int count)
{
    /// <summary>
    /// Zero when nothing was earned overall, so the share never divides by zero or goes negative.
    /// </summary>
    public double percent =>
        DecimalExt.signum(total) <= 0 ? 0.0 : DecimalExt.toDouble(mine) / DecimalExt.toDouble(total) * 100.0;

    public static ClientShare of(IEnumerable<Doc> all, string clientId, IReadOnlyDictionary<string, int> signs, LocalDate now, bool patur = false)
    {
        var from = YearMonth.@from(now);
        // Eleven back from this month gives twelve months including it; in June the window opens
        // on the first of July last year.
        from = from.minusMonths(11);
        var start = from.atDay(1).ToString();
        var by = new Dictionary<string, decimal>();
        var order = new List<string>();
        foreach (var d in all)
        {
            // Ordinal comparison on the date text works only while issue dates share the start's
            // year-first format.
            if (d.issueDate != null && string.CompareOrdinal(d.issueDate, start) >= 0)
            {
                var id = d.clientId;
                if (id != null)
                {
                    if (!by.ContainsKey(id))
                    {
                        // First-seen order is kept so equal revenues rank in the order the
                        // documents arrived.
                        order.Add(id);
                        by[id] = 0m;
                    }
                    by[id] = by[id] + (patur ? G.receivedOf(d) : G.revenueOf(d, signs.TryGetValue(d.type, out var sign) ? sign : 0, true));
                }
            }
        }
        // Clients whose net is zero or negative are left out of both the total and the count.
        var earning = order.Select((id, i) => (id, i))
            .Where(x => DecimalExt.signum(by[x.id]) > 0)
            .OrderByDescending(x => by[x.id])
            .ThenBy(x => x.i)
            .Select(x => x.id)
            .ToList();
        var total = earning.Aggregate(0m, (a, id) => a + by[id]);
        // A negative own sum is shown as zero, which also sends place to 0.
        var mine = Math.Max(by.TryGetValue(clientId, out var own) ? own : 0m, 0m);
        var place = DecimalExt.signum(mine) > 0 ? earning.IndexOf(clientId) + 1 : 0;
        return new ClientShare(mine, total, place, earning.Count);
    }
}
