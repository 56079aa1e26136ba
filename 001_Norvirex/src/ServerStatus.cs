#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

public sealed record MinVersion
{
    public String min { get; set; } = "";
    public String mode { get; set; } = "";

    // A non-numeric component makes the comparison inconclusive. A blank or malformed
    // prerequisite therefore suppresses the update action.
    public Boolean below(String version)
    {
        if (min.isBlank() || version.isBlank()) return false;
        var s = version.Split('.').Select(p => long.TryParse(p, out var n) ? (Int64?)n : null).ToList();
        var mn = min.Split('.').Select(p => long.TryParse(p, out var n) ? (Int64?)n : null).ToList();
        if (s.Contains(null) || mn.Contains(null)) return false;
        // Missing trailing components count as zero, so "1.2" and "1.2.0" compare equal and
        // neither is below the other.
        for (var i = 0; i < Math.Max(s.Count, mn.Count); i++)
        {
            var v = i < s.Count ? s[i]!.Value : 0;
            var m = i < mn.Count ? mn[i]!.Value : 0;
            // The first differing component decides the result, e.g. version "1.10" against min
            // "1.9" compares 10 with 9 and is not below.
            if (v != m) return v < m;
        }
        return false;
    }

    public static MinVersion of(JObj j) => new() { min = j.text("min"), mode = j.text("mode") };
}

public sealed record SupportView
{
    public String id { get; set; } = "";
    public String by { get; set; } = "";
    public String endsAt { get; set; } = "";
    public String askExpiresAt { get; set; } = "";

    public static SupportView of(JObj j) => new() {
        id = j.text("id"), by = j.text("by"), endsAt = j.text("endsAt"), askExpiresAt = j.text("askExpiresAt")
    };
}

public sealed record NorvirexNotice
{
    public String id { get; set; } = "";
    public String body { get; set; } = "";
    public String place { get; set; } = "";
    public String at { get; set; } = "";
    public String buttonLabel { get; set; } = "";
    public String buttonUrl { get; set; } = "";

    public static NorvirexNotice of(JObj j) => new() {
        id = j.text("id"), body = j.text("body"), place = j.text("place"), at = j.text("at"),
        buttonLabel = j.obj("button")?.text("label") ?? "", buttonUrl = j.obj("button")?.text("url") ?? ""
    };
}

public sealed record SystemNotice
{
    public String id { get; set; } = "";
    public String level { get; set; } = "";
    public String message { get; set; } = "";
    public String linkText { get; set; } = "";
    public String linkUrl { get; set; } = "";

    // Only http and https links render an action. Other schemes could introduce an unexpected
    // browser presentation, so they are kept out of the UI contract.
    public String? link
    {
        get
        {
            var u = linkUrl.trim();
            // The scheme check ignores case, and the returned link is the trimmed text.
            return u.startsWith("https://", true) || u.startsWith("http://", true) ? u : null;
        }
    }

    public static SystemNotice of(JObj j) => new() {
        id = j.text("id"), level = j.text("level"), message = j.text("message"),
        linkText = j.text("linkText"), linkUrl = j.text("linkUrl")
    };

    // The manifest can publish several simultaneous notices. Preserve their order but reject a
    // duplicate identifier or an incomplete row from an interrupted publish.
    public static List<SystemNotice> list(JObj j) =>
        j.objs("notices").Select(of).Where(n => n.id.isNotBlank() && n.message.isNotBlank()).distinctBy(n => n.id);

    public static List<SystemNotice> visible(IEnumerable<SystemNotice> all, IEnumerable<String> dismissed)
    {
        // Only exact id matches hide a notice. Dismissals for ids no longer published are ignored.
        var d = dismissed.ToHashSet();
        return all.Where(n => !d.Contains(n.id)).ToList();
    }

    // Keep the newest local dismissals only. An unexpectedly high manifest cardinality therefore
    // cannot expand the setting without bound.
    public const Int32 DISMISSED_MAX = 50;

    public static List<String> dismiss(IEnumerable<String> dismissed, String id, Int32 max = DISMISSED_MAX) =>
        dismissed.Where(x => x != id).Append(id).takeLast(max);
}
