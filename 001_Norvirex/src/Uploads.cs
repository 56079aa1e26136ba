/*
 * Records for uploaded receipt files, page ranges cut from them, pending camera reads, notes and
 * rental documents. A ReceiptSrc pairs an upload with an optional ReceiptCut, and that cut shapes
 * both its reference and its path.
 */
namespace Norvirex;

public sealed record ReceiptFile(string upload, int pages, VList<ReceiptDoc> docs) {
    public int pending { get; set; }
    public bool more { get; set; }
}

public sealed record ReceiptCut(int from, int to, int of) {
    /// <summary>
    /// Returns "3-5" for pages 3 to 5, but only "4" when to is not above from, as with 4 to 4.
    /// </summary>
    public string pages => to > from ? $"{from}-{to}" : $"{from}";
}

public sealed record ReceiptSrc(string upload, bool pdf, string name, int pages, int size, ReceiptCut? cut) {
    /// <summary>
    /// Without a cut, pageFrom and pageTo are both 0.
    /// </summary>
    public OriginalRef @ref() => new() { upload = upload, pageFrom = cut?.from ?? 0, pageTo = cut?.to ?? 0 };

    /// <summary>
    /// The query is added only when there is a cut, as in "?from=2&amp;to=4".
    /// </summary>
    public string path => "/api/expense-uploads/" + upload + (cut is not null ? $"?from={cut.from}&to={cut.to}" : "");
}

public sealed record PendingCameraRead(ReceiptFile file, ReceiptSrc src, byte[] thumbData) {
    public string? error { get; set; }
}

public sealed record ReceiptNote(Tone tone, string title, string text) {
    public ReceiptRead? anyway { get; set; }
    public MissingPage? addPage { get; set; }
}

public sealed record RentalDoc {
    public string id { get; set; } = "";
    public string type { get; set; } = "";
    public string typeName { get; set; } = "";
    public string number { get; set; } = "";
    public string date { get; set; } = "";
    public string status { get; set; } = "";
    public decimal amount { get; set; }

    public static RentalDoc of(JObj j) => new() {
        id = j.text("id"),
        type = j.text("type"),
        typeName = j.text("typeName"),
        number = j.text("number"),
        date = j.text("date"),
        status = j.text("status"),
        amount = j.money("amount"),
    };
}
