using System.Linq;

namespace Norvirex;

/// <summary>
/// View state for one document: its detail, PDFs, allocation attention and the single running
/// action.
/// </summary>
public sealed class DocModel: Observable
{
    readonly AppModel app;
    public readonly string id;

    public DocDetail? detail { get; private set; }
    public Attention? attention { get; private set; }
    /// <summary>Cached preview that began this view (the detail may not be loaded yet).</summary>
    public readonly Doc? summary;
    public string? error { get; private set; }
    public bool busy { get; private set; }
    public bool loaded { get; private set; }

    public DocModel(AppModel app, string id)
    {
        this.app = app;
        this.id = id;
        // Starts from any cached detail so the view can draw before load() returns.
        detail = app.api.peek(a => a.document(id));
        summary = app.api.cachedDocSummary(id);
    }

    // ── PDF ──────────────────────────────────────────────────────────────

    public byte[]? original { get; private set; }
    bool originalAsked;
    bool originalFailed;

    /// Load the original for an imported document that has one, once.
    public void loadOriginal(Doc doc)
    {
        // Only imported documents flagged with an original have one; later calls do nothing until
        // retryPdf clears the flag.
        if (originalAsked || doc.imported?.original != true) return;
        originalAsked = true;
        var api = app.api;
        Job.launch(async () =>
        {
            byte[]? got = null;
            try
            {
                var f = await api.importedFile(doc);
                got = f?.bytes;
            }
            catch (OperationCanceledException) { return; }   // navigated away — this load is abandoned, not failed
            catch { /* a failed read is what falls back to the real document, below */ }
            // A null file and a thrown read both end here, so either one switches to the rendered
            // PDF.
            if (got == null) originalUnreadable(doc);
            else
            {
                original = got;
                notify();
            }
        });
    }

    /// Called when the original could not be read; falls back to the real document.
    public void originalUnreadable(Doc doc)
    {
        // Guarded so the fallback and its loadReal run at most once per model.
        if (originalFailed) return;
        originalFailed = true;
        original = null;
        loadReal(doc, again: false);
        notify();
    }

    public byte[]? real { get; private set; }
    public string? realError { get; private set; }
    string? realFor;

    /// Whether there is a PDF to show.
    public bool hasPdf(Doc doc) =>
        doc.status is "issued" or "cancelled" || (doc.imported?.original == true && !originalFailed);

    public void loadReal(Doc doc, bool again = false)
    {
        // While the original is still the one to show, the rendered PDF is not fetched.
        if (doc.status is not ("issued" or "cancelled") ||
            (doc.imported?.original == true && !originalFailed)) return;
        // The status is folded into the key so a document that changes status
        // re-reads rather than showing a stale copy.
        var key = $"{doc.status}|{doc.businessOriginalAt}";
        // The same status and timestamp skips the fetch unless again is set, as for a retry.
        if (realFor == key && !again) return;
        realFor = key;
        realError = null;
        notify();
        var api = app.api;
        var id = this.id;
        Job.launch(async () =>
        {
            try { real = await api.viewPdf(id); }
            catch (OperationCanceledException) { /* navigated away — this load is abandoned, not failed */ }
            catch (ApiException x) { if (real == null) realError = x.message; }
            catch (Exception x) { if (real == null) realError = x.Message; }
            notify();
        });
    }

    /// Try the PDF again: the original while it is still the one to show,
    /// otherwise the real document.
    public void retryPdf(Doc doc)
    {
        if (doc.imported?.original == true && !originalFailed)
        {
            // Clearing the flag is what lets loadOriginal run a second time.
            originalAsked = false;
            loadOriginal(doc);
            return;
        }
        loadReal(doc, again: true);
    }

    public void load()
    {
        var id = this.id;
        Job.launch(async () =>
        {
            error = null;
            try
            {
                detail = await app.api.document(id);
                // Set before the attention lookup so the page draws without waiting for it.
                loaded = true;                     // the thing the view draws from
                notify();                          // draws now; the rest after
                // Only where an allocation can matter.
                if (G.allocInfo(detail.doc) is not null && app.can("documents.view"))
                    try { attention = (await app.api.attention()).FirstOrDefault(a => a.documentId == id); }
                    catch { attention = null; }
                else attention = null;
            }
            catch (ApiException x) { error = x.message; }
            catch (OperationCanceledException) { return; }
            catch (Exception x) { error = x.Message; }
            notify();
        });
    }

    Job? job;
    /// Whether the last allocation turned out to have been issued before it
    /// was asked for.
    public bool allocResend { get; set; }

    public void allocate(string docId)
    {
        // Captured before the request, not after it.
        var t0 = DateTimeOffset.UtcNow;
        var api = app.api;
        act(block: async () =>
        {
            var d = await api.allocate(docId);
            var sent = d.delivery is { } delivery ? G.parseInstant(delivery.sentAt) : null;
            if (d.status == "issued" && (d.allocationNumber ?? "").isNotBlank() &&
                sent is { } s && s < t0.AddSeconds(-1))
            {
                allocResend = true;
                notify();
                return null;   // no toast — the offer is the whole of what the user needs here
            }
            return "התקבל מספר הקצאה";
        });
    }

    public void act(string? done = null, bool grave = true,
        System.Func<System.Threading.Tasks.Task<string?>>? block = null)
    {
        // One action at a time; a second call while busy is dropped.
        if (busy || block is null) return; busy = true; notify();
        job = Job.start(async () =>
        {
            try
            {
                var msg = grave ? await app.grave(block) : await block();
                // Throws if the document was left, so no toast, bump or reload follows.
                Cancel.check();   // leaving the document mid-action must not toast or change the list
                msg ??= done;
                if (msg is not null) app.toast(msg);
                app.bump();      // everything downstream is stale now
                load();
            }
            catch (OperationCanceledException) { }   // left the document — nothing to toast or refresh for
            catch (ApiException e)
            {
                if (Cancel.isCancelled) return;   // left the document — nothing to toast or refresh for
                app.toast(e.message.ifEmpty("הפעולה נכשלה. נסו שוב."));
                load();                  // it may have succeeded before the connection dropped
            }
            catch { if (Cancel.isCancelled) return; app.toast("הפעולה נכשלה. נסו שוב."); load(); }
            finally { busy = false; notify(); }
        });
    }

    public void cancel()
    {
        job?.cancel();
    }
}
