/*
 * Holds records parsed from JSON objects: a reference to one document with its amount, and a
 * preview listing a refusal message, affected invoices, recipients and whether it was sent before.
 * Each record is built by its static of method from a JObj, reading keys named like its
 * properties.
 */
using System.Linq;

namespace Norvirex;

public sealed record MinusRef {
    public MinusRef(string id, string typeName, string number, string date, decimal amount = 0m) {
        this.id = id;
        this.typeName = typeName;
        this.number = number;
        this.date = date;
        this.amount = amount;
    }
    public string id { get; init; }
    public string typeName { get; init; }
    public string number { get; init; }
    public string date { get; init; }
    public decimal amount { get; init; }

    public void Deconstruct(out string id, out string typeName, out string number, out string date, out decimal amount) {
        id = this.id;
        typeName = this.typeName;
        number = this.number;
        date = this.date;
        amount = this.amount;
    }

    /// <summary>
    /// The amount always comes from the "amount" key here, so the constructor's 0m default only
    /// applies when a MinusRef is constructed directly.
    /// </summary>
    public static MinusRef of(JObj j) => new(
        id: j.text("id"), typeName: j.text("typeName"), number: j.text("number"), date: j.text("date"),
        amount: j.money("amount"));
}

public sealed record MinusPreview {
    public MinusPreview(string refused, VList<Invoice> invoices, VList<string> sendTo, bool sentBefore) {
        this.refused = refused;
        this.invoices = invoices;
        this.sendTo = sendTo;
        this.sentBefore = sentBefore;
    }
    public string refused { get; init; }
    public VList<Invoice> invoices { get; init; }
    public VList<string> sendTo { get; init; }
    public bool sentBefore { get; init; }

    public void Deconstruct(out string refused, out VList<Invoice> invoices, out VList<string> sendTo, out bool sentBefore) {
        refused = this.refused;
        invoices = this.invoices;
        sendTo = this.sendTo;
        sentBefore = this.sentBefore;
    }

    /// <summary>
    /// refused is null when there is no "refused" object, and "" when that object lacks a "message"
    /// string, so callers can tell no refusal from an empty message.
    /// </summary>
    public static MinusPreview of(JObj j) => new(
        refused: j.obj("refused") is { } refusal ? refusal.str("message") ?? "" : null,
        invoices: j.objs("invoices").Select(o => new Invoice(
            id: o.text("id"), typeName: o.text("typeName"), number: o.text("number"),
            currency: o.str("currency") ?? "ILS", openAfter: o.money("openAfter"),
            paidBy: o.strings("paidBy").toVList())).toVList(),
        sendTo: j.strings("sendTo").toVList(),
        sentBefore: j.@bool("sentBefore"));

    /// <summary>
    /// Each invoice's currency defaults to "ILS" when the JSON omits it, and openAfter is read as a
    /// money value.
    /// </summary>
    public sealed record Invoice(string id, string typeName, string number, string currency, decimal openAfter, VList<string> paidBy);
}
