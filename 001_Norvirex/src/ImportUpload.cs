using System.Linq;
namespace Norvirex;

/// <summary>What the upload endpoint returns: either the import as it now stands (`state`) or, when the reply
/// carries one, a plan for automatic sends (`auto`); the other one is null.</summary>
public sealed record ImportUploadOut(ImportState state, AutoPlan auto) {
    public static ImportUploadOut of(JObj j) {
        var auto = j.obj("auto");
        // Having an `auto` object decides the shape; the rest of the reply is then not read as an
        // import state.
        return auto == null ? new ImportUploadOut(ImportState.of(j), null) : new ImportUploadOut(null, AutoPlan.of(auto));
    }
}

/// <summary>A backup the client kept: its file, the businesses it holds, when it was made and when it expires.</summary>
public sealed record KeptBackup(
    string id, string name, long size, VList<string> businesses, string createdAt, string expiresAt,
    string source = "") {
    public string from => G.backupFrom(source);
    /// <summary>
    /// A missing size reads as 0.
    /// </summary>
    public static KeptBackup of(JObj j) => new(j.text("id"), j.text("name"), j.@long("size").GetValueOrDefault(),
        j.strings("businesses").toVList(), j.text("createdAt"), j.text("expiresAt"), j.text("source"));
    public static VList<KeptBackup> list(JObj j) => j.objs("backups").Select(of).toVList();
}

/// <summary>An upload the server holds partly; the next attempt sends from its offset.</summary>
public sealed record UploadResume(string uploadUrl, long have, long size, bool complete);

/// <summary>What the server read about the sheet: the columns it uses, the ones it ignores, and how many rows
/// have no name at all.</summary>
public sealed record SheetInfo(VList<string> columns, VList<string> ignored, long noName) {
    /// <summary>
    /// A missing sheet reads as no columns and no nameless rows, so counts below still add up.
    /// </summary>
    public static SheetInfo of(JObj? j) => j == null
        ? new SheetInfo(VList<string>.Empty, VList<string>.Empty, 0L)
        : new SheetInfo(j.strings("columns").toVList(), j.strings("ignored").toVList(), j.@long("noName").GetValueOrDefault());
}

/// <summary>The clients step's record of the file: what it holds, how many of its names already have a card.</summary>
public sealed record ClientsFileReview(ImportState state, SheetInfo sheet) {
    public long all => state.review.counts.@get("client");
    public long existing => state.review.clientsExisting;
    /// <summary>
    /// Clamped at zero in case the server counts more existing cards than names, e.g. 5 names with
    /// 7 existing gives 0, not -2.
    /// </summary>
    public long fresh => System.Math.Max(0L, all - existing);
    /// <summary>
    /// Nameless rows are not counted as clients, so they are added back: 40 clients and 3 nameless
    /// rows make 43.
    /// </summary>
    public long rows => all + sheet.noName;
    public static ClientsFileReview of(JObj j) => new(ImportState.of(j), SheetInfo.of(j.obj("sheet")));
}
