/*
 * Holds one rental alert read from a JSON object, with the end date it carries taken back out of
 * its key.
 */
namespace Norvirex;

public sealed record RentalAlert
{
    public string key { get; set; } = "";
    public string kind { get; set; } = "";
    public string rentalId { get; set; } = "";
    public string clientName { get; set; } = "";
    public string address { get; set; } = "";
    public string period { get; set; } = "";
    public int days { get; set; }
    public decimal amount { get; set; }
    public bool debt { get; set; }
    public string checkId { get; set; } = "";
    public string number { get; set; } = "";

    /// <summary>
    /// Splits key on every colon and returns the third piece, or empty when there are fewer than
    /// three; for example "a:b:c:d" gives "c".
    /// </summary>
    public string endsOn
    {
        get
        {
            var parts = key.Split(':');
            return parts.Length > 2 ? parts[2] : "";
        }
    }

    /// <summary>
    /// Copies each field from the JSON object by name; a null days value becomes 0.
    /// </summary>
    public static RentalAlert of(JObj j) => new()
    {
        key = j.text("key"),
        kind = j.text("kind"),
        rentalId = j.text("rentalId"),
        clientName = j.text("clientName"),
        address = j.text("address"),
        period = j.text("period"),
        days = j.@int("days") ?? 0,
        amount = j.money("amount"),
        debt = j.@bool("debt"),
        checkId = j.text("checkId"),
        number = j.text("number")
    };
}
