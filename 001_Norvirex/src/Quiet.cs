using System.Threading;

namespace Norvirex;

// Scope flag for "no sound". Set where the action's inputs arrive,
// observed where the record goes in — neither site reaches the other,
// so the flag crosses the await via the AsyncLocal rather than as an
// argument. AsyncLocal, not [ThreadStatic]: the body awaits, and a
// static flag doesn't follow the continuation to whatever thread the
// send resumes on.
public static class Quiet {
    private static readonly AsyncLocal<bool> on = new();
    public static bool active { get => on.Value; set => on.Value = value; }

    public static async System.Threading.Tasks.Task<T> run<T>(System.Func<System.Threading.Tasks.Task<T>> block) {
        // Set inside this async method, so block sees true, but the caller's value reverts once
        // run returns. No explicit reset is needed.
        active = true;
        return await block();
    }
}
