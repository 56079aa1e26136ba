/*
 * Records for a case's time entries, lawyer rates, expenses and payment-schedule steps, each
 * filled by a static of factory that reads a JObj by key. Each factory maps every property from
 * the key of the same name, using text for strings and money for amounts. String properties start
 * as empty strings rather than null. Lawyer is a plain positional pair of id and name.
 */
namespace Norvirex;

/// <summary>Time entry.</summary>
public sealed record CaseTime
{
    public string id { get; set; } = "";
    public string date { get; set; } = "";
    public decimal hours { get; set; }
    public decimal rate { get; set; }
    public decimal amount { get; set; }
    public string description { get; set; } = "";
    public string state { get; set; } = "";
    public string docId { get; set; } = "";
    public string workerId { get; set; } = "";
    public string worker { get; set; } = "";

    /// <summary>
    /// amount is read as stored; it is not derived here from hours and rate.
    /// </summary>
    public static CaseTime of(JObj j) => new()
    {
         id = j.text("id"), date = j.text("date"), hours = j.money("hours"), rate = j.money("rate"),
         amount = j.money("amount"), description = j.text("description"), state = j.text("state"),
         docId = j.text("docId"), workerId = j.text("workerId"), worker = j.text("worker")
    };
}

/// <summary>Hourly rate for one lawyer.</summary>
public sealed record CaseRate
{
    public string userId { get; set; } = "";
    public string name { get; set; } = "";
    /// <summary>
    /// Unlike the other amounts, rate is held as text: the value read with money has its trailing
    /// zeros stripped and is then turned into a string by DecimalExt.toPlainString.
    /// </summary>
    public string rate { get; set; } = "";

    public static CaseRate of(JObj j) => new()
    {
         userId = j.text("userId"), name = j.text("name"), rate = DecimalExt.toPlainString(j.money("rate").stripTrailingZeros())
    };
}

/// <summary>A worker on a case — who does the work there.</summary>
public sealed record Lawyer(string id, string name);

/// <summary>Expense entry.</summary>
public sealed record CaseCost
{
    public string id { get; set; } = "";
    public string kind { get; set; } = "";
    public string description { get; set; } = "";
    public decimal amount { get; set; }
    public string date { get; set; } = "";
    /// <summary>
    /// The @ prefix is needed because bool is a C# keyword; the flag itself comes straight from the
    /// clientName key.
    /// </summary>
    public bool clientName { get; set; }
    public string voucher { get; set; } = "";
    public string state { get; set; } = "";
    public string docId { get; set; } = "";
    public string fileId { get; set; } = "";

    public static CaseCost of(JObj j) => new()
    {
         id = j.text("id"), kind = j.text("kind"), description = j.text("description"), amount = j.money("amount"),
         date = j.text("date"), clientName = j.@bool("clientName"), voucher = j.text("voucher"),
         state = j.text("state"), docId = j.text("docId"), fileId = j.text("fileId")
    };
}

/// <summary>One step of a payment schedule.</summary>
public sealed record CaseStep
{
    public string id { get; set; } = "";
    public string title { get; set; } = "";
    /// <summary>
    /// Nullable and read with dec instead of money, so a step can carry a fixed amount with no
    /// percentage.
    /// </summary>
    public decimal? pct { get; set; }
    public decimal amount { get; set; }
    public string reachedOn { get; set; } = "";
    public string state { get; set; } = "";
    public string docId { get; set; } = "";

    public static CaseStep of(JObj j) => new()
    {
         id = j.text("id"), title = j.text("title"), pct = j.dec("pct"), amount = j.money("amount"),
         reachedOn = j.text("reachedOn"), state = j.text("state"), docId = j.text("docId")
    };
}
