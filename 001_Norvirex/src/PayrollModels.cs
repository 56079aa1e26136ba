using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>One month's payroll: its amounts, costs and what is due to the office.</summary>
public sealed record PayrollMonth(
    string id, string month, Dictionary<string, string> amounts,
    decimal employerCost, decimal cost,
    decimal due102, string due102Date, bool remind102, string paid102At,
    string employerTaxId, string deductionsFile,
    List<PayrollFile> files, int fileCount, List<PayrollCheck> checks)
{
    /// <summary>The employee count, or an empty string when none is given.</summary>
    public string employees => amounts.GetValueOrDefault("employees") ?? "";

    /// <summary>
    /// Files in a stored month carry no kind, so null is passed; fileCount defaults to 0 when
    /// absent and is kept separately from the files list.
    /// </summary>
    public static PayrollMonth of(JObj j) => new(
        j.text("id"), j.text("month"), PayrollFields.amountsOf(j),
        j.money("employerCost"), j.money("cost"),
        j.money("due102"), j.text("due102Date"), j.@bool("remind102"), j.text("paid102At"),
        j.text("employerTaxId"), j.text("deductionsFile"),
        j.objs("files").Select(f => PayrollFile.of(f, null)).ToList(), j.@int("fileCount") ?? 0,
        PayrollCheck.list(j, "checks"));
}

/// <summary>One file offered for a month — what was read out of it, and the saved file.</summary>
public sealed record PayrollUpload(
    PayrollFile file, bool read, string kind, string month,
    Dictionary<string, string> amounts, List<string> unsure, List<PayrollCheck> checks,
    bool existing, string readError, string employerTaxId, string deductionsFile)
{
    public static PayrollUpload of(JObj j, string kind)
    {
        // A missing "read" object means nothing was read from the file; read is then false and
        // every read-derived field falls back to an empty string, list or dictionary rather than
        // null.
        var r = j.obj("read");
        return new PayrollUpload(
            PayrollFile.of(j.obj("upload") ?? JsonText.obj(), kind),
            r != null, r?.text("kind") ?? "", r?.text("month") ?? "",
            r?.obj("amounts") is { } a ? PayrollFields.amountsOf(a) : new Dictionary<string, string>(),
            r?.strings("unsure") ?? new List<string>(), PayrollCheck.list(j, "checks"),
            j.@bool("existing"), j.text("readError"),
            r?.text("employerTaxId") ?? "", r?.text("deductionsFile") ?? "");
    }
}
