/*
 * Drives the home, documents and clients jobs through the same models their pages use, on a
 * signed-in session shared by the test collection. The helpers build on each other: draft makes a
 * draft through the wizard and opens it in an editor, invoice adds one line and issues it through
 * issue, page loads a document page, and revenue reads the home figures. Model calls run through
 * s.ui, and s.until waits on state that the models fill in later. The test that moves to the
 * starter business switches back to the first at its end, so later tests in the shared session
 * start from the first business.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using Norvirex;
using Xunit;

namespace Norvirex.Tests;

/// <summary>The home, documents and clients screens' jobs, through the models as those pages call
/// them: the wizard (WizTypeModel), the editor (EditorModel), the document page (DocModel and the
/// api calls of its sheets), the home figures (HomeModel, HomeFigures) and the search.</summary>
[Collection(SignedIn.Name)]
public class DocumentsTests(SignedIn s)
{
    /// A draft of the type for the client, made as MWizType makes it.
    async Task<EditorModel> draft(string clientId, string type)
    {
        string? id = null;
        // The wizard reports the new draft's id only through its callback, so the id is captured
        // here and awaited on the next line.
        await s.ui(() => { new WizTypeModel(s.app, clientId).create(s.app.catalog!.type(type)!, d => id = d); return 0; });
        await s.until(() => id != null);
        var m = await s.ui(() => { var m = new EditorModel(s.app, id!); m.start(); return m; });
        // Both detail and items must have arrived from start before the caller edits lines.
        await s.until(() => m.detail != null && m.items != null);
        return m;
    }

    /// Issues as MEditor's button does: the blockers first, then the issue.
    async Task<EditorModel.IssueOutcome> issue(EditorModel m)
    {
        await s.ui(() => { m.updateIssueDate(G.today()); m.sendEmail = false; return 0; });
        // Pending edits are flushed first, so issueBlocker and issue judge the saved draft rather
        // than the unsaved fields.
        await s.ui(() => m.flush());
        Assert.Null(await s.ui(() => m.issueBlocker()));
        // The outer await gets back the task that issue started, and the inner await waits for its
        // outcome.
        return await await s.ui(() => m.issue());
    }

    async Task<EditorModel> invoice(string clientId)
    {
        var m = await draft(clientId, "tax_invoice");
        // The price uses a comma as its decimal mark, so 2 × 350.50 gives the subtotal of 701 that
        // is checked later.
        await s.ui(() => { m.addLine(); m.editLineBuf(m.lineBuf with { desc = "ייעוץ עסקי", qty = "2", price = "350,50" }); m.commitLine(); return 0; });
        await s.until(() => m.editLine < 0 && m.lines.Count == 1);
        Assert.IsType<EditorModel.IssueOutcome.issued>(await issue(m));
        return m;
    }

    async Task<DocModel> page(string id)
    {
        var d = await s.ui(() => { var d = new DocModel(s.app, id); d.load(); return d; });
        await s.until(() => d.loaded && d.detail!.doc.id == id);
        return d;
    }

    async Task<decimal> revenue()
    {
        // The home's load tells three times: the documents, the side feeds, the expenses window.
        var told = 0;
        var h = await s.ui(() => { var h = new HomeModel(s.app); h.changed += () => told++; h.load(); return h; });
        await s.until(() => told >= 3);
        // Revenue comes from the docs and expenses the home loaded, using each catalog type's
        // sign, as of today.
        return await s.ui(() => HomeFigures.of(h.docs, h.expenses, 6, false,
            s.app.catalog!.types.ToDictionary(t => t.key, t => t.sign), G.today()).revenue);
    }

    /// <summary>A business never set up (a new account's starter business) is asked for its details at
    /// its first invoice, through AppModel.grave: closing the ask ends the issue with the server's
    /// error; the details given through setupBusiness let the same issue through.</summary>
    [Fact]
    public async Task AFirstInvoiceOfABusinessNeverSetUpAsksForItsDetails()
    {
        var first = await s.ui(() => s.app.business!.id);
        var starter = await s.call(() => s.api.starterBusiness());
        await s.act(() => s.app.switchBusiness(starter));
        await s.until(() => s.app.phase == Phase.ready && s.app.business?.id == starter && s.app.catalog != null);
        var client = await s.call(() => s.api.createClient(new Client { name = "מאפיית הגליל" }));
        var m = await draft(client, "tax_invoice");
        await s.ui(() => { m.addLine(); m.editLineBuf(m.lineBuf with { desc = "עוגות", qty = "1", price = "100" }); m.commitLine(); return 0; });
        await s.until(() => m.editLine < 0 && m.lines.Count == 1);
        await s.ui(() => { m.updateIssueDate(G.today()); m.sendEmail = false; return 0; });

        // The issue is started but not awaited, because it stays pending until the business ask
        // that it raises is answered.
        var closed = await s.ui(() => m.issue());
        await s.until(() => s.app.businessAsk != null);
        // The reason is read before answerBusiness(false) closes the ask, and that same text
        // returns as the failed outcome.
        Assert.Equal("לפני המסמך הראשון ממלאים את פרטי העסק", await s.ui(() => { var why = s.app.businessAsk!.reason; s.app.answerBusiness(false); return why; }));
        Assert.Equal(new EditorModel.IssueOutcome.failed("לפני המסמך הראשון ממלאים את פרטי העסק"), await closed);

        var issuing = await s.ui(() => m.issue());
        await s.until(() => s.app.businessAsk != null);
        // Answering the pending ask with the details lets the issuing task that was already
        // waiting complete as issued.
        await s.ui(() => s.app.setupBusiness("מאפיית העמק בע״מ", "company", "516000041", "office@emek.example", ""));
        Assert.IsType<EditorModel.IssueOutcome.issued>(await issuing);
        Assert.Equal("מאפיית העמק בע״מ", await s.ui(() => s.app.business!.legalName));

        // The test returns to the first business so that later tests in the collection find the
        // state they expect.
        await s.act(() => s.app.switchBusiness(first));
        await s.until(() => s.app.phase == Phase.ready && s.app.business?.id == first && s.app.catalog != null);
    }

    [Fact]
    public async Task ANewClientsTaxInvoiceIsIssuedFromTheWizardMovesTheHomeFiguresAndIsFound()
    {
        var before = await revenue();
        var client = await s.ui(() => s.api.createClient(Client.empty() with { name = "יערות הכרמל", taxId = "514000051" }));
        var m = await invoice(await client);
        // The total is 701 plus 18% on it, 126.18, which gives 827.18.
        Assert.Equal((701m, 827.18m), await s.ui(() => (m.detail!.doc.subtotal, m.detail.doc.total)));

        // Revenue moves by the subtotal of 701, not by the total with VAT.
        Assert.Equal(before + 701m, await revenue());
        var found = await await s.ui(() => s.api.searchDocuments("יערות"));
        Assert.Contains(found, d => d.id == m.docId && d.status == "issued");
        var clients = await s.ui(() => { var c = new ClientsModel(s.app); c.load(); return c; });
        await s.until(() => clients.clients?.Any(c => c.name == "יערות הכרמל") == true);
        // pagesFor finds the screens whose names match the search text.
        Assert.Contains(await s.ui(() => MSearch.pagesFor("לקוחות").ToList()), p => p.screen == MScreen.clients);
    }

    [Fact]
    public async Task TheDocumentPageShowsThePdfSharesItsLinkAndACreditNoteCancelsIt()
    {
        var clientId = (await await s.ui(() => s.api.clients())).First(c => c.isActive).id;
        var id = (await invoice(clientId)).docId;
        var p = await page(id);
        await s.ui(() => { p.loadReal(p.detail!.doc); return 0; });
        await s.until(() => p.real != null);
        // A real PDF starts with the four ASCII bytes %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(p.real!, 0, 4));

        var link = await await s.ui(() => s.api.shareLink(id));
        using var http = new HttpClient();
        // The link is fetched with a new HttpClient that carries nothing of the app's session.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(await http.GetByteArrayAsync(link.url), 0, 4));

        // ביטול המסמך, as RowActions starts it: a credit draft the editor issues.
        var creditId = await await s.ui(async () => await s.api.createDocument(G.creditDraft(await s.api.document(id), s.app.business)));
        var c = await s.ui(() => { var c = new EditorModel(s.app, creditId); c.start(); return c; });
        await s.until(() => c.detail != null);
        // cancelOriginalDefault turns on cancelOriginal for this credit, so issuing it is what
        // moves the invoice to cancelled.
        await s.ui(() => c.cancelOriginalDefault());
        Assert.True(await s.ui(() => c.cancelOriginal));
        Assert.IsType<EditorModel.IssueOutcome.issued>(await issue(c));
        Assert.Equal("cancelled", (await page(id)).detail!.doc.status);
    }

    [Fact]
    public async Task AReceiptIsCancelledByAMinusReceipt()
    {
        var clientId = (await await s.ui(() => s.api.clients())).First(c => c.isActive).id;
        var m = await draft(clientId, "receipt");
        // A receipt draft opens with its first payment row, index 0, already being edited.
        await s.until(() => m.editPay == 0);
        await s.ui(() => { m.editPayMethod("cash"); m.editPayBuf(m.payBuf with { amount = "500", touched = true }); m.commitPay(); return 0; });
        await s.until(() => m.payments.Count == 1);
        Assert.IsType<EditorModel.IssueOutcome.issued>(await issue(m));

        Assert.Null((await await s.ui(() => s.api.minusReceiptPreview(m.docId))).refused);
        var (minus, _) = await await s.ui(() => s.api.minusReceipt(m.docId, "הופקה פעמיים", false));
        // The minus receipt pays -500, which offsets the 500 paid in cash.
        Assert.Equal(-500m, minus.paidTotal);
        var was = (await page(m.docId)).detail!.doc;
        // The original becomes cancelled and points at its minus receipt through minusPair.
        Assert.Equal(("cancelled", minus.id), (was.status, was.minusPair?.id));
    }

    [Fact]
    public async Task AnEmptyPriceOrAmountIsRefusedAndNothingIssuesWithoutLines()
    {
        var clientId = (await await s.ui(() => s.api.clients())).First(c => c.isActive).id;
        var m = await draft(clientId, "tax_invoice");
        await s.ui(() => { m.addLine(); m.editLineBuf(m.lineBuf with { desc = "ייעוץ" }); m.commitLine(); return 0; });
        // A line without a price is refused, and the refused line is not added to the draft.
        Assert.Equal(("יש להזין מחיר ליחידה", 0), await s.ui(() => (m.lineError, m.lines.Count)));
        // Dropping the buffered line leaves the draft empty, so issueBlocker reports that there
        // are no lines.
        await s.ui(() => { m.cancelLine(); return 0; });
        Assert.Equal("אין שורות במסמך", await s.ui(() => m.issueBlocker()));

        var r = await draft(clientId, "receipt");
        await s.until(() => r.editPay == 0);
        // The payment is committed without an amount ever being typed.
        await s.ui(() => { r.editPayMethod("cash"); r.commitPay(); return 0; });
        Assert.Equal("יש להזין סכום", await s.ui(() => r.payError));
    }

    /// A draft's title and notes, saved and left, are in the editor's fields when the draft opens again.
    [Fact]
    public async Task ADraftOpenedAgainShowsTheTitleAndNotesItWasLeftWith()
    {
        var m = await draft((await await s.ui(() => s.api.clients())).First(c => c.isActive).id, "tax_invoice");
        await s.ui(() => { m.updateTitle("עבודות גמר"); m.updateNotes("לתשלום עד סוף החודש"); return m.flush(); });
        // The real editor page is shown in a window so that it loads the draft on its own, as it
        // does on screen.
        var page = await s.ui(() => { var p = new MEditor(m.docId, MRouter.shared.active); new Window { Content = p }.Show(); return p; });
        await s.until(() => page.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text).ToList() is var texts
            && texts.Contains("עבודות גמר") && texts.Contains("לתשלום עד סוף החודש"));
        // The window is closed so the page does not stay open for later tests.
        await s.act(() => ((Window)TopLevel.GetTopLevel(page)!).Close());
    }
}
