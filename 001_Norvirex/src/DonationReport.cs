/*
 * Reads a donation report's status, confirmation, timing, anonymity flag and text fields from a
 * parsed JSON object.
 */
namespace Norvirex;

public sealed record DonationReport {
    public string state { get; set; } = "pending";
    public string confirmation { get; set; } = "";
    public string reportedAt { get; set; } = "";
    public bool anonymous { get; set; }
    public string message { get; set; } = "";
    public string line { get; set; } = "";

    /// <summary>
    /// An absent "state" key yields "pending", which matches the property default.
    /// </summary>
    public static DonationReport of(JObj j) => new() {
        state = j.str("state") ?? "pending", confirmation = j.text("confirmation"), reportedAt = j.text("reportedAt"),
        anonymous = j.@bool("anonymous"), message = j.text("message"), line = j.text("line")
    };
}
