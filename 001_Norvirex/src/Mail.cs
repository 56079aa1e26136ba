namespace Norvirex;

// One item of the "mail" drilldown: an expense awaiting (or already
// past) the operator's approval, with its document. `saved` marks an
// item that reached Receipts.
// `file` is the real underlying file (image or PDF) — only set for
// items from the file queue, so they can be previewed / opened at the
// source; absent for text-linked receipts.
public sealed record MailItem
{
    public MailItem(string id, string state, Expense? expense, ReceiptDoc? doc, string upload, int pageFrom, int pageTo, MailFile? file) { this.id = id; this.state = state; this.expense = expense; this.doc = doc; this.upload = upload; this.pageFrom = pageFrom; this.pageTo = pageTo; this.file = file; }
    public string id { get; init; }
    public string state { get; init; }
    public Expense? expense { get; init; }
    public ReceiptDoc? doc { get; init; }
    public string upload { get; init; }
    // The page span to save (doc.pages pages = the whole underlying file).
    // Only meaningful when `file` is set.
    public int pageFrom { get; init; }
    public int pageTo { get; init; }
    public MailFile? file { get; init; }

    /// <summary>
    /// Only the exact state "saved" counts; any other state, including an empty one, is not saved.
    /// </summary>
    public bool saved => state == "saved";

    // The exact source of this item's expense: the uploaded file plus
    // the detected page span, so Approve can save that same portion as
    // the receipt. Absent when the doc isn't uploaded (text receipts).
    public ReceiptSrc? src()
    {
        // Without a file or an upload id there is nothing to save from, so text receipts get no
        // source.
        if (@file == null || upload.Length == 0) return null;
        // A cut is made only for a valid span that is not the whole file; 1..pages or beyond means
        // save everything, so cut stays null. For example, pages 2..3 of a 5-page file gives a
        // cut, while 1..5 or 1..7 does not.
        ReceiptCut? cut = (pageFrom >= 1 && pageTo >= pageFrom
            && !(pageFrom == 1 && pageTo >= @file.pages))
            ? new ReceiptCut(pageFrom, pageTo, @file.pages) : null;
        return new ReceiptSrc(upload, @file.pdf, @file.name, @file.pages, @file.size, cut);
    }

    /// <summary>
    /// Parses a backend item; nested expense and doc stay null when their objects are absent.
    /// </summary>
    public static MailItem of(JObj j)
    {
        string? id = j.text("id");
        string? state = j.text("state");
        JObj? ej = j.obj("expense");
        Expense? expense = ej == null ? null : Expense.of(ej);
        JObj? dj = j.obj("doc");
        ReceiptDoc? doc = dj == null ? null : ReceiptDoc.of(dj);
        string? upload = j.text("upload");
        int? pageFrom = j.@int("pageFrom");
        // Missing page bounds become 0, which src() treats as an invalid span and so as no cut.
        int pf = pageFrom is { } ppf ? ppf : 0;
        int? pageTo = j.@int("pageTo");
        int pt = pageTo is { } ppt ? ppt : 0;
        JObj? fj = j.obj("file");
        // The file is only built when the "file" object is present, so text-linked items keep file
        // null.
        MailFile? file = fj == null ? null
            : new MailFile(
                fj.text("name"),
                fj.text("type"),
                fj.@int("size") is { } size ? size : 0,
                fj.@int("pages") is { } pages ? pages : 1);
        return new MailItem(id, state, expense, doc, upload, pf, pt, file);
    }
}

// One source on the mail page — WhatsApp messages, invoices from
// email, or items shared from another app. `channel` tells WhatsApp
// from email from a share apart; defaults to "mail" when absent.
public sealed record MailGroup
{
    public MailGroup(string id, string subject, string from, string receivedAt, VList<MailItem> items) { this.id = id; this.subject = subject; this.from = from; this.receivedAt = receivedAt; this.items = items; }
    public string id { get; init; }
    // chat title / email subject
    public string subject { get; init; }
    // phone / sender address
    public string from { get; init; }
    public string receivedAt { get; init; }
    public VList<MailItem> items { get; init; }
    // "whatsapp", "mail" or "share". Defaults to mail when the
    // backend doesn't say.
    public string channel { get; set; } = "mail";

    public bool whatsApp => channel == "whatsapp";
    public bool shared => channel == "share";

    /// <summary>
    /// Channel is set after construction because the constructor does not take it.
    /// </summary>
    public static MailGroup of(JObj j)
    {
        var rawCh = j.text("channel");
        // An absent or empty channel falls back to "mail", so whatsApp and shared are both false
        // for such groups.
        var channel = rawCh.Length == 0 ? "mail" : rawCh;
        return new MailGroup(
            id: j.text("id"),
            subject: j.text("subject"),
            from: j.text("from"),
            receivedAt: j.text("receivedAt"),
            items: j.objs("items").Select(MailItem.of).toVList()) { channel = channel };
    }
}

// The optional WhatsApp card at the top of the mail page. `links` is
// the trusted-senders timeline.
public sealed record WaBox
{
    public WaBox(bool available, string number, string numberShown, string code, string text, string link, VList<WaLink> links, bool mine) { this.available = available; this.number = number; this.numberShown = numberShown; this.code = code; this.text = text; this.link = link; this.links = links; this.mine = mine; }

    public bool available { get; init; }
    public string number { get; init; }     // full international digits
    public string numberShown { get; init; } // pretty, for display
    public string code { get; init; }       // pairing code
    public string text { get; init; }       // info-mode message / copy-mode connect command
    public string link { get; init; }       // wa.me deep-link to the assistant or pairing chat
    public VList<WaLink> links { get; init; }
    public bool mine { get; init; }

    /// <summary>
    /// Parses the card; each links entry becomes a WaLink in backend order.
    /// </summary>
    public static WaBox of(JObj j) => new(
        available: j.@bool("available"),
        number: j.text("number"),
        numberShown: j.text("numberShown"),
        code: j.text("code"),
        text: j.text("text"),
        link: j.text("link"),
        links: j.objs("links").Select(l => new WaLink(l.text("phone"), l.text("shown"), l.text("name"), l.text("at"), l.@bool("mine"))).toVList(),
        mine: j.@bool("mine")
    );
}

// One person on the trusted-senders timeline. shown is the pretty
// phone display; mine flags the viewer's own number.
public sealed record WaLink
{
    public WaLink(string phone, string shown, string name, string at, bool mine) { this.phone = phone; this.shown = shown; this.name = name; this.at = at; this.mine = mine; }
    public string phone { get; init; }
    public string shown { get; init; }
    public string name { get; init; }
    public string at { get; init; }
    public bool mine { get; init; }
    // The full international phone number is the stable id.
    public string id => phone;
}
