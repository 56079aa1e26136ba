using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace Norvirex;

public sealed record ItemCost
{
    public decimal price { get; set; }
    public bool read { get; set; }
    public string expenseId { get; set; } = "";
    public string supplier { get; set; } = "";
    public string date { get; set; } = "";
    public string kind { get; set; } = "";
    public string reference { get; set; } = "";
    public int page { get; set; }
    public string at { get; set; } = "";

    /// <summary>
    /// A missing page reads as 0.
    /// </summary>
    public static ItemCost of(JObj j) => new()
    {
        price = j.money("price"), read = j.@bool("read"), expenseId = j.text("expenseId"),
        supplier = j.text("supplier"), date = j.text("date"), kind = j.text("kind"),
        reference = j.text("reference"), page = j.@int("page") ?? 0, at = j.text("at")
    };
}

/* One audited match for the batch-price verb: the Norvirex catalogue id and the
   unit price committed to the item row. The taxable (net) figure arrives here
   as unitPrice and the VAT-inclusive figure as grossUnitPrice; sale prefers
   the gross figure and otherwise falls back to a positive net one. */
public sealed record ItemMatch(string id, decimal unitPrice, decimal? grossUnitPrice)
{
    public static ItemMatch of(JObj j) => new(j.text("id"), j.money("unitPrice"), j.dec("grossUnitPrice"));
    /// <summary>
    /// A gross price wins whenever present, even zero or negative; the net price is used only when
    /// above zero, so a match with no gross and a net of 0 yields null. For example, net 10 with
    /// gross 12 gives (12, true).
    /// </summary>
    public (decimal Price, bool Gross)? sale => grossUnitPrice is { } gross ? (gross, true)
        : unitPrice > 0 ? (unitPrice, false) : null;
}

// Confirmed additions to the catalogue (catalog add-batch result).
public sealed record CatalogResult(int added, int existing)
{
    /// <summary>
    /// A missing count reads as 0, so an absent field cannot be told apart from none added.
    /// </summary>
    public static CatalogResult of(JObj j) => new(j.@int("added") ?? 0, j.@int("existing") ?? 0);
}
