/*
 * Builds an account-deletion plan from a JSON object. DeletePlan.of reads the top-level fields and
 * maps each entry of the blocked, close and leave arrays through DeleteBiz.of. The finished plan
 * then says whether deletion may go ahead: nothing may be blocked, the user must tick the
 * checkbox, and a non-empty password is needed only when confirm is "password".
 */
namespace Norvirex;

// An organization entry in an account deletion plan.
public sealed record DeleteBiz
{
    public String id { get; set; } = "";
    public String name { get; set; } = "";
    public Int32 others { get; set; }
    public String status { get; set; } = "";

    /// <summary>
    /// A null "others" value becomes 0, so a count of 0 can also mean the field was absent.
    /// </summary>
    public static DeleteBiz of(JObj j) => new()
    {
        id = j.text("id"),
        name = j.text("name"),
        others = j.@int("others") ?? 0,
        status = j.text("status"),
    };
}

/// What has to happen before an account can be deleted.
public sealed record DeletePlan
{
    public String email { get; set; } = "";
    /// <summary>
    /// The match against "password" is exact, so any other value, including "code", takes the
    /// non-password path.
    /// </summary>
    public String confirm { get; set; } = "code";              // "code" | "password"
    public VList<String> methods { get; set; } = VList<String>.Empty;
    public VList<DeleteBiz> blocked { get; set; } = VList<DeleteBiz>.Empty;
    public String blockedMessage { get; set; } = "";
    public VList<DeleteBiz> close { get; set; } = VList<DeleteBiz>.Empty;
    public VList<DeleteBiz> leave { get; set; } = VList<DeleteBiz>.Empty;

    public Boolean isBlocked => blocked.Count > 0;
    public Boolean byPassword => confirm == "password";

    /// Not blocked, sure checkbox, and password when required.
    public Boolean canDelete(Boolean sure, String password) =>
        !isBlocked && sure && (!byPassword || password.Length > 0);

    /// First blocked org, unless it is inactive.
    public DeleteBiz? membersOf
    {
        get
        {
            DeleteBiz? m = blocked.FirstOrDefault();
            // Gives null both when nothing is blocked and when the first blocked entry has status
            // "inactive". Later blocked entries are never looked at.
            return m is not null && m.status != "inactive" ? m : null;
        }
    }

    /// <summary>
    /// A null confirm falls back to "code", which matches the property's default.
    /// </summary>
    public static DeletePlan of(JObj j) => new()
    {
        email = j.text("email"),
        confirm = j.str("confirm") ?? "code",
        methods = j.strings("methods").toVList(),
        blocked = j.objs("blocked").Select(DeleteBiz.of).toVList(),
        blockedMessage = j.text("blockedMessage"),
        close = j.objs("close").Select(DeleteBiz.of).toVList(),
        leave = j.objs("leave").Select(DeleteBiz.of).toVList(),
    };
}
