
/*
 * Maps a JObj into a small-business snapshot: entity details, a pace figure and two turnover
 * windows, current and previous. Microbiz.of hands each nested object straight to TurnoverSpan.of,
 * which accepts a null object, so a missing window still yields a span.
 */
namespace Norvirex;

/// <summary>Where turnover stood in one window, against the small-business ceilings.</summary>
public sealed record TurnoverSpan
{
    public string from { get; set; } = "";
    public string to { get; set; } = "";
    /// <summary>Net recorded turnover.</summary>
    public decimal turnover { get; set; }
    /// <summary>The calendar year this window belongs to.</summary>
    public int year { get; set; }
    /// <summary>
    /// Read with dec rather than money, so ceiling and left stay nullable, unlike turnover.
    /// </summary>
    public decimal? ceiling { get; set; }
    public decimal? left { get; set; }

    /// <summary>
    /// A null j gives empty from and to, zero turnover and year, and null ceiling and left.
    /// </summary>
    public static TurnoverSpan of(JObj? j) => new()
    {
        from = j?.text("from") ?? "", to = j?.text("to") ?? "", turnover = j?.money("turnover") ?? 0,
        year = j?.@int("year") ?? 0, ceiling = j?.dec("ceiling"), left = j?.dec("left")
    };
}

public sealed record Microbiz
{
    public string entityType { get; set; } = "";
    public bool individual { get; set; }
    public string basis { get; set; } = "";
    public TurnoverSpan current { get; set; } = new();
    public decimal pace { get; set; }
    public TurnoverSpan previous { get; set; } = new();

    public static Microbiz of(JObj j) => new()
    {
        entityType = j.text("entityType"), individual = j.@bool("individual"), basis = j.text("basis"),
        current = TurnoverSpan.of(j.obj("current")), pace = j.money("pace"), previous = TurnoverSpan.of(j.obj("previous"))
    };
}
