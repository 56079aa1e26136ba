namespace Norvirex;

/// <summary>export open-format files, by email, as a popup.</summary>
public sealed class ExportModel : Observable
{
    private readonly AppModel app;

    public OpenFormatExport? result { get; private set; }
    public bool busy { get; private set; }
    public string? error { get; private set; }
    /// <summary>the mailbox we sent to — the screen reads it after.</summary>
    public string? sentTo { get; private set; }

    public ExportModel(AppModel app) { this.app = app; }

    /// <summary>send both files by mail.</summary>
    public void send(string from, string to) => Job.launch(async () =>
    {
        // Clearing the old error before the call means a retry never shows a stale message while
        // it runs.
        busy = true; error = null; notify();
        try
        {
            var (sentTo, detail) = await app.grave(() => app.api.sendOpenFormat(from, to));
            // Set only on success, so a failed send keeps the previous address for the screen to
            // read.
            this.sentTo = sentTo;
            // The server detail is appended only when non-empty, so no trailing ". " appears.
            app.toast("הקבצים נשלחו אל " + sentTo + (detail.Length == 0 ? "" : ". " + detail));
        }
        catch (ApiException e) { error = e.message; }
        catch (OperationCanceledException) { /* the screen left — nobody is waiting */ }
        catch (Exception e) { error = e.Message; }
        finally { busy = false; notify(); }
    });

    /// <summary>fetch the two files for the screen.</summary>
    public void run(string from, string to) => Job.launch(async () =>
    {
        busy = true; error = null; notify();
        // A failed fetch leaves the previous result in place; only error changes.
        try { result = await app.grave(() => app.api.exportOpenFormat(from, to)); }
        catch (ApiException e) { error = e.message; }
        catch (OperationCanceledException) { /* the screen left — nobody is waiting */ }
        catch (Exception e) { error = e.Message; }
        finally { busy = false; notify(); }
    });
}
