/*
 * Describes a rental building and its units as read from JSON, along with its rent totals and
 * count of late items. RentalBuilding.of reads each nested unit through RentalUnit.of.
 */
namespace Norvirex;

public sealed record RentalUnit
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string rentalId { get; set; } = "";
    public string kind { get; set; } = "";
    /// <summary>
    /// Nullable, so a unit can have no size, unlike the building's money totals.
    /// </summary>
    public decimal? sizeM2 { get; set; }

    public static RentalUnit of(JObj j) => new()
    {
        id = j.text("id"),
        name = j.text("name"),
        rentalId = j.text("rentalId"),
        kind = j.text("kind"),
        sizeM2 = j.dec("sizeM2")
    };
}

public sealed record RentalBuilding
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string address { get; set; } = "";
    public List<RentalUnit> units { get; set; } = new();
    public int rented { get; set; }
    public decimal expected { get; set; }
    public decimal received { get; set; }
    public decimal open { get; set; }
    public decimal late { get; set; }
    public int lateCount { get; set; }

    /// <summary>O nome do edifício, ou o endereço quando ele não tem nome.</summary>
    public string title => name.Length > 0 ? name : address;

    /// <summary>
    /// Maps each object in the units array through RentalUnit.of into a new list; a null rented or
    /// lateCount value becomes 0.
    /// </summary>
    public static RentalBuilding of(JObj j) => new()
    {
        id = j.text("id"),
        name = j.text("name"),
        address = j.text("address"),
        units = j.objs("units").Select(RentalUnit.of).ToList(),
        rented = j.@int("rented") ?? 0,
        expected = j.money("expected"),
        received = j.money("received"),
        open = j.money("open"),
        late = j.money("late"),
        lateCount = j.@int("lateCount") ?? 0
    };
}
