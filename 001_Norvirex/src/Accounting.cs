/*
 * Maps JSON objects (JObj) into accounting view records: per-supplier totals, collected payment
 * lines, a wrapper for a list of payments, and a VAT period summary. Each record has a static
 * of(JObj) factory that copies fields by key and substitutes zero or a default wherever a read
 * comes back null. PaymentRow also builds a one-line display string from whichever cheque, bank,
 * card and reference fields are filled. VatReport flattens the nested "sales" and "inputs" objects
 * into a single record.
 */
using System.Linq;
namespace Norvirex;

/// <summary>Supplier roll-up (expense centre / minimal counterparty).</summary>
public sealed record Supplier {
    public required string name { get; set; }
    public string taxId { get; set; } = "";
    public string categoryId { get; set; } = "";
    public required int count { get; set; }
    public required decimal net { get; set; }
    public string mainCategory { get; set; } = "";

    public static Supplier of(JObj j) => new() {
        name = j.text("name"), taxId = j.text("taxId"), categoryId = j.text("categoryId"),
        count = j.@int("count") ?? 0, net = j.money("net"), mainCategory = j.text("mainCategory")
    };
}

/// <summary>One collected payment — a tender line of an issued income document.</summary>
public sealed record PaymentRow {
    public string documentId { get; set; } = "";
    public string typeName { get; set; } = "";
    public string number { get; set; } = "";
    public string clientName { get; set; } = "";
    public string methodKey { get; set; } = "";
    public string methodName { get; set; } = "";
    public string paidDate { get; set; } = "";
    public decimal amount { get; set; }
    /// <summary>
    /// ILS is the default both here and in of() when the currency key reads as null.
    /// </summary>
    public string currency { get; set; } = "ILS";
    public decimal amountIls { get; set; }
    public string bankCode { get; set; } = "";
    public string branchCode { get; set; } = "";
    public string accountNumber { get; set; } = "";
    public string chequeNumber { get; set; } = "";
    public string cardLast4 { get; set; } = "";
    public string cardBrand { get; set; } = "";
    public string reference { get; set; } = "";

    /// <summary>The method-specific detail — cheque / card / bank transfer.</summary>
    public string details() {
        // Keeps only the non-blank bank parts so no stray hyphens appear; for example, bank "12",
        // branch "" and account "3456" give "12-3456".
        var bank = new[] {bankCode, branchCode, accountNumber}.Where(s => s.isNotBlank()).ToList();
        // Joins up to four segments with " · " in a fixed order (cheque, bank, card, reference)
        // and drops null segments. For example, cheque "100" with card last4 "1234" and no brand
        // gives "שיק 100 · ···1234". When every field is blank the result is an empty string.
        return string.Join(" · ", new[] {
            chequeNumber.isNotBlank() ? $"שיק {chequeNumber}" : null,
            bank.Count == 0 ? null : string.Join("-", bank),
            cardLast4.isNotBlank() ? string.Join(" ", new[] {cardBrand, $"···{cardLast4}"}.Where(s => s.isNotBlank())) : null,
            reference.isNotBlank() ? reference : null
        }.Where(p => p != null));
    }

    /// <summary>
    /// Currency is read with str, whose null result is replaced by "ILS"; the other text fields use
    /// text.
    /// </summary>
    public static PaymentRow of(JObj j) => new() {
        documentId = j.text("documentId"), typeName = j.text("typeName"), number = j.text("number"),
        clientName = j.text("clientName"), methodKey = j.text("methodKey"), methodName = j.text("methodName"),
        paidDate = j.text("paidDate"), amount = j.money("amount"), currency = j.str("currency") ?? "ILS",
        amountIls = j.money("amountIls"), bankCode = j.text("bankCode"), branchCode = j.text("branchCode"),
        accountNumber = j.text("accountNumber"), chequeNumber = j.text("chequeNumber"),
        cardLast4 = j.text("cardLast4"), cardBrand = j.text("cardBrand"), reference = j.text("reference")
    };
}

/// <summary>
/// An immutable holder for the payment rows, their total and the most used method, where topMethod
/// may be null.
/// </summary>
public sealed class PaymentsList(VList<PaymentRow> rows, decimal total, string? topMethod) {
    public VList<PaymentRow> rows { get; } = rows;
    public decimal total { get; } = total;
    public string? topMethod { get; } = topMethod;
}

public sealed record VatReport {
    public string from { get; set; } = "";
    public string to { get; set; } = "";
    public required decimal salesTaxable { get; set; }
    public required decimal salesVat { get; set; }
    public required decimal salesExempt { get; set; }
    public required int salesCount { get; set; }
    public required decimal inputsNet { get; set; }
    public required decimal assetsVat { get; set; }
    public required decimal otherVat { get; set; }
    public required int inputsCount { get; set; }
    public required decimal unclaimedVat { get; set; }
    public required int unallocated { get; set; }
    public required decimal due { get; set; }
    public required int pending { get; set; }
    public required int invalidAllocation { get; set; }

    /// <summary>
    /// The "sales" and "inputs" sub-objects may be missing. The ?. and ?? operators then turn every
    /// field read from them into 0, while from, to, due and pending come from the top level.
    /// invalidAllocation is read from inputs.
    /// </summary>
    public static VatReport of(JObj j) {
        var s = j.obj("sales");
        var i = j.obj("inputs");
        return new VatReport {
            from = j.text("from"), to = j.text("to"),
            salesTaxable = s?.money("taxable") ?? 0m, salesVat = s?.money("vat") ?? 0m,
            salesExempt = s?.money("exempt") ?? 0m, salesCount = s?.@int("count") ?? 0,
            inputsNet = i?.money("net") ?? 0m, assetsVat = i?.money("assetsVat") ?? 0m,
            otherVat = i?.money("otherVat") ?? 0m, inputsCount = i?.@int("count") ?? 0,
            unclaimedVat = i?.money("unclaimedVat") ?? 0m, unallocated = i?.@int("unallocated") ?? 0,
            due = j.money("due"), pending = j.@int("pending") ?? 0,
            invalidAllocation = i?.@int("invalidAllocation") ?? 0
        };
    }
}
