/*
 * Screen models for a client list, a new-document wizard step and expenses: each shows cached API
 * data at once where there is any, then refreshes it in a background job and calls notify so
 * observers redraw. An ApiException puts its message in an error property. Any other exception is
 * swallowed, and notify still runs except in the two expense loaders. WizTypeModel.create blocks
 * double submission with busy and keeps its job so cancel can reach it. ExpensesModel counts
 * requests so only the latest range updates the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

public sealed class ClientsModel : Observable
{
    readonly AppModel app;
    public List<Client> clients { get; private set; }
    public string error { get; private set; }
    public ClientsModel(AppModel app)
    {
        this.app = app;
        // A cache hit fills the list immediately; a miss leaves clients null until load finishes.
        clients = app.api.peek<VList<Client>>(a => a.clients()) is { } cached ? G.byName(cached) : null;
    }
    public void load() => Job.launch(async () =>
    {
        // Clearing first means a later success hides an earlier failure.
        error = null;
        try { clients = G.byName(await app.api.clients()); }
        catch (ApiException e) { error = e.message; }
        catch { }
        notify();
    });
}

public sealed class WizTypeModel : Observable
{
    readonly AppModel app;
    public readonly string clientId;
    public Client client { get; private set; }
    public string error { get; set; }
    public bool busy { get; private set; }
    Job job;
    public WizTypeModel(AppModel app, string clientId)
    {
        this.app = app;
        this.clientId = clientId;
        // "practice" and "none" are special ids rather than real clients; "none" leaves client
        // null, and any other id starts from the cached client, which may be null until load runs.
        client = clientId == "practice" ? G.PRACTICE_CLIENT : clientId == "none" ? null : app.api.cachedClient(clientId);
    }
    public bool practice => clientId == "practice";
    public bool noClient => clientId == "none";
    public void load()
    {
        if (practice || noClient) return;
        Job.launch(async () =>
        {
            try
            {
                string id = clientId;
                var all = await app.api.clients();
                client = all.FirstOrDefault(c => c.id == id);
                // Falls back to a single-client lookup when the id is missing from the full list;
                // only when both miss is the not-found error set.
                client ??= await app.api.clientOrNull(id);
                if (client == null) error = "הלקוח לא נמצא";
            }
            catch (ApiException e) { error = e.message; }
            catch { }
            notify();
        });
    }
    public void create(DocType t, Action<string> onCreated)
    {
        // Reset after the job whatever its outcome, so a failed create does not lock the screen.
        if (busy) return;
        busy = true; notify();
        job = Job.start(async () =>
        {
            try
            {
                var c = client;
                int days = c?.paymentTermsDays ?? 0;
                // A due date is sent only for types with lines outside the excluded set; no client
                // or no payment terms gives 0 days.
                string due = t.hasLines && !G.NO_TERMS_TYPES.Contains(t.key) ? G.dueFrom(G.today(), days).toString() : null;
                // Currency falls back to ILS when the client's is missing or empty; language is en
                // only for a client whose kind is foreign.
                string id = await app.api.createDocument(JsonText.obj(
                    ("type", t.key), ("clientId", noClient ? "" : clientId),
                    ("currency", c?.currency is { Length: > 0 } cur ? cur : "ILS"),
                    ("lang", c?.kind == "foreign" ? "en" : "he"), ("dueDate", due)));
                Cancel.check();
                app.bump();
                onCreated(id);
            }
            catch (ApiException e) { error = e.message; }
            catch { }
            busy = false; job = null; notify();
        });
    }
    public void cancel() => job?.cancel();
}

/// <summary>Expenses screen model. The period is YYYY-MM or "all".</summary>
public sealed class ExpensesModel : Observable
{
    readonly AppModel app;
    public VList<Expense> expenses { get; private set; }
    public string error { get; private set; }
    public ExpenseTotals totals { get; private set; } = new(0, 0, 0, 0);
    int generation;
    public ExpensesModel(AppModel app) => this.app = app;
    public void load(string period)
    {
        error = null;
        // "all" yields a null ym, which loadRange turns into a range open at both ends.
        var ym = period == "all" ? (YearMonth?)null : YearMonth.parseOrNull(period);
        if (period != "all" && ym == null) { notify(); return; }   // unknown period: keep what we have
        loadRange(ym?.atDay(1).toString(), ym?.atEndOfMonth().toString());
    }
    /// <summary>Range view. A null from or to leaves that end of the range open.</summary>
    public void loadRange(string? from, string? to)
    {
        error = null;
        // On a miss, the previous expenses and totals stay visible until the reply arrives.
        if (app.api.peekV<(VList<Expense> Expenses, ExpenseTotals Totals)>(a => a.expenses(from, to)) is { } hit)
        { expenses = hit.Expenses; totals = hit.Totals; }
        notify();
        // If loadRange runs twice, the first job holds gen 1 while generation is 2, so its reply
        // and its error are both ignored.
        var gen = ++generation;
        Job.launch(async () =>
        {
            try
            {
                var d = await app.api.expenses(from, to);
                // A reply for a range asked before the current one is dropped.
                if (gen != generation) return;
                expenses = d.items; totals = d.totals; notify();
            }
            catch (ApiException e) { if (gen == generation) { error = e.message; notify(); } }
            catch { }
        });
    }
    /// <summary>
    /// Kept apart from the ranged view with its own error; loadAll has no generation check, so
    /// overlapping calls apply in completion order.
    /// </summary>
    public VList<Expense> all { get; private set; }
    public string allError { get; private set; }
    public void loadAll()
    {
        allError = null;
        if (app.api.peekV<(VList<Expense> Expenses, ExpenseTotals Totals)>(a => a.expenses(null, null)) is { } hit)
            all = hit.Expenses;
        notify();
        Job.launch(async () =>
        {
            try { all = (await app.api.expenses(null, null)).items; notify(); }
            catch (ApiException e) { allError = e.message; notify(); }
            catch { }
        });
    }
    /// <summary>
    /// A loadAll job still running can set all again when it completes.
    /// </summary>
    public void dropAll() { all = null; allError = null; notify(); }
}
