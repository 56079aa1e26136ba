/*
 * Records that build device-trust and SMS-status values from a parsed reply object through static
 * of factories, falling back to defaults when the object or a field is missing.
 */
namespace Norvirex;

// Plain known-good shapes read tolerantly from server replies; none of it can throw at the call site.

public sealed record PasswordCheck(bool @checked, bool ok, string message);

public sealed record DeviceTrust
{
    public bool trusted { get; set; }
    public string? until { get; set; }
    public bool trustable { get; set; }
    public int days { get; set; } = 30;

    /// <summary>
    /// A null object gives trusted and trustable false and days 30; a present object without days
    /// also gets 30 through the ?? fallback.
    /// </summary>
    public static DeviceTrust of(JObj? j) => j is null ? new DeviceTrust()
        : new DeviceTrust { trusted = j.@bool("trusted"), until = j.str("until"), trustable = j.@bool("trustable"), days = j.@int("days") ?? 30 };
}

public sealed record SmsStatus
{
    public bool available { get; set; }
    public bool enrolled { get; set; }
    public bool pending { get; set; }
    public string phone { get; set; } = "";
    public bool calls { get; set; }
    public bool landline { get; set; }
    /// <summary>
    /// Defaults to true, so a null reply gives ways as just ["sms"].
    /// </summary>
    public bool texts { get; set; } = true;
    public bool whatsapp { get; set; }

    // Delivery options, in order: WhatsApp, then SMS, then a call.
    public List<string> ways => new[] { whatsapp ? "whatsapp" : null, texts ? "sms" : null, calls ? "call" : null }.OfType<string>().ToList();
    public static SmsStatus of(JObj? j) => j is null ? new SmsStatus()
        : new SmsStatus { available = j.@bool("available"), enrolled = j.@bool("enrolled"), pending = j.@bool("pending"), phone = j.text("phone"),
            calls = j.@bool("calls"), landline = j.@bool("landline"), texts = (j["texts"] as JBool)?.value ?? true, whatsapp = j.@bool("whatsapp") };
}
