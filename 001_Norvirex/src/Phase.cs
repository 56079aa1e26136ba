/*
 * Names where startup has got to. Fixed Step singletons stand for the named stages, and offline
 * builds a fresh Offline carrying a message. Alongside it are the small values the shell hands to
 * screens: toasts with their own identity, the three confirmation requests each with a reason and
 * a Deferred answer, and a design image checked by its leading bytes.
 */
namespace Norvirex;

// Where startup got to.
public abstract record Phase
{
    // every unit state is ONE shared singleton
    public static readonly Phase starting   = new Step("starting");
    public static readonly Phase entering   = new Step("entering");
    public static readonly Phase signedOut  = new Step("signedOut");
    public static readonly Phase mfa        = new Step("mfa");
    public static readonly Phase pickBusiness = new Step("pickBusiness");
    public static readonly Phase weakPassword = new Step("weakPassword");
    public static readonly Phase setPassword  = new Step("setPassword");
    public static readonly Phase ready      = new Step("ready");
    public static Phase offline(string message) => new Offline(message);

    /// <summary>
    /// Being private, Step can only exist as the fields above. ToString prints its name.
    /// </summary>
    private sealed record Step(string name) : Phase
    {
        public override string ToString() => name;
    }

    public sealed record Offline(string message) : Phase;
}

public sealed class ToastMsg
{
    static int last;

    /// <summary>
    /// Each instance draws the next number from a shared counter, so two toasts with the same text
    /// still differ.
    /// </summary>
    public int id { get; } = Interlocked.Increment(ref last);
    public string text { get; }
    public string? action { get; }
    public Action? onAction { get; }

    public ToastMsg(string text, string? action = null, Action? onAction = null)
    { this.text = text; this.action = action; this.onAction = onAction; }

    /// <summary>
    /// Identity is the id alone, so an older toast is never mistaken for the one now shown.
    /// </summary>
    public override bool Equals(object? o) => o is ToastMsg t && t.id == id;
    public override int GetHashCode() => id;
}

public sealed class MfaAsk       { public MfaAsk(string reason)       { this.reason = reason; } public string reason { get; } public Deferred<bool> result { get; } = new(); }
public sealed class PwAsk        { public PwAsk(string reason)        { this.reason = reason; } public string reason { get; } public Deferred<bool> result { get; } = new(); }
public sealed class BusinessAsk  { public BusinessAsk(string reason)  { this.reason = reason; } public string reason { get; } public Deferred<bool> result { get; } = new(); }

public sealed class DesignImage
{
    public byte[] png { get; }
    public DesignImage(byte[] png) => this.png = png;

    static readonly byte[] PNG_HEAD = [137, 80, 78, 71, 13, 10, 26, 10];

    // accepts PNG or JPEG by signature, anything else is null
    public static DesignImage? of(byte[] bytes)
    {
        // Only the leading signature is checked: three bytes for JPEG, the eight of PNG_HEAD for
        // PNG. Anything shorter, including an empty array, gives null, and the bytes are kept as
        // they are.
        var jpg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        var png = bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(PNG_HEAD);
        if (!png && !jpg) return null;
        return new DesignImage(bytes);
    }
}
