namespace Norvirex;

using System.Linq;

/// Home dashboard data: recent documents plus the business-wide counts the
/// stat tiles read. The client count and expense feed come from their own
/// endpoints (GET /clients, GET /expenses). A failed clients call is retried
/// once and then flagged in clientsFailed; the other side feeds keep what
/// they had on failure.
public sealed class HomeModel : Observable
{
    readonly AppModel app;
    public VList<Doc> docs { get; private set; }
    public VList<Client> clientList { get; private set; }
    public int? clients { get; private set; }
    public VList<Expense> expenses { get; private set; }
    public VList<Expense> recentExp { get; private set; }
    public string error { get; private set; }
    public bool clientsFailed { get; private set; }
    public VList<Doc> allocs { get; private set; }
    public Reminders reminders { get; private set; }

    public HomeModel(AppModel app)
    {
        this.app = app;
        docs = app.api.peek<VList<Doc>>(a => a.documents());
        allocs = app.api.peek<VList<Doc>>(a => a.allocationInvoices());
        var c = app.api.peek<VList<Client>>(a => a.clients());
        clientList = c; clients = c?.Count(x => x.isActive);
        // only with expenses.view: the widget is hidden without it
        recentExp = app.can("expenses.view")
            ? app.api.peekV<(VList<Expense> items, ExpenseTotals totals)>(a => a.expenses(limit: 8))?.Item1
            : null;
        // the default window the figures are computed over; gated like
        // /expenses itself
        if (app.can("expenses.view"))
        {
            var from = G.homeExpensesFrom();
            expenses = app.api.peekV<(VList<Expense> items, ExpenseTotals totals)>(a => a.expenses(from))?.Item1;
        }
        else expenses = null;
    }

    async Task<T> orNull<T>(Func<Task<T>> f) where T : class
    {
        try { return await f(); }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    Task<VList<Client>> clientsOrNil() => orNull(() => app.api.clients());
    Task<VList<Doc>> allocsOrNil() => orNull(() => app.api.allocationInvoices());

    // vat.view only: the reminders sit on /vat/status and the dashboard card
    // that shows them is gated the same way
    async Task<Reminders> remindersOrNil() => app.can("vat.view") ? await orNull(() => app.api.reminders()) : null;

    // the recent-activity panel, started with the rest; null on failure
    async Task<VList<Expense>> recentExpOrNil() =>
        app.can("expenses.view") ? await orNull(async () => (await app.api.expenses(limit: 8)).items) : null;

    public void load() => Job.launch(async () =>
    {
        update(() => { error = null; clientsFailed = false; });
        try
        {
            // fire the independent GETs first so they run while we wait on
            // /documents
            var first = clientsOrNil();
            var exps = recentExpOrNil();
            var al = allocsOrNil();
            var rem = remindersOrNil();
            // Documents are awaited directly, so an ApiException here skips every later assignment
            // and lands in error, while the side feeds were already started and are simply not
            // awaited.
            docs = await app.api.documents();
            notify();
            var a = await al;
            if (a != null) allocs = a;
            reminders = await rem;
            var c = await first;
            // One retry after a 1.5 s pause; if both calls fail, clientList keeps the cached
            // value, so clientsFailed is set only when nothing was ever loaded.
            if (c == null) { await Coroutines.delay(1500); c = await clientsOrNil(); }
            if (c != null) clientList = c;
            clientsFailed = clientList == null;
            clients = clientList?.Count(x => x.isActive);
            // When expenses.view is not granted the recent task already returned null without a
            // call, and the feed is cleared rather than kept.
            if (app.can("expenses.view"))
            {
                var e = await exps;
                if (e != null) recentExp = e;
            }
            else recentExp = null;
            notify();
            // last: the figures window over /expenses, like the cache at
            // construction; a failure keeps what was there
            if (app.can("expenses.view"))
                try { expenses = (await app.api.expenses(G.homeExpensesFrom())).items; }
                catch (OperationCanceledException) { throw; }
                catch { }
            notify();
        }
        catch (ApiException x) { error = x.message; notify(); }
        catch (OperationCanceledException) { }
    });
}

/// What the dashboard tiles and chart show, derived from the loaded documents
/// and expenses in one pass: the revenue series over the selected period and
/// its sum, the VAT on the period's reported documents, the expense series
/// and its sum over the same months, the VAT claimed on expenses, and what is
/// still open. Pure.
public sealed record HomeFigures(
    List<YearMonth> months, List<Doc> inPeriod, List<decimal> monthly,
    decimal revenue, decimal vat, List<Doc> open, decimal openSum,
    List<decimal> expMonthly, decimal? expTotal, decimal? vatClaimed)
{
    public static HomeFigures of(IReadOnlyList<Doc> docs, IReadOnlyList<Expense> expenses,
        int period, bool withVat, IReadOnlyDictionary<string, int> signs, LocalDate now,
        bool patur = false, bool sample = false)
    {
        // An exempt business never applies VAT to revenue, even when withVat is set.
        var vatOn = withVat && !patur;
        var thisMonth = YearMonth.from(now);
        // anchored at the current month and reaching back; the first month
        // counts from its first day
        var months = Enumerable.Range(0, period).Select(k => thisMonth.minusMonths(period - 1 - k)).ToList();
        // With period 3 in May, months are March, April, May and first is the first of March; a
        // zero period falls back to the current month.
        var first = (months.Count > 0 ? months[0] : thisMonth).atDay(1).toString();
        // received amounts for an exempt business's real documents,
        // revenueOf everywhere else
        decimal rev(Doc d) => patur && !sample ? G.receivedOf(d) : G.revenueOf(d, signs.GetValueOrDefault(d.type), vatOn);
        // Dates compare as ordinal strings, so this relies on ISO yyyy-MM-dd text; a document with
        // no issue date is never in the period.
        var inPeriod = docs.Where(d => d.issueDate != null && string.CompareOrdinal(d.issueDate, first) >= 0).ToList();
        var monthly = months.Select(ym => inPeriod
            .Where(d => d.issueDate?.StartsWith(ym.toString(), StringComparison.Ordinal) == true)
            .Aggregate(decimal.Zero, (a, d) => a + rev(d))).ToList();
        var revenue = monthly.Aggregate(decimal.Zero, (a, b) => a + b);
        var vat = inPeriod.Aggregate(decimal.Zero, (a, d) =>
        {
            var sign = signs.GetValueOrDefault(d.type);
            // A document adds VAT only when its type has a nonzero sign, its status is issued or
            // cancelled and it is in reports; a cancelled one still counts, carrying its type's
            // sign.
            return sign == 0 || d.status is not ("issued" or "cancelled") || !d.inReports
                ? a : a + d.ils(d.vatTotal).multiply(sign);
        });
        var open = docs.Where(d => G.isOpen(d)).ToList();
        var openSum = open.Aggregate(decimal.Zero, (a, d) => a + d.ils(G.openBalance(d)));
        // expense figures only when some expense falls in the last 12 months,
        // and never for the sample data
        var last12 = Enumerable.Range(0, 12).Select(k => thisMonth.minusMonths(k).toString()).ToHashSet();
        // Expenses are used only when at least one falls in the current month or the eleven
        // before; otherwise, or for sample data, every expense figure is null rather than zero.
        var recentExpenses = expenses is { Count: > 0 } && !sample && expenses.Any(e => last12.Contains(e.date.take(7)))
            ? expenses : null;
        var now7 = thisMonth.toString();
        // expenses dated from the first day of the period up to the current month
        var expInPeriod = recentExpenses?.Where(e => string.CompareOrdinal(e.date, first) >= 0
            && string.CompareOrdinal(e.date.take(7), now7) <= 0).ToList();
        var expMonthly = expInPeriod == null ? null :
            months.Select(ym => expInPeriod.Where(e => e.date.StartsWith(ym.toString(), StringComparison.Ordinal))
                .Aggregate(decimal.Zero, (a, e) => a + (vatOn || patur ? e.total : e.net))).ToList();
        var expTotal = expMonthly?.Aggregate(decimal.Zero, (a, b) => a + b);
        // the VAT claimed is filtered by report month (the date's month when
        // unset); an unreported expense claims nothing
        var vatClaimed = recentExpenses?.Where(e =>
        {
            // A blank report month falls back to the date's month, so the window check always has
            // a month to compare.
            var m = e.reportMonth.isBlank() ? e.date.take(7) : e.reportMonth;
            // first[..7] trims the period start to year-month so it compares with report months;
            // e.g. 2024-03-01 becomes 2024-03.
            return string.CompareOrdinal(m, first[..7]) >= 0 && string.CompareOrdinal(m, now7) <= 0;
        })
            .Aggregate(decimal.Zero, (a, e) => e.inReports ? a + e.vatClaimed : a);
        return new(months, inPeriod, monthly, revenue, vat, open, openSum, expMonthly, expTotal, vatClaimed);
    }

    /// Open documents by due date (issue date when there is none), ties kept
    /// in their original order.
    public List<Doc> openByDue => open
        .Select((d, i) => (d, i))
        .OrderBy(x => x.d.dueDate ?? x.d.issueDate, Comparer<string>.Create((x, y) => string.CompareOrdinal(x, y)))
        .ThenBy(x => x.i)
        .Select(x => x.d).ToList();
}
