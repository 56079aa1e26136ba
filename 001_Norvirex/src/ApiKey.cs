namespace Norvirex;

/// <summary>
/// An API key of the business, as listed by <c>GET /api/api-keys</c>. Only the prefix is
/// listed; the full key is shown once, when it is made. lastUsedAt and revokedAt stay null for a
/// key never used or not revoked.
/// </summary>
public sealed record ApiKey(string id, string name, string prefix, VList<string> scopes,
    string createdAt, string createdBy, string expiresAt, string? lastUsedAt, string? revokedAt,
    bool active)
{
    public static ApiKey of(JObj j) => new(j.text("id"), j.text("name"), j.text("prefix"),
        j.strings("scopes").toVList(), j.text("createdAt"), j.text("createdBy"), j.text("expiresAt"),
        j.str("lastUsedAt"), j.str("revokedAt"), j.@bool("active"));
}
