/*
 * Holds the WooCommerce source's switch, document type, stores and order lists. of fills stores,
 * orders and failed by passing each entry of the matching array through WooStore.of or
 * ShopifyOrder.of.
 */
using System.Linq;

namespace Norvirex;

// WooCommerce-source state.
public sealed record WooState {
  public bool on { get; set; } = false;
  public string documentType { get; set; } = "";
  public VList<WooStore> stores { get; set; } = VList<WooStore>.Empty;
  // orders awaiting a document.
  public VList<ShopifyOrder> orders { get; set; } = VList<ShopifyOrder>.Empty;
  /// <summary>
  /// failed orders share the ShopifyOrder shape with orders.
  /// </summary>
  public VList<ShopifyOrder> failed { get; set; } = VList<ShopifyOrder>.Empty;
  /// <summary>
  /// rebuilt on every access, not cached; keeps only stores whose linkedAt is non-null.
  /// </summary>
  public VList<WooStore> linked => stores.Where(s => s.linkedAt != null).toVList();

  public static WooState of(JObj j) => new() {
    on = j.@bool("on"),
    documentType = j.text("documentType"),
    stores = j.objs("stores").Select(WooStore.of).toVList(),
    orders = j.objs("orders").Select(ShopifyOrder.of).toVList(),
    failed = j.objs("failed").Select(ShopifyOrder.of).toVList()
  };
}
