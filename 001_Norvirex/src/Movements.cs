namespace Norvirex;

/// <summary>One row of a case's ledger of money in and money out — a payment the
/// client made (a trust deposit or a direct payment) or a fee, expense or other
/// debit on a document.</summary>
public sealed record CaseMove
{
    /// <summary>
    /// Reversing rows point back to a movement through this value.
    /// </summary>
    public string id { get; set; } = "";
    /// <summary>"deposit", "payment", "fee", "expense" or "debit".</summary>
    public string kind { get; set; } = "";
    /// <summary>
    /// Stored as decimal so sums of money keep exact cents; direction comes from dir, not from the
    /// amount.
    /// </summary>
    public decimal amount { get; set; }
    public string date { get; set; } = "";
    public string party { get; set; } = "";
    public string reference { get; set; } = "";
    public string note { get; set; } = "";
    /// <summary>
    /// Links the row to a CaseDoc by its id; empty when the row belongs to no document.
    /// </summary>
    public string docId { get; set; } = "";
    /// <summary>A deposit's unspent balance; zero on other rows.</summary>
    public decimal balance { get; set; }
    /// <summary>What a deposit may be spent on; "fees" by default.</summary>
    public string purpose { get; set; } = "fees";
    /// <summary>+1 for money in; −1 for money out. Zero when the row comes from before
    /// the field existed, where direction tracks kind.</summary>
    public int sign { get; set; }
    /// <summary>The movement this row undoes.</summary>
    public string reverses { get; set; } = "";
    /// <summary>The kind of the movement this row undoes.</summary>
    public string reversesKind { get; set; } = "";
    /// <summary>The date of the movement this row undoes.</summary>
    public string reversesDate { get; set; } = "";
    /// <summary>
    /// Set on the row that has been undone; the undoing row names it through reverses, reversesKind
    /// and reversesDate.
    /// </summary>
    public bool reversed { get; set; }
    public bool settled { get; set; }

    /// <summary>The row's direction: negative when money has gone out.</summary>
    public int dir => sign != 0 ? sign : (kind == "deposit" || kind == "payment" ? 1 : -1);

    /// <summary>
    /// Missing fields load as empty text, zero or false, so a stored row never leaves a member
    /// null; a blank purpose falls back to "fees" and a missing sign to 0, which leaves direction
    /// to kind.
    /// </summary>
    public static CaseMove of(JObj j) => new()
    {
        id = j.text("id"),
        kind = j.text("kind"),
        amount = j.money("amount"),
        date = j.text("date"),
        party = j.text("party"),
        reference = j.text("reference"),
        note = j.text("note"),
        docId = j.text("docId"),
        balance = j.money("balance"),
        purpose = j.text("purpose") is { Length: > 0 } p ? p : "fees",
        sign = j.@int("sign") ?? 0,
        reverses = j.text("reverses"),
        reversesKind = j.text("reversesKind"),
        reversesDate = j.text("reversesDate"),
        reversed = j.@bool("reversed"),
        settled = j.@bool("settled"),
    };
}

/// <summary>One document issued within a case.</summary>
public sealed record CaseDoc
{
    public string id { get; set; } = "";
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    public string number { get; set; } = "";
    public string date { get; set; } = "";
    public string status { get; set; } = "";
    public decimal total { get; set; }
    /// <summary>What is still outstanding on the document.</summary>
    public decimal open { get; set; }
    /// <summary>"invoice", "receipt", "credit" or "expense" — which side the
    /// document sits on.</summary>
    public string role { get; set; } = "";
    public bool clientExpense { get; set; }
    /// <summary>On an invoice: the days past its due date.</summary>
    public int lateDays { get; set; }

    /// <summary>
    /// A missing lateDays loads as 0, and missing totals as zero.
    /// </summary>
    public static CaseDoc of(JObj j) => new()
    {
        id = j.text("id"),
        type = j.text("type"),
        typeName = j.text("typeName"),
        number = j.text("number"),
        date = j.text("date"),
        status = j.text("status"),
        total = j.money("total"),
        open = j.money("open"),
        role = j.text("role"),
        clientExpense = j.@bool("clientExpense"),
        lateDays = j.@int("lateDays") ?? 0,
    };
}

/// <summary>A file attached to a case.</summary>
public sealed record CaseFile
{
    /// <summary>
    /// CaseFile links to an expense movement through expenseId.
    /// </summary>
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string type { get; set; } = "";
    public int size { get; set; }
    /// <summary>The expense the file belongs to, if any.</summary>
    public string expenseId { get; set; } = "";

    /// <summary>
    /// The content type is stored under "contentType" but held here as type; a missing size loads
    /// as 0.
    /// </summary>
    public static CaseFile of(JObj j) => new()
    {
        id = j.text("id"),
        name = j.text("name"),
        type = j.text("contentType"),
        size = j.@int("size") ?? 0,
        expenseId = j.text("expenseId"),
    };
}

/// <summary>A possible conflict between a client and another matter the firm holds.</summary>
public sealed record CaseConflict
{
    /// <summary>"opposing_client" or "opposing_party".</summary>
    public string kind { get; set; } = "";
    /// <summary>
    /// Only used in the text for an "opposing_client" conflict.
    /// </summary>
    public string name { get; set; } = "";
    /// <summary>
    /// Only used in the text for any other kind of conflict.
    /// </summary>
    public string caseName { get; set; } = "";

    /// <summary>The one line shown for the conflict.</summary>
    public string text() => kind == "opposing_client"
        ? I18n.t("הצד שכנגד, {0}, הוא לקוח של המשרד").Replace("{0}", name)
        : I18n.t("הלקוח הוא הצד שכנגד בתיק \"{0}\"").Replace("{0}", caseName);

    /// <summary>
    /// Any kind other than "opposing_client", including an empty one, reads as the client being the
    /// opposing party.
    /// </summary>
    public static CaseConflict of(JObj j) => new()
    {
        kind = j.text("kind"),
        name = j.text("name"),
        caseName = j.text("caseName"),
    };
}
