using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>
/// Which files of a folder listing are new arrivals to offer. A file is offered once it is done
/// being written: not seen before, not empty, not a download still in progress, and untouched
/// for the last two seconds. stillWriting is true when an unseen file is still being written, so the
/// caller scans again shortly.
/// </summary>
public static class FolderScan
{
    const long settle = 2;

    // The names browsers and editors write under until a file is complete.
    static readonly string[] partial = [".crdownload", ".part", ".partial", ".download", ".tmp"];

    public static (List<FolderEntry> fresh, bool stillWriting) fresh(List<FolderEntry> files, HashSet<string> seen, long now)
    {
        var fresh = new List<FolderEntry>();
        var stillWriting = false;
        foreach (var f in files)
        {
            if (seen.Contains(f.key) || f.size == 0 || f.name.StartsWith("~$")
                || partial.Any(p => f.name.EndsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
            if (now - f.mtime < settle) { stillWriting = true; continue; }
            fresh.Add(f);
        }
        return (fresh, stillWriting);
    }
}
