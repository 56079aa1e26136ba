/*
 * Builds a delivery-status record from a parsed JSON object, filling each field from the key of
 * the same name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

public sealed record DeliveryState {
    public string state { get; set; } = "none";
    public string at { get; set; } = "";
    public string channel { get; set; } = "";
    public string recipient { get; set; } = "";
    public string reason { get; set; } = "";
    public string sentAt { get; set; } = "";
    public string deliveredAt { get; set; } = "";
    public string openedAt { get; set; } = "";
    public string failedAt { get; set; } = "";
    public int opens { get; set; }
    public int sendings { get; set; }
    public bool stale { get; set; }
    public VMap<string, string> seen { get; set; } = VMap<string, string>.Empty;

    /// <summary>
    /// A missing "state" falls back to "none" and missing counters fall back to 0. For "seen", only
    /// entries whose value is a JSON string are kept, so {"a":"x","b":3} yields a map holding just
    /// a→x. An absent "seen" object gives an empty map.
    /// </summary>
    public static DeliveryState of(JObj j) => new() {
        state = j.str("state") ?? "none", at = j.text("at"), channel = j.text("channel"), recipient = j.text("recipient"), reason = j.text("reason"),
        sentAt = j.text("sentAt"), deliveredAt = j.text("deliveredAt"), openedAt = j.text("openedAt"), failedAt = j.text("failedAt"),
        opens = j.@int("opens") ?? 0, sendings = j.@int("sendings") ?? 0, stale = j.@bool("stale"),
        seen = new VMap<string, string>((j.obj("seen")?.entries ?? []).Where(e => e.Item2 is JStr).Select(e => new KeyValuePair<string, string>(e.Item1, ((JStr)e.Item2).value)))
    };
}
