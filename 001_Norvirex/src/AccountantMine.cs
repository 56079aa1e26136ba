using System.Linq;

namespace Norvirex;

// The seller's own accountants and the invitations sent to them.
public sealed record AccountantMine(
    VList<Accountant> accountants,
    VList<Invitation> invitations)
{
    /// <summary>
    /// Both lists are built from their JSON arrays in order.
    /// </summary>
    public static AccountantMine of(JObj j) => new(
        j.objs("accountants").Select(Accountant.of).toVList(),
        j.objs("invitations").Select(Invitation.of).toVList());
}
