namespace Norvirex;

/// <summary>The one document the operator checked, held under a lock so
/// that reading and setting the mark are atomic.</summary>
public sealed class BlurDocMark {
    /// <summary>
    /// One lock guards both read and write, so isChecked never sees a half-applied mark.
    /// </summary>
    readonly object gate = new();
    string @checked = "";

    public void stale() { lock (gate) @checked = ""; }
    public void mark(string biz) { lock (gate) @checked = biz; }
    /// <remarks>An empty id never matches.</remarks>
    public bool isChecked(string biz) { lock (gate) return biz.Length > 0 && @checked == biz; }

    /// <summary>
    /// Shared instance: stale or mark here affects every reader.
    /// </summary>
    public static readonly BlurDocMark shared = new();
}
