/*
 * Pairs a rental with its document's period and flags, read from JSON.
 */
namespace Norvirex;

public sealed record RentalDocCard
{
    public Rental rental { get; set; }
    public string period { get; set; } = "";
    public bool counted { get; set; }
    public bool moved { get; set; }

    public static RentalDocCard of(JObj j)
    {
        // Without doc, period is empty and both flags are false; without rental, rental is left
        // null.
        var doc = j.obj("doc");
        return new RentalDocCard
        {
            rental = j.obj("rental") is { } r ? Rental.of(r) : null!,
            period = doc?.text("period") ?? "",
            counted = doc?.@bool("counted") ?? false,
            moved = doc?.@bool("moved") ?? false
        };
    }
}
