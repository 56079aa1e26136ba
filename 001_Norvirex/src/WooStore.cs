/*
 * One WooCommerce store as the server sends it. WooState.of calls of on each entry of its stores
 * array, and WooState.linked includes a store only when linkedAt is set.
 */
namespace Norvirex;

public sealed record WooStore {
  public string id { get; set; } = "";
  public string url { get; set; } = "";
  public string name { get; set; } = "";
  public string currency { get; set; } = "";
  /// <summary>
  /// null here leaves the store out of WooState.linked.
  /// </summary>
  public string? linkedAt { get; set; }
  // our last poll failure.
  public string? pollError { get; set; }
  public bool sendEmail { get; set; } = false;
  public bool creditRefunds { get; set; } = false;
  /// <summary>
  /// orders and documents are counts; a missing value reads as 0 in of.
  /// </summary>
  public int orders { get; set; } = 0;
  public int documents { get; set; } = 0;
  public string brandId { get; set; } = "";

  /// <summary>
  /// nullable linkedAt and pollError come through str, and the other strings come through text.
  /// </summary>
  public static WooStore of(JObj j) => new() {
    id = j.text("id"), url = j.text("url"), name = j.text("name"),
    currency = j.text("currency"), linkedAt = j.str("linkedAt"), pollError = j.str("pollError"),
    sendEmail = j.@bool("sendEmail"), creditRefunds = j.@bool("creditRefunds"),
    orders = j.@int("orders") ?? 0, documents = j.@int("documents") ?? 0, brandId = j.text("brandId")
  };
}
