namespace Norvirex;

/// <summary>
/// One line of a supplier's invoice, its text as it came off the document. page is the page it
/// was read on (0 when not known), priceRead marks a unit price read off the document, and
/// sale/saleInc carry the catalog's sale price for it, if any, and whether that price includes
/// VAT.
/// </summary>
public sealed record ExpenseItem
{
    public string description { get; set; } = "";
    public string quantity { get; set; } = "";
    public string unitPrice { get; set; } = "";
    public string total { get; set; } = "";
    public string code { get; set; } = "";
    public int page { get; set; }
    public bool priceRead { get; set; }
    public decimal? sale { get; set; }
    public bool saleInc { get; set; }

    /// <summary>
    /// With withName the description travels under "name", the catalog's word for it, as the
    /// reading and catalog calls use it; otherwise under "description". A page of 0 and a missing
    /// sale price are left out.
    /// </summary>
    public JObj toJson(bool withName) => JsonText.obj(
        (withName ? "name" : "description", description),
        ("quantity", quantity),
        ("unitPrice", unitPrice),
        ("total", total),
        ("code", code),
        ("page", page > 0 ? (object)page : null),
        ("priceRead", priceRead),
        ("sale", sale),
        ("saleInc", saleInc));

    /// <summary>
    /// Entries of the array at key that are not objects are skipped.
    /// </summary>
    public static VList<ExpenseItem> list(JObj j, string key, bool withName) =>
        j.objs(key).Select(o => new ExpenseItem
        {
            description = o.text(withName ? "name" : "description"),
            quantity = o.text("quantity"),
            unitPrice = o.text("unitPrice"),
            total = o.text("total"),
            code = o.text("code"),
            page = o.@int("page") ?? 0,
            priceRead = o.@bool("priceRead"),
            sale = o.dec("sale"),
            saleInc = o.@bool("saleInc"),
        }).toVList();
}
