namespace Norvirex;

/// <summary>What a statutory advance works out to. No account associations - you pay it yourself.</summary>
public sealed record AdvanceReport(decimal turnover, decimal rate, decimal advance,
                                   decimal withheld, decimal due)
{
    /// <summary>
    /// Takes all five figures exactly as stored; nothing is recomputed, so due may not match the
    /// others.
    /// </summary>
    public static AdvanceReport of(JObj j) =>
        new(j.money("turnover"), j.money("rate"), j.money("advance"), j.money("withheld"), j.money("due"));
}
