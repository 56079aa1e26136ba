/*
 * Keeps the bank-transaction list for one screen, loaded page by page under the current filter,
 * together with the account list, a multi-select set and single and bulk edits. fetch(true) starts
 * over from offset 0, and fetch(false) appends the next page. The gen counter ties each async
 * response to the request that started it, so answers to an older filter are dropped. applyFilter,
 * update and bulk all go back through fetch or loadAccounts, and every state change ends in
 * notify().
 */
namespace Norvirex;

public sealed class CashModel : Observable
{
    readonly AppModel app;

    public VList<CashAccount>? accounts { get; private set; }

    public string? accountsError { get; private set; }

    /// <summary>
    /// True only when at least one account exists and every account is business-only, so a null or
    /// empty list gives false.
    /// </summary>
    public bool allBusiness => (accounts ?? VList<CashAccount>.Empty).Count > 0
        && (accounts ?? VList<CashAccount>.Empty).All(a => a.businessOnly);

    /// <summary>
    /// Gives false when accounts are not loaded or no account matches t.accountId.
    /// </summary>
    public bool businessOnly(BankTx t)
        => accounts?.FirstOrDefault(a => a.id == t.accountId)?.businessOnly ?? false;

    public CashFilter filter { get; private set; } = new();

    public int total { get; private set; }

    public decimal credit { get; private set; }

    public decimal debit { get; private set; }

    public VList<BankTx> rows { get; private set; } = VList<BankTx>.Empty;

    public bool loading { get; private set; }

    public bool loaded { get; private set; }

    /// <summary>Last page reached.</summary>
    public bool done { get; private set; }

    /// <summary>Set on a failed load. The rows already on screen stay, so switching tabs and back is never empty.</summary>
    public string? error { get; private set; }

    public bool selecting { get; private set; }

    public HashSet<string> picked { get; set; } = [];

    public bool busy { get; private set; }

    public CashModel(AppModel app)
    {
        this.app = app;
        // Without the bank.view permission accounts stays null, so allBusiness is false and every
        // businessOnly(t) call returns false.
        accounts = app.can("bank.view") ? app.api.peek(a => a.bankAccounts()) : null;
        // A pending cashFind is used once: it sets a filter over all periods that searches by its
        // title, and is then cleared so the next CashModel starts unfiltered.
        var look = app.cashFind;
        if (look != null)
        {
            filter = new CashFilter { period = "all", q = look.title };
            app.cashFind = null;
        }
    }

    /// <summary>
    /// Goes up by one on each reset fetch, and async callbacks compare it with the value they
    /// captured.
    /// </summary>
    int gen;

    public void reload()
    {
        loadAccounts();
        fetch(true);
    }

    /// <summary>Quiet unless it was never filled.</summary>
    public void loadAccounts()
    {
        _ = Job.launch(async () =>
        {
            try
            {
                accounts = await app.api.bankAccounts();
                accountsError = null;
            }
            catch (ApiException e)
            {
                // A failure only shows an error when no account list was ever loaded, because an
                // older list stays in place; other exceptions are swallowed, but notify still
                // runs.
                if (accounts == null) accountsError = e.message;
            }
            catch
            {
            }
            notify();
        });
    }

    /// <summary>Scrolling down asks only for the next page, the count on top relates to the request, not to what shows.</summary>
    public void fetch(bool reset)
    {
        // A next-page call is dropped while a load is running or after the last page, but a reset
        // always goes ahead and its gen bump makes the older response be ignored.
        if (!reset && (loading || done)) return;
        if (reset) gen++;
        var g = gen;
        loading = true;
        if (reset) done = false;
        notify();

        var f = filter;
        // When every account is business-only, the class filter is sent empty.
        if (allBusiness) f = f with { cls = "" };
        // Pages are 50 rows, and the offset is the number already shown, so with 100 rows loaded
        // the request starts at 100.
        var offset = reset ? 0 : rows.Count;

        _ = Job.launch(async () =>
        {
            try
            {
                var page = await app.api.bankTxPage(f, offset, 50);
                // filter changed while this was in flight
                if (g != gen) return;
                // Ids already shown are skipped when appending, so a row that shifted between
                // pages is not listed twice.
                var have = rows.Select(r => r.id).ToHashSet();
                rows = reset ? page.rows : rows.AddRange(page.rows.Where(r => !have.Contains(r.id)));
                total = page.total;
                credit = page.credit;
                debit = page.debit;
                // The list is finished when the shown count reaches the server total or a page
                // comes back empty, so with a total of 120, the third page of 50 ends it.
                done = rows.Count >= page.total || page.rows.Count == 0;
                error = null;
                loaded = true;
            }
            catch (ApiException e)
            {
                // Errors from an outdated request are ignored, and a cancellation sets no error at
                // all.
                if (g == gen) error = e.message;
            }
            catch (Exception e)
            {
                if (g == gen && e is not OperationCanceledException) error = e.Message;
            }
            // Only the current request clears loading, because an outdated one finishing must not
            // hide the spinner of the newer one.
            if (g == gen) loading = false;
            notify();
        });
    }

    public void applyFilter(CashFilter f)
    {
        // Filters are compared by value, so applying an equal filter keeps the selection and does
        // not reload.
        if (f == filter) return;
        filter = f;
        picked = [];
        fetch(true);
    }

    public void startPicking(string? id = null)
    {
        selecting = true;
        if (id != null) picked.Add(id);
        notify();
    }

    public void stopPicking()
    {
        selecting = false;
        picked = [];
        notify();
    }

    public void toggle(string id)
    {
        // Remove returns false when the id was not picked, and in that case it gets added.
        if (!picked.Remove(id)) picked.Add(id);
        notify();
    }

    public void pickAll()
    {
        // Only rows already loaded can be picked, not every row that matches the filter.
        picked = rows.Select(r => r.id).ToHashSet();
        notify();
    }

    void replace(BankTx t)
    {
        // The row keeps its position in the list, and if its id is not shown, rows stay as they
        // were.
        rows = rows.Select(r => r.id == t.id ? t : r).toVList();
    }

    /// <summary>
    /// Runs in order: swap in the server's copy of the row, notify, call onDone, show the optional
    /// toast, then refresh accounts. API errors become a toast and other failures are swallowed.
    /// </summary>
    public Task update(BankTx t, JObj body, string? toast = null, Action<BankTx>? onDone = null)
    {
        return Job.launch(async () =>
        {
            try
            {
                var changed = await app.api.updateBankTx(t.id, body);
                replace(changed);
                notify();
                onDone?.Invoke(changed);
                if (toast != null) app.toast(toast);
                // totals and per-account balances can have moved
                loadAccounts();
            }
            catch (ApiException e)
            {
                app.toast(e.message);
            }
            catch { }
        });
    }

    public void bulk(bool? handled = null, string? cls = null)
    {
        // The request uses a copy, so toggles made while it runs do not change it.
        var ids = picked.ToHashSet();
        // An empty selection or a bulk request already running stops here.
        if (ids.Count == 0 || busy) return;
        busy = true;
        notify();
        _ = Job.launch(async () =>
        {
            try
            {
                var n = await app.api.bankTxBulk(ids, handled, cls);
                // On success the selection is cleared and the list and accounts reload from the
                // start; busy is released whether or not the request worked.
                stopPicking();
                app.toast(G.cashBulkToast(n, handled, cls));
                fetch(true);
                loadAccounts();
            }
            catch (ApiException e)
            {
                app.toast(e.message);
            }
            catch { }
            busy = false;
            notify();
        });
    }
}
