/*
 * maps parsed json objects (JObj) into records: a compensation comparison between two turnover
 * spans, a registered passkey, and the reminders summary. each record has a static of factory that
 * reads named fields, and nested spans go through TurnoverSpan.of.
 */
namespace Norvirex;

/// <summary>the compensation cut on a period. differences against its pages.</summary>
public sealed record Compensation(string basis, TurnoverSpan period, TurnoverSpan @base, decimal? drop) {
    /// <summary>
    /// drop is read with dec into a nullable decimal, so it can be null while the spans are always
    /// built.
    /// </summary>
    public static Compensation of(JObj j) => new(
        j.text("basis"),
        TurnoverSpan.of(j.obj("period")),
        TurnoverSpan.of(j.obj("base")),
        j.dec("drop"));
}

/// <summary>a registered passkey, as listed by <c>GET /auth/passkeys</c>. ids only — secrets stay on the device.</summary>
public sealed record Passkey(string id, string label, string createdAt, string? lastUsedAt) {
    /// <summary>
    /// a blank label falls back to a fixed default label; lastUsedAt is read with str into a
    /// nullable string.
    /// </summary>
    public static Passkey of(JObj j) => new(j.text("id"), j.text("label").ifBlank(() => "מפתח גישה"), j.text("createdAt"), j.str("lastUsedAt"));
}

public sealed record Reminders {
    public VatDue? vat { get; set; }
    public Ceiling? ceiling { get; set; }
    public Declaration? declaration { get; set; }

    public sealed record VatDue(string from, string to, string due, string dueOnline, decimal amount);
    public sealed record Ceiling(int year, decimal turnover, decimal ceiling, decimal left);
    public sealed record Declaration(int year, decimal turnover, string due);

    /// <summary>
    /// each reminder is null when its object is absent, so callers check vat, ceiling and
    /// declaration separately; a missing year becomes 0.
    /// </summary>
    public static Reminders of(JObj j) => new()
    {
        vat = j.obj("vat") is { } v ? new VatDue(v.text("from"), v.text("to"), v.text("due"), v.text("dueOnline"), v.money("amount")) : null,
        ceiling = j.obj("ceiling") is { } c ? new Ceiling(c.@int("year") ?? 0, c.money("turnover"), c.money("ceiling"), c.money("left")) : null,
        declaration = j.obj("declaration") is { } d ? new Declaration(d.@int("year") ?? 0, d.money("turnover"), d.text("due")) : null,
    };
}
