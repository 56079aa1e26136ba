/*
 * Models a catalogue item whose price may be stored net or gross. of reads it from JSON and toJson
 * writes it.
 */
namespace Norvirex;

// `shownPrice` is the gross price when one is set, otherwise the net unit price.
public sealed record Item
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string sku { get; set; } = "";
    public string description { get; set; } = "";
    public decimal unitPrice { get; set; }
    public decimal? grossUnitPrice { get; set; }
    public ItemCost? cost { get; set; }

    public decimal shownPrice => grossUnitPrice ?? unitPrice;

    /// <summary>
    /// The price is written under unitPrice either way, and priceIncludesVat says which one it is.
    /// For example, net 100 with gross 119 writes 119 and true. A blank sku or description is
    /// written as null.
    /// </summary>
    public JObj toJson() => JsonText.obj(
        ("name", name),
        ("sku", sku.isBlank() ? null : sku), ("description", description.isBlank() ? null : description),
        ("unitPrice", grossUnitPrice ?? unitPrice), ("priceIncludesVat", grossUnitPrice != null));

    /// <summary>
    /// cost is built only when the JSON holds a cost object.
    /// </summary>
    public static Item of(JObj j) => new Item
    {
        id = j.text("id"),
        name = j.text("name"),
        sku = j.text("sku"),
        description = j.text("description"),
        unitPrice = j.money("unitPrice"),
        grossUnitPrice = j.dec("grossUnitPrice"),
        cost = j.obj("cost") is { } c ? ItemCost.of(c) : null,
    };
}
