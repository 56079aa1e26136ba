/*
 * Drives one client's page from cached values first, then refreshes the client and its documents
 * together in load(), which fills error and calls notify() once at the end. The logo, notes and
 * active-status edits each update local state first and save through app.detached. savingLogo and
 * switching block a second request while one is running. Note edits are debounced: each edit
 * restarts a 700 ms timer, and flushNotes sends the latest text once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Norvirex;

/// <summary>
/// One client's page — name, notes, sent documents. Field renderer today.
/// </summary>
public sealed class ClientModel : Observable
{
    private readonly AppModel app;
    public readonly string id;

    public Client client { get; private set; }
    public VList<Doc> docs { get; private set; }
    public string error { get; private set; }

    public ClientModel(AppModel app, string id)
    {
        this.app = app;
        this.id = id;
        // Seeded from the API's cache so the page can render before load() finishes. Either value
        // may be null until then.
        client = app.api.cachedClient(id);
        docs = app.api.peek<VList<Doc>>(a => a.documents(id));
    }

    public void load()
    {
        Job.launch(async () =>
        {
            error = null;
            // Not awaited here, so the document request runs while the client lookup below is in
            // progress.
            var list = documentsResult();
            try
            {
                var listed = (await app.api.clients()).FirstOrDefault(c => c.id == id);
                // The single-client request is made only when the client list has no entry with
                // this id.
                var direct = listed == null ? await app.api.clientOrNull(id) : null;
                var fetched = listed ?? direct ?? throw new ApiException(404, "not_found", "הלקוח לא נמצא");
                // While an active/archive switch is running, the local status is kept so the
                // refresh does not undo the switch shown on screen.
                client = switching ? fetched with { status = client?.status ?? fetched.status } : fetched;
            }
            catch (ApiException e)
            {
                error = e.message;
            }
            catch (Exception)
            {
                // documents are the part this screen leads with
            }
            var result = await list;
            // On failure the previous docs stay. The document error is shown only if the client
            // lookup set no error of its own.
            if (result.docs != null)
            {
                docs = result.docs;
            }
            else if (result.failure != null && error == null)
            {
                error = result.failure.message;
            }
            notify();
        });
    }

    /// <summary>
    /// Turns the outcome into a value instead of throwing. API errors are returned for display, and
    /// any other failure gives (null, null).
    /// </summary>
    private async Task<(VList<Doc> docs, ApiException failure)> documentsResult()
    {
        try
        {
            return (await app.api.documents(id), null);
        }
        catch (ApiException e)
        {
            return (null, e);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    public bool savingLogo { get; private set; }

    public void setLogo(byte[] png)
    {
        if (savingLogo) return;
        savingLogo = true;
        notify();
        app.detached(async () =>
        {
            try
            {
                // A null png deletes the logo instead of uploading one.
                if (png != null) await app.api.putClientLogo(id, png); else await app.api.deleteClientLogo(id);
                app.bump();
                app.toast(png == null ? "הלוגו הוסר" : "הלוגו נשמר");
            }
            catch (ApiException e)
            {
                app.toast(e.message);
            }
            finally
            {
                savingLogo = false;
                notify();
            }
        });
    }

    public string notesNote { get; private set; }
    private string notesPending;
    private Job notesTask;

    public void editNotes(string v)
    {
        var current = client;
        // The text shows at once. The server only gets it when flushNotes runs.
        if (current != null) client = current with { notes = v };
        notesPending = v;
        notesNote = "שומר…";
        // Each edit cancels the previous timer. Edits at 0 ms and 300 ms therefore save once, at
        // about 1000 ms.
        notesTask?.cancel();
        notesTask = Job.start(async () =>
        {
            await Coroutines.delay(700);
            flushNotes();
        });
        notify();
    }

    public void flushNotes()
    {
        var v = notesPending;
        if (v == null) return;
        // Clearing the pending text and cancelling the timer means a direct call followed by the
        // timer cannot save the same text twice.
        notesPending = null;
        notesTask?.cancel();
        app.detached(async () =>
        {
            try
            {
                await app.api.saveClientNotes(id, v.Trim());
                // "Saved" is shown only if no newer edit arrived while this save was running.
                if (notesPending == null) notesNote = "נשמר";
            }
            catch (ApiException e)
            {
                notesNote = null;
                app.toast(string.Join(" ", new[] { "ההערות לא נשמרו:", e.message }.Select(s => I18n.t(s))));
            }
            notify();
        });
    }

    public bool switching { get; private set; }

    public void setActive(bool on)
    {
        var current = client;
        if (current == null) return;
        if (switching || current.isActive == on) return;
        // Kept so a failed request can restore the earlier status.
        var before = current.status;
        client = current with { status = on ? "active" : "archived" };
        switching = true;
        notify();
        app.detached(async () =>
        {
            try
            {
                if (on) await app.api.activateClient(id); else await app.api.archiveClient(id);
                app.bump();
                app.toast(on ? "הלקוח פעיל שוב" : "הלקוח סומן כלא פעיל");
            }
            catch (ApiException e)
            {
                var latest = client;
                // The old status is restored on the latest client value, so notes edited meanwhile
                // are kept.
                if (latest != null) client = latest with { status = before };
                app.toast(e.message);
            }
            finally
            {
                switching = false;
                notify();
            }
        });
    }
}
