using System.IO.Compression;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Norvirex;
using Xunit;

namespace Norvirex.Tests;

/// <summary>The pages of the first commit doing their jobs against the stand-in, through the models
/// and calls the pages use. Each test keeps to its own client or its own year, since the business is
/// shared with every other test.</summary>
[Collection(SignedIn.Name)]
public class PagesTests(SignedIn s)
{
    /// <summary>
    /// Answers the new client's id, which the invoice helper and the client-page test pass on.
    /// </summary>
    Task<string> client(string name) =>
        s.call(() => s.api.createClient(new Client { name = name, email = "books@example.invalid", phone = "050-1234567" }));

    /// <summary>A tax invoice of one line, issued on the date given; the line may carry no VAT.</summary>
    async Task<Doc> invoice(string clientId, string date, decimal price, string? due = null, string vatKind = "standard")
    {
        // Creates a draft with no payments and one line whose vatKind is set on a with-copy; the
        // document's due date falls back to the issue date when none is given.
        var id = await s.call(() => s.api.createDocument(JsonText.obj(("type", "tax_invoice"), ("clientId", clientId), ("currency", "ILS"),
            ("lang", "he"), ("dueDate", due ?? date), ("payments", new List<JObj>()),
            ("lines", new List<JObj> { (new Line { description = "עבודה", unitPrice = price } with { vatKind = vatKind }).toJson() }))));
        // The issued document is returned rather than the draft, so callers get its status and
        // totals after issue.
        return (await s.call(() => s.api.issue(id, date, false, false, "", false))).doc;
    }

    async Task<List<Doc>> shownDocs()
    {
        var m = await s.ui(() => new DocsModel(s.app));
        await s.act(m.load);
        // Both conditions must hold, so the list is read only once shown exists and no older load
        // is running.
        await s.until(() => m.shown != null && !m.loadingOlder);
        return await s.ui(() => m.shown!);
    }

    [Fact]
    public async Task TheDocumentsListFiltersAndMakesOneReceiptForTheOpenInvoicesPicked()
    {
        var c = await client("נגרות הגליל");
        var a = await invoice(c, "2013-02-01", 100);
        var b = await invoice(c, "2013-02-05", 200);
        var third = await invoice(c, "2013-02-09", 300);
        // At 18% VAT the three invoices total 118, 236 and 354, which add up to the 708 asserted
        // below; the bounds 150 and 400 leave out a's 118, and the result comes newest first.
        var open = G.filterDocs(await shownDocs(), new HashSet<string> { "tax_invoice" }, new HashSet<string> { "open" },
            "נגרות הגליל", null, "", 150m, 400m);
        Assert.Equal([third.id, b.id], open.Select(d => d.id));

        // The page: its three newest issued documents picked, and the bar's receipt pressed.
        var tab = await s.ui(() => MRouter.shared.active);
        // A real window holds the list so it builds its rows and registers its bar actions for
        // this tab.
        var window = await s.ui(() => { var w = new Window { Content = new MDocsList(drafts: false, tab: tab) }; w.Show(); return w; });
        await s.until(() =>
        {
            // The sel3 action is invoked on every poll, since until the list has loaded it may be
            // missing or find no rows; polling stops once the bar offers a receipt.
            SnapshotActs.table.GetValueOrDefault("sel3")?.Invoke();
            return MRouter.shared.acts.GetValueOrDefault(tab)?.Any(x => x.id == "receipt") == true;
        });
        // The current route is kept so the wait below can tell a newly opened editor from one
        // already open.
        var before = await s.ui(() => MRouter.shared.current);
        await s.act(() => MRouter.shared.acts[tab].First(x => x.id == "receipt").run());
        await s.until(() => MRouter.shared.current is { Kind: "editor" } now && !ReferenceEquals(now, before));
        // The editor's argument is the new receipt draft's id, issued further down once the window
        // is closed.
        var receipt = await s.ui(() => MRouter.shared.current.Arg!);

        // A document voided while the list is open shows so in its row, though the count of rows stays.
        var voided = await invoice(await client("מסגריית הכרמל"), "2013-01-15", 50);
        // Finds the row by the client's name cell and joins every text in its Grid, so the status
        // text matches wherever it sits in the row.
        string row() => string.Join("|", window.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == "מסגריית הכרמל")
            ?.FindAncestorOfType<Grid>()?.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text) ?? []);
        // Each bump is followed by a wait on the row's status text, first for the issued invoice
        // and then, after the void, for the cancelled one.
        await s.act(s.app.bump);
        await s.until(() => row().Contains(G.statusOf(voided).text));
        await s.call(async () => { await s.api.@void(voided.id, "טעות"); return 0; });
        await s.act(s.app.bump);
        await s.until(() => row().Contains(G.statusOf(voided with { status = "cancelled" }).text));
        await s.act(window.Close);
        var issued = (await s.call(() => s.api.issue(receipt, "2013-02-10", false, false, "", false))).doc;
        // 708 is 118 + 236 + 354: the one receipt pays the three picked invoices in full, so none
        // of the client's documents stays open.
        Assert.Equal((708m, 3), (issued.paidTotal, issued.receiptOf.Count));
        Assert.DoesNotContain((await s.call(() => s.api.documents(c))), G.isOpen);
    }

    [Fact]
    public async Task AClientsContactIsSavedItsNoteKeptAndItsStatementSent()
    {
        var id = await client("קפה הנמל");
        await invoice(id, "2012-04-01", 1000, due: "2012-05-01");
        var m = await s.ui(() => new ClientModel(s.app, id));
        await s.act(m.load);
        await s.until(() => m.client != null);
        // The loaded client goes back with only the contact name and phone changed, so its other
        // fields are sent as loaded.
        await s.ui(() => s.app.grave(() => s.api.updateClient(id, m.client! with { contactName = "רונית", phone = "04-5551234" })));
        // Notes are edited and then flushed, and the wait is on notesNote showing the saved
        // message rather than on the call itself.
        await s.act(() => m.editNotes("משלמים בסוף החודש"));
        await s.act(m.flushNotes);
        await s.until(() => m.notesNote == "נשמר");

        // A second model loads from the server, so the check sees stored values and not the first
        // model's state.
        var again = await s.ui(() => new ClientModel(s.app, id));
        await s.act(again.load);
        await s.until(() => again.client is { contactName: "רונית", phone: "04-5551234", notes: "משלמים בסוף החודש" });

        var st = await s.call(() => s.api.clientStatement(id));
        // The 1000 invoice with 18% VAT owes 1180; its due date of 2012-05-01 has passed, so
        // daysLate is positive.
        Assert.Equal((1180m, 1), (st.total, st.items.Count));
        Assert.True(st.items[0].daysLate > 0);
        await s.call(() => s.api.sendClientStatement(id, "email", st.email, "שלום"));
        // The share channel answers with the statement's text, which must carry the owed 1180.00.
        Assert.Contains("1180.00", (await s.call(() => s.api.sendClientStatement(id, "share", "", "שלום"))).text("text"));
    }

    /// <summary>The item sheet as MItems opens it, pressed from the keyboard: a blank name keeps it from
    /// saving; what it saves, edits and deletes, ItemsModel lists.</summary>
    [Fact]
    public async Task AnItemIsAddedEditedAndDeletedThroughItsSheet()
    {
        var m = await s.ui(() => new ItemsModel(s.app));
        var saved = 0;
        Task<Control> sheet(Item? item, string name, string price) => s.ui(() =>
        {
            // The second callback counts saves and deletions alike, so the waits below look for
            // saved reaching 1, 2 and then 3.
            var c = MItemSheet.Make(item, () => { }, () => saved++);
            new Window { Content = c }.Show();
            // Fields are taken by position: the first holds the name and the fourth the unit
            // price.
            var fields = c.GetVisualDescendants().OfType<MField>().ToList();
            (fields[0].Text, fields[3].Text) = (name, price);
            return c;
        });
        MBtn button(Control c, string title) => c.GetVisualDescendants().OfType<MBtn>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == I18n.t(title)));
        Task press(Control c, string title) => s.act(() =>
        {
            button(c, title).Focus();
            ((Window)TopLevel.GetTopLevel(c)!).KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        });
        async Task listed(Func<VList<Item>, bool> done)
        {
            await s.act(m.load);
            await s.until(() => m.items != null && done(m.items));
        }

        // A name of one space counts as blank and leaves the save button disabled.
        var blank = await sheet(null, " ", "250");
        Assert.True(await s.ui(() => button(blank, "שמירה").Disabled));
        await press(await sheet(null, "שעת ייעוץ", "250"), "שמירה");
        await s.until(() => saved == 1);
        await listed(items => items.Any(i => i.name == "שעת ייעוץ" && i.unitPrice == 250m));
        var item = await s.ui(() => m.items!.First(i => i.name == "שעת ייעוץ"));
        await press(await sheet(item, "שעת ייעוץ", "300"), "שמירה");
        await s.until(() => saved == 2);
        await listed(items => items.Any(i => i.id == item.id && i.unitPrice == 300m));
        // The same sheet opened on the saved item, this time pressed on its delete button, which
        // removes the item from the list.
        await press(await sheet(item, "שעת ייעוץ", "300"), "מחיקת הפריט");
        await s.until(() => saved == 3);
        await listed(items => items.All(i => i.id != item.id));
    }

    [Fact]
    public async Task ReceiptsSuppliersAndANewCategoryAreListedFromWhatWasEntered()
    {
        var c = await client("סטודיו אור");
        var id = await s.call(() => s.api.createDocument(JsonText.obj(("type", "tax_receipt"), ("clientId", c), ("currency", "ILS"), ("lang", "he"),
            ("lines", new List<JObj> { new Line { description = "צילום", unitPrice = 500 }.toJson() }),
            ("payments", new List<JObj> { JsonText.obj(("methodKey", "cash"), ("amount", 590m), ("paidDate", "2011-06-02")) }))));
        var doc = (await s.call(() => s.api.issue(id, "2011-06-02", false, false, "", false))).doc;
        var p = await s.ui(() => new PaymentsModel(s.app));
        await s.act(p.load);
        // The 500 line plus 18% VAT is 590, the payment PaymentsModel must list against this
        // receipt and client.
        await s.until(() => p.rows?.Any(r => r.documentId == doc.id && r.amount == 590m && r.clientName == "סטודיו אור") == true);

        await s.call(() => s.api.createExpense(new ExpenseFormState(true) { date = "2011-06-03", supplier = "הדפסות צפון", total = "236" }.input("")));
        await s.call(() => s.api.createExpense(new ExpenseFormState(true) { date = "2011-06-04", supplier = "הדפסות צפון", total = "118" }.input("")));
        // Totals 236 and 118 come to nets 200 and 100, so the supplier row counts two expenses
        // with a net of 300.
        Assert.Contains(G.supplierOrder(await s.call(() => s.api.suppliers())), x => x is { name: "הדפסות צפון", count: 2, net: 300m });

        await s.call(() => s.api.createExpenseCategory("שיווק ופרסום", null, null, null));
        // A category just made has no expenses counted in it.
        Assert.Contains(await s.call(() => s.api.expenseCategories()), x => x is { name: "שיווק ופרסום", count: 0 });
    }

    [Fact]
    public async Task OpenReceivablesAreOrderedByTheirDueDate()
    {
        var c = await client("מוסך השרון");
        var late = await invoice(c, "2010-01-01", 100, due: "2010-03-01");
        var soon = await invoice(c, "2010-01-20", 100, due: "2010-02-01");
        // Only issued, open documents are ordered; soon, due 2010-02-01, must come before late,
        // due 2010-03-01, though it was issued later.
        var due = G.dueOrder((await shownDocs()).Where(d => G.isOpen(d) && d.status == "issued")).Select(d => d.id).ToList();
        Assert.True(due.IndexOf(soon.id) < due.IndexOf(late.id));
    }

    /// <summary>The folder kept as chosen is watched once switched on; a file written into it after
    /// that is offered, and one already there is not.</summary>
    [Fact]
    public async Task ANewFileInTheChosenFolderIsOffered()
    {
        var dir = Directory.CreateTempSubdirectory("folder-watch").FullName;
        File.WriteAllText(Path.Combine(dir, "old.pdf"), "%PDF old");
        // Setting folder.path in the stored UI settings is what the shared watcher then reports as
        // its path.
        var w = await s.ui(() => { Startup.ui.set("folder.path", dir); return FolderWatch.shared; });
        Assert.Equal(dir, await s.ui(() => w.path));
        await s.act(() => w.setOn(true));
        var file = Path.Combine(dir, "invoice-77.pdf");
        File.WriteAllText(file, "%PDF new");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(-10));
        await s.until(() => w.waiting.Any(x => x.name == "invoice-77.pdf"));
        // old.pdf was there before the watch was switched on, so it must not be offered.
        Assert.DoesNotContain(await s.ui(() => w.waiting), x => x.name == "old.pdf");
        // The watch is switched off before the folder it watches is deleted.
        await s.act(() => w.setOn(false));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AReportAndTheVatReportOfAPeriodAreFilesOfItsSums()
    {
        var c = await client("חוות הדרום");
        await invoice(c, "2009-03-05", 1000);
        await invoice(c, "2009-03-20", 500, vatKind: "exempt");
        await s.call(() => s.api.createExpense(new ExpenseFormState(true) { date = "2009-03-08", supplier = "חומרי גלם", total = "590" }.input("")));

        var csv = await s.call(() => s.api.reportFile("income", JsonText.obj(("from", "2009-03-01"), ("to", "2009-03-31"), ("format", "csv"),
            ("types", G.RP_INCOME_TYPES.Select(x => x.Item1).ToList()))));
        var lines = Encoding.UTF8.GetString(csv!.bytes).Split("\r\n");
        Assert.Equal((2, "income-2009-03-01-2009-03-31.csv"), (lines.Count(l => l.Contains("חוות הדרום")), csv.name));
        // The totals row sums both invoices' nets, 1000 + 500 = 1500, and their VAT, all 180 of it
        // from the standard invoice.
        Assert.Contains(",,,סה״כ,1500.00,180.00,", lines);
        var pnl = await s.call(() => s.api.reportFile("pnl", JsonText.obj(("from", "2009-03-01"), ("to", "2009-03-31"), ("by", "supplier"), ("format", "xlsx"))));
        // The xlsx is a zip, and its first sheet's XML must hold 500.00, the 590 expense less its
        // 18% VAT.
        Assert.Contains("500.00", new StreamReader(new ZipArchive(new MemoryStream(pnl!.bytes)).GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd());

        var vat = await s.ui(() => new VatModel(s.app));
        await s.act(() => vat.load("2009-03", 1));
        // The standard invoice gives taxable 1000 and VAT 180, the exempt one 500; the 590 expense
        // is 500 net with 90 input VAT, so 180 - 90 leaves 90 due.
        await s.until(() => vat.report is { salesTaxable: 1000m, salesVat: 180m, salesExempt: 500m, inputsNet: 500m, due: 90m });
        var file = await s.call(() => s.api.reportFile("vat", JsonText.obj(("from", "2009-03"), ("to", "2009-03"))));
        // The VAT file is checked only by its name and its first four bytes.
        Assert.Equal(("vat-2009-03-2009-03.pdf", "%PDF"), (file!.name, Encoding.ASCII.GetString(file.bytes, 0, 4)));
    }

    [Fact]
    public async Task TheBusinessDetailsAndANumberingSeriesAreSaved()
    {
        var b = await s.ui(() => s.app.business!);
        // The trade name and e-mail go back unchanged while the city, phone and English name
        // change; reloadBusiness refreshes app.business so the next line reads the new values.
        await s.call(async () => { await s.app.grave(() => s.api.updateBusiness(b.tradeName, b.address with { city = "נצרת" }, "04-6001234", b.email, null, "Gefen Studio")); await s.app.reloadBusiness(); return 0; });
        Assert.Equal(("נצרת", "04-6001234", "Gefen Studio"), await s.ui(() => (s.app.business!.address.city, s.app.business.phone, s.app.business.nameEn)));

        var order = (await s.call(() => s.api.numbering())).First(x => x.type == "order");
        // A starting number of 500 is passed only while no order has been issued yet; otherwise
        // null goes.
        await s.call(() => s.app.grave(() => s.api.setNumbering(order.type, "ORD-", 5, false, order.issuedCount == 0 ? 500 : null)));
        Assert.Contains(await s.call(() => s.api.numbering()), x => x is { type: "order", prefix: "ORD-", digits: 5 });
    }

    [Fact]
    public async Task TheYearEndPageShowsTheYearsFigures()
    {
        var c = await client("גלריה ים");
        await invoice(c, "2007-06-01", 2000);
        await s.call(() => s.api.createExpense(new ExpenseFormState(true) { date = "2007-07-01", supplier = "מסגרות", total = "1180" }.input("")));
        await s.call(async () => { await s.api.yearEndSettings("1234", 3); return 0; });
        var y = await s.call(() => s.api.yearEnd(2007));
        // Income 2000 is the invoice's net, the 1180 expense is 1000 net, and the profit of 1000
        // is their difference.
        Assert.Equal((2007, 2000m, 1000m, 1000m, 0), (y.year, y.income, y.expenses, y.profit, y.problems.Count));
        Assert.Contains(2007, y.years);
    }

    [Fact]
    public async Task AnApiKeyIsMadeThenRevokedAndAnAccountantInvited()
    {
        var key = await s.call(() => s.app.grave(() => s.api.createApiKey("חנות אונליין", ["documents.view", "documents.draft"], 30)));
        // Keys are listed by prefix only, so the new one is found by the start of the full key the
        // create call returned.
        var made = (await s.call(() => s.api.apiKeys())).Single(k => key.StartsWith(k.prefix));
        Assert.True(made.active);
        await s.call(async () => { await s.app.grave(() => s.api.revokeApiKey(made.id)); return 0; });
        // A revoked key stays in the list, inactive and with a revocation time.
        Assert.Contains(await s.call(() => s.api.apiKeys()), k => k.id == made.id && !k.active && k.revokedAt != null);

        await s.call(async () => { await s.api.inviteAccountant("cpa@example.invalid", "יעל רו״ח"); return 0; });
        Assert.Contains((await s.call(() => s.api.accountantMine())).invitations, i => i.email == "cpa@example.invalid");
    }
}
