/*
 * Decides which actions a document row or client row offers and carries them out. doc and client
 * return ordered RowAct lists whose entries depend on document state and on the user's permissions
 * via app.can. Each action runs as a background job: it calls the API, then on success calls
 * app.bump, navigates with the router and shows a toast. ApiException messages become toasts.
 * Several actions share draft, which loads the full document and builds the new draft body from
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Norvirex;

/// מה אפשר לעשות בשורת מסמך או לקוח
public static class RowActions
{
    private static AppModel app => AppModel.instance;

    public static List<RowAct> doc(Doc d, MRouter router)
    {
        var canDraft = app.can("documents.draft");
        // The client action is offered only when the document has a client id and the user may
        // view clients; client is null otherwise.
        var c = d.clientId; var client = !string.IsNullOrEmpty(c) && app.can("clients.view") ? c : null;
        // Drafts get their own list: edit, client, preview, fill-share and remove, instead of the
        // actions for issued documents.
        if (d.isDraft)
        {
            var draftActs = new List<RowAct>
            {
                new("edit", "עריכה", Icons.Edit, () => router.push(MScreen.editor(d.id))),
            };
            if (client != null) draftActs.Add(new("client", "צפייה בכרטיס הלקוח", Icons.Client, () => router.push(MScreen.client(client))));
            draftActs.Add(new("preview", "תצוגה מקדימה", Icons.Eye, () => preview(d)));
            // Fill-share is withheld from credit invoices, and needs either a linked client or
            // permission to edit clients.
            if (canDraft && d.type != "credit_invoice" && (client != null || app.can("clients.edit")))
                draftActs.Add(new("fillshare", "שיתוף למילוי", Icons.Share, () => fillShare(d)));
            if (canDraft) draftActs.Add(new("remove", "מחיקה", Icons.Trash, () => removeDraft(d)) { danger = true });
            return draftActs;
        }
        // List order is the order the buttons appear in the row bar, since RowActsBar places
        // action i by its index.
        var acts = new List<RowAct> { new("view", "צפייה במסמך", Icons.Eye, () => router.push(MScreen.doc(d.id))) };
        if (client != null) acts.Add(new("client", "צפייה בכרטיס הלקוח", Icons.Client, () => router.push(MScreen.client(client))));
        if (canDraft && G.canFollow(d)) acts.Add(new("follow", "הפקה מהמסמך", Icons.DocPlus, () => followMenu(d, router)));
        if (canDraft && G.canInvoiceReceipt(d, app.business?.entityType)) acts.Add(new("rcinv", "חשבונית מס", Icons.DocPlus, () => receiptInvoice(d, router)));
        if (canDraft && d.type != "donation_cancel" && !d.isMinusReceipt)
            acts.Add(new("copy", "שכפול", Icons.Copy, () => draft(d, router, $"עותק של {d.typeName} | {d.shownNumber}: טיוטה חדשה", f => G.duplicateDraft(f, app.business))));
        // Download is only offered for issued or cancelled documents, and only with send
        // permission.
        if (app.can("documents.send") && d.status is "issued" or "cancelled")
            acts.Add(new("download", "הורדת המסמך", Icons.Download, () => download(d)));
        // rcDone documents get no cancel action; the other rules are checked inside cancel when it
        // is tapped.
        if (canDraft && !d.rcDone)
            acts.Add(new("cancel", "ביטול המסמך", Icons.DocCancel, () => cancel(d, router)) { danger = true });
        return acts;
    }

    public static List<RowAct> client(Client c, MRouter router)
    {
        var acts = new List<RowAct>
        {
            new("clientdoc", "מסמך חדש ללקוח", Icons.DocPlus, () => router.go(MScreen.wtype(c.id))),
        };
        if (app.can("clients.edit")) acts.Add(new("clientedit", "עריכת פרטי הלקוח", Icons.Edit, () => router.push(MScreen.client(c.id))));
        acts.Add(new("clientlast", "צפייה במסמך האחרון", Icons.Eye, () => lastDoc(c, router)));
        return acts;
    }

    /// טיוטה מהמסמך. הגוף נבנה מתוך המסמך שטענו כשנבחרת.
    private static void draft(Doc d, MRouter router, string done, Func<DocDetail, JObj> body)
    {
        // The body builder gets the full DocDetail from the API, not the list row, so it can use
        // fields the row lacks. Errors other than ApiException end the job without a toast.
        Job.launch(async () =>
        {
            try
            {
                var full = await app.api.document(d.id);
                // The new draft opens in the editor only after createDocument returns its id; bump
                // comes first so lists refresh.
                var draftId = await app.api.createDocument(body(full));
                app.bump();
                router.push(MScreen.editor(draftId));
                app.toast(done);
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
        });
    }

    private static void preview(Doc d)
    {
        Job.launch(async () =>
        {
            try
            {
                // The preview is rendered for the document's issue date and shown by setting
                // RowSheet.shared.kind rather than by navigating.
                var pdf = await app.api.previewPdf(d.id, d.issueDate);
                RowSheet.shared.kind = new RowSheet.Kind.preview(I18n.t("תצוגה מקדימה"), pdf.bytes);
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
        });
    }

    /// קישור למילוי למסמך, מועתק ללוח.
    private static void fillShare(Doc d)
    {
        Job.launch(async () =>
        {
            try
            {
                var u = await app.api.draftFillLink(d.id);
                // An empty link ends the action with no toast and nothing copied.
                if (u.Length == 0) return;
                var clip = WinFiles.top?.Clipboard;
                if (clip != null) await ClipboardExtensions.SetTextAsync(clip, u);
                app.toast("ההודעה עם הקישור הועתקה");
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
        });
    }

    /// חשבונית מס מתוך קבלה. עם תשלום פתוח אחד לכל היותר נפתחת טיוטה, אחרת בוחרים תשלומים.
    private static void receiptInvoice(Doc d, MRouter router)
    {
        Job.launch(async () =>
        {
            try
            {
                var full = await app.api.document(d.id);
                // Only uncovered payments count. E.g. three payments with two uncovered opens the
                // payment picker sheet; one or none uncovered goes straight to a draft.
                var due = full.payments!.Where(p => !p.covered).ToList();
                if (due.Count <= 1) { await invoiceReceipt(full, due, router); return; }
                RowSheet.shared.kind = new RowSheet.Kind.receiptPays(full);
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
        });
    }

    /// פותח טיוטה של חשבונית מס לקבלה. false אם היצירה נכשלה.
    public static async Task<bool> invoiceReceipt(DocDetail full, IReadOnlyList<Payment> pays, MRouter router)
    {
        try
        {
            // The draft body comes from the receipt plus the chosen payments; success returns true
            // and failure returns false after any toast.
            var draftId = await app.api.createDocument(G.receiptInvoiceDraft(full, pays));
            app.bump();
            router.push(MScreen.editor(draftId));
            app.toast("חשבונית מס מתוך קבלה | " + full.doc.shownNumber);
            return true;
        }
        catch (ApiException e) { app.toast(e.message); }
        catch { }
        return false;
    }

    private static void download(Doc d)
    {
        Job.launch(async () =>
        {
            try
            {
                var pdf = await app.api.documentPdf(d, false);
                await WinFiles.save(pdf.bytes, pdf.name);
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
        });
    }

    private static void cancel(Doc d, MRouter router)
    {
        // The guards run in order and the first match wins. A cancelled receipt and a minus
        // receipt are checked before the generic cancelled status, so those cases get their own
        // messages.
        if (d.status == "cancelled" && d.type == "receipt") { app.toast("הקבלה כבר בוטלה"); return; }
        if (d.isMinusReceipt) { app.toast("קבלה במינוס היא ביטול של קבלה אחרת, ואינה מתבטלת בעצמה."); return; }
        if (d.status == "cancelled") { app.toast("החשבונית כבר נסגרה בחשבונית זיכוי"); return; }
        if (d.status == "void") { app.toast("המסמך כבר בוטל"); return; }
        // A donation receipt is not cancelled from the row; the user is taken to the document page
        // instead.
        if (d.type == "donation_receipt") { router.push(MScreen.doc(d.id)); return; }   // ביטול תרומה נעשה מתוך הקבלה
        if (d.type == "donation_cancel") { app.toast("ביטול של קבלה על תרומה נעשה מתוך הקבלה"); return; }
        if (d.type == "receipt" && d.isImported) { app.toast("רק קבלה שהופקה ב-Norvirex מתבטלת כך"); return; }
        // voidNext is set before the push so the document page opened next can see which receipt
        // to void.
        if (d.type == "receipt") { MDocPage.voidNext = d.id; router.push(MScreen.doc(d.id)); return; }
        // Only a tax invoice or tax receipt gets this far. E.g. an issued tax_invoice passes both
        // checks and opens a credit invoice draft.
        if (d.type is not ("tax_invoice" or "tax_receipt")) { app.toast("אי אפשר לבטל " + d.typeName + " בזיכוי. ביטול בזיכוי אפשרי רק לחשבונית מס ולחשבונית מס - קבלה"); return; }
        if (G.paturBlocked(app.business?.entityType, "credit_invoice")) { app.toast("עוסק פטור אינו מוציא חשבונית מס. אפשר להפיק קבלה או חשבון עסקה."); return; }
        draft(d, router, $"חשבונית זיכוי ל{d.typeName} | {d.shownNumber}. בדקו והפיקו כדי לבטל", f => G.creditDraft(f, app.business));
    }

    private static void removeDraft(Doc d)
    {
        Job.launch(async () =>
        {
            // The delete call only happens after the user confirms; cancelling or a missing owner
            // window returns false and stops here.
            if (!await WinAlert.ask("למחוק את הטיוטה?", "מחיקה", "ביטול")) return;
            try
            {
                await app.api.deleteDocument(d.id);
                app.bump();
                app.toast("הטיוטה נמחקה");
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
        });
    }

    private static void lastDoc(Client c, MRouter router)
    {
        Job.launch(async () =>
        {
            VList<Doc> all;
            // A failed document load is treated as an empty list, which ends in the no-documents
            // toast.
            try { all = await app.api.documents(null); }
            catch { all = VList<Doc>.Empty; }
            // Issue dates are compared as strings with ordinal order, which picks the latest date
            // correctly when dates are written year-month-day.
            var last = all.Where(d => d.clientId == c.id && !d.isDraft && d.issueDate != null)
                .MaxBy(d => d.issueDate, StringComparer.Ordinal);
            if (last is not null) router.push(MScreen.doc(last.id)); else app.toast("אין עדיין מסמכים ללקוח הזה");
        });
    }

    private static void followMenu(Doc d, MRouter router)
    {
        if (WinFiles.top is not Window w) return;
        var m = new ContextMenu { FontFamily = Fonts.Rubik,
            FlowDirection = I18n.rtl ? global::Avalonia.Media.FlowDirection.RightToLeft : global::Avalonia.Media.FlowDirection.LeftToRight };
        // The first menu item is a disabled heading, not an action.
        m.Items.Add(new MenuItem { Header = I18n.t("הפקה מהמסמך"), IsEnabled = false });
        // A type with no entry in FOLLOW_TYPES gets a menu holding only the heading.
        foreach (var t in G.FOLLOW_TYPES.GetValueOrDefault(d.type) ?? new List<string>())
        {
            // The catalog name is shown when known; otherwise the raw type code is used as the
            // label.
            var name = app.catalog?.type(t)?.name ?? t;
            var tt = t;
            var item = new MenuItem { Header = I18n.t(name) };
            item.Click += (_, _) => draft(d, router, $"{name} מתוך {d.typeName} | {d.shownNumber}", f => G.followDraft(f, tt, app.business));
            m.Items.Add(item);
        }
        m.Placement = PlacementMode.Pointer;
        m.Open(w);
    }
}
