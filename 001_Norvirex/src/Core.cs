/*
 * Models one rental unit as an editable form of strings and flags. It also supplies Hebrew labels
 * and small text helpers for it. RentalInput.of fills the form from a stored Rental, and json()
 * writes the form out as a JSON object. RentalWords maps kind, payment-method and document-type
 * ids to labels, chooses a kind's document type, numbers new unit names and slices ISO date
 * strings.
 */
namespace Norvirex;

using System.Text.Json.Nodes;

/// <summary>
/// One apartment or shop — owned by one client. A landlord who rents several
/// units to the same tenant raises several of these, each with its own contract,
/// rent, and document series.
/// </summary>
public sealed record RentalInput
{
    public string clientId { get; set; } = "";
    public string address { get; set; } = "";
    public string description { get; set; } = "";
    public string rent { get; set; } = "";
    public bool rentIncludesVat { get; set; }
    public int payDay { get; set; } = 1;
    public string payMethod { get; set; } = "transfer";
    public string startsOn { get; set; } = "";
    public string endsOn { get; set; } = "";
    public string guaranteeKind { get; set; } = "";
    public string guaranteeAmount { get; set; } = "";
    public string guaranteeUntil { get; set; } = "";
    public string type { get; set; } = "tax_invoice";
    public bool autoDraft { get; set; } = true;
    public bool remind { get; set; } = true;
    public string unitId { get; set; } = "";
    public string firstMonth { get; set; } = "";
    public string openDebt { get; set; } = "";
    public string kind { get; set; } = "";
    public string sizeM2 { get; set; } = "";

    /// <summary>
    /// Blank guaranteeAmount, unitId, firstMonth and openDebt become JSON null instead of empty
    /// strings; every other field is written as it stands, blank or not.
    /// </summary>
    public JObj json() => JsonText.obj(
        ("clientId", clientId), ("address", address), ("description", description),
        ("rent", rent), ("rentIncludesVat", rentIncludesVat), ("payDay", payDay),
        ("payMethod", payMethod), ("startsOn", startsOn), ("endsOn", endsOn),
        ("guaranteeKind", guaranteeKind), ("guaranteeAmount", guaranteeAmount.Length == 0 ? null : guaranteeAmount),
        ("guaranteeUntil", guaranteeUntil), ("type", type), ("autoDraft", autoDraft),
        ("remind", remind), ("unitId", unitId.Length == 0 ? null : unitId),
        ("firstMonth", firstMonth.Length == 0 ? null : firstMonth),
        ("openDebt", openDebt.Length == 0 ? null : openDebt),
        ("kind", kind), ("sizeM2", sizeM2));

    /// <summary>
    /// Amounts are written with trailing zeros removed, and a missing guarantee amount or size
    /// becomes an empty string. unitId, firstMonth and openDebt are not copied, so they keep their
    /// empty defaults and json() then sends them as null.
    /// </summary>
    public static RentalInput of(Rental r) => new()
    {
        clientId = r.clientId, address = r.address, description = r.description,
        rent = r.rent.stripTrailingZeros().toPlainString(),
        rentIncludesVat = r.rentIncludesVat, payDay = r.payDay, payMethod = r.payMethod,
        startsOn = r.startsOn, endsOn = r.endsOn, guaranteeKind = r.guaranteeKind,
        guaranteeAmount = r.guaranteeAmount?.stripTrailingZeros().toPlainString() ?? "",
        guaranteeUntil = r.guaranteeUntil, type = r.type, autoDraft = r.autoDraft,
        remind = r.remind, kind = r.kind,
        sizeM2 = r.sizeM2?.stripTrailingZeros().toPlainString() ?? ""
    };
}

public static class RentalWords
{
    public static readonly (string id, string he)[] KINDS = [("apartment", "דירה"), ("shop", "חנות"), ("office", "משרד"), ("storage", "מחסן"), ("parking", "חניה")];
    public static readonly (string id, string he)[] METHODS = [("transfer", "העברה בנקאית"), ("checks", "צ׳קים"), ("cash", "מזומן"), ("card", "כרטיס אשראי"), ("bit", "ביט או פייבוקס"), ("other", "אחר")];
    public static readonly (string id, string he)[] TYPES = [("tax_invoice", "חשבונית מס"), ("proforma", "חשבון עסקה"), ("tax_receipt", "חשבונית מס קבלה"), ("receipt", "קבלה")];
    public static readonly string[] MONTHS = ["ינואר", "פברואר", "מרץ", "אפריל", "מאי", "יוני", "יולי", "אוגוסט", "ספטמבר", "אוקטובר", "נובמבר", "דצמבר"];

    /// <summary>
    /// An unknown id finds the default tuple, whose label is null, so the result is an empty
    /// string.
    /// </summary>
    public static string kindName(string k) => KINDS.FirstOrDefault(x => x.id == k).he ?? "";

    /// <summary>apartment or patur → a plain receipt; otherwise a receipt with VAT.</summary>
    public static string kindDoc(string k, bool patur) => k == "apartment" || patur ? "receipt" : "tax_receipt";

    /// <summary>
    /// Being patur takes precedence over the kind; only when not patur does an apartment get the
    /// no-VAT hint.
    /// </summary>
    public static string kindHint(string k, bool patur) => patur
        ? "קבלה כל חודש"
        : k == "apartment" ? "שכר דירה בלי מע״מ · קבלה כל חודש"
            : "שכר דירה + מע״מ · חשבונית מס קבלה כל חודש";

    /// <summary>
    /// Picks the lowest number n for which the label followed by n is not among names, so gaps are
    /// reused: with label 1 and label 3 taken, the result is label 2.
    /// </summary>
    public static string nextUnitName(string kind, IEnumerable<string> names)
    {
        string basis = kindName(kind);
        // An unknown or empty kind falls back to the apartment word before translation.
        string basisText = basis is { Length: > 0 } ? basis : "דירה";
        string label = I18n.t(basisText);
        HashSet<string> taken = names.ToHashSet();
        int i = 1;
        while (taken.Contains($"{label} {i}")) i++;
        return $"{label} {i}";
    }

    /// <summary>
    /// Unlike kindName, an unknown id is returned unchanged instead of as an empty string.
    /// </summary>
    public static string method(string k) => METHODS.FirstOrDefault(m => m.id == k).he ?? k;

    /// <summary>ISO month "2026-01" → the Hebrew month name.</summary>
    public static string monthOnly(string p)
    {
        // Reads the two characters after the year and dash: for "2026-01" they parse to 1 and pick
        // MONTHS[0]. A string that is too short, is not numeric there, or gives a month outside
        // 1–12 yields an empty string.
        if (p.Length < 7 || !int.TryParse(p.AsSpan(5, 2), out int m) || m < 1 || m > 12) return "";
        return MONTHS[m - 1];
    }

    /// <summary>
    /// The year is the first four characters, so "2026-01" gives the month name, a space, then
    /// 2026; an invalid month with enough length still yields the space and year.
    /// </summary>
    public static string monthName(string p) => p.Length < 7 ? "" : monthOnly(p) + " " + p[..4];

    /// <summary>"2026-07-01" → "01/07".</summary>
    public static string dm(string iso) => iso.Length < 10 ? "" : iso[8..10] + "/" + iso[5..7];
}
