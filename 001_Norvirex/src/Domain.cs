/*
 * Turns parsed JSON objects into immutable records: an invoice verification result, a client's
 * statement of open items and a registry hit. Each record builds itself through a static of
 * factory that reads named fields from a JObj. ItaVerify also builds a one-line Hebrew summary of
 * its invoice.
 */
using System.Linq;
using Norvirex;
namespace Norvirex;

public sealed record ItaVerify {
  public bool valid { get; set; }
  public string reference { get; set; } = "";
  public string invoiceDate { get; set; } = "";
  public decimal? amountBeforeVat { get; set; }
  public decimal? vatAmount { get; set; }

  public static ItaVerify of(JObj j) {
    // When o is null, every invoice field falls back to an empty string or null, while valid is
    // still read from the top level.
    var o = j.obj("invoice");
    return new ItaVerify {
      valid = j.@bool("valid"),
      reference = o?.text("reference") ?? "",
      invoiceDate = o?.text("invoiceDate") ?? "",
      amountBeforeVat = o?.dec("amountBeforeVat"),
      vatAmount = o?.dec("vatAmount"),
    };
  }
  public string invoiceLine {
    get {
      var parts = new System.Collections.Generic.List<string>();
      if (reference.Length > 0) parts.Add($"חשבונית | {reference}");
      // Only the first ten characters are parsed, so a value with a trailing time part still
      // yields a date; an unparseable date is left out.
      if (G.parseIso(StringExt.take(invoiceDate, 10)) is { } d) parts.Add($"מ־{G.heDate(d)}");
      var meta = string.Join(" ", parts);
      if (amountBeforeVat is { } amt) {
        var tail = vatAmount is { } v ? $", מע״מ {G.money(v, "ILS")}" : "";
        // The ": " separator is added only after a reference or date, and the VAT part appears
        // only when an amount before VAT exists.
        meta += $"{(meta.Length == 0 ? "" : ": ")}{G.money(amt, "ILS")} לפני מע״מ{tail}";
      }
      // Returns an empty string rather than a lone period when no part was available.
      return meta.Length == 0 ? "" : meta + ".";
    }
  }
}

public sealed record ClientStatement(
  string clientName,
  string email,
  string phone,
  VList<ClientStatement.Item> items,
  decimal total) {

  public static ClientStatement of(JObj j) => new(
    j.text("clientName"),
    j.text("email"),
    j.text("phone"),
    j.objs("items").Select(x => new Item(
      x.text("id"),
      x.text("typeName"),
      x.text("number"),
      x.text("date"),
      x.text("dueDate"),
      x.text("currency") is { Length: > 0 } c ? c : "ILS",
      x.money("open"),
      x.@int("daysLate") ?? 0
    )).toVList(),
    j.money("total")
  );

  public sealed record Item(
    string id,
    string typeName,
    string number,
    string date,
    string dueDate,
    string currency,
    decimal open,
    int daysLate);
}

public sealed record RegistryHit(
  string number,
  string name,
  string kind,
  string status,
  bool active,
  string street,
  string city,
  string zip,
  string address) {

  public static RegistryHit of(JObj j) => new(
    j.text("number"),
    j.text("name"),
    j.text("kind"),
    j.text("status"),
    j.@bool("active"),
    j.text("street"),
    j.text("city"),
    j.text("zip"),
    j.text("address")
  );
}
