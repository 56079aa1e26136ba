/*
 * Holds a document's visual and text settings: of reads them from JSON, toJson writes them back,
 * and text resolves body and footer text for each document type. The texts list may hold an entry
 * with an empty type, which acts as the default for every type.
 */
namespace Norvirex;

public sealed record Design
{
    public string template { get; set; } = "classic";
    public string accent { get; set; } = "#2a78d6";
    public bool showLogo { get; set; } = true;
    public string slogan { get; set; } = "";
    public string sloganEn { get; set; } = "";
    public string copies { get; set; } = "both";
    public bool showBank { get; set; }
    public string bankDetails { get; set; } = "";
    public bool hasLogo { get; set; }
    public bool hasSignature { get; set; }
    public string? updatedAt { get; set; }
    public VList<DocText> texts { get; set; } = VList<DocText>.Empty;
    public bool logoClean { get; set; } = true;
    public bool hasLogoOrig { get; set; }
    public BankParts bankParts { get; set; } = new();

    /// <summary>
    /// Looks up the entry for this type and the default entry. A missing entry becomes an empty
    /// DocText, so the result is never null. Each field keeps the type's own value and falls back
    /// to the default's value through ifBlank.
    /// </summary>
    public DocText text(string type, string lang)
    {
        var defaults = texts.FirstOrDefault(t => t.type.Length == 0) ?? new DocText();
        var t = texts.FirstOrDefault(x => x.type == type) ?? new DocText();
        string pick(string a, string f) => a.ifBlank(() => f);
        var body = pick(t.body, defaults.body);
        var footer = pick(t.footer, defaults.footer);
        // For English, each field tries the type's English text, then the default's English text,
        // then the resolved local text. For example, if only the default body is set, English
        // returns that body.
        if (lang == "en")
            return new DocText { type = type,
                body = pick(pick(t.bodyEn, defaults.bodyEn), body),
                footer = pick(pick(t.footerEn, defaults.footerEn), footer) };
        return new DocText { type = type, body = body, footer = footer };
    }

    /// <summary>
    /// Writes only the editable settings and leaves out hasLogo, hasSignature, updatedAt, texts and
    /// hasLogoOrig.
    /// </summary>
    public JObj toJson() => JsonText.obj(
        ("template", template), ("accent", accent), ("showLogo", showLogo),
        ("slogan", slogan), ("sloganEn", sloganEn), ("copies", copies),
        ("showBank", showBank), ("bankDetails", bankDetails), ("bankParts", bankParts.toJson()),
        ("logoClean", logoClean));

    /// <summary>
    /// logoClean stays true unless the JSON holds a boolean under that key.
    /// </summary>
    public static Design of(JObj j) => new Design
    {
        template = j.str("template") ?? "classic",
        accent = j.str("accent") ?? "#2a78d6",
        showLogo = j.@bool("showLogo"),
        slogan = j.text("slogan"),
        sloganEn = j.text("sloganEn"),
        copies = j.str("copies") ?? "both",
        showBank = j.@bool("showBank"),
        bankDetails = j.text("bankDetails"),
        hasLogo = j.@bool("hasLogo"),
        hasSignature = j.@bool("hasSignature"),
        updatedAt = j.str("updatedAt"),
        texts = j.objs("texts").Select(DocText.of).toVList(),
        logoClean = (j["logoClean"] as JBool)?.value ?? true,
        hasLogoOrig = j.@bool("hasLogoOrig"),
        bankParts = BankParts.of(j.obj("bankParts")),
    };
}

public sealed record DocText
{
    public string type { get; set; } = "";
    public string body { get; set; } = "";
    public string footer { get; set; } = "";
    public string bodyEn { get; set; } = "";
    public string footerEn { get; set; } = "";

    public static DocText of(JObj j) => new DocText
    {
        type = j.text("type"), body = j.text("body"), footer = j.text("footer"),
        bodyEn = j.text("bodyEn"), footerEn = j.text("footerEn"),
    };
}
