
/*
 * Maps a JObj into a profit-and-loss record: text, money and flag fields, plus one PnlLine per
 * object under lines, kept in source order and collected with toVList.
 */
namespace Norvirex;

public sealed record PnlReport
{
    public string method { get; set; } = "";
    public string share { get; set; } = "";
    public decimal sales { get; set; }
    public decimal credits { get; set; }
    public decimal received { get; set; }
    /// <summary>
    /// Starts as VList.Empty, so a record built without of still has a list rather than null.
    /// </summary>
    public VList<PnlLine> lines { get; set; } = VList<PnlLine>.Empty;
    /// <summary>Value of the listed assets.</summary>
    public decimal assets { get; set; }
    public decimal profit { get; set; }
    public bool patur { get; set; }

    public static PnlReport of(JObj j) => new()
    {
        method = j.text("method"), share = j.text("share"), sales = j.money("sales"), credits = j.money("credits"),
        received = j.money("received"),
        lines = j.objs("lines").Select(l => new PnlLine(l.text("label"), l.text("share"), l.money("full"), l.money("amount"))).toVList(),
        assets = j.money("assets"), profit = j.money("profit"), patur = j.@bool("patur")
    };
}

/// <summary>
/// Each row carries both full and amount from its object, and its share as text.
/// </summary>
public sealed record PnlLine(string label, string share, decimal full, decimal amount);
