using System.Linq;

namespace Norvirex;

/// <summary>One file attached to a mail.</summary>
public sealed record MailFile(string name, string type, int size, int pages) {
    public bool pdf => type == "application/pdf";
}

/// <summary>The mailbox strip's counts. <c>dailyMax</c> is 200 when it
/// does not arrive.</summary>
public sealed record Mailbox {
    public bool available { get; set; }
    public string address { get; set; } = "";
    /// <summary>null when the gmail value carries no code.</summary>
    public MailboxGmail? gmail { get; set; }
    public int overCap { get; set; }
    public int dailyMax { get; set; } = 200;
    public int toCheck { get; set; }
    /// <summary>Rows waiting to be sent.</summary>
    public int waiting { get; set; }
    public bool whatsapp { get; set; }
    /// <summary>The newest waiting row's time, and the time the operator
    /// last attended the pile.</summary>
    public string waitingAt { get; set; } = "";
    public string waitingSeen { get; set; } = "";

    /// <summary>Has a row come due since the operator last attended one.</summary>
    public bool waitingUnseen => waiting > 0 && waitingAt.Length > 0
        && waitingAt != waitingSeen && G.mailInstant(waitingAt) is { } at
        && (waitingSeen.Length == 0 || G.mailInstant(waitingSeen) is not { } seen || at > seen);

    /// <summary>
    /// Missing counts default to 0, and dailyMax to 200, so a partial object still builds.
    /// </summary>
    public static Mailbox of(JObj j) {
        var g = j.obj("gmail");
        // A gmail object without a code is dropped to null below, so callers see gmail only when
        // it has a code.
        var gm = g != null ? new MailboxGmail(g.text("code"), g.text("from")) : null;
        return new Mailbox {
            available = j.@bool("available"), address = j.text("address"),
            gmail = string.IsNullOrEmpty(gm?.code) ? null : gm,
            overCap = j.@int("overCap") ?? 0, dailyMax = j.@int("dailyMax") ?? 200, toCheck = j.@int("toCheck") ?? 0,
            waiting = j.@int("waiting") ?? 0, whatsapp = j.@bool("whatsapp"),
            waitingAt = j.text("waitingAt"), waitingSeen = j.text("waitingSeen"),
        };
    }
}

public sealed record MailboxGmail(string code, string from);
