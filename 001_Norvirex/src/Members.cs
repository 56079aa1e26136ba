/*
 * Defines records for device sessions, business members, sent invitations, invitations addressed
 * to the current user and an invitation preview. Each record has a static `of` factory that copies
 * named fields from a parsed `JObj`. The factories use `text` for fields stored as non-null
 * strings, `str` for nullable strings and `@bool` for flags, except the preview's `hasAccount`,
 * which is read directly.
 */
namespace Norvirex;

/// <summary>
/// One signed-in device; `current` is a flag read from the same JSON object.
/// </summary>
public sealed record Device {
    public string id { get; set; } = "";
    public bool current { get; set; }
    public string userAgent { get; set; } = "";
    public string? ip { get; set; }
    public string lastSeen { get; set; } = "";

    /// <summary>
    /// Only `ip` is read with `str`, so it is the one field here that can hold null.
    /// </summary>
    public static Device of(JObj j) => new Norvirex.Device {
        id = j.text("id"),
        current = j.@bool("current"),
        userAgent = j.text("userAgent"),
        ip = j.str("ip"),
        lastSeen = j.text("lastSeen"),
    };
}

/// <summary>
/// A member of a business, with role, status and permission flags as the JSON supplies them.
/// </summary>
public sealed record Member {
    public string userId { get; set; } = "";
    public string fullName { get; set; } = "";
    public string email { get; set; } = "";
    public string roleKey { get; set; } = "";
    public string roleName { get; set; } = "";
    public string status { get; set; } = "";
    public bool isExternal { get; set; }
    public bool isMe { get; set; }
    public bool canManage { get; set; }
    public string roleId { get; set; } = "";
    /// <summary>
    /// `since` and `lastLoginAt` are nullable and read with `str`; the other strings use `text`.
    /// </summary>
    public string? since { get; set; }
    public string? lastLoginAt { get; set; }

    public static Member of(JObj j) => new Norvirex.Member {
        userId = j.text("userId"),
        fullName = j.text("fullName"),
        email = j.text("email"),
        roleKey = j.text("roleKey"),
        roleName = j.text("roleName"),
        status = j.text("status"),
        isExternal = j.@bool("isExternal"),
        isMe = j.@bool("isMe"),
        canManage = j.@bool("canManage"),
        roleId = j.text("roleId"),
        since = j.str("since"),
        lastLoginAt = j.str("lastLoginAt"),
    };
}

/// <summary>
/// An invitation sent to an email address; `expiresAt` and `lastSentAt` are the only nullable
/// fields.
/// </summary>
public sealed record Invitation {
    public string id { get; set; } = "";
    public string email { get; set; } = "";
    public string fullName { get; set; } = "";
    public string roleKey { get; set; } = "";
    public string roleName { get; set; } = "";
    public string status { get; set; } = "";
    public string createdAt { get; set; } = "";
    public bool isExternal { get; set; }
    public string roleId { get; set; } = "";
    public string? expiresAt { get; set; }
    public string? lastSentAt { get; set; }

    public static Invitation of(JObj j) => new Norvirex.Invitation {
        id = j.text("id"),
        email = j.text("email"),
        fullName = j.text("fullName"),
        roleKey = j.text("roleKey"),
        roleName = j.text("roleName"),
        status = j.text("status"),
        createdAt = j.text("createdAt"),
        isExternal = j.@bool("isExternal"),
        roleId = j.text("roleId"),
        expiresAt = j.str("expiresAt"),
        lastSentAt = j.str("lastSentAt"),
    };
}

/// <summary>
/// An invitation addressed to the current user, holding only display strings and its id.
/// </summary>
public sealed record MyInvitation {
    public string id { get; set; } = "";
    public string businessName { get; set; } = "";
    public string roleName { get; set; } = "";
    public string inviterName { get; set; } = "";

    public static MyInvitation of(JObj j) => new Norvirex.MyInvitation {
        id = j.text("id"),
        businessName = j.text("businessName"),
        roleName = j.text("roleName"),
        inviterName = j.text("inviterName"),
    };
}

/// <summary>
/// A preview of an invitation.
/// </summary>
public sealed record InvitePeek {
    public string businessName { get; set; } = "";
    public string email { get; set; } = "";
    public string roleName { get; set; } = "";
    /// <summary>
    /// Starts as true, so a record built without the factory also assumes an existing account.
    /// </summary>
    public bool hasAccount { get; set; } = true;

    public static InvitePeek of(JObj j) => new Norvirex.InvitePeek {
        businessName = j.text("businessName"),
        email = j.text("email"),
        roleName = j.text("roleName"),
        hasAccount = ((j["hasAccount"]) as JBool)?.value ?? true,
    };
}
