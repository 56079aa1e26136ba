using System.Linq;

namespace Norvirex;

/// The onboarding state of the Wix connection — the account switch, the sites
/// the app is installed on, and their orders.
public sealed record WixState {
    public bool on { get; set; }
    public string installUrl { get; set; } = "";
    public string documentType { get; set; } = "";
    /// <summary>
    /// Empty lists by default, so a state built without of() can be enumerated without null checks.
    /// </summary>
    public VList<WixSite> sites { get; set; } = VList<WixSite>.Empty;
    public VList<ShopifyOrder> orders { get; set; } = VList<ShopifyOrder>.Empty;
    /// <summary>
    /// Failed orders are kept apart from orders, both read as the same order record type.
    /// </summary>
    public VList<ShopifyOrder> failed { get; set; } = VList<ShopifyOrder>.Empty;

    /// The sites the app is installed on and that are linked.
    public VList<WixSite> linked => sites.Where(s => s.linkedAt != null && s.installed).toVList();

    /// Reads the Wix connection state.
    public static WixState of(JObj j) => new() {
        on = j.@bool("on"),
        installUrl = j.text("installUrl"),
        documentType = j.text("documentType"),
        sites = j.objs("sites").Select(WixSite.of).toVList(),
        orders = j.objs("orders").Select(ShopifyOrder.of).toVList(),
        failed = j.objs("failed").Select(ShopifyOrder.of).toVList(),
    };
}

/// A Wix site that installed the app.
public sealed record WixSite {
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    /// <summary>
    /// Null until the site is linked; linked requires both a linkedAt value and installed, so an
    /// installed but unlinked site is left out.
    /// </summary>
    public string? linkedAt { get; set; }
    public bool installed { get; set; }
    public bool sendEmail { get; set; }
    public bool creditRefunds { get; set; }
    /// <summary>
    /// Per-site order and document counts default to 0 when missing.
    /// </summary>
    public int orders { get; set; }
    public int documents { get; set; }
    public string brandId { get; set; } = "";

    /// Reads one row of a site list.
    public static WixSite of(JObj j) => new() {
        id = j.text("id"), name = j.text("name"), linkedAt = j.str("linkedAt"),
        installed = j.@bool("installed"), sendEmail = j.@bool("sendEmail"),
        creditRefunds = j.@bool("creditRefunds"),
        orders = j.@int("orders") ?? 0, documents = j.@int("documents") ?? 0,
        brandId = j.text("brandId"),
    };
}
