namespace Norvirex;

// notify() fires `changed` synchronously unless an update() batch is open.
public abstract class Observable
{
    public event Action? changed;

    int batch;
    bool pending;

    // coalesce: while batched, notify() defers and update() fires ONCE after the batch, never inside it.
    protected void notify()
    {
        if (batch > 0) { pending = true; return; }
        changed?.Invoke();
    }

    /// <summary>
    /// Nested update() calls fire only when the outermost one closes. Because this runs in finally,
    /// it fires even if `a` throws.
    /// </summary>
    public void update(Action a)
    {
        batch++;
        try { a(); }
        finally
        {
            batch--;
            if (batch == 0 && pending) { pending = false; changed?.Invoke(); }
        }
    }

    // fire `changed` WITHOUT mutating anything
    public void touch() => notify();
}
