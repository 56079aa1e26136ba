namespace Norvirex;

/// Kotlin delay(ms) — interruptible via the cancel signal too.
public static class Coroutines
{
    /// <summary>
    /// Negative delays become zero. Without a cancelable token the shared Cancel.token is used, so
    /// the wait still stops on that signal.
    /// </summary>
    public static Task delay(Int32 ms, CancellationToken ct = default) =>
        Task.Delay(Math.Max(0, ms), ct.CanBeCanceled ? ct : Cancel.token);
}

/// Kotlin CompletableDeferred equivalent; thread-safe.
public sealed class Deferred<T>
{
    /// <summary>
    /// Continuations run asynchronously so that code awaiting get() does not run inline inside
    /// complete() on the caller's thread.
    /// </summary>
    private readonly TaskCompletionSource<T> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool isCompleted => tcs.Task.IsCompleted;

    /// CompletableDeferred.complete — returns false if already completed.
    public bool complete(T value) => tcs.TrySetResult(value);

    /// CompletableDeferred.await
    public Task<T> get() => tcs.Task;
}
