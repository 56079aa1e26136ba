using System.IO.Compression;
using Norvirex;
using Xunit;

namespace Norvirex.Tests;

/// <summary>The expenses, the invoices that arrive, the bank and the uniform-format export, through
/// the models their pages use, against the stand-in.</summary>
[Collection(SignedIn.Name)]
public class ExpensesTests(SignedIn s)
{
    /// <summary>A new expense as the expense form sends it.</summary>
    Task<Expense> save(string date, string supplier, string total) =>
        s.call(() => s.api.createExpense(new ExpenseFormState(true) { date = date, supplier = supplier, total = total }.input("")));

    [Fact]
    public async Task TwoExpensesInTwoMonthsAreEditedAndOneDeletedWithTheTotalsFollowing()
    {
        var march = await save("2019-03-10", "דפוס השרון", "118");
        var july = await save("2019-07-05", "ענן תוכנה", "236");
        var m = await s.ui(() => new ExpensesModel(s.app));
        await s.act(() => m.load("2019-03"));
        await s.until(() => m.totals is { count: 1, net: 100m, vat: 18m });

        // The form opened on the March expense, its total raised and its VAT left blank.
        var f = new ExpenseFormState(true);
        f.fill(march);
        f.total = "354";
        f.vat = "";
        await s.call(() => s.api.updateExpense(march.id, f.input(f.taxId)));
        await s.act(() => m.load("2019-03"));
        await s.until(() => m.totals is { count: 1, net: 300m, vat: 54m });

        await s.act(() => m.loadRange("2019-01-01", "2019-12-31"));
        await s.until(() => m.totals is { count: 2, net: 500m });
        await s.ui(() => s.api.deleteExpense(july.id));
        await s.act(() => m.loadRange("2019-01-01", "2019-12-31"));
        await s.until(() => m.totals is { count: 1, net: 300m } && m.expenses!.Single().id == march.id);
    }

    [Fact]
    public async Task AnEmptyAmountIsRefusedAndTheSameFormSavesOnce()
    {
        var e = await Assert.ThrowsAsync<ApiException>(() => save("2019-02-01", "דפוס השרון", ""));
        Assert.Equal("חסר סכום ההוצאה", e.message);

        var input = new ExpenseFormState(true) { date = "2018-05-02", supplier = "דפוס השרון", total = "50" }.input("");
        input.saveKey = Guid.NewGuid().ToString();
        var first = await s.call(() => s.api.createExpense(input));
        Assert.Equal(first.id, (await s.call(() => s.api.createExpense(input))).id);
        Assert.Single((await s.call(() => s.api.expenses("2018-05-01", "2018-05-31"))).items);
    }

    /// <summary>A file sent in from outside (dropped, or from the watched folder) waits in the list,
    /// raises the mailbox alert, and is completed as an expense the way the form completes an item.</summary>
    [Fact]
    public async Task AReceivedFileIsCompletedAsAnExpense()
    {
        var path = Path.Combine(Path.GetTempPath(), $"invoice-{Guid.NewGuid():N}.pdf");
        await File.WriteAllBytesAsync(path, "%PDF-1.4\n%%EOF\n"u8.ToArray());
        await s.ui(() => WinIntake.addFromFolder(path));
        var item = (await s.call(() => s.api.mailList())).SelectMany(g => g.items).Single(i => i.file?.name == Path.GetFileName(path));
        Assert.False(item.saved);
        await s.act(s.app.loadMailAlert);
        await s.until(() => s.app.mailAlert is { waiting: > 0 });

        var input = new ExpenseFormState(true) { date = "2017-09-09", supplier = "מחשבים בעמק", total = "590" }.input("");
        input.mailItem = item.id;
        input.original = item.src()?.@ref();
        var saved = await s.call(() => s.api.createExpense(input));
        Assert.Equal((Path.GetFileName(path), 590m), (saved.original?.name, saved.total));
        Assert.DoesNotContain(await s.call(() => s.api.mailList()), g => g.items.Any(i => i.id == item.id && !i.saved));
        Assert.Equal(0, (await s.call(() => s.api.mailbox())).waiting);
    }

    /// <summary>Opened from the year-end page on the expenses without a document, the page sums only
    /// the rows it shows.</summary>
    [Fact]
    public async Task TheYearEndFilterSumsOnlyTheExpensesShown()
    {
        await save("2012-04-01", "דפוס השרון", "118");
        var scanned = new ExpenseFormState(true) { date = "2012-05-01", supplier = "ענן תוכנה", total = "236" }.input("");
        scanned.original = new OriginalRef { upload = "scan", pageFrom = 1, pageTo = 1 };
        await s.call(() => s.api.createExpense(scanned));
        var tab = await s.ui(() => MRouter.shared.active);
        var window = await s.ui(() =>
        {
            MExpenses.openYear = new ExpYearView(2012, "nodoc");
            var w = new Avalonia.Controls.Window { Content = new MExpenses(tab) };
            w.Show();
            return w;
        });
        await s.until(() => MRouter.shared.status.GetValueOrDefault(tab)?.StartsWith("1 ") == true);
        Assert.EndsWith(G.money(118m), await s.ui(() => { window.Close(); return MRouter.shared.status[tab]; }));
    }

    /// <summary>The bank page's job through CashModel as MCash uses it: the demo's movements narrowed to
    /// the credits with the sums following, one classified, two marked handled together and so after a
    /// reload.</summary>
    [Fact]
    public async Task TheBankMovementsAreFilteredClassifiedAndMarkedHandled()
    {
        async Task<CashModel> credits()
        {
            var m = await s.ui(() => new CashModel(s.app));
            await s.act(m.reload);
            await s.until(() => m.loaded && !m.loading);
            await s.act(() => m.applyFilter(m.filter with { period = "all", type = "credit" }));
            await s.until(() => !m.loading && m.filter.type == "credit");
            return m;
        }
        var m = await credits();
        var rows = await s.ui(() => m.rows.ToList());
        Assert.True(rows.All(t => t.credit));
        Assert.Equal((3, 4606.40m, 0m), await s.ui(() => (m.total, m.credit, m.debit)));

        await s.ui(() => m.update(rows[0], JsonText.obj(("classification", "personal")), "התנועה נשמרה"));
        await s.act(() => { m.startPicking(rows[1].id); m.toggle(rows[2].id); m.bulk(handled: true); });
        await s.until(() => !m.busy);

        var reloaded = await credits();
        var again = await s.ui(() => reloaded.rows.ToList());
        Assert.Equal(("personal", true, true), (again.Single(t => t.id == rows[0].id).classification,
            again.Single(t => t.id == rows[1].id).handled, again.Single(t => t.id == rows[2].id).handled));
    }

    /// <summary>The files of a period with documents, saved and read back; a period with nothing in
    /// it is answered with the server's word.</summary>
    [Fact]
    public async Task ThePeriodIsExportedInTheUniformFormatAndAnEmptyOneIsRefused()
    {
        var m = await s.ui(() => new ExportModel(s.app));
        var today = G.today();
        await s.act(() => m.run(today.minusMonths(12).toString(), today.toString()));
        await s.until(() => !m.busy && (m.result != null || m.error != null));
        var r = await s.ui(() => m.result!);
        var docs = r.records.Single(x => x.code == "C100").count;
        Assert.True(docs > 0);

        var file = Path.Combine(Path.GetTempPath(), r.fileName);
        await File.WriteAllBytesAsync(file, r.zip);
        using var zip = ZipFile.OpenRead(file);
        string text(string name)
        {
            using var reader = new StreamReader(zip.Entries.Single(x => x.Name == name).Open());
            return reader.ReadToEnd();
        }
        var lines = text("BKMVDATA.TXT").Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal((r.total, docs), (lines.Length, lines.Count(l => l.StartsWith("C100"))));
        Assert.Contains("C100" + docs.ToString().PadLeft(15, '0'), text("INI.TXT"));

        await s.act(() => m.run("1990-01-01", "1990-12-31"));
        await s.until(() => !m.busy && m.error != null);
        Assert.Equal("אין בתקופה הזאת מסמכים או הוצאות לייצוא", await s.ui(() => m.error));
    }
}
