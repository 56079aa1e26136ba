/*
 * Holds a selection of ids as one comma-joined string. Every change rebuilds that string and
 * notifies observers, and any non-empty string counts as active.
 */
using System.Collections.Generic;

namespace Norvirex;

/// A selection of documents, kept as a comma-separated state.
public sealed class DocPick: Observable
{
    public string state { get; private set; }
    public DocPick(string state = "") => this.state = state;

    public HashSet<string> ids => state.commaSet();
    public bool active => state.Length > 0;

    public void toggle(string id)
    {
        var s = ids;
        // Remove fails when the id is absent, so the id is added instead.
        if (!s.Remove(id)) s.Add(id);
        set(s);
    }

    public void set(IEnumerable<string> all)
    {
        state = string.Join(",", all);
        notify();
    }

    public void clear() { state = ""; notify(); }
}
