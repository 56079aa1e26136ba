/*
 * Holds one business document as a mutable record: identity, client, currency and amounts, status,
 * allocation, approval, links and credit or receipt references. The static of factory fills it
 * from a JSON object key by key, and supplies defaults when a key is absent. Computed properties
 * derive display values and status checks from type, status and paidTotal. A receipt carries its
 * amount in paidTotal rather than total, and a receipt with negative paidTotal is paired through
 * cancels, while a cancelled receipt is paired through cancelledBy.
 */
namespace Norvirex;

/// מסמך.
public sealed record Doc
{
    public string id { get; set; } = "";
    /// <summary>
    /// The derived properties below compare this only against "receipt", so every other type
    /// follows the non-receipt branch.
    /// </summary>
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    /// <summary>
    /// Only the exact values "draft", "issued" and "cancelled" are tested below; any other status
    /// makes isDraft and paysCount false.
    /// </summary>
    public string status { get; set; } = "";
    public long?  number { get; set; }
    public string? numberText { get; set; }
    public string? issueDate { get; set; }
    public string? dueDate { get; set; }
    public string? clientId { get; set; }
    public string clientName { get; set; } = "";

    /// <summary>
    /// When this is exactly "ILS", ils() returns amounts unchanged and currencyRate is ignored.
    /// </summary>
    public string currency { get; set; } = "ILS";
    /// <summary>
    /// of() keeps 1 when the key is missing, so ils() on a foreign currency with no stored rate
    /// passes the amount through multiply with 1.
    /// </summary>
    public decimal currencyRate { get; set; } = 1m;
    public decimal vatRate { get; set; }

    public decimal subtotal { get; set; }
    public decimal discountTotal { get; set; }
    public decimal vatTotal { get; set; }
    /// <summary>
    /// Receipts keep this at 0; shownTotal reads paidTotal for them instead.
    /// </summary>
    public decimal total { get; set; }
    /// <summary>
    /// A negative value on a receipt makes isMinusReceipt and rcDone true.
    /// </summary>
    public decimal paidTotal { get; set; }

    public string title { get; set; } = "";
    public string notes { get; set; } = "";
    public string lang { get; set; } = "he";
    public string? basedOnId { get; set; }
    public string? cancelDocId { get; set; }
    public string? voidReason { get; set; }
    public string? notice { get; set; }
    public string allocationState { get; set; } = "";
    public string? allocationNumber { get; set; }
    public string? allocationError { get; set; }
    /// <summary>
    /// of() stores 0 when the key is absent.
    /// </summary>
    public int allocationAttempts { get; set; }
    public string decision { get; set; } = "";
    public string decidedName { get; set; } = "";
    public string decidedAt { get; set; } = "";
    public string originalAt { get; set; } = "";
    public string businessOriginalAt { get; set; } = "";
    /// <summary>
    /// of() fills imported only when this key reads exactly "imported", so isImported depends on
    /// origin and not on the presence of an imported object alone.
    /// </summary>
    public string origin { get; set; } = "zento";
    public DocImported? imported { get; set; }
    /// <summary>
    /// of() takes the JSON value only when the key holds a JBool; a missing key or any other value
    /// kind leaves true.
    /// </summary>
    public bool inReports { get; set; } = true;
    public decimal? openAmount { get; set; }
    public string? issuedOn { get; set; }
    public string issuedAt { get; set; } = "";
    public string? editedOn { get; set; }
    public VList<string> paymentMethods { get; set; } = VList<string>.Empty;
    public bool suggested { get; set; }
    public string suggestedBy { get; set; } = "";
    public bool alertSeen { get; set; }
    public string suggestedAt { get; set; } = "";
    public decimal? uninvoiced { get; set; }
    /// <summary>
    /// of() drops blank entries, so this holds only non-blank strings.
    /// </summary>
    public VList<string> items { get; set; } = VList<string>.Empty;
    public bool fromClient { get; set; }
    public bool clientOccasional { get; set; }
    public string clientMessage { get; set; } = "";
    public string decisionNote { get; set; } = "";
    public string clientPhone { get; set; } = "";

    public string linkRole { get; set; } = "";
    public VList<DocLink> links { get; set; } = VList<DocLink>.Empty;
    public string linkedNote { get; set; } = "";

    /// <summary>
    /// creditOf and receiptOf are parsed from the same entry shape, copying id, type, typeName,
    /// number and date as text.
    /// </summary>
    public VList<CreditOf> creditOf { get; set; } = VList<CreditOf>.Empty;
    public VList<CreditOf> receiptOf { get; set; } = VList<CreditOf>.Empty;
    /// <summary>
    /// Null when the JSON has no delivery object.
    /// </summary>
    public DeliveryState? delivery { get; set; }
    public bool roundAgorot { get; set; }
    /// <summary>
    /// of() stores 0 when the key is absent.
    /// </summary>
    public decimal rounding { get; set; }
    public string creditReason { get; set; } = "";
    /// <summary>
    /// Built only when the JSON has a creditRef object, copying just number and date.
    /// </summary>
    public CreditRef? creditRef { get; set; }
    public ReceiptPaid? receiptPaid { get; set; }

    /// <summary>
    /// Pairs an open amount with a chosen amount; both are read through money() from the
    /// receiptPaid object.
    /// </summary>
    public sealed record ReceiptPaid(decimal open, decimal chosen)
    {
        /// <summary>
        /// Returns 0 unless total's signum is positive; otherwise returns total minus open passed
        /// through max with 0.
        /// </summary>
        public decimal left(decimal total) =>
            total.signum() > 0 ? (total - open).max(0m) : 0m;

        /// <summary>
        /// Returns 0 unless total's signum is positive and total is strictly below chosen; with
        /// chosen 1000 and total 1000 the result is 0 whatever open is.
        /// </summary>
        public decimal stays(decimal total) =>
            total.signum() > 0 && total < chosen ? (open - total).max(0m) : 0m;
    }
    /// <summary>
    /// Read from the JSON key "currencyRateDate", not "rateDate".
    /// </summary>
    public string rateDate { get; set; } = "";
    public decimal? totalIls { get; set; }
    public decimal? vatTotalIls { get; set; }
    public DonationReport? donation { get; set; }
    public string brandId { get; set; } = "";
    public string brandName { get; set; } = "";

    /// <summary>
    /// Exact match, so a status with different casing is not treated as a draft.
    /// </summary>
    public bool isDraft => status == "draft";
    public MinusRef? cancels { get; set; }
    public MinusRef? cancelledBy { get; set; }
    /// <summary>
    /// Both conditions are needed: a non-receipt with negative paidTotal is not a minus receipt.
    /// </summary>
    public bool isMinusReceipt => type == "receipt" && paidTotal < 0m;
    /// <summary>
    /// A minus receipt points to the document it cancels, a cancelled receipt to the one that
    /// cancelled it; every other document yields null.
    /// </summary>
    public MinusRef? minusPair => isMinusReceipt ? cancels
        : (type == "receipt" && status == "cancelled") ? cancelledBy : null;
    /// <summary>
    /// Issued documents of any type count, but of cancelled documents only receipts count; drafts
    /// never count.
    /// </summary>
    public bool paysCount => status == "issued" ||
        (type == "receipt" && status == "cancelled");

    /// <summary>
    /// True for either side of a receipt cancellation: the cancelled receipt or the negative one.
    /// </summary>
    public bool rcDone => type == "receipt" &&
        (status == "cancelled" || paidTotal < 0m);

    /// <summary>
    /// Follows of(), which sets imported only for origin "imported".
    /// </summary>
    public bool isImported => imported is not null;

    /// המספר המוצג: המספר השמור מראש (numberText), ואם אין – המספר, ואם אין – "טיוטה".
    public string shownNumber => numberText ?? number?.ToString() ?? "טיוטה";

    /// הסכום המוצג, במטבע המסמך: לקבלה אין סכום מסמך (total הוא 0), והסכום שלה הוא מה ששולם.
    public decimal shownTotal => type == "receipt" ? paidTotal : total;

    /// <summary>
    /// Non-ILS amounts go through multiply with currencyRate; because the check is an exact string
    /// match, a lowercase "ils" also takes the multiply path.
    /// </summary>
    public decimal ils(decimal v) =>
        currency == "ILS" ? v : v.multiply(currencyRate);

    // --- JSON ---
    public static Doc of(JObj j) => new()
    {
        id = j.text("id"), type = j.text("type"),
        typeName = j.text("typeName"), status = j.text("status"),
        number = j.@long("number"), numberText = j.str("numberText"),
        issueDate = j.str("issueDate"), dueDate = j.str("dueDate"),
        clientId = j.str("clientId"), clientName = j.text("clientName"),
        currency = j.str("currency") ?? "ILS",
        currencyRate = j.dec("currencyRate") ?? 1m,
        vatRate = j.money("vatRate"),
        subtotal = j.money("subtotal"),
        discountTotal = j.money("discountTotal"),
        vatTotal = j.money("vatTotal"),
        total = j.money("total"),
        paidTotal = j.money("paidTotal"),
        title = j.text("title"), notes = j.text("notes"),
        lang = j.str("lang") ?? "he",
        basedOnId = j.str("basedOnId"), cancelDocId = j.str("cancelDocId"),
        voidReason = j.str("voidReason"), notice = j.str("notice"),
        allocationState = j.text("allocationState"),
        allocationNumber = j.str("allocationNumber"),
        allocationError = j.str("allocationError"),
        allocationAttempts = j.@int("allocationAttempts") ?? 0,
        decision = j.text("decision"), decidedName = j.text("decidedName"),
        decidedAt = j.text("decidedAt"), originalAt = j.text("originalAt"),
        businessOriginalAt = j.text("businessOriginalAt"),
        origin = j.str("origin") ?? "zento",
        imported = j.str("origin") == "imported"
            ? DocImported.of(j.obj("imported")) : null,
        inReports = (j["inReports"] as JBool)?.value ?? true,
        openAmount = j.dec("openAmount"),
        issuedOn = j.str("issuedOn"),
        issuedAt = j.text("issuedAt"),
        editedOn = j.str("editedOn"),
        paymentMethods = j.strings("paymentMethods").toVList(),
        suggested = j.@bool("suggested"),
        suggestedBy = j.text("suggestedBy"),
        alertSeen = j.@bool("alertSeen"),
        suggestedAt = j.text("suggestedAt"),
        uninvoiced = j.dec("uninvoiced"),
        items = j.strings("items").Where(s => !s.isBlank()).toVList(),
        fromClient = j.@bool("fromClient"),
        clientOccasional = j.@bool("clientOccasional"),
        clientMessage = j.text("clientMessage"),
        decisionNote = j.text("decisionNote"),
        clientPhone = j.text("clientPhone"),
        linkRole = j.text("linkRole"),
        links = j.objs("links").Select(DocLink.of).toVList(),
        linkedNote = j.text("linkedNote"),
        creditOf = j.objs("creditOf").Select(o => new CreditOf
        {
            id = o.text("id"), type = o.text("type"),
            typeName = o.text("typeName"), number = o.text("number"),
            date = o.text("date")
        }).toVList(),
        receiptOf = j.objs("receiptOf").Select(o => new CreditOf
        {
            id = o.text("id"), type = o.text("type"),
            typeName = o.text("typeName"), number = o.text("number"),
            date = o.text("date")
        }).toVList(),
        delivery = (j.obj("delivery")) is {} di ? DeliveryState.of(di) : null,
        roundAgorot = j.@bool("roundAgorot"),
        rounding = j.dec("rounding") ?? 0m,
        creditReason = j.text("creditReason"),
        creditRef = j.obj("creditRef") is {} cr
            ? new CreditRef { number = cr.text("number"),
                              date = cr.text("date") }
            : null,
        receiptPaid = j.obj("receiptPaid") is {} rp
            ? new ReceiptPaid(rp.money("open"), rp.money("chosen"))
            : null,
        rateDate = j.text("currencyRateDate"),
        totalIls = j.dec("totalIls"),
        vatTotalIls = j.dec("vatTotalIls"),
        donation = j.obj("donation") is {} dn
            ? DonationReport.of(dn) : null,
        brandId = j.text("brandId"),
        brandName = j.text("brandName"),
        cancels = j.obj("cancels") is {} mr ? MinusRef.of(mr) : null,
        cancelledBy = j.obj("cancelledBy") is {} mb ? MinusRef.of(mb) : null,
    };
}
