/*
 * Keeps the document list: a cached first page shown at once and replaced by load, plus older
 * pages that loadOlder appends and server search adds to. shown joins the two, first page first,
 * and skips older entries whose id the first page already holds. The more flag gates both paging
 * and server search. start runs the first load only once.
 */
using System.Linq;

namespace Norvirex;

public sealed class DocsModel: Observable
{
    readonly AppModel app;
    public VList<Doc>? docs { get; private set; }
    public string? error { get; private set; }
    bool started;
    public bool more { get; private set; }
    public bool loadingOlder { get; private set; }
    public System.Collections.Generic.List<Doc> older { get; private set; } = new();

    /// The list as shown, older pages included.
    public System.Collections.Generic.List<Doc>? shown
    {
        get
        {
            var d = docs;
            if (d == null) return null;
            if (older.Count == 0) return d.ToList();
            // With a first page of a, b and older pages of b, c, the result is a, b, c, and the
            // first page's copy of b wins.
            var ids = d.Select(x => x.id).ToHashSet();
            return d.Concat(older.Where(x => !ids.Contains(x.id))).ToList();
        }
    }

    public DocsModel(AppModel app)
    {
        this.app = app;
        // A cached list, when there is one; the refetch replaces it.
        docs = app.api.peek(a => a.documents(null));
    }

    public void loadOlder()
    {
        // Blocks overlapping page requests and stops once the server reports no further pages.
        if (loadingOlder || !more) return;
        loadingOlder = true; notify();
        Job.launch(async () =>
        {
            try
            {
                older.AddRange(await app.api.olderDocuments());
                more = app.api.docsMore;
            }
            catch (ApiException e) { app.toast(e.message); }
            catch (OperationCanceledException) { }
            finally { loadingOlder = false; notify(); }
        });
    }

    readonly System.Collections.Generic.HashSet<string> asked = new();

    /// Asks the server for documents beyond the loaded pages, once per phrase.
    /// An id already on screen is never replaced.
    public void searchServer(string q)
    {
        var text = q.trim();
        if (!more || text.Length < 2 || asked.Contains(text)) return;
        // The phrase is recorded before the request, so a phrase whose search fails is not asked
        // again.
        asked.Add(text);
        Job.launch(async () =>
        {
            try
            {
                await Coroutines.delay(400);
                var f = await app.api.searchDocuments(text);
                var have = (docs ?? VList<Doc>.Empty).Select(x => x.id)
                    .Concat(older.Select(x => x.id)).ToHashSet();
                // Results already held in either list are dropped, so only new ids are appended.
                var extra = f.Where(x => !have.Contains(x.id)).ToList();
                if (extra.Count > 0) { older.AddRange(extra); notify(); }
            }
            catch { }   // best-effort; the local list is already on screen
        });
    }

    public void start()
    {
        if (started) return;
        started = true;
        load();
    }

    public void load()
    {
        Job.launch(async () =>
        {
            error = null;
            try
            {
                docs = await app.api.documents(null);
                // Once older pages are loaded, the more value they set is kept rather than reset
                // by the first-page refetch.
                if (older.Count == 0) more = app.api.docsMore;
            }
            catch (ApiException e) { error = e.message; }
            catch (OperationCanceledException) { }
            catch (Exception e) { error = e.Message; }
            notify();
        });
    }
}
