
namespace Norvirex;

/// <summary>Payroll — the months on record, and reading salary files through the server.</summary>
public sealed partial class LorvarexApi
{
    /// <summary>Every month on record.</summary>
    public async Task<List<PayrollMonth>> payrollList() =>
        (await http.get("/api/payroll")).objs("months").Select(PayrollMonth.of).ToList();

    /// <summary>
    /// A missing payroll object is read as an empty one.
    /// </summary>
    public async Task<PayrollMonth> payroll(string month) =>
        PayrollMonth.of((await http.get($"/api/payroll/{enc(month)}")).obj("payroll") ?? JsonText.obj());

    /// <summary>Uploads one file and reads it without filing anything. <paramref name="kind"/> says which reading
    /// the result is taken as.</summary>
    public async Task<PayrollUpload> payrollUpload(byte[] file, string name, bool read, string kind) =>
        PayrollUpload.of(await http.post("/api/payroll/uploads", JsonText.obj(
            ("file", Convert.ToBase64String(file)), ("name", name), ("read", read))), kind);

    /// <summary>Checks the month's amounts on the server.</summary>
    /// <returns><c>existing</c> is whether there were figures on record to check against.</returns>
    public async Task<(List<PayrollCheck> checks, bool existing)> payrollCheck(string month,
        IReadOnlyDictionary<string, string> amounts, string employerTaxId)
    {
        // Checks the month's amounts.
        var j = await http.post("/api/payroll/check", JsonText.obj(("month", month),
            ("amounts", amounts.ToDictionary()), ("employerTaxId", employerTaxId)));
        // existing is false when there was nothing on record to check against.
        return (PayrollCheck.list(j, "checks"), j.@bool("existing"));
    }

    /// <summary>
    /// Only id and kind go up for each file.
    /// </summary>
    static List<Dictionary<string, object?>> payrollUps(IEnumerable<PayrollFile> uploads) =>
        uploads.Select(u => new Dictionary<string, object?> { ["id"] = u.id, ["kind"] = u.kind }).ToList();

    /// <summary>Files the month and returns it as the server holds it afterwards — identical shape to
    /// <see cref="payroll"/>, so the caller swaps it straight in.</summary>
    /// <remarks>
    /// <paramref name="replace"/> is "yes, discard what is already filed" for this month.
    /// </remarks>
    public async Task<PayrollMonth> payrollSave(string month, IReadOnlyDictionary<string, string> amounts,
        IEnumerable<PayrollFile> uploads, bool remind, string employerTaxId, string deductionsFile, string saveKey,
        bool replace = false, bool otherBusiness = false) =>
        PayrollMonth.of((await http.put($"/api/payroll/{enc(month)}", JsonText.obj(("amounts", amounts.ToDictionary()),
            ("uploads", payrollUps(uploads)), ("remind102", remind), ("employerTaxId", employerTaxId),
            ("deductionsFile", deductionsFile), ("saveKey", saveKey), ("replace", replace),
            ("otherBusiness", otherBusiness)))).obj("payroll") ?? JsonText.obj());

    /// <summary>Files more uploads beside the ones already on the month.</summary>
    /// <returns>The month as it now stands — identical shape to <see cref="payroll"/>.</returns>
    public async Task<PayrollMonth> payrollAddFiles(string month, IEnumerable<PayrollFile> uploads) =>
        PayrollMonth.of((await http.post($"/api/payroll/{enc(month)}/files", JsonText.obj(("uploads", payrollUps(uploads))))).obj("payroll") ?? JsonText.obj());

    /// <summary>Marks the month's 102 payment paid or not, or turns its reminder on and off.</summary>
    public async Task<PayrollMonth> payroll102(string month, bool? paid = null, bool? remind = null) =>
        PayrollMonth.of((await http.put($"/api/payroll/{enc(month)}/102", JsonText.obj(("paid", paid), ("remind", remind))))
            .obj("payroll") ?? JsonText.obj());

    /// <summary>
    /// Removes the month.
    /// </summary>
    public async Task payrollDelete(string month) => await http.delete($"/api/payroll/{enc(month)}");

    /// <summary>
    /// Fetches one payroll file's bytes.
    /// </summary>
    public async Task<byte[]?> payrollFile(string id) => await http.getBytes("/api/payroll/files/" + enc(id));

    /// <returns>The month as it stands once that one file is gone — null when the server no longer returns one.</returns>
    public async Task<PayrollMonth?> payrollFileDelete(string id)
    {
        // Removes one file from the month.
        var j = (await http.delete("/api/payroll/files/" + enc(id))).obj("payroll");
        // Null when no month comes back.
        return j is null ? null : PayrollMonth.of(j);
    }
}
