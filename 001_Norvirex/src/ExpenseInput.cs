namespace Norvirex;

/// <summary>
/// A reference to the upload an expense came from, with the pages that correct it (<c>pageFrom</c> to
/// <c>pageTo</c>), flagged <c>pending</c> when it points at a pending item.
/// </summary>
public sealed record class OriginalRef
{
    /// <summary>the originating upload id</summary>
    public string upload { get; set; } = "";

    /// <summary>the pages that correct it — first…</summary>
    public int pageFrom { get; set; }

    /// <summary>…and last, inclusive</summary>
    public int pageTo { get; set; }

    /// <summary>the reference points at a <b>pending</b> item</summary>
    public bool pending { get; set; }

    /// <summary>the reference as a JSON object: its upload, the pages that correct it and the pending flag</summary>
    public JObj toJson() => JsonText.obj(("upload", upload), ("pageFrom", pageFrom), ("pageTo", pageTo), ("pending", pending));
}

/// <summary>
/// The <b>user's edit</b> of a read expense — the object sent to the server.
/// </summary>
public sealed record class ExpenseInput
{
    /// <summary>
    /// The document date, kept as text and sent unchanged. toJson does not turn a blank date into
    /// null, so an unset date is sent as an empty string.
    /// </summary>
    public string date { get; set; } = "";

    /// <summary>who sent it</summary>
    public string supplierName { get; set; } = "";

    /// <summary>the sender's VAT number</summary>
    public string supplierTaxId { get; set; } = "";
    /// <summary>
    /// The document's own reference. Like the date, it is always sent as it stands, and blank
    /// becomes an empty string, not null.
    /// </summary>
    public string reference { get; set; } = "";
    /// <summary>
    /// Free text about the expense. It is sent as it stands and is never turned into null.
    /// </summary>
    public string description { get; set; } = "";
    /// <summary>
    /// Holds the id of an ExpenseCategory, the value that class posts back on a save. Unlike the
    /// optional text fields, toJson always sends it as given, so a blank id goes to the server as
    /// an empty string rather than null.
    /// </summary>
    public string categoryId { get; set; } = "";

    /// <summary>money, as text</summary>
    public string total { get; set; } = "";

    /// <summary>the VAT stated on the document — blank when none</summary>
    public string? vat { get; set; } = "";

    /// <summary>deductible VAT — blank when none</summary>
    public string? vatDeductible { get; set; } = "";

    /// <summary>a fixed asset vs. ordinary expense</summary>
    public bool isAsset { get; set; }

    /// <summary>the asset number, empty means none</summary>
    public string allocationNumber { get; set; } = "";

    /// <summary>a bank transaction ID tying this expense to a statement line — blank until matched</summary>
    public string? bankTxId { get; set; } = "";

    /// <summary>the original upload and the pages that correct it — null for an original</summary>
    public OriginalRef? original { get; set; }

    /// <summary>the mail item this expense was saved from — blank when none</summary>
    public string? mailItem { get; set; } = "";

    /// <summary>this record's own save key — blank when none</summary>
    public string? saveKey { get; set; } = "";

    /// <summary>the line items, in reading order; null when the read had none</summary>
    public VList<ExpenseItem>? items { get; set; }

    /// <summary>true when <c>items</c> was edited and should replace the stored list</summary>
    public bool saveItems { get; set; }

    /// <summary>the document's details, if any</summary>
    public ExpenseDetails? details { get; set; }

    /// <summary>what kind of document this is — blank when none</summary>
    public string? docKind { get; set; } = "";

    /// <summary>how many pages the record's reference names; 0 when none</summary>
    public int pages { get; set; }

    /// <summary>the month this record is reported in — null when none</summary>
    public string? reportMonth { get; set; }

    /// <summary>the object form</summary>
    /// <remarks>blank <c>vat</c>, <c>vatDeductible</c>, <c>bankTxId</c>, <c>mailItem</c>, <c>saveKey</c> and
    /// <c>docKind</c> are sent as null, as are <c>pages</c> when not positive</remarks>
    public JObj toJson() => JsonText.obj(("reportMonth", reportMonth),
                                         ("date", date),
                                         ("supplierName", supplierName),
                                         ("supplierTaxId", supplierTaxId),
                                         ("reference", reference),
                                         ("description", description),
                                         ("categoryId", categoryId),
                                         ("total", total),
                                         ("vat", StringExt.isBlank(vat) ? null : vat),
                                         ("vatDeductible", StringExt.isBlank(vatDeductible) ? null : vatDeductible),
                                         ("isAsset", isAsset),
                                         ("allocationNumber", allocationNumber),
                                         ("bankTxId", StringExt.isBlank(bankTxId) ? null : bankTxId),
                                         ("original", original?.toJson()),
                                         ("mailItem", StringExt.isBlank(mailItem) ? null : mailItem),
                                         ("saveKey", StringExt.isBlank(saveKey) ? null : saveKey),
                                         ("items", items is null ? null : (object?)System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(items, static i => (object)i.toJson(false)))),
                                         ("saveItems", saveItems),
                                         ("details", details?.toJson()),
                                         ("docKind", StringExt.isBlank(docKind) ? null : docKind),
                                         ("pages", pages > 0 ? (object)pages : null));
}

/// <summary>The totals at the head of the expenses view.</summary>
/// <param name="net">net amount</param>
/// <param name="vat">VAT amount</param>
/// <param name="vatClaimed">VAT the user claims</param>
/// <param name="count">how many records</param>
public sealed record class ExpenseTotals(decimal net, decimal vat, decimal vatClaimed, int count)
{
    /// <summary>read the sums out of a <c>{net, vat, vatClaimed, count}</c> object</summary>
    public static ExpenseTotals of(JObj? j) => new(j?.money("net") ?? 0, j?.money("vat") ?? 0, j?.money("vatClaimed") ?? 0, j?.@int("count") ?? 0);
}

/// <summary>
/// One expense category, with <see cref="count"/>: how many expenses carry it.
/// </summary>
public sealed record class ExpenseCategory
{
    /// <summary>the category id posted back on a save</summary>
    public string id { get; set; } = "";

    /// <summary>its display name</summary>
    public string name { get; set; } = "";

    /// <summary>the tax code the category implies — <c>null</c> when none</summary>
    public int? taxCode { get; set; }

    /// <summary>
    /// How many expenses carry this category. It is read as 0 when the object has no count, so a
    /// category with no expenses and one sent without a count look the same.
    /// </summary>
    public int count { get; set; }

    /// <summary>the claim share, 100 when not given</summary>
    public decimal taxShare { get; set; } = 100;

    /// <summary>the VAT claim share, 100 when not given</summary>
    public decimal vatShare { get; set; } = 100;

    /// <summary>read one category object</summary>
    public static ExpenseCategory of(JObj j) =>
        new() { id = j.text("id"), name = j.text("name"), taxCode = j.@int("taxCode"), count = j.@int("count") ?? 0, taxShare = j.dec("taxShare") ?? 100, vatShare = j.dec("vatShare") ?? 100 };
}
