/*
 * Reads a linked Shopify shop and its orders from JSON objects into records, each built by its own
 * static of method. ShopifyOrder.of passes its nested document object on to ShopifyDocRef.of, so
 * an order carries a document reference only when the JSON holds one.
 */
using System.Linq;

namespace Norvirex;

// A Shopify shop the app is linked to, with its settings and counts.
public sealed record ShopifyShop
{
    public string shop { get; set; } = "";
    public string name { get; set; } = "";
    public string? linkedAt { get; set; }
    public bool installed { get; set; }
    public bool sendEmail { get; set; }
    public bool creditRefunds { get; set; }
    public int orders { get; set; }
    public int documents { get; set; }
    public string brandId { get; set; } = "";

    public static ShopifyShop of(JObj j) => new()
    {
        shop = j.text("shop"),
        name = j.text("name"),
        linkedAt = j.str("linkedAt"),
        installed = j.@bool("installed"),
        sendEmail = j.@bool("sendEmail"),
        creditRefunds = j.@bool("creditRefunds"),
        orders = j.@int("orders") ?? 0,
        documents = j.@int("documents") ?? 0,
        brandId = j.text("brandId")
    };
}

// One Shopify order and the document made from it, if any.
public sealed record ShopifyOrder
{
    public string id { get; set; } = "";
    public string shop { get; set; } = "";
    public string order { get; set; } = "";
    public string kind { get; set; } = "";
    public string buyer { get; set; } = "";
    /// <summary>
    /// amount keeps dec's result as it is, null included, with no default, unlike the shop counts.
    /// </summary>
    public decimal? amount { get; set; }
    public string status { get; set; } = "";
    public string? error { get; set; }
    public ShopifyDocRef? document { get; set; }

    public static ShopifyOrder of(JObj j)
    {
        var o = new ShopifyOrder
        {
            id = j.text("id"),
            shop = j.text("shop"),
            order = j.text("order"),
            kind = j.text("kind"),
            buyer = j.text("buyer"),
            amount = j.dec("amount"),
            status = j.text("status"),
            error = j.str("error")
        };
        // document stays null unless obj finds a nested object, and a null d is never passed to
        // ShopifyDocRef.of.
        var d = j.obj("document");
        if (d != null) o.document = ShopifyDocRef.of(d);
        return o;
    }
}

public sealed record ShopifyDocRef(string id, string typeName, string? number, bool emailed)
{
    public static ShopifyDocRef of(JObj j) =>
        new(j.text("id"), j.text("typeName"), j.str("number"), j.@bool("emailed"));
}
