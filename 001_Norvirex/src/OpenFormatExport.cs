/*
 * Reads a parsed JSON object into an export summary: header text fields, software details,
 * per-record and per-document-type counts, warnings, authority state and the decoded zip bytes.
 * The static of is the only builder and fills every property in one object initializer.
 */
namespace Norvirex;

public sealed record OpenFormatExport
{
    public string dir { get; set; } = "";
    public string primaryId { get; set; } = "";
    public string from { get; set; } = "";
    public string to { get; set; } = "";
    public string createdAt { get; set; } = "";
    public string businessName { get; set; } = "";
    public string taxId { get; set; } = "";
    public string softwareName { get; set; } = "";
    public string softwareVersion { get; set; } = "";
    public int regNumber { get; set; }
    /// <summary>
    /// Each entry holds the record code, its name and its count, with a missing count read as 0.
    /// </summary>
    public VList<(string code, string name, int count)> records { get; set; } = VList<(string, string, int)>.Empty;
    public int total { get; set; }
    public VList<DocTypeTotal> documentTypes { get; set; } = VList<DocTypeTotal>.Empty;
    public int voided { get; set; }
    public VList<string> warnings { get; set; } = VList<string>.Empty;
    public string fileName { get; set; } = "";
    public byte[] zip { get; set; } = Array.Empty<byte>();
    public string itaState { get; set; } = "";
    public string itaMessage { get; set; } = "";

    /// <summary>
    /// One row per document type; code and count fall back to 0 when absent, and total is read with
    /// money.
    /// </summary>
    public sealed record DocTypeTotal(int code, string name, int count, decimal total);

    public static OpenFormatExport of(JObj j)
    {
        // The software block is optional: when it is absent, name and version become empty and
        // regNumber becomes 0.
        JObj? sw = j.obj("software");
        string b64 = j.text("zip");
        while (b64.Length % 4 != 0) b64 += "=";
        byte[] bytes;
        // A failed decode leaves zip as an empty array instead of throwing, including a length of
        // 4n+1 that padding cannot repair.
        try { bytes = Convert.FromBase64String(b64); }
        catch { bytes = Array.Empty<byte>(); }

        return new OpenFormatExport
        {
            dir = j.text("dir"), primaryId = j.text("primaryId"),
            from = j.text("from"), to = j.text("to"), createdAt = j.text("createdAt"),
            businessName = j.text("businessName"), taxId = j.text("taxId"),
            softwareName = sw?.text("name") ?? "",
            softwareVersion = sw?.text("version") ?? "",
            regNumber = sw?.@int("regNumber") ?? 0,
            records = j.objs("records").Select(r =>
                (r.text("code"), r.text("name"), r.@int("count") ?? 0)).toVList(),
            total = j.@int("total") ?? 0,
            documentTypes = j.objs("documentTypes").Select(d => new DocTypeTotal(
                d.@int("code") ?? 0, d.text("name"), d.@int("count") ?? 0, d.money("total")))
                .toVList(),
            voided = j.@int("voided") ?? 0,
            warnings = j.strings("warnings").toVList(),
            fileName = j.text("fileName"), zip = bytes,
            itaState = j.obj("ita")?.text("state") ?? "",
            itaMessage = j.obj("ita")?.text("message") ?? ""
        };
    }
}
