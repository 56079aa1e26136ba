namespace Norvirex;

// Marshal to the UI thread: runs inline when no poster is set or the caller is already on the UI thread
public static class MainThread
{
    public static Func<Action, Task>? post;
    public static Func<bool>? isMain;

    public static Task run(Action a)
    {
        // On the inline path, an exception from `a` is thrown to the caller directly rather than
        // through the returned task.
        if (post == null || isMain?.Invoke() == true) { a(); return Task.CompletedTask; }
        return post(a);
    }

    // posts and awaits the result
    public static async Task<T> run<T>(Func<T> f)
    {
        T r = default!;
        // `r` is read only after the posted action has completed, so it holds f's result.
        await run(() => { r = f(); });
        return r;
    }
}

// Cooperative cancellation: the AsyncLocal carries the current job's token so nested code can check it.
public static class Cancel
{
    static readonly AsyncLocal<CancellationToken> current = new();

    public static CancellationToken token => current.Value;

    // throws OperationCanceledException if the current job's token is signaled
    public static void check() => current.Value.ThrowIfCancellationRequested();

    public static bool isCancelled => current.Value.IsCancellationRequested;

    // run an async job under a cancellation token so the current job's long loops can self-abort
    public static async Task run(CancellationToken ct, Func<Task> work)
    {
        var was = current.Value;
        current.Value = ct;
        // The outer token is restored even when the work throws.
        try { await work(); } finally { current.Value = was; }
    }

    public static async Task<T> run<T>(CancellationToken ct, Func<Task<T>> work)
    {
        var was = current.Value;
        current.Value = ct;
        try { return await work(); } finally { current.Value = was; }
    }
}

// A cancellable background task owning its CancellationTokenSource.
public sealed class Job
{
    readonly CancellationTokenSource cts = new();
    public Task task { get; }

    /// <summary>
    /// The yield lets start() return before the work begins. The work still runs with this job's
    /// token as Cancel.token.
    /// </summary>
    private Job(Func<Task> work) => task = Cancel.run(cts.Token, async () => { await Task.Yield(); await work(); });

    public static Job start(Func<Task> work) => new Job(work);

    // fire-and-forget: the work runs after the caller returns, and any failure, cancellation included, is swallowed
    public static Task launch(Func<Task> work)
    {
        // The token is None, so Cancel.check() inside launched work never throws through this
        // wrapper.
        return Cancel.run(CancellationToken.None, async () =>
        {
            await Task.Yield();
            try { await work(); }
            catch (Exception) { }
        });
    }

    public static Task launch(Action work) => launch(() => { work(); return Task.CompletedTask; });

    /// <summary>
    /// Cancel() can throw from registered callbacks; that exception is swallowed here.
    /// </summary>
    public void cancel() { try { cts.Cancel(); } catch { } }
    public bool isCancelled => cts.IsCancellationRequested;
}
