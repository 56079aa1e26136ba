namespace Norvirex;

/// <summary>
/// What happened to a sent document that the alerts show: kind is "opened", "decided",
/// "bounced" or "stale", at is when, decision is the client's answer on a decided quote, and
/// unseen marks one not yet marked seen.
/// </summary>
public sealed record ShipAlert(Doc doc, string kind, string at, string? decision, bool unseen)
{
    /// <summary>
    /// The time is part of the key, so a later event of the same kind counts as new again.
    /// </summary>
    public string key => doc.id + ":" + kind + ":" + at;

    /// <summary>The mark that tells the server this alert was seen.</summary>
    public ShipMark mark => new(doc.id, kind, at);
}
