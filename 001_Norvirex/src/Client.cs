/*
 * Holds one client's contact, billing and bank details and maps them to and from JSON objects. of
 * reads a full stored client, ofSnapshot reads a party copy embedded in another record, and toJson
 * writes back only the editable fields, leaving out id, number, status, totals and logo data.
 */
namespace Norvirex;

/// A client.
public sealed record Client
{
    public string id { get; set; } = "";
    public long number { get; set; }
    public string name { get; set; } = "";
    public string kind { get; set; } = "company";
    public string taxId { get; set; } = "";
    public string email { get; set; } = "";
    public string phone { get; set; } = "";
    public string contactName { get; set; } = "";
    public Address address { get; set; } = new();
    public int paymentTermsDays { get; set; } = 30;
    public string currency { get; set; } = "ILS";
    public string notes { get; set; } = "";
    public string status { get; set; } = "";
    public decimal? openTotal { get; set; }
    public decimal? generalTotal { get; set; }
    public BankAccount bank { get; set; } = new();
    public long logo { get; set; }
    public bool logoLight { get; set; }
    public string logoState { get; set; } = "";
    public string logoSource { get; set; } = "";
    public string logoSite { get; set; } = "";
    /// <summary>
    /// Any status other than "archived" counts as active, including the empty status a record gets
    /// from a plain new Client().
    /// </summary>
    public bool isActive => status != "archived";

    /// <summary>
    /// Only the editable fields are passed as key/value pairs here, so the output carries no id,
    /// number, status, openTotal, generalTotal or logo values.
    /// </summary>
    public JObj toJson() => JsonText.obj(
        ("name", name), ("kind", kind), ("taxId", taxId), ("email", email), ("phone", phone),
        ("contactName", contactName), ("address", address.toJson()),
        ("paymentTermsDays", paymentTermsDays), ("currency", currency), ("notes", notes),
        ("bank", bank.toJson()));

    /// <summary>
    /// Unlike a plain new Client(), this sets status to "active" explicitly.
    /// </summary>
    public static Client empty() => new()
    { id = "", number = 0, name = "", kind = "company", taxId = "", email = "", phone = "",
      contactName = "", address = new Address(), paymentTermsDays = 30, currency = "ILS",
      notes = "", status = "active" };

    /// <summary>
    /// A missing paymentTermsDays becomes 0, not the 30 a new record starts with. A missing
    /// currency falls back to "ILS", and a missing number or logo becomes 0.
    /// </summary>
    public static Client of(JObj j) => new()
    {
        id = j.text("id"), number = j.@long("number") ?? 0, name = j.text("name"),
        kind = j.text("kind"), taxId = j.text("taxId"), email = j.text("email"),
        phone = j.text("phone"), contactName = j.text("contactName"),
        address = Address.of(j.obj("address")), paymentTermsDays = j.@int("paymentTermsDays") ?? 0,
        currency = j.str("currency") ?? "ILS", notes = j.text("notes"), status = j.text("status"),
        openTotal = j.dec("openTotal"), generalTotal = j.dec("generalTotal"),
        bank = BankAccount.of(j.obj("bank")),
        logo = j.@long("logo") ?? 0, logoLight = j.@bool("logoLight"),
        logoState = j.text("logoState"), logoSource = j.text("logoSource"), logoSite = j.text("logoSite")
    };

    // Parties embedded on a record (Invoice.vendor / Invoice.recipient) are snapshots, not live
    // clients: they carry no id, status, or totals, and their kind is optional.
    public static Client ofSnapshot(JObj j) => new()
    {
        id = "", number = 0, name = j.text("name"), kind = j.str("kind") ?? "company",
        taxId = j.text("taxId"), email = j.text("email"), phone = j.text("phone"),
        contactName = j.text("contactName"), address = Address.of(j.obj("address")),
        paymentTermsDays = j.@int("paymentTermsDays") ?? 0, currency = j.str("currency") ?? "ILS"
    };
}
