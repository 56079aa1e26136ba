/*
 * Records that turn JObj payloads into a linked plan document, invoice lines and payments, each
 * through a static of factory that fills missing fields with defaults. Line and Payment also write
 * a smaller JObj back with toJson, holding only the fields they send.
 */
namespace Norvirex;

using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;


public sealed record LinkPlanDoc
{
  public string id { get; set; } = "";
  public string typeName { get; set; } = "";
  public string number { get; set; } = "";
  public string date { get; set; } = "";
  public decimal open { get; set; }

  /// <summary>
  /// The open amount is read with money, which yields a plain decimal, while the other four fields
  /// are read as text.
  /// </summary>
  public static LinkPlanDoc of(JObj j) => new LinkPlanDoc{
      id = j.text("id"),
      typeName = j.text("typeName"),
      number = j.text("number"),
      date = j.text("date"),
      open = j.money("open"),
  };
}

public sealed record Line
{
  public string description { get; set; } = "";
  public decimal quantity { get; set; } = 1m;
  public decimal unitPrice { get; set; }
  public decimal discountPct { get; set; }
  public string vatKind { get; set; } = "standard";
  public string unit { get; set; } = "";
  public string catalogKey { get; set; } = "";
  /// <summary>
  /// Net, vat and vatRate are only read in; toJson never writes them back.
  /// </summary>
  public decimal? net { get; set; }
  public decimal? vat { get; set; }
  public decimal? grossUnitPrice { get; set; }
  public int lineNo { get; set; }
  public decimal? vatRate { get; set; }
  public VList<DocRef> coveredBy { get; set; } = VList<DocRef>.Empty;

  /// <summary>
  /// Only input fields are written; lineNo, net, vat, vatRate and coveredBy stay out.
  /// </summary>
  public JObj toJson()
  {
    var b = new (string, object)[]
    {
      ("description", description),
      ("quantity", quantity),
      ("unitPrice", grossUnitPrice ?? unitPrice),
      ("priceIncludesVat", grossUnitPrice != null ? (object)true : null),
      ("discountPct", discountPct),
      ("vatKind", vatKind),
      ("unit", unit.isBlank() ? null : unit),
      ("catalogKey", catalogKey.isBlank() ? null : catalogKey),
    };
    return JsonText.obj(b);
  }

  /// <summary>
  /// A missing quantity becomes 1, a missing vatKind becomes "standard" and a missing lineNo
  /// becomes 0.
  /// </summary>
  public static Line of(JObj j) => new Line{
      description = j.text("description"),
      quantity = j.dec("quantity") ?? 1m,
      unitPrice = j.money("unitPrice"),
      discountPct = j.money("discountPct"),
      vatKind = j.str("vatKind") ?? "standard",
      unit = j.text("unit"),
      catalogKey = j.text("catalogKey"),
      net = j.dec("net"),
      vat = j.dec("vat"),
      grossUnitPrice = j.dec("grossUnitPrice"),
      lineNo = j.@int("lineNo") ?? 0,
      vatRate = j.dec("vatRate"),
      coveredBy = j.objs("coveredBy").Select(DocRef.of).toVList(),
  };
}

public sealed record Payment
{
  public string methodKey { get; set; } = "";
  public string methodName { get; set; } = "";
  public decimal? amount { get; set; }
  public string paidDate { get; set; } = "";
  public string bankCode { get; set; } = "";
  public string branchCode { get; set; } = "";
  public string accountNumber { get; set; } = "";
  public string chequeNumber { get; set; } = "";
  public string chequeDue { get; set; } = "";
  public string cardLast4 { get; set; } = "";
  public string cardBrand { get; set; } = "";
  public int installments { get; set; }
  public string reference { get; set; } = "";
  public int lineNo { get; set; }
  /// <summary>
  /// The same "invoicedBy" array feeds both this list of numbers and invoicedRefs below, which
  /// keeps each entry as a full DocRef.
  /// </summary>
  public VList<string> invoicedBy { get; set; } = VList<string>.Empty;
  public bool covered { get; set; }
  public VList<DocRef> invoicedRefs { get; set; } = VList<DocRef>.Empty;

  /// <summary>
  /// The read-side fields methodName, lineNo, invoicedBy, covered and invoicedRefs are not written.
  /// </summary>
  public JObj toJson() => JsonText.obj(new (string, object)[]{
    ("methodKey", methodKey),("amount", amount),
    ("paidDate", paidDate),("bankCode", bankCode),("branchCode", branchCode),
    ("accountNumber", accountNumber),("chequeNumber", chequeNumber),
    ("chequeDue", chequeDue),("cardLast4", cardLast4),("cardBrand", cardBrand),
    ("installments", installments),("reference", reference)});

  /// <summary>
  /// A missing installments or lineNo becomes 0.
  /// </summary>
  public static Payment of(JObj j) => new Payment{
      methodKey = j.text("methodKey"),
      methodName = j.text("methodName"),
      amount = j.dec("amount"),
      paidDate = j.text("paidDate"),
      bankCode = j.text("bankCode"),
      branchCode = j.text("branchCode"),
      accountNumber = j.text("accountNumber"),
      chequeNumber = j.text("chequeNumber"),
      chequeDue = j.text("chequeDue"),
      cardLast4 = j.text("cardLast4"),
      cardBrand = j.text("cardBrand"),
      installments = j.@int("installments") ?? 0,
      reference = j.text("reference"),
      lineNo = j.@int("lineNo") ?? 0,
      invoicedBy = j.objs("invoicedBy").Select(o => o.text("number")).toVList(),
      covered = j.@bool("covered"),
      invoicedRefs = j.objs("invoicedBy").Select(DocRef.of).toVList(),
  };
}
