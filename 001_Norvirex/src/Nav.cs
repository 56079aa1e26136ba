namespace Norvirex;

/// <summary>The route stack every platform shell drives.</summary>
public sealed class Nav
{
    /// <summary>
    /// The initial routes are accepted but never stored.
    /// </summary>
    public Nav(IEnumerable<object>? initial = null) { }
}
