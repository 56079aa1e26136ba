using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Norvirex;

/// <summary>Whether the app is in the foreground, and a way for work to wait until it is.</summary>
public static class AppVisible {
    /// <summary>How many times the app has gone from the foreground to the background.</summary>
    public static int leaves { get; private set; } = 0;
    public static void @set(bool on) {
        // Only a switch from foreground to background counts; repeated set(false) calls leave the
        // count alone.
        if (!on && now) leaves++;
        now = on;
        if (on) {
            // snapshot first so resuming work cannot re-register into the list being drained
            var released = waiting.ToList();
            waiting.Clear();
            foreach (var w in released) w.TrySetResult();
        }
    }
    /// <summary>Starts out true, so a runner that never reports stays in the foreground rather than holding
    /// its work back forever.</summary>
    public static bool now { get; private set; } = true;
    /// <summary>Callers waiting for the next switch to the foreground; all released by set(true).</summary>
    static readonly List<TaskCompletionSource> waiting = [];
    public static Task back() {
        if (now) return Task.CompletedTask;
        // Continuations run asynchronously so that waiters resume outside set(true) and do not run
        // while it is still releasing the rest.
        var w = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting.Add(w);
        return w.Task;
    }
}
