/*
 * Builds the client overview's chart data from a document list. The months are chartMonths
 * consecutive months ending with the month of now, oldest first. Each month has an income sum and
 * a receipts sum, computed in the same order as the months.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>
/// The client overview's charts — per-month income and receipts over the last
/// `chartMonths` months, the open documents, and whether anything was issued (a pure derive).
/// </summary>
public sealed record ClientOverviewFigures(
    List<YearMonth> months,
    List<decimal> income,
    List<decimal> receipts,
    List<Doc> open,
    bool hasIssued)
{
    public static ClientOverviewFigures of(IEnumerable<Doc> docs, IReadOnlyDictionary<string, int> signs, LocalDate now, int chartMonths = 6, bool patur = false)
    {
        var all = docs.ToList();
        var thisMonth = YearMonth.@from(now);
        // Counts back from the current month. With chartMonths 6, i = 0 gives five months back and
        // i = 5 gives the current month.
        var months = Enumerable.Range(0, chartMonths).Select(i => thisMonth.minusMonths(chartMonths - 1 - i)).ToList();
        List<Doc> dated(YearMonth ym) =>
            all.Where(d => d.issueDate?.StartsWith(ym.ToString(), StringComparison.Ordinal) ?? false).ToList();
        return new ClientOverviewFigures(
            months,
            months.Select(ym =>
                dated(ym).Aggregate(0m, (a, d) =>
                    a + (patur ? G.receivedOf(d) : G.revenueOf(d, signs.TryGetValue(d.type, out var sign) ? sign : 0, true)))
            ).ToList(),
            months.Select(ym =>
                dated(ym).Where(d => d.paysCount)
                    .Aggregate(0m, (a, d) => a + d.ils(d.paidTotal))
            ).ToList(),
            all.Where(d => G.isOpen(d)).ToList(),
            all.Any(d => !d.isDraft)
        );
    }
}
