/*
 * Holds the payment rows, their total and the top method for a screen, taken first from api.peek
 * and then replaced by load(). start() runs the first load only once, and a failed load sets error
 * without touching the earlier values.
 */
namespace Norvirex;

public sealed class PaymentsModel : Observable
{
    readonly AppModel app;
    bool started;

    public VList<PaymentRow>? rows { get; private set; }

    public decimal total { get; private set; }

    public string? top { get; private set; }

    public string? error { get; private set; }

    public PaymentsModel(AppModel app)
    {
        this.app = app;
        var peeked = app.api.peek(a => a.payments());
        rows = peeked?.rows;
        // With nothing to peek, rows stays null while total is 0 and top is an empty string.
        total = peeked?.total ?? 0;
        top = peeked?.topMethod ?? "";
    }

    public void start()
    {
        if (started) return;
        started = true;
        load();
    }

    public void load()
    {
        _ = Job.launch(async () =>
        {
            // A previous error is cleared and announced before the new request starts.
            if (error != null) { error = null; notify(); }
            try
            {
                var data = await app.api.payments();
                // All three fields change together, and only after a successful response.
                rows = data.rows;
                total = data.total;
                top = data.topMethod;
            }
            catch (ApiException e)
            {
                error = e.message;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            notify();
        });
    }
}
