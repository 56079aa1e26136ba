/*
 * Builds a bank transaction, its cheques and its counter-party account from a JSON object and
 * derives display text from them. BankTx.of maps each field, substitutes defaults for an empty
 * currency or classification, and drops a blank draft id or a contra with a blank account. The
 * computed properties then pick titles and decide whether a credit still needs a document.
 */
using System.Linq;

namespace Norvirex;

/// <summary>
/// Bank transaction, as it exists in the model.
/// </summary>
public sealed record BankTx
{
	public string id                         { get; set; } = "";
	public string date                       { get; set; } = "";
	public string name                       { get; set; } = "";
	public string description                { get; set; } = "";
	public bool credit                       { get; set; }
	public decimal amount                    { get; set; }
	public string currency                   { get; set; } = "";
	public string accountId                  { get; set; } = "";
	public string? valueDate                 { get; set; }
	public string reference                  { get; set; } = "";
	public decimal? balance                  { get; set; }
	public string classification             { get; set; } = "business";
	public BankTxDoc? document               { get; set; }
	public bool handled                      { get; set; }
	public BankTxExpense? expense            { get; set; }
	public string? draftId                   { get; set; }
	public string details                    { get; set; } = "";
	public BankContra? contra                { get; set; }
	public VList<BankCheque> cheques         { get; set; } = VList<BankCheque>.Empty;
	public bool @sealed                      { get; set; }

	public bool personal =>
		classification == "personal";

	/// <summary>
	/// True only for a credit whose classification is not "personal", that has no linked document
	/// and is not yet handled. For example, a business credit with document null and handled false
	/// gives true.
	/// </summary>
	public bool needsDoc =>
		credit && !personal && document == null && !handled;

	public string title =>
		StringExt.isBlank(name) ? description : name;

	/// <summary>
	/// The description is included only when the name is non-blank, because otherwise title already
	/// shows it. Blank parts are dropped, so name "", description "Fee", details "x" gives title
	/// "Fee" and subtitle "x".
	/// </summary>
	public string subtitle =>
		string.Join(" · ", new[] { (StringExt.isBlank(name) ? "" : description), details }
			.Where(x => !StringExt.isBlank(x)));

	/// <summary>
	/// The sealed flags on the transaction and on each cheque are set whenever j.str("sealed")
	/// returns non-null, whatever its content. A contra is kept only when its account is non-blank.
	/// </summary>
	public static BankTx of(JObj j)
	{
		return new BankTx
		{
			id             = j.text("id"),
			date           = j.text("date"),
			name           = j.text("name"),
			description    = j.text("description"),
			credit         = j.text("type") == "credit",
			amount         = j.money("amount"),
			currency       = StringExt.ifEmpty(j.text("currency"), "ILS"),
			accountId      = j.text("accountId"),
			valueDate      = j.str("valueDate"),
			reference      = j.text("reference"),
			balance        = j.dec("balance"),
			classification = StringExt.ifEmpty(j.text("classification"), "business"),
			document       = j.obj("document") is JObj d
				? new BankTxDoc(d.text("id"), d.text("type"), d.text("typeName"), d.text("numberText"), d.text("clientName"))
				: null,
			handled = j.@bool("handled"),
			expense = j.obj("expense") is JObj e
				? new BankTxExpense(e.text("id"), e.text("supplierName"), e.money("total"), e.text("date"))
				: null,
			draftId       = j.str("draftId") is string d1 && !StringExt.isBlank(d1) ? d1 : null,
			details       = j.text("details"),
			contra        = j.obj("contra") is JObj c
				&& new BankContra(c.text("bank"), c.text("branch"), c.text("account")) is var co && !StringExt.isBlank(co.account)
					? co : null,
			cheques  = j.objs("cheques")
				.Select(q => new BankCheque(q.text("id"), q.text("number"), q.text("bank"), q.text("branch"), q.text("account"),
					q.dec("amount"), q.@bool("picture")) { @sealed = q.str("sealed") != null })
				.toVList(),
			@sealed = j.str("sealed") != null,
		};
	}

	/// <summary>
	/// Assigns the same defaults as the property initializers: "business" for classification, an
	/// empty cheque list, and "" for the other strings.
	/// </summary>
	public BankTx() => (this.id, this.date, this.name, this.description, this.currency, this.accountId, this.reference, this.classification, this.details, this.cheques) = ("", "", "", "", "", "", "", "business", "", VList<BankCheque>.Empty);
}

/// <summary>
/// Cheque attached to a bank transaction.
/// </summary>
public sealed record BankCheque(
	string id,
	string number,
	string bank,
	string branch,
	string account,
	decimal? amount,
	bool picture
)
{
	public bool @sealed { get; set; }

	/// <summary>
	/// Uses the fixed label alone when the number is blank, and otherwise follows it with a space
	/// and the number.
	/// </summary>
	public string title =>
		StringExt.isBlank(number) ? "שיק" : "שיק " + number;

	/// <summary>
	/// Joins only the non-blank parts with hyphens, so bank "12", branch "" and account "345" give
	/// "12-345".
	/// </summary>
	public string accountLabel =>
		string.Join("-", new[] { bank, branch, account }.Where(x => !StringExt.isBlank(x)));
}

/// <summary>
/// Counter-party account of a bank transaction.
/// </summary>
public sealed record BankContra(string bank, string branch, string account)
{
	/// <summary>
	/// Uses the same join as BankCheque.accountLabel, so an all-blank contra gives "".
	/// </summary>
	public string label =>
		string.Join("-", new[] { bank, branch, account }.Where(x => !StringExt.isBlank(x)));
}
