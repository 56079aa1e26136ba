/*
 * Holds a mailing address and maps all four fields to and from a JSON object. It also joins the
 * street with the city and zip into one line, skipping blank parts and leaving out the country. A
 * null JSON object gives an all-blank address.
 */
using System.Linq;

namespace Norvirex;

/// <summary>Mailing address.</summary>
public sealed record Address {
    public string street { get; set; } = "";
    public string city { get; set; } = "";
    public string zip { get; set; } = "";
    public string country { get; set; } = "";
    /// <summary>User-facing one-liner.</summary>
    public string oneLine() => string.Join(", ", new[] { street, string.Join(" ", new[] { city, zip }.Where(s => s.isNotBlank())) }.Where(s => s.isNotBlank()));
    public JObj toJson() => JsonText.obj(("street", street), ("city", city), ("zip", zip), ("country", country));
    public static Address of(JObj? j) => j is null ? new() : new() { street = j.text("street"), city = j.text("city"),
        zip = j.text("zip"), country = j.text("country") };
}
