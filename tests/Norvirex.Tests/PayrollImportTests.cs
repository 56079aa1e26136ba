using Norvirex;
using Xunit;

namespace Norvirex.Tests;

/// <summary>A payroll month and an import from other software doing their jobs
/// against the stand-in, through the stores and models the pages use.</summary>
[Collection(SignedIn.Name)]
public class PayrollImportTests(SignedIn s)
{
    /// <summary>A summary uploaded (kept, not read here), its month and amounts typed, saved and read
    /// back with the cost and Form 102 summed; then the 102 marked paid.</summary>
    [Fact]
    public async Task APayrollMonthIsSavedAndReadBack()
    {
        var store = PayrollStore.shared;
        var up = await s.call(() => s.api.payrollUpload("%PDF summary"u8.ToArray(), "summary.pdf", true, "summary"));
        await s.ui(() => { store.startEdit(up); return 0; });
        var e = await s.ui(() => store.edit!);
        Assert.Equal(("", false, "summary.pdf"), (e.month, up.read, e.uploads[0].name));
        e.month = "2019-04";
        foreach (var (k, v) in new[] { ("employees", "2"), ("gross", "20000"), ("incomeTax", "2000"), ("niEmployee", "800"),
                     ("niEmployer", "1500"), ("healthTax", "600"), ("pensionEmployee", "1200"), ("pensionEmployer", "2600"), ("net", "15400") })
            e.amounts[k] = v;
        Assert.Empty((await s.call(() => s.api.payrollCheck(e.month, e.amounts, ""))).checks);

        await s.call(() => s.api.payrollSave(e.month, e.amounts, e.uploads, e.remind, "", "", e.key));
        var m = await s.call(() => s.api.payroll("2019-04"));
        Assert.Equal(("2", "20000", 24100m, 4900m, "2019-05-15", 1), (m.employees, m.amounts["gross"], m.cost, m.due102, m.due102Date, m.files.Count));
        Assert.NotEmpty((await s.call(() => s.api.payroll102("2019-04", paid: true))).paid102At);
        Assert.Contains(await s.call(() => s.api.payrollList()), x => x.month == "2019-04");
        var again = await Assert.ThrowsAsync<ApiException>(() => s.call(() => s.api.payrollSave("2019-04", e.amounts, [], true, "", "", PayrollStore.key())));
        Assert.Equal(409, again.status);
    }

    /// <summary>A uniform-format file picked on the import page: its batch is answered (the file cannot
    /// be read here), and once back at the form the batch is in the history and the file among the
    /// kept backups.</summary>
    [Fact]
    public async Task AnImportBatchIsStartedAndAnsweredAndItsFileKept()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("import").FullName, "BKMVDATA.txt");
        File.WriteAllText(file, "A100 uniform file");
        var m = await s.ui(() => WinImport.model);
        await s.ui(() => { m.start(); return 0; });
        await s.until(() => m.sources?.Any(x => x.isFile) == true);
        await s.ui(() => { m.upload(m.sources!.First(x => x.isFile).uploadTo, "", [(file, "BKMVDATA.txt")]); return 0; });
        await s.until(() => m.state != null && !m.busy);
        Assert.Equal(("failed", false), await s.ui(() => (m.state!.batch.status, m.state.batch.error.Length == 0)));

        await s.ui(() => { m.reset(); return 0; });
        await s.until(() => m.history.Any(h => h.status == "failed") && m.backups.Any(b => b.name == "BKMVDATA.txt"));
    }
}
