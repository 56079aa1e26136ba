namespace Norvirex;

/// <summary>One row of the Tax accounts dialog - a turnover report section, its name,
///     and which group (0 income, 1 refund, 2 donation) it counts toward.
///     Plain value object.</summary>
public sealed record TaxSection(int code, string name, int group)
{
    /// <summary>
    /// A missing code or group becomes 0, so such a row counts toward income.
    /// </summary>
    public static TaxSection of(JObj j) =>
        new(j.@int("code") ?? 0, j.text("name"), j.@int("group") ?? 0);
}
