
namespace Norvirex;

/// <summary>Imports from other systems: files, connections, and the batches they make.</summary>
public sealed partial class LorvarexApi
{
    /// <summary>
    /// Reads the sources that can be imported from.
    /// </summary>
    public async Task<VList<ImportSource>> importSources() => ImportSource.list(await http.get("/api/import/sources"));

    /// <summary>
    /// Reads the import batches.
    /// </summary>
    public async Task<VList<ImportBatch>> imports() => ImportBatch.list(await http.get("/api/import"));

    /// <summary>
    /// Reads one batch's state.
    /// </summary>
    public async Task<ImportState> importState(string id) => ImportState.of(await http.get($"/api/import/{enc(id)}"));

    /// <summary>One file, or more handed over at once — one batch either way.</summary>
    public async Task<ImportState> importUpload(string source, string kind,
        IReadOnlyList<(string name, byte[] data)> files)
    {
        // kind is left out when blank.
        var q = "source=" + enc(source) + (kind.isNotBlank() ? "&kind=" + enc(kind) : "");
        // Every file goes under the same field name, "file".
        return ImportState.of(await http.postFiles("/api/import/upload?" + q, "file", files));
    }

    /// <summary>As <see cref="importUpload"/>, with an optional stage.</summary>
    public async Task<ImportUploadOut> importUploadAny(string source, string kind,
        IReadOnlyList<(string name, byte[] data)> files, string stage = "")
    {
        // kind and stage are each left out when blank.
        var q = "source=" + enc(source) +
            (kind.isNotBlank() ? "&kind=" + enc(kind) : "") +
            (stage.isNotBlank() ? "&stage=" + enc(stage) : "");
        // Reads the reply as an upload result.
        return ImportUploadOut.of(await http.postFiles("/api/import/upload?" + q, "file", files));
    }

    /// <summary>Starts a resumable upload. Returns the import's id and the address to upload to.</summary>
    public async Task<(string id, string uploadUrl)> importUploadStart(string name, long size)
    {
        // The name and size announce the upload.
        var j = await http.post("/api/import/upload/start",
            JsonText.obj(("name", name), ("size", size)));
        // The id sits inside import; an empty id comes back when it is missing.
        return (j.obj("import")?.text("id") ?? "", j.text("uploadUrl"));
    }

    /// <summary>
    /// How much of an interrupted upload the server already has.
    /// </summary>
    public async Task<UploadResume> importUploadResume(string id)
    {
        // Asks where to resume.
        var j = await http.post($"/api/import/{enc(id)}/upload/resume");
        // Missing have and size read as 0, so with no answer the upload starts from the beginning.
        return new UploadResume(j.text("uploadUrl"), j.@long("have") ?? 0,
                                j.@long("size") ?? 0, j.@bool("complete"));
    }

    /// <param name="id">The import's id, as returned by <see cref="importUploadStart"/>.</param>
    public async Task<ImportUploadOut> importUploadDone(string id) =>
        ImportUploadOut.of(await http.post($"/api/import/{enc(id)}/upload/done"));

    /// <summary>Runs the automatic import plan; each run reads only what is left.</summary>
    public async Task<(AutoPlan plan, bool background)> importAuto(AutoPlan plan, bool step,
        string? retry = null)
    {
        // Who each pass belongs to travels with it.
        var j = await http.post("/api/import/auto", JsonText.obj(
            ("items", new JArr(plan.items.Select(i =>
                (Json)JsonText.obj(("business", i.business), ("import", i.import))).ToList())),
            ("step", step), ("retry", retry)));
        // The plan is rebuilt from the reply, so the caller carries the server's progress into the
        // next run.
        return (plan.@with(j), j.@bool("background"));
    }

    /// <summary>
    /// The credentials are copied into a plain dictionary for the JSON body.
    /// </summary>
    public async Task<ImportState> importConnect(string source, IReadOnlyDictionary<string, string> credentials) =>
        ImportState.of(await http.post("/api/import/connect",
            JsonText.obj(("source", source), ("credentials",
                credentials.ToDictionary(k => k.Key, k => k.Value)))));

    /// <summary>
    /// Runs one step of the import.
    /// </summary>
    public async Task<ImportState> importStep(string id) =>
        ImportState.of(await http.post($"/api/import/{enc(id)}/step"));

    /// <summary>
    /// Cancels the import.
    /// </summary>
    public async Task<ImportState> importCancel(string id) =>
        ImportState.of(await http.post($"/api/import/{enc(id)}/cancel"));

    /// <summary>
    /// Commits the import with the two choices.
    /// </summary>
    public async Task<ImportState> importCommit(string id, bool inReports, bool useBusinessDetails) =>
        ImportState.of(await http.post($"/api/import/{enc(id)}/commit",
            JsonText.obj(("inReports", inReports), ("useBusinessDetails", useBusinessDetails))));

    /// <summary>
    /// Runs one step of the commit.
    /// </summary>
    public async Task<ImportState> importCommitStep(string id) =>
        ImportState.of(await http.post($"/api/import/{enc(id)}/commit/step"));

    /// <summary>
    /// Undoes the import.
    /// </summary>
    public async Task<ImportState> importUndo(string id) =>
        ImportState.of(await http.post($"/api/import/{enc(id)}/undo"));

    /// <summary>Turns the imported documents in or out of the reports.</summary>
    /// <returns>(inReports, locked) — locked is true once any of them sit in a locked period.</returns>
    /// <param name="business">Which business is switching them.</param>
    public async Task<(bool inReports, bool locked)> importSetReports(string id, bool inReports, string? business = null)
    {
        // A null business is sent as null.
        var j = await http.post($"/api/import/{enc(id)}/reports",
            JsonText.obj(("inReports", inReports), ("business", business)));
        // locked comes back as a count; any value above 0 is read as true.
        return (j.@bool("inReports"), (j.@long("locked") ?? 0) > 0);
    }

    /// <summary>What was imported earlier and kept.</summary>
    public async Task<VList<KeptBackup>> importBackups() => KeptBackup.list(await http.get("/api/import/backups"));

    /// <summary>Imports one kept file again.</summary>
    public async Task<ImportUploadOut> importBackupAgain(string id) =>
        ImportUploadOut.of(await http.post($"/api/import/backups/{enc(id)}/import"));

    /// <summary>Removes one from the kept list and its stored file.</summary>
    public async Task deleteImportBackup(string id) => await http.delete($"/api/import/backups/{enc(id)}");

    /// <summary>The file a document was imported from, as it arrived.</summary>
    public async Task<DocPdf?> importedFile(Doc doc)
    {
        // Null when there is no file.
        var f = await http.getFile("/api/documents/" + enc(doc.id) + "/imported-file");
        // The name is built from the server's name, the type and the shown number.
        return f is null ? null : new DocPdf(G.importedFileName(f.name, doc.typeName, doc.shownNumber), f.bytes);
    }
}
