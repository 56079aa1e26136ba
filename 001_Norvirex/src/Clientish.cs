/*
 * Holds records for integration settings (Zapier and Make links, Shopify shops and orders) and for
 * a brand's details, each built from a JObj by its static of method, with nested objects and lists
 * parsed by their own of methods. BrandName.removedLine builds a localized sentence from the
 * removed uses through I18n.lang and I18n.t.
 */
using System.Text.Json;
namespace Norvirex;
public sealed record ZapConnections {
    public VList<ZapConnection> list { get; set; } = VList<ZapConnection>.Empty;
    public bool on { get; set; }
    public string zapierUrl { get; set; } = "";
    public string makeUrl { get; set; } = "";
}
public sealed record ShopifyState {
    public bool on { get; set; }
    public string installUrl { get; set; } = "";
    public string documentType { get; set; } = "";
    public VList<ShopifyShop> shops { get; set; } = VList<ShopifyShop>.Empty;
    public VList<ShopifyOrder> orders { get; set; } = VList<ShopifyOrder>.Empty;
    public VList<ShopifyOrder> failed { get; set; } = VList<ShopifyOrder>.Empty;
    /// <summary>
    /// Recomputed on each read: keeps only shops that are installed and have a linkedAt value.
    /// </summary>
    public VList<ShopifyShop> linked => shops.Where(s => s.linkedAt != null && s.installed).toVList();
    public static ShopifyState of(JObj j) => new() { on = j.@bool("on"), installUrl = j.text("installUrl"), documentType = j.text("documentType"), shops = j.objs("shops").Select(ShopifyShop.of).toVList(), orders = j.objs("orders").Select(ShopifyOrder.of).toVList(), failed = j.objs("failed").Select(ShopifyOrder.of).toVList() };
}
public sealed record BankParts {
    public string code { get; set; } = "";
    public string branch { get; set; } = "";
    public string account { get; set; } = "";
    public string iban { get; set; } = "";
    public bool isEmpty => code.Length == 0 && branch.Length == 0 && account.Length == 0 && iban.Length == 0;
    public JObj toJson() => JsonText.obj(("code", code.trim()), ("branch", branch.trim()), ("account", account.trim()), ("iban", iban.trim()));
    /// <summary>
    /// A null j gives a record whose fields are all empty strings.
    /// </summary>
    public static BankParts of(JObj j) => new() { code = j?.text("code") ?? "", branch = j?.text("branch") ?? "", account = j?.text("account") ?? "", iban = j?.text("iban") ?? "" };
}
public sealed record BrandName {
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string nameEn { get; set; } = "";
    public Address address { get; set; } = new();
    public string phone { get; set; } = "";
    public string email { get; set; } = "";
    public string bank { get; set; } = "";
    public string logoId { get; set; } = "";
    public bool hidden { get; set; }
    public string removedNote { get; set; } = "";
    public BankParts bankParts { get; set; } = new();
    public VList<string> removedUses { get; set; } = VList<string>.Empty;
    public string removedLine() {
        // Returns the stored note when the language is Hebrew, when there are no uses, or when any
        // use is empty.
        if (I18n.lang == "he" || removedUses.Count == 0 || removedUses.Any(u => u.Length == 0)) return removedNote;
        var parts = removedUses.Select(I18n.t).ToList();
        static string join(string tpl, string a, string b) => I18n.t(tpl).Replace("{0}", a).Replace("{1}", b);
        // For A, B, C the fold over [B] gives "A, B" through the comma template, then the pair
        // template joins that with C; for two items the fold is empty, so the pair template joins
        // A and B directly.
        string products = parts.Count == 1 ? parts[0] : join("שם שהוסר: {0} ו-{1}", parts.Skip(1).Take(parts.Count - 2).Aggregate(parts[0], (acc, x) => join("{0}, {1}", acc, x)), parts[^1]);
        string s = I18n.t("{0} ממשיכים להפיק בו").Replace("{0}", products);
        // A Hebrew letter left in the result means a translation was missing, so the stored note
        // is used instead.
        return !s.Any(c => c >= 'א' && c <= 'ת') ? s : removedNote;
    }
    /// <summary>
    /// Each removed use comes from the phrase field of its object.
    /// </summary>
    public static BrandName of(JObj j) => new() { id = j.text("id"), name = j.text("name"), nameEn = j.text("nameEn"), address = Address.of(j.obj("address")), phone = j.text("phone"), email = j.text("email"), bank = j.text("bank"), logoId = j.text("logoId"), hidden = j.@bool("hidden"), removedNote = j.text("removedNote"), bankParts = BankParts.of(j.obj("bankParts")), removedUses = j.objs("removedUses").Select(u => u.text("phrase")).toVList() };
}
