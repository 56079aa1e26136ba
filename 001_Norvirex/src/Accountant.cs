namespace Norvirex;

/// A CPA's login account — one row of the admin's accountants page: identity, the
/// mail preferences, and activity (last sign-in).
public sealed record Accountant {
    public string userId { get; set; } = "";
    public string fullName { get; set; } = "";
    public string email { get; set; } = "";
    public string status { get; set; } = "";
    /// <summary>
    /// Null when the row carries no lastLoginAt, so a missing sign-in stays distinct from an empty
    /// string.
    /// </summary>
    public string? lastLoginAt { get; set; }
    /// <summary>
    /// Both mail flags read false when the key is absent, as no default is set in the reader.
    /// </summary>
    public bool monthlyMail { get; set; }
    public bool missingNotice { get; set; }

    /// Reads one row of the `accountants` list.
    public static Accountant of(JObj j) => new() {
        userId = j.text("userId"), fullName = j.text("fullName"), email = j.text("email"),
        status = j.text("status"), lastLoginAt = j.str("lastLoginAt"),
        monthlyMail = j.@bool("monthlyMail"), missingNotice = j.@bool("missingNotice"),
    };
}
