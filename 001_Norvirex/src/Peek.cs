using System.Threading;

namespace Norvirex;

// Scope flag for "looking but not taking". Set once where the
// action's inputs arrive and observed further down; the flag crosses
// the await via the AsyncLocal rather than as an argument.
public static class Peek {
    /// <summary>
    /// Each async flow sees its own value, and a change made inside an awaited call doesn't flow
    /// back to the caller.
    /// </summary>
    private static readonly AsyncLocal<bool> on = new();
    public static bool active { get => on.Value; set => on.Value = value; }
}
