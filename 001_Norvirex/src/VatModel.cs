using System;

namespace Norvirex;

public sealed class VatModel : Observable
{
    readonly AppModel app;
    int generation;

    public VatReport? report { get; private set; }
    public string? error { get; private set; }

    public VatModel(AppModel app)
    {
        this.app = app;
    }

    /// Shows whatever the client already holds for the period straight away, then replaces it with the
    /// server's answer, or states why there is none.
    public void load(string period, int months) => Job.launch(async () =>
    {
        var gen = ++generation;
        // Clearing the error before the peek keeps a message from an earlier period from showing
        // beside the cached report.
        error = null;
        // The first notify shows the cached report, which may be null, before the server answers.
        report = app.api.peek<VatReport>(a => a.vatReport(period, months));
        notify();
        try
        {
            var fresh = await app.api.vatReport(period, months);
            if (gen != generation) return;
            report = fresh;
        }
        catch (ApiException e) { if (gen == generation) error = e.message; }
        catch (OperationCanceledException) { }
        catch (Exception e) { if (gen == generation) error = e.Message; }
        if (gen != generation) return;
        notify();
    });
}
