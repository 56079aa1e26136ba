namespace Norvirex;

/// <summary>A page of bank rows plus its totals: the row count, the
/// credit and debit sums and the per-day counts.</summary>
public sealed record BankTxPage(VList<BankTx> rows, int total,
    decimal credit, decimal debit,
    VMap<string, int> days);
