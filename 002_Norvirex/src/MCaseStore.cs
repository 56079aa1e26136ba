/*
 * One shared instance holding mutable case state: two cases, timer, tab.
 */
namespace Norvirex;

public sealed class MCaseStore
{
    public static readonly MCaseStore shared = new MCaseStore();
    public LegalCase edit, one;
    public CaseTimer timer;
    public string tab;
}
