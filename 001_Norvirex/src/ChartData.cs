using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex
{
    /// Home client-share donut data. Documents are grouped in first-seen order by (clientId,
    /// clientName). Each group is summed as either received amounts or revenue, with the revenue
    /// taking its sign per document type and the with-VAT mode. Only positive groups count. They are
    /// sorted descending, with ties kept in grouped order. Rows are the top 6, plus a
    /// "שאר הלקוחות (n)" bucket for the rest. max is the largest group, or 1 when there is none.
    public sealed record HomeShares(
        List<HomeShare> rows, decimal total, decimal max, bool isEmpty)
    {
        public static HomeShares of(
            IEnumerable<Doc> inPeriod,
            IReadOnlyDictionary<string, int> signs,
            bool withVat,
            bool received = false)
        {
            var byClient = ListExt.groupByOrdered(inPeriod, d => (d.clientId, d.clientName))
                .Select(g => (g.Item1, g.Item2.Aggregate(0m, (a, d) => a + (received
                    ? G.receivedOf(d)
                    : G.revenueOf(d, signs.GetValueOrDefault(d.type), withVat)))))
                .Where(x => DecimalExt.signum(x.Item2) > 0)
                .ToList()
                .Select((e, i) => (e, i))
                .OrderByDescending(x => x.e.Item2)
                .ThenBy(x => x.i)
                .Select(x => x.e)
                .ToList();

            var total = byClient.Aggregate(0m, (a, e) => a + e.Item2);
            // A max of 1 keeps bar scaling from dividing by zero when there is no client.
            var max = byClient.Count > 0 ? byClient[0].Item2 : 1m;

            var rows = byClient.Take(6).Select(e => new HomeShare(e.Item1.Item1, e.Item1.Item2, e.Item2)).ToList();

            if (byClient.Count > 6)
            {
                rows.Add(new HomeShare(
                    null,
                    "שאר הלקוחות (" + (byClient.Count - 6) + ")",
                    byClient.Skip(6).Aggregate(0m, (a, e) => a + e.Item2)));
            }

            return new HomeShares(rows, total, max, byClient.Count == 0);
        }
    }

    public sealed class CubicBezierEasing
    {
        public CubicBezierEasing(double a, double b, double c, double d)
        {
            this.x1 = a;
            this.y1 = b;
            this.x2 = c;
            this.y2 = d;
        }

        /// One coordinate of a cubic Bezier from (0,0) to (1,1) with control values p1 and p2.
        /// transform finds the parameter for the x value with a fixed bisection, then returns its y.
        static double bezier(double p1, double p2, double t)
        {
            var u = 1 - t;
            return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
        }

        public double transform(double fraction)
        {
            // Values at or outside 0 and 1, and NaN, pass through unchanged.
            if (!(fraction > 0 && fraction < 1))
            {
                return fraction;
            }

            var lo = 0.0;
            var hi = 1.0;
            // Sixty halvings shrink the interval below double precision, and the search assumes x
            // rises with t.
            for (var i = 0; i < 60; i++)
            {
                var mid = (lo + hi) / 2;
                if (bezier(x1, x2, mid) < fraction)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            return bezier(y1, y2, (lo + hi) / 2);
        }

        private double x1;
        private double y1;
        private double x2;
        private double y2;
    }

    /// Staggered chart animation: item i starts step ms after item i-1. Each item runs for dur ms,
    /// eased by the shared chart curve.
    public sealed class Stagger
    {
        private static readonly CubicBezierEasing ChartEase = new CubicBezierEasing(0.2, 0.7, 0.2, 1.0);

        public Stagger(int step, int dur)
        {
            this.step = step;
            this.dur = dur;
        }

        public int total(int n)
        {
            // Example: step 40, dur 300 and n 5 give 460 ms; n of 0 or 1 gives dur.
            return dur + step * Math.Max(n - 1, 0);
        }

        public double at(double ms, int i)
        {
            // Before its start an item sits at 0, and after dur ms it sits at 1; a zero dur
            // divides to infinity or NaN.
            return ChartEase.transform(Math.Min(Math.Max((ms - i * step) / dur, 0.0), 1.0));
        }

        private int step;
        private int dur;
    }

    /// Expenses this month up to today vs last month up to the same day-of-month. That day is capped
    /// at last month's length, so Dec 31 ⇒ Nov 30. null when neither month has any row.
    public sealed record ExpMonth(decimal cur, decimal prev, int end, int prevMonth, int cnt,
        bool lastAny)
    {
        public int? pct
        {
            //  Guard: a tiny prior month inflates the ratio.
            get => prev > 0m && prev * 10m >= cur
                ? (int)Math.Round((double)((cur - prev) * 100m / prev), MidpointRounding.AwayFromZero)
                : null;
        }

        public static ExpMonth of(IEnumerable<Expense> list, LocalDate today)
        {
            var ym = YearMonth.from(today);
            var lym = ym.minusMonths(1);
            // Clamping keeps the previous-month window inside that month: on Mar 31 after a 29-day
            // February, end is 29, so all of February counts.
            var end = Math.Min(today.dayOfMonth, lym.lengthOfMonth());
            var prevPre = lym.toString();
            var curPre = ym.toString();
            var todayS = today.toString();
            var cur = 0m;
            var prev = 0m;
            var cnt = 0;
            var lastAny = false;
            foreach (var e in list)
            {
                var p = StringExt.take(e.date, 7);
                // Ordinal comparison of the first ten characters treats dates as sortable text, so
                // rows later in this month than today are left out.
                if (p == curPre && string.CompareOrdinal(StringExt.take(e.date, 10), todayS) <= 0)
                {
                    cnt++;
                    cur += e.total;
                }
                else if (p == prevPre)
                {
                    lastAny = true;
                    // A day that cannot be parsed becomes 99, which exceeds any end, so that row
                    // sets lastAny but adds nothing to prev.
                    var d0 = int.TryParse(StringExt.take(StringExt.drop(e.date, 8), 2), out var n) ? n : 99;
                    if (d0 <= end)
                    {
                        prev += e.total;
                    }
                }
            }

            // A previous month with rows but none inside the window still yields a result, with
            // prev at 0.
            return cnt > 0 || lastAny ? new ExpMonth(cur, prev, end, lym.monthValue, cnt, lastAny) : null;
        }
    }
}
