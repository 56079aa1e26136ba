/*
 * Holds the item list for a screen, taken first from api.peek and then refreshed by load().
 * start() runs the first load only once, and each load records an API or general error but ignores
 * cancellation.
 */
namespace Norvirex;

public sealed class ItemsModel : Observable
{
    readonly AppModel app;
    bool started;

    public VList<Item> items { get; private set; }

    public string? error { get; private set; }

    public ItemsModel(AppModel app)
    {
        this.app = app;
        items = app.api.peek<VList<Item>>(a => a.items());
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
            // A previous error is cleared and announced before the request, so the old message
            // disappears while loading.
            if (error != null) { error = null; notify(); }
            try
            {
                // On failure items keeps its previous value.
                items = await app.api.items();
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
