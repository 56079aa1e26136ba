
/*
 * Builds an expense summary from a JObj, defaulting the count, originals and originalsSize fields
 * to zero when their reads return null.
 */
namespace Norvirex;

public sealed record ExpenseReport(int count, decimal net, decimal vat, decimal vatClaimed, decimal total, int originals, long originalsSize)
{
    public static ExpenseReport of(JObj j) => new(j.@int("count") ?? 0, j.money("net"), j.money("vat"), j.money("vatClaimed"), j.money("total"), j.@int("originals") ?? 0, j.@long("originalsSize") ?? 0);
}
