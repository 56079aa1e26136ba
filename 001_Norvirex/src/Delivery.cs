/*
 * Holds how one send went for one recipient on one channel, filled field by field from a JSON
 * object by of, with a failed flag derived from status.
 */
namespace Norvirex;

/// <summary>How a send went on one channel for one recipient.</summary>
public sealed record Delivery
{
    public string channel { get; set; } = "";
    public string recipient { get; set; } = "";
    public string status { get; set; } = "";
    /// <summary>
    /// Only error is nullable and read with str rather than text, so it can stay null.
    /// </summary>
    public string? error { get; set; }
    public string at { get; set; } = "";
    public string deliveredAt { get; set; } = "";
    public string readAt { get; set; } = "";
    public string failedAt { get; set; } = "";
    public string how { get; set; } = "";
    /// <summary>
    /// of sets opens to 0 when the "opens" read yields null.
    /// </summary>
    public int opens { get; set; }
    public string lastOpenAt { get; set; } = "";
    public string reason { get; set; } = "";

    /// <summary>
    /// Only "bounced" and "failed" count as failure; any other status, including an empty one,
    /// gives false.
    /// </summary>
    public bool failed => status is "bounced" or "failed";

    public static Delivery of(JObj j) => new()
    {
        channel = j.text("channel"), recipient = j.text("recipient"), status = j.text("status"), error = j.str("error"),
        at = j.text("at"), deliveredAt = j.text("deliveredAt"), readAt = j.text("readAt"), failedAt = j.text("failedAt"),
        how = j.text("how"), opens = j.@int("opens") ?? 0, lastOpenAt = j.text("lastOpenAt"), reason = j.text("reason")
    };
}
