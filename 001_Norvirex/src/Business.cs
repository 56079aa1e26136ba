/*
 * Business holds a business's registration and contact details read from a JSON object by `of`,
 * plus derived views of them. Brand names under `names` can override the header details per brand,
 * and `viewFor` merges a brand's fields with the business's own as fallbacks. BusinessSetupDraft
 * saves the unfinished setup dialog to JSON with `toJson` and restores it with `of`.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace Norvirex;

public sealed record Business
{
    public string id { get; set; } = "";
    public string legalName { get; set; } = "";
    /// <summary>Торговое название; пусто — используется legalName.</summary>
    public string tradeName { get; set; } = "";
    public string taxId { get; set; } = "";
    public string entityType { get; set; } = "";
    public decimal vatRate { get; set; }
    public Address address { get; set; } = new();
    public string phone { get; set; } = "";
    public string email { get; set; } = "";
    public bool detailsPending { get; set; }
    public string activity { get; set; } = "";
    /// <summary>Имя на английском языке.</summary>
    public string nameEn { get; set; } = "";
    public bool pricesIncludeVat { get; set; }
    /// <summary>
    /// Null, not empty, when the JSON key is missing or blank, because `of` maps blank text to
    /// null.
    /// </summary>
    public string dueResetAt { get; set; }
    public bool roundAgorot { get; set; }
    /// <summary>
    /// Also null when missing or blank, for the same reason as dueResetAt.
    /// </summary>
    public string licensedFrom { get; set; }
    public VList<BrandName> names { get; set; } = VList<BrandName>.Empty;
    public bool sampleOff { get; set; }
    public bool rentalsOn { get; set; }
    public bool lawyersOn { get; set; }

    /// <summary>Торговое название, а при его отсутствии — законное.</summary>
    public string name => tradeName.ifBlank(() => legalName);
    /// <summary>
    /// False for an empty list and for a list whose names are all hidden.
    /// </summary>
    public bool namesOn => names.Any(n => !n.hidden);

    /// <summary>names без скрытых (порядок сохранён).</summary>
    public VList<BrandName> shownNames => names.Where(n => !n.hidden).toVList();

    /// <summary>Имя <paramref name="brandId"/>, null для неизвестного id.</summary>
    public BrandName? nameOf(string brandId) => names.FirstOrDefault(n => n.id == brandId);

    /// <summary>Реквизиты для шапки: для неизвестного id — поля самого лица; иначе адрес
    /// имени, если задан, иначе свой; телефон/почта — имени, при пустых — свои.</summary>
    public BrandView viewFor(string brandId)
    {
        // An unknown id gives the business's own details with empty brandId, bank and logoId.
        // legalName always comes from the business, even when a brand matches.
        var n = nameOf(brandId);
        if (n == null)
            return new BrandView
            {
                brandId = "", name = name, nameEn = nameEn, legalName = legalName,
                address = address, phone = phone, email = email, bank = "", logoId = "",
            };
        // The address is taken as a whole, not field by field. A brand with city "X" and a blank
        // street keeps its own address, blank street included; only when both street and city are
        // blank is the business address used.
        var a = n.address.street.isNotBlank() || n.address.city.isNotBlank() ? n.address : address;
        return new BrandView
        {
            brandId = n.id, name = n.name, nameEn = n.nameEn, legalName = legalName,
            address = a, phone = n.phone.ifBlank(() => phone), email = n.email.ifBlank(() => email),
            bank = n.bank, logoId = n.logoId,
        };
    }

    /// <summary>Имя для данного языка печати.</summary>
    public string nameFor(string lang) => (lang == "en" && nameEn.isNotBlank()) ? nameEn : name;

    /// <summary>
    /// dueResetAt and licensedFrom stay null rather than blank, and names are read in JSON order,
    /// which shownNames preserves.
    /// </summary>
    public static Business of(JObj j) => new()
    {
        id = j.text("id"), legalName = j.text("legalName"), tradeName = j.text("tradeName"),
        taxId = j.text("taxId"), entityType = j.text("entityType"),
        vatRate = j.money("vatRate"), address = Address.of(j.obj("address")),
        phone = j.text("phone"), email = j.text("email"), detailsPending = j.@bool("detailsPending"),
        activity = j.text("activity"), nameEn = j.text("nameEn"), pricesIncludeVat = j.@bool("pricesIncludeVat"),
        dueResetAt = j.str("dueResetAt") is { } ds && !ds.isBlank() ? ds : null,
        roundAgorot = j.@bool("roundAgorot"),
        licensedFrom = j.str("licensedFrom") is { } lf && !lf.isBlank() ? lf : null,
        names = j.objs("names").Select(BrandName.of).toVList(),
        sampleOff = j.@bool("sampleOff"), rentalsOn = j.@bool("rentalsOn"), lawyersOn = j.@bool("lawyersOn"),
    };
}

/// <summary>Черновик диалога установки: что уже вписано до закрытия экрана.</summary>
public sealed record BusinessSetupDraft
{
    public string legal { get; set; } = "";
    /// <summary>
    /// Default entity type, also the fallback in `of` for unknown values.
    /// </summary>
    public string entity { get; set; } = "company";
    public string taxId { get; set; } = "";
    /// <summary>
    /// Has no initializer, so a new draft's email is null and toJson writes it as null.
    /// </summary>
    public string email { get; set; }
    public string activity { get; set; } = "";

    public JObj toJson() => JsonText.obj(
        ("legal", legal), ("entity", entity), ("taxId", taxId),
        ("email", email), ("activity", activity));

    /// <summary>Разбор черновика; неизвестный тип лица заменяется на "company".</summary>
    public static BusinessSetupDraft of(string text)
    {
        var o = JsonParser.parseObj(text);
        // Text that parseObj cannot turn into an object gives a fresh draft with entity "company".
        if (o == null) return new BusinessSetupDraft();
        var entity = o.text("entity");
        return new BusinessSetupDraft
        {
            legal = o.text("legal"),
            entity = G.ENTITY_TYPES.Any(e => e.t == entity) ? entity : "company",
            taxId = o.text("taxId"), email = o.str("email"), activity = o.text("activity"),
        };
    }
}
