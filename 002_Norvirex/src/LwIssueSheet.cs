/*
 * Previews how a legal case's outstanding amounts split into billing documents, then asks the
 * server to open the matching drafts. The constructor picks a starting mode and puts two Live
 * regions into an MSheet: the body built by build and the action buttons. Changing the mode,
 * toggling the hours report or finishing a request redraws them. Form inputs write straight into
 * private fields, which go reads when the main button launches it as a job. On success go toasts,
 * calls app.bump and passes the reply to onDone; on failure it keeps the error for build to show.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;

namespace Norvirex;

internal sealed class LwIssueSheet : Decorator
{
    private readonly AppModel app;
    private readonly LegalCase x;
    private readonly Action<CaseReply> onDone;
    private readonly Live body, acts;
    /// <summary>
    /// Holds "paid", "demand" or "costs"; build treats any value other than paid or demand as
    /// costs.
    /// </summary>
    private string mode;
    /// <summary>
    /// busy drives the button's loading state while go runs; report starts on and asks for the
    /// hours breakdown to be attached.
    /// </summary>
    private bool busy, report = true;
    private string? error;
    /// <summary>
    /// Raw input text; withholding and compensation are normalised with G.amountText only when
    /// sending.
    /// </summary>
    private string method = "transfer", withholding = "", compensation = "";
    private LocalDate date = G.today();

    public LwIssueSheet(AppModel app, LegalCase x, string mode0, Action onClose, Action<CaseReply> onDone)
    {
        this.app = app;
        this.x = x;
        this.onDone = onDone;
        // With no mode given, any unbilled fee or open demand picks paid, otherwise open costs
        // pick costs, otherwise demand. For example, unbilled 0, waiting 0 and costs 250 give
        // costs.
        mode = mode0 ?? (x.unbilled > 0 || x.waiting > 0 ? "paid" : x.costs > 0 ? "costs" : "demand");
        // Both regions rebuild through closures, so each Redraw reads the current field values.
        body = new Live(build);
        acts = new Live(() => Ui.VS(9, HorizontalAlignment.Stretch,
            new MBtn(mode == "paid" ? "פתיחת הטיוטות" : mode == "demand" ? "פתיחת טיוטת דרישה" : "פתיחת טיוטת קבלה", MBtnKind.blue, onClick: () => Job.launch(go), loading: busy),
            new MBtn("ביטול", MBtnKind.ghost, onClick: onClose)));
        Child = new MSheet(I18n.t("פיצול והפקת מסמכים לתיק"), onClose, body, acts: acts);
    }

    private void redraw()
    {
        body.Redraw();
        acts.Redraw();
    }

    /// <summary>
    /// Builds one document card: a title row with a tone chip, a label and amount row per line, a
    /// bold total and a muted footnote, above a thin top border. The total is passed in rather than
    /// summed from the lines.
    /// </summary>
    private static Control docCard(string title, string tag, Lw.Tone tone, IEnumerable<(string, string)> lines, decimal total, string foot)
    {
        var col = Ui.VS(5, children: new Control[] { Ui.Fill<Grid>(Ui.Row(8, Ui.TV(title, 14.9, bold: true), Ui.Spring(), Lw.chip(tag, tone))) });
        foreach (var (a, b) in lines)
            col.Children.Add(Ui.Fill<Grid>(Ui.Row(8, Ui.TV(a, 13.2, color: W.c.ink2), Ui.Spring(), MAmount.Make(b, 13.2, color: W.c.ink2))));
        col.Children.Add(Ui.Fill<Grid>(Ui.Row(8, Ui.T("סה״כ", 14.3), Ui.Spring(), MAmount.Make(G.money(total), 14.9, bold: true))));
        col.Children.Add(Ui.TV(foot, 12.4, color: W.c.inkMuted));
        return Ui.Fill<Border>(new Border
        {
            Child = col,
            Padding = new(0, 12, 0, 4),
            BorderBrush = W.c.rowline,
            BorderThickness = new(0, 1, 0, 0),
        });
    }

    private Control build()
    {
        var rate = Lw.vat(app);
        var pct = (rate * 100).stripTrailingZeros().toPlainString();
        // The same gross → net breakdown the invoice creates, so the preview matches the PDF.
        var lawNet = x.patur ? x.unbilled : decimal.Round(x.unbilled / (1 + rate), 2, MidpointRounding.AwayFromZero);
        // Only open costs flagged clientName count toward the reimbursement card and the totals.
        var costList = x.costsList.Where(c => c.clientName && c.state == "open").ToList();
        var costAmt = costList.Sum(c => c.amount);
        var lawLabel = x.hoursOpen > 0 ? Lw.fill("שכר טרחה ({0} שעות)", LawWords.hours(x.hoursOpen)) : I18n.t("שכר טרחה");
        // When the hours belong to several workers, one invoice lists them line by line.
        var timed = x.time.Where(t => (t.state == "open" || t.state == "draft") && t.amount > 0).ToList();
        var workers = timed.GroupBy(t => t.workerId).ToList();
        List<(string, string)> lawLines;
        // Example: two workers at 600 and 300 with lawNet 1000 give two worker rows and a 100
        // remainder row. If time exceeds lawNet, no remainder row appears. One worker or none
        // falls back to a single fee line.
        if (workers.Count > 1)
        {
            var timeTotal = timed.Sum(t => t.amount);
            lawLines = workers.Select(g => (
            (g.First().worker.Length > 0 ? g.First().worker : I18n.t("שכר טרחה"))
            + " · " + Lw.fill("{0} שעות", LawWords.hours(g.Sum(t => t.hours))),
                G.money(g.Sum(t => t.amount)))).ToList();
            if (lawNet - timeTotal > 0) lawLines.Add((I18n.t("שכר טרחה"), G.money(lawNet - timeTotal)));
        }
        else
            lawLines = new List<(string, string)> { (lawLabel, G.money(lawNet)) };
        if (!x.patur) lawLines.Add((Lw.fill("מע״מ ({0}%)", pct), G.money(x.unbilled - lawNet)));
        var costLines = costList.Select(c => (c.description + (c.voucher.Length == 0 ? "" : " · " + Lw.fill("שובר {0}", c.voucher)), G.money(c.amount))).ToList();
        // The cost card always ends with a row marking no VAT.
        costLines.Add((I18n.t("מע״מ"), I18n.t("ללא")));

        var col = Ui.VS(12, HorizontalAlignment.Stretch,
            Lw.choice(new[] { ("paid", I18n.t("התקבל תשלום")), ("demand", I18n.t("דרישת תשלום")), ("costs", I18n.t("אגרות בלבד")) }, mode, m =>
            {
                // Storing the mode and redrawing both regions keeps the button label in step with
                // the cards.
                mode = m;
                redraw();
            }));

        if (mode == "paid")
        {
            // Example: unbilled 1170, waiting 500 and costs 250 give 1920. Waiting is added only
            // when positive.
            col.Children.Add(Ui.TV(Lw.fill("תשלום אחד מהלקוח ({0}) מתפצל למסמכים נפרדים:", Lw.money(x.unbilled + (x.waiting > 0 ? x.waiting : 0) + costAmt)),
                13.8, color: W.c.inkMuted));
            if (x.unbilled > 0 || x.waiting > 0)
                col.Children.Add(docCard(x.patur ? I18n.t("1 · קבלה") : I18n.t("1 · חשבונית מס - קבלה"),
                    x.patur ? I18n.t("הכנסה") : Lw.fill("הכנסה · {0}% מע״מ", pct), Lw.Tone.ok,
                    x.waiting > 0 ? lawLines.Append((I18n.t("וגם הדרישה הפתוחה בתיק"), Lw.money(x.waiting))) : lawLines,
                    x.unbilled + (x.waiting > 0 ? x.waiting : 0), I18n.t("נכנס לדוח הכנסות, רווח והפסד ודוח מע״מ")));
            if (costAmt > 0)
                col.Children.Add(docCard(I18n.t("2 · קבלה בלבד (ללא מס)"), I18n.t("החזר הוצאות"), Lw.Tone.pass, costLines, costAmt,
                    I18n.t("לא נכנס להכנסות או למע״מ · לא דורש חשבונית מס")));
        }
        else if (mode == "demand")
        {
            col.Children.Add(Ui.T("נשלחת דרישה מופרדת ללקוח, עוד בלי מסמך מס:", 13.8, color: W.c.inkMuted));
            col.Children.Add(docCard(
                x.feeDoc == "tax_invoice" && !x.patur ? I18n.t("1 · חשבונית מס") : I18n.t("1 · חשבון עסקה"),
                x.patur ? I18n.t("שכר טרחה") : I18n.t("שכר טרחה · + מע״מ"), Lw.Tone.ok, lawLines, x.unbilled,
                I18n.t("עם קבלת התשלום: חשבונית מס - קבלה")));
            if (costAmt > 0)
                col.Children.Add(docCard(I18n.t("2 · נספח החזר אגרות"), I18n.t("ללא מס"), Lw.Tone.pass, costLines, costAmt,
                    I18n.t("בהערות של הדרישה. עם קבלת התשלום: קבלה בלבד")));
        }
        else
        {
            col.Children.Add(Ui.T("החזר הוצאות ששולמו בשם הלקוח בלבד (בלי שכר טרחה):", 13.8, color: W.c.inkMuted));
            col.Children.Add(docCard(I18n.t("קבלה בלבד (ללא חשבונית מס)"), I18n.t("החזר הוצאות"), Lw.Tone.pass, costLines, costAmt,
                I18n.t("קבלה בלבד · אין השפעה על רווח והפסד ומע״מ")));
        }

        // The compensation field appears only for percentage fees outside costs mode.
        if (x.feeKind == "percent" && mode != "costs")
            col.Children.Add(Ui.Fill<MField>(Lw.field("סכום הפיצוי שהתקבל (לשכר באחוזים)", compensation, s => compensation = s, "", true, true)));
        // Payment method and date are shown in paid and costs modes only.
        if (mode != "demand")
            col.Children.Add(Lw.two(
                Lw.select("אמצעי תשלום", method, LawWords.METHODS.Select(m => (m.id, I18n.t(m.text))).ToList(), s => method = s),
                new MDateField("תאריך", date, onChanged: d => date = d)));
        if (mode == "paid")
            col.Children.Add(Ui.Fill<MField>(Lw.field("ניכוי מס במקור (₪, אם נוכה)", withholding, s => withholding = s, "", true, true)));
        // The hours switch is offered only outside costs mode and when billable time exists.
        // Toggling it redraws the form to show or hide the file name.
        if (mode != "costs" && timed.Count > 0)
        {
            col.Children.Add(Lw.switchRow(I18n.t("לצרף פירוט שעות"), report, true, b => { report = b; redraw(); }));
            if (report)
            {
                // The month comes from the system clock and is formatted in the he-IL culture.
                var month = DateTime.Now.ToString("MMMM yyyy", new System.Globalization.CultureInfo("he-IL"));
                col.Children.Add(Ui.TV("פירוט שעות - " + month + ".pdf", 13.2, color: W.c.ink2));
            }
        }

        if (error != null) col.Children.Add(Ui.TV(error, size: 13.8, color: W.c.critical));
        col.Margin = new(0, 10, 0, 0);
        return Ui.Fill(col);
    }

    private async Task go()
    {
        // Only acts is redrawn here, so the button shows loading without rebuilding the form.
        busy = true;
        error = null;
        acts.Redraw();
        // Blank inputs end up sent as null.
        var withholdingText = G.amountText(withholding);
        var compensationText = G.amountText(compensation);
        try
        {
            var wantsTime = report && mode != "costs" && x.time.Any(t => (t.state == "open" || t.state == "draft") && t.amount > 0);
            var r = await app.api.caseBill(x.id, JsonText.obj(
                ("mode", mode), ("methodKey", method), ("paidDate", date.toString()),
                ("withholding", withholdingText.Length == 0 ? null : withholdingText),
                ("compensation", compensationText.Length == 0 ? null : compensationText),
                ("hoursReport", wantsTime)));
            // The toast text depends on whether the server opened more than one draft.
            app.toast(r.docs.Count > 1
                ? Lw.fill("נפתחו {0} טיוטות. מפיקים אותן אחת אחרי השנייה", r.docs.Count.ToString())
                : I18n.t("הטיוטה מוכנה להפקה"));
            app.bump();
            onDone(r);
        }
        catch (Exception e)
        {
            // An ApiException's own message is preferred; other exceptions fall back to Message.
            // onDone is not called on failure.
            error = (e as ApiException)?.message ?? e.Message;
        }
        // On both paths busy is cleared and both regions are redrawn, so the error or the restored
        // button appears.
        busy = false;
        redraw();
    }
}
