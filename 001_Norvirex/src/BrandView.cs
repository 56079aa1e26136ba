using System.Linq;

namespace Norvirex;

// Seller profile by brand id. A brand is a seller's company: name / legalName /
// address / phone / email / bank / logoId.

public sealed record BrandView
{
    public string brandId { get; set; } = "";
    public string name { get; set; } = "";
    public string nameEn { get; set; } = "";
    public string legalName { get; set; } = "";
    /// <summary>
    /// Starts as an empty Address, but of() sets it from the "address" object, so it may end up
    /// null when that object is absent.
    /// </summary>
    public Address? address { get; set; } = new Address();
    public string phone { get; set; } = "";
    public string email { get; set; } = "";
    public string bank { get; set; } = "";
    public string logoId { get; set; } = "";

    // registered = legalName when set and different from name, else null.
    public string? registered =>
        legalName.isNotBlank() && legalName != name ? legalName : null;

    // nameFor(lang): the Thai name by default, the English name when the
    // document language is en and nameEn is set.
    public string nameFor(string lang) =>
        lang == "en" && nameEn.isNotBlank() ? nameEn : name;

    /// <summary>
    /// Maps JSON keys one to one, so each key must match the property name.
    /// </summary>
    public static BrandView of(JObj j) => new()
    {
        brandId = j.text("brandId"),
        name = j.text("name"),
        nameEn = j.text("nameEn"),
        legalName = j.text("legalName"),
        address = Address.of(j.obj("address")),
        phone = j.text("phone"),
        email = j.text("email"),
        bank = j.text("bank"),
        logoId = j.text("logoId")
    };
}
