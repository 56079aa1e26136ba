using System;
using System.Globalization;
using System.Linq;

namespace Norvirex;

// what a receipt photo said. all strings, because that's what came off the card.
// googleFile / googleLink don't live here — the render pass hangs those off the
// expense. the read doesn't know what file ids are.
//
// total / vat are verbatim from the receipt: never recomputed, never negated here.
public sealed record ReceiptRead
{
    public string supplierName { get; set; } = "";
    public string supplierTaxId { get; set; } = "";
    public string date { get; set; } = "";
    public string reference { get; set; } = "";
    public string total { get; set; } = "";
    public string vat { get; set; } = "";
    public bool noVat { get; set; }
    public string allocationNumber { get; set; } = "";
    public string description { get; set; } = "";
    public string currency { get; set; } = "ILS";
    public string categoryId { get; set; } = "";
    /// <summary>
    /// Flags and lists below are copied straight from the JSON without cross-checking against each
    /// other.
    /// </summary>
    public bool known { get; set; }
    public VList<string> filled { get; set; } = VList<string>.Empty;
    public bool ownIssued { get; set; }
    public string notInvoice { get; set; } = "";
    public string kind { get; set; } = "";
    public VList<ExpenseItem> items { get; set; } = VList<ExpenseItem>.Empty;
    public bool itemsChecked { get; set; }
    public ExpenseDetails details { get; set; } = new();
    // pages we couldn't attribute to a document but might belong to this one
    public VList<int> unread { get; set; } = VList<int>.Empty;
    // thread is old enough that mail is archived off disk
    public bool tooOld { get; set; }
    // multi-page invoice grouping signal
    public bool several { get; set; }
    // lifted off the flow's `reading` flag
    public bool reading { get; set; }
    // the page where the amount is actually printed, when it's not in
    // documents — the fixer's "couldn't find it in the documents, but
    // here's it on page 12"
    public MissingPage missingPage { get; set; }
    // the fixer found the SAME receipt as an existing expense.
    // null = fresh.
    public DupRef duplicateOf { get; set; }
    // the genuine document currency and total, when it's a foreign one.
    // null = ILS receipt, or a foreign one that prints no ILS line.
    public ForeignTotal foreign { get; set; }

    /// <summary>
    /// Builds a read from parsed JSON. Absent text fields come through as they were read and are
    /// never recomputed, and the nested objects map to null when they carry nothing usable.
    /// </summary>
    public static ReceiptRead of(JObj j)
    {
        // An absent or empty currency falls back to ILS, the same default the property carries.
        var cur = j.text("currency");
        return new ReceiptRead
        {
            supplierName = j.text("supplierName"),
            supplierTaxId = j.text("supplierTaxId"),
            date = j.text("date"),
            reference = j.text("reference"),
            total = j.text("total"),
            vat = j.text("vat"),
            noVat = j.@bool("noVat"),
            allocationNumber = j.text("allocationNumber"),
            description = j.text("description"),
            currency = cur.Length == 0 ? "ILS" : cur,
            categoryId = j.text("categoryId"),
            known = j.@bool("known"),
            filled = j.strings("filled").toVList(),
            ownIssued = j.@bool("ownIssued"),
            notInvoice = j.text("notInvoice"),
            kind = j.text("kind"),
            items = ExpenseItem.list(j, "items", withName: true),
            itemsChecked = j.@bool("itemsChecked"),
            details = ExpenseDetails.of(j.obj("details")),
            unread = j.arr("unread").OfType<JNum>()
                .Select(n => int.TryParse(n.literal, out var i) ? i : (int?)null)
                .OfType<int>().toVList(),
            tooOld = j.@bool("tooOld"),
            several = j.@bool("several"),
            reading = j.@bool("reading"),
            missingPage = MissingPage.of(j.obj("missingPage")),
            duplicateOf = DupRef.of(j.obj("duplicateOf")),
            foreign = ForeignTotal.of(j.obj("foreign")),
        };
    }
}

// the receipt's own totals, when they're in another currency.
// total / rate / rateDate / ils are verbatim from the receipt, or "".
public sealed record ForeignTotal(
    string currency, string total, string rate, string rateDate, string ils)
{
    public static ForeignTotal of(JObj j)
    {
        // A missing "foreign" object means an ILS receipt, so it maps to null instead of an empty
        // total.
        if (j == null) return null;
        var f = new ForeignTotal(j.text("currency"), j.text("total"), j.text("rate"),
            j.text("rateDate"), j.text("ils"));
        // a foreign receipt with no ILS line, or no total, carries nothing usable
        return f.ils.Length == 0 || f.total.Length == 0 ? null : f;
    }

    // "$426.02" / "€116.18" — the currency rides along on the number itself
    public string money
    {
        get
        {
            // An unparseable total is shown as-is with the currency code after it, so a raw
            // "426,02" comes out "426,02 USD" instead of being dropped.
            if (!decimal.TryParse(total, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return total + " " + currency;
            // Codes without a listed symbol get the code and a space, so "CHF" with 50 gives "CHF
            // 50.00".
            var sym = currency switch { "USD" => "$", "EUR" => "€", "GBP" => "£", "ILS" => "₪", "JPY" => "¥", _ => currency + " " };
            // The sign is pulled out front so negatives read "-$426.02" rather than "$-426.02".
            // The format always shows two decimals and comma thousands, so 1234.5 becomes
            // "1,234.50".
            return (d < 0 ? "-" : "") + sym + Math.Abs(d).ToString("#,##0.00", CultureInfo.InvariantCulture);
        }
    }
}

// the expense this receipt restates (date+total+reference), or null.
// id is the expense id.
public sealed record DupRef(string id, string date, string total, string reference, string supplierName)
{
    /// <summary>
    /// Without an id there is nothing to link to, so a duplicate entry lacking one counts as fresh
    /// (null).
    /// </summary>
    public static DupRef of(JObj j) =>
        j != null && j.text("id").Length != 0
            ? new DupRef(j.text("id"), j.text("date"), j.text("total"), j.text("reference"),
                j.text("supplierName"))
            : null;
}
