/*
 * Builds a recurring document template from a parsed JSON object, copying fields directly and
 * turning each entry of lines into a Line through Line.of.
 */
namespace Norvirex;

public sealed record Recurring
{
    public string  id             { get; set; } = "";
    public string  clientId       { get; set; } = "";
    public string  clientName     { get; set; } = "";
    public string  type           { get; set; } = "";
    public string  typeName       { get; set; } = "";
    public string  title          { get; set; } = "";
    public VList<Line> lines      { get; set; } = VList<Line>.Empty;
    public decimal amount         { get; set; }
    /// <summary>
    /// intervalMonths and dayOfMonth start at 1, and of also uses 1 when the JSON omits them.
    /// </summary>
    public int     intervalMonths { get; set; } = 1;
    public int     dayOfMonth     { get; set; } = 1;
    public string  nextDate       { get; set; } = "";
    public string  untilDate      { get; set; } = "";
    public bool    active         { get; set; }
    public string  lastDocumentId { get; set; } = "";

    public static Recurring of(JObj j) => new()
    {
        id = j.text("id"), clientId = j.text("clientId"), clientName = j.text("clientName"),
        type = j.text("type"), typeName = j.text("typeName"), title = j.text("title"),
        lines = j.objs("lines").Select(l =>
        {
            // When the source line has priceIncludesVat set, the parsed unitPrice is copied into
            // grossUnitPrice with a with-expression. unitPrice itself is kept, and lines without
            // the flag are returned as parsed.
            var line = Line.of(l);
            return l.@bool("priceIncludesVat") ? line with { grossUnitPrice = line.unitPrice } : line;
        }).toVList(),
        amount = j.money("amount"),
        intervalMonths = j.@int("intervalMonths") ?? 1,
        dayOfMonth = j.@int("dayOfMonth") ?? 1,
        nextDate = j.text("nextDate"), untilDate = j.text("untilDate"),
        active = j.@bool("active"), lastDocumentId = j.text("lastDocumentId")
    };
}
