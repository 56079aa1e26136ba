namespace Norvirex;

// In-flight HTTP count, shared process-wide.
//
// Counter, not a bool. Two concurrent calls with a bool set at start
// and cleared at end would have the first finisher turn "busy" off
// while the other is still sending. Balanced +1-before / -1-in-finally
// keeps "busy" true across the union of overlapping calls.

public sealed class NetBusy : Observable {
    public static readonly NetBusy shared = new();

    private int _count;
    /// <summary>
    /// Every set notifies observers, even when the value is unchanged. Callers keep it balanced by
    /// pairing each +1 with a -1.
    /// </summary>
    public int count { get => _count; set { this._count = value; notify(); } }
}
