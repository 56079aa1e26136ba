/*
 * Reads the agent's own account from a JSON object into the Me record, along with its nested
 * Google link and owner-copy report kinds. It also defines the records that carry the result of an
 * email change. Me.of pulls each field by key from a JObj and hands the device block to
 * DeviceTrust.of and the report list to OwnerCopyType.list. Several flags default to true when
 * their key is absent, so a missing key never reads as false for them.
 */
using System.Linq;

namespace Norvirex;

/// The agent's own account (my-account.html, security.html). [i18n-ignore]
public sealed record Me
{
    public string userId { get; set; } = "";
    public string fullName { get; set; } = "";
    public string email { get; set; } = "";
    public string businessId { get; set; } = "";
    public VSet<string> permissions { get; set; } = VSet<string>.Empty;
    public VList<string> mfaMethods { get; set; } = VList<string>.Empty;
    public string? theme { get; set; }
    public bool businessPending { get; set; }
    public bool mfaEnrolled { get; set; }
    /// <summary>
    /// The true default here and on termsAccepted and hasPasskey matches of(), which keeps true
    /// unless the payload actually carries the key.
    /// </summary>
    public bool hasPassword { get; set; } = true;
    public DeviceTrust device { get; set; } = new();
    public bool passwordWeak { get; set; }
    public bool passwordUnset { get; set; }
    public GoogleLink? google { get; set; }
    public string? lang { get; set; }
    public bool termsAccepted { get; set; } = true;
    public bool measureOff { get; set; }
    public bool? ownerCopy { get; set; }
    public VList<OwnerCopyType> ownerCopyTypes { get; set; } = VList<OwnerCopyType>.Empty;
    public bool supportWhatsApp { get; set; }
    public bool hasPasskey { get; set; } = true;
    public bool passkeyOfferOff { get; set; }
    /// Subscribed to rentals updates.
    public bool rentals { get; set; }
    public bool lawyers { get; set; }
    public bool lawyersChecked { get; set; }

    /// <summary>
    /// With the default empty permission set, this returns false for every permission name.
    /// </summary>
    public bool can(string p) => permissions.contains(p);
    /// <summary>
    /// Uses email, and passes fullName as the fallback that ifBlank is given for a blank email.
    /// </summary>
    public string loginName => email.ifBlank(() => fullName);

    /// <summary>
    /// google stays null unless the payload has a google object. Inside it, removable follows the
    /// same rule as hasPassword: an absent key means true.
    /// </summary>
    public static Me of(JObj j) => new()
    {
        userId = j.text("userId"),
        fullName = j.text("fullName"),
        email = j.text("email"),
        businessId = j.text("businessId"),
        permissions = j.strings("permissions").toVSet(),
        mfaMethods = j.strings("mfaMethods").toVList(),
        theme = j.str("theme"),
        businessPending = j.@bool("businessPending"),
        mfaEnrolled = j.@bool("mfaEnrolled"),
        hasPassword = j.has("hasPassword") ? j.@bool("hasPassword") : true,
        device = DeviceTrust.of(j.obj("device")),
        passwordWeak = j.@bool("passwordWeak"),
        passwordUnset = j.@bool("passwordUnset"),
        google = j.obj("google") is { } g ? new GoogleLink
        {
            email = g.text("email"),
            removable = g.has("removable") ? g.@bool("removable") : true
        } : null,
        lang = j.str("lang"),
        termsAccepted = j.has("termsAccepted") ? j.@bool("termsAccepted") : true,
        measureOff = j.@bool("measureOff"),
        ownerCopy = j["ownerCopy"] is JBool b ? b.value : null,
        ownerCopyTypes = OwnerCopyType.list(j),
        supportWhatsApp = j.@bool("supportWhatsApp"),
        hasPasskey = j.has("hasPasskey") ? j.@bool("hasPasskey") : true,
        passkeyOfferOff = j.@bool("passkeyOfferOff"),
        rentals = j.@bool("rentals"),
        lawyers = j.@bool("lawyers"),
        lawyersChecked = j.@bool("lawyersChecked")
    };
}

/// One of the account's owner-copy report kinds; the server's list carries
/// the subscribable kinds with each one's own switch.
public sealed record OwnerCopyType(string key, string name, bool on)
{
    /// <summary>
    /// Builds one entry per object in the payload's ownerCopyTypes array and keeps the array's
    /// order. on is each kind's own subscription switch.
    /// </summary>
    public static VList<OwnerCopyType> list(JObj j) =>
        j.objs("ownerCopyTypes").Select(o => new OwnerCopyType(o.text("key"), o.text("name"), o.@bool("on"))).toVList();
}

public sealed record GoogleLink
{
    public string email { get; set; } = "";
    public bool removable { get; set; } = true;
}

/// The two screens the email-change cascade ends on.
public sealed record EmailChanged
{
    public string email { get; set; } = "";
    public GoogleUnlinked? googleUnlinked { get; set; }
}

/// Changing the (Google-linked) email unlinks Google; the server says whether
/// a usable password was left to sign in with.
public sealed record GoogleUnlinked
{
    public string email { get; set; } = "";
    public bool needsPassword { get; set; }
}
