/*
 * Builds the Avalonia screens for a rental's rent checks and extra charges: a summary pane with a
 * capped check list, sheets for one check or one charge, forms to edit a check, add a run of
 * checks or add a charge, and the photo and file tiles that send a picked file to the server's
 * check or bill reader. The form sheets keep their values in local strings that the fields'
 * changed events update, and Live blocks rebuild their controls from those locals on Redraw. Each
 * call that changes a check or charge passes the returned Rental to the caller's done callback,
 * sets app.rentals to null and shows a toast. A failure shows in the sheet's own error text
 * instead.
 */
namespace Norvirex;

using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// Rent checks, one row per check. Add them all at once, deposit one, and when it comes back
/// send the tenant a ready note. Also the extra charges of a lease.
public static class RtChecks
{
    /// <summary>
    /// The brush is chosen when this is called, by whether W.c is in dark mode at that moment.
    /// </summary>
    static IBrush dyn(uint light, uint dark) => W.c.Dark ? Addon.C(dark) : Addon.C(light);

    /// <summary>
    /// Builds a rounded status pill. The corner radius of 999 is larger than any pill's height, so
    /// both ends come out fully round.
    /// </summary>
    public static Control toneChip(string text, string tone)
    {
        // Only "ok", "warn" and "crit" get their own light and dark pair. Any other tone, such as
        // the "plain" that callers pass, falls to the neutral theme ink and plane.
        var (fg, bg) = tone switch
        {
            "ok"   => (dyn(0xFF0B775CU, 0xFF5FD0A8U), dyn(0xFFE3F4ECU, 0xFF16302AU)),
            "warn" => (dyn(0xFF7A5300U, 0xFFF0C66AU), dyn(0xFFFDF1D3U, 0xFF3A2F12U)),
            "crit" => (dyn(0xFFB3261EU, 0xFFFF8A7EU), dyn(0xFFFBE5E3U, 0xFF3A1D1BU)),
            _      => (W.c.ink2, W.c.plane),
        };
        // One line of text at weight 600, left-aligned and centred vertically, so the pill sizes
        // to its text instead of stretching across its cell.
        return new Border { Child = Ui.TV(text, 12.4, 600, fg, 1, TextAlignment.Start),
            Padding = new(9, 3), CornerRadius = new(999), Background = bg,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// Picks the check's status pill. Order matters: a deposit whose document is still a draft is
    /// tested before the plain deposited case, so it gets the warning tone instead of the ok tone.
    /// </summary>
    public static Control checkChip(RentalCheck k)
    {
        // k.doc may be null, and the ?. comparison is then false, so a deposited check with no
        // document falls through to the next line.
        if (k.status == "deposited" && k.doc?.status == "draft") return toneChip(I18n.t("הופקד · טיוטה"), "warn");
        if (k.status == "deposited") return toneChip(I18n.t("הופקד {0}").Replace("{0}", RentalWords.dm(k.statusOn)), "ok");
        if (k.status == "returned") return toneChip(I18n.t("חזר {0}").Replace("{0}", RentalWords.dm(k.statusOn)), "crit");
        // Status "wait", or any status not tested above, shows the plain pending pill.
        return toneChip(I18n.t("ממתין"), "plain");
    }

    /// <summary>
    /// Turns a bank code into a short display name for rows and options, with the code itself as
    /// fallback.
    /// </summary>
    static string bankShort(string code)
    {
        // Leading zeros are dropped to match the ids in LawWords.BANKS, so "012" is looked up as
        // "12". An all-zero code such as "00" trims to empty, and the raw code is looked up
        // instead.
        var k = code.TrimStart('0');
        var name = LawWords.BANKS.FirstOrDefault(b => b.id == (k.Length == 0 ? code : k)).name ?? "";
        // Drops the leading four-character word-and-space prefix from the bank's name, so only the
        // distinctive part remains.
        var s = name.StartsWith("בנק ") ? name[4..] : name;
        // When no bank matched or the name is empty, the code itself is shown.
        return s.Length == 0 ? code : s;
    }

    /// <summary>
    /// Joins the short bank name, the branch and the account with " · " into the one line shown
    /// under the summary and in the check sheet.
    /// </summary>
    static string checkBank(RentalCheck k)
    {
        return string.Join(" · ", bankShort(k.bank), I18n.t("סניף {0}").Replace("{0}", k.branch),
            I18n.t("חשבון {0}").Replace("{0}", k.account));
    }

    /// <summary>
    /// An expression-bodied property, so each read builds a new option list. Each entry pairs the
    /// bank id, as the stored value, with the short name followed by the id in brackets.
    /// </summary>
    static IReadOnlyList<(string code, string label)> bankOpts =>
        LawWords.BANKS.Select(b => (b.id, bankShort(b.id) + " (" + b.id + ")")).ToList();

    /// <summary>
    /// Uses the server's own message when the failure is an ApiException, and a generic try-again
    /// text for any other exception.
    /// </summary>
    static string err(Exception e) => (e as ApiException)?.message ?? I18n.t("לא נשמר. אפשר לנסות שוב.");

    // ---- The page ------------------------------------------------------------------------------

    public static Control pane(AppModel app, Rental x, bool canEdit, bool all, Action showAll,
        Action<RentalCheck> open, Action add)
    {
        // Splits the checks by status. Only "wait" counts as waiting, and every other status
        // (deposited, returned) goes to the closed group, which is listed after the waiting ones.
        var waiting = x.checks.Where(k => k.status == "wait").ToList();
        var closed = x.checks.Where(k => k.status != "wait").ToList();
        // A local helper for one summary figure: a muted label over a large count.
        Control fig(string label, int count, IBrush? ink) => Ui.VS(4, HorizontalAlignment.Left,
            Ui.T(label, 13.4, 400, W.c.inkMuted, 0, TextAlignment.Start),
            Ui.TV(count.ToString(), 24, 600, ink, 0, TextAlignment.Start));

        // The margins make this column the whole page body; each card and the add button are
        // stacked in it.
        var col = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new(44, 36, 44, 42) };
        // With no checks there is no summary and no list, only this explanatory card and, when
        // allowed, the add button below.
        if (x.checks.Count == 0) col.Children.Add(MCard.Make(22, Ui.T("עוד אין צ׳קים בשכירות הזאת. מוסיפים את כולם בבת אחת, ו-Norvirex מזכיר ביום של כל צ׳ק.", 15.4, 400, W.c.inkMuted, 0, TextAlignment.Start)));
        else
        {
            // Three figures: all checks, those deposited, and those waiting. Returned checks are
            // counted only in the first.
            var figAll = fig("צ׳קים", x.checks.Count, W.c.ink1);
            var figDeposited = fig("הופקדו", x.checks.Count(k => k.status == "deposited"), W.c.iconInk);
            var figWaiting = fig("ממתינים", waiting.Count, W.c.ink1);
            Grid.SetColumn(figDeposited, 1); Grid.SetColumn(figWaiting, 2);
            // The bank line under the figures comes from the first waiting check, or from the
            // first check of all when none is waiting. x.checks is known to be non-empty here.
            col.Children.Add(MCard.Make(22,
                new Grid { ColumnDefinitions = new("*,*,*"), Children = { figAll, figDeposited, figWaiting } }.Fill(),
                Ui.TV(checkBank(waiting.FirstOrDefault() ?? x.checks[0]), 13.4, 400, W.c.inkMuted, 0, TextAlignment.Start).With(t => t.Margin = new(0, 6, 0, 0))));
            // Unless the full list was asked for, at most three waiting and two closed checks are
            // shown.
            var waitingShown = all ? waiting : waiting.Take(3).ToList();
            var closedShown = all ? closed : closed.Take(2).ToList();
            // Counts the hidden rows for the "more" button. With eight waiting and four closed
            // checks, three and two are shown, so more is (8 − 3) + (4 − 2) = 7.
            int more = waiting.Count - waitingShown.Count + closed.Count - closedShown.Count;
            var rows = new List<Control>();
            // Only the first shown waiting check is flagged, which adds the "next" tag to its
            // title. Closed checks are never flagged, so with no waiting checks no row carries the
            // tag.
            var list = waitingShown.Select((k, i) => (k, first: i == 0)).Concat(closedShown.Select(k => (k, first: false))).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var (k, first) = list[i];
                // A divider goes between rows, never before the first one.
                if (i > 0) rows.Add(MRowLine.Make());
                var row = new Grid { ColumnDefinitions = new("*,110,140"), MinHeight = 56, Margin = new(14, 0) };
                // The second line is the check's date, plus the document's type and number when
                // the check has a numbered document. Empty parts are filtered out so no stray
                // separator is left.
                var subLine = string.Join(" · ", new[]{ G.heDate(k.date), k.doc is { } dd && dd.number?.Length > 0 ? I18n.t(dd.typeName) + " | " + dd.number : "" }.Where(s => s.Length > 0));
                var copy = Ui.VS(2, HorizontalAlignment.Left,
                    Ui.TV(I18n.t("צ׳ק {0}").Replace("{0}", k.number) + (first ? " · " + I18n.t("הבא") : ""), 14.9, 600, null, 1, TextAlignment.Start),
                    Ui.TV(subLine, 13, 400, W.c.inkMuted, 1, TextAlignment.Start));
                copy.VerticalAlignment = VerticalAlignment.Center;
                // Column 1 of the row holds the amount and column 2 the status pill; the copy
                // stays in the star column.
                var amt = MAmount.Make(Rt.money(k.amount), 14.9, 400).With(a => a.VerticalAlignment = VerticalAlignment.Center);
                var chip = checkChip(k);
                Grid.SetColumn(amt, 1); Grid.SetColumn(chip, 2);
                row.Children.Add(copy); row.Children.Add(amt); row.Children.Add(chip);
                var ck = k;
                // The whole row is the tap target, and it opens this row's check.
                rows.Add(Ui.Button(row, () => open(ck), null, 0, null).Fill());
            }
            // Shown only when rows were hidden. One hidden row gets its own singular wording;
            // otherwise the count goes into the plural text. Tapping it calls showAll.
            if (more > 0) rows.Add(Ui.Button(Ui.TV(more == 1 ? I18n.t("עוד צ׳ק אחד") : I18n.t("עוד {0} צ׳קים").Replace("{0}", more.ToString()),
                14, 600, W.c.seriesInk, 1, TextAlignment.Start).With(tb => tb.Margin = new(14, 8)), showAll, null, 0, null));
            col.Children.Add(MCard.Make(8, rows.ToArray()));
        }
        // Adding checks needs both the edit right and an active rental. An empty rental still gets
        // the button.
        if (canEdit && x.active) col.Children.Add(new MBtn("הוספת צ׳קים", MBtnKind.grey, true, Icons.Plus, false, false, false, add) { HorizontalAlignment = HorizontalAlignment.Left });
        return col;
    }

    // ---- Copy for the tenant -------------------------------------------------------------------
    // A ready note for the tenant, put on the clipboard.

    static void copyText(AppModel app, string text)
    {
        // The clipboard write is async, so it runs inside Job.launch. The toast follows the write.
        Job.launch(async () =>
        {
            // The clipboard comes from the top-level window, which may be missing.
            var cb = WinFiles.top?.Clipboard;
            if (cb != null) await cb.SetTextAsync(text);
            app.toast("נוסח התזכורת הועתק. מדביקים בוואטסאפ או במייל לשוכר.");
        });
    }

    /// <summary>
    /// A short local alias for the shared key-value row that these sheets use.
    /// </summary>
    static Control kv(string k, string v) => Rt.kv(k, v);

    // ---- One check: deposit, return, edit, mark, and the doc a deposit raised -------------------

    /// The buttons that change a check are drawn only with the drafts permission.
    public static Control checkSheet(AppModel app, MRouter router, Rental x, RentalCheck k,
        Action close, Action<Rental> done, Action edit, Action<string> issued)
    {
        // Without this permission the sheet shows only a close button.
        bool canDrafts = app.can("documents.draft");
        // An issued document is what hides the delete button, and the undo button for a deposited
        // check.
        bool issuedDoc = k.doc?.status == "issued";

        // Hidden until an action fails; act below fills it and shows it.
        TextBlock error = Ui.TV("", 13.8, 400, W.c.critical, 0, TextAlignment.Start); error.IsVisible = false;
        // Runs one server action in the background. Any exception is shown in the sheet's error
        // text, so the sheet stays open for another try.
        void act(Func<Task> f) =>
            Job.launch(async () => { try { await f(); } catch (Exception e) { error.Text = err(e); error.IsVisible = true; } });

        var col = new StackPanel { Spacing = 9 };
        // The buttons shown depend on the status. For example, a returned check whose receipt was
        // issued gets deposit and undo, but no return, edit or delete button.
        if (canDrafts)
        {
            // Offered for waiting and returned checks alike, so a returned check can be deposited
            // again.
            if (k.status != "deposited")
                col.Children.Add(new MBtn("הופקד", MBtnKind.blue, false, null, false, false, true,
                    () => act(async () =>
                    {
                        // The server returns the updated rental and the id of any document the
                        // deposit raised, or an empty string.
                        var (r, doc) = await app.api.depositCheck(k.id);
                        // The cached rental list is cleared, then the caller gets the fresh
                        // rental.
                        app.rentals = null; done(r);
                        app.toast("הקבלה מוכנה. בודקים ומפיקים.");
                        // When a document was raised, its screen is opened right away so it can be
                        // checked and issued.
                        if (doc.Length > 0) router.push(MScreen.doc(doc));
                    })));
            // Only a deposit whose document is still a draft gets this button. It closes the sheet
            // before the document screen is pushed.
            if (k.status == "deposited" && k.doc is { } dd && dd.status == "draft")
                col.Children.Add(new MBtn(I18n.t("הפקת {0}").Replace("{0}", I18n.t(dd.typeName)), MBtnKind.blue, false, null, false, false, true,
                    () => { close(); router.push(MScreen.doc(dd.id)); }));
            // For waiting and deposited checks. A non-empty document id from the server goes to
            // the issued callback. Otherwise a reminder naming the tenant, the check's month and
            // its amount is copied for the tenant.
            if (k.status != "returned")
                col.Children.Add(new MBtn("חזר", MBtnKind.grey, false, null, false, false, true,
                    () => act(async () =>
                    {
                        var (r, doc) = await app.api.returnCheck(k.id);
                        app.rentals = null; done(r);
                        app.toast("הצ׳ק סומן שחזר");
                        if (doc.Length > 0) issued(doc);
                        else RtChecks.copyText(app,
                            $"שלום {x.clientName.Trim()}, הצ׳ק של {RentalWords.monthOnly(k.period)} ({Rt.money(k.amount)}) חזר מהבנק. אפשר לסדר תשלום אחר? תודה!");
                    })));
            // Only waiting checks can be edited. The edit callback is handed to the button as is.
            if (k.status == "wait")
                col.Children.Add(new MBtn("עריכה", MBtnKind.grey, false, null, false, false, true, edit));
            // Puts a check back to waiting. Not shown for waiting checks, nor for a deposit whose
            // document was issued.
            if (k.status != "wait" && !(k.status == "deposited" && issuedDoc))
                col.Children.Add(new MBtn("החזרה לממתין", MBtnKind.grey, false, null, false, false, true,
                    () => act(async () =>
                    {
                        var r = await app.api.undoCheck(k.id); done(r); app.rentals = null;
                        app.toast("הצ׳ק חזר לממתין");
                    })));
            // A check whose document was issued cannot be deleted from here.
            if (!issuedDoc)
                col.Children.Add(Ui.Button(Ui.T("מחיקת הצ׳ק", 15.4, 600, W.c.critical, 1, TextAlignment.Start).With(
                    t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new(0, 9); }),
                    () => act(async () => { var r = await app.api.deleteCheck(k.id); done(r); app.rentals = null; app.toast("הצ׳ק נמחק"); }),
                    null, 0, null).Fill());
        }
        else col.Children.Add(new MBtn("סגירה", MBtnKind.ghost, false, null, false, false, true, close));

        // The receipt row is null when the check has no document. Its number is empty while it is
        // a draft, so the draft label is shown instead of a number.
        var body = Ui.VS(0, HorizontalAlignment.Stretch,
            kv("תאריך", G.heDate(k.date)),
            kv("סכום", Rt.money(k.amount)),
            kv("בנק", checkBank(k)),
            Ui.Row(12, Ui.T("מצב", 14.9, 400, W.c.ink2, 0, TextAlignment.Start), Ui.Spring(12), checkChip(k)).With(r => r.MinHeight = 40).Fill(),
            k.doc is { } receipt ? kv("קבלה", I18n.t(receipt.typeName) + (receipt.number.Length == 0 ? " · " + I18n.t("טיוטה") : " | " + receipt.number)) : null,
            error);
        body.Margin = new(0, 14, 0, 0);
        // The sheet is 440 wide, titled with the check number, with the action column as its
        // footer.
        return new MSheet(I18n.t("צ׳ק {0}").Replace("{0}", k.number), close, body, 440, null, col);
    }

    /// A check that came back after its receipt was issued: open the receipt, or copy the note.
    public static Control issuedSheet(AppModel app, MRouter router, Rental x, RentalCheck k, string docId, Action close)
    {
        // Explains that the receipt was already issued and must be cancelled with a credit receipt
        // from the document page.
        var body = Ui.T("הצ׳ק חזר אחרי שהקבלה שלו הופקה. היא כבר לא נספרת לחודש, ומבטלים אותה בקבלה במינוס מדף המסמך.",
            15.4, 400, W.c.ink2, 0, TextAlignment.Start).With(t => t.Margin = new(0, 10, 0, 0));
        // Two ways out: open the receipt by its id, or copy the reminder and close.
        var footer = Ui.VS(9, HorizontalAlignment.Stretch,
            new MBtn("לקבלה", MBtnKind.blue, false, null, false, false, true,
                () => { close(); router.push(MScreen.doc(docId)); }),
            new MBtn("תזכורת לשוכר", MBtnKind.grey, false, null, false, false, true,
                () =>
                {
                    // The same reminder text that the return action copies when the server raised
                    // no document.
                    copyText(app, $"שלום {x.clientName.Trim()}, הצ׳ק של {RentalWords.monthOnly(k.period)} ({Rt.money(k.amount)}) חזר מהבנק. אפשר לסדר תשלום אחר? תודה!");
                    close();
                }));
        return new MSheet(I18n.t("הקבלה כבר הופקה"), close, body, 440, null, footer);
    }

    /// Edits a waiting check: bank, branch, account, number, date and amount.
    public static Control checkEditSheet(AppModel app, RentalCheck k, Action close, Action<Rental> done)
    {
        // The sheet's own copies of the check's fields. The change events below overwrite them,
        // and Save sends them as they stand.
        string bank = k.bank, branch = k.branch, account = k.account, number = k.number;
        // The amount is edited as plain text and sent back as text.
        string amount = Rt.plain(k.amount);
        // A date that does not parse leaves the field empty. Saving then sends an empty string.
        LocalDate? date = LocalDate.parseOrNull(k.date);

        // The select offers every bank from bankOpts, with the check's current code selected.
        var bankSel = new MSelect(I18n.t("בנק") + " *", bank, bankOpts);
        bankSel.changed += v => bank = v;
        var branchField = new MField(I18n.t("סניף") + " *", branch, "", false, true, false, null);
        branchField.changed += v => branch = v;
        var accountField = new MField(I18n.t("חשבון") + " *", account, "", false, true, false, null);
        accountField.changed += v => account = v;
        var numberField = new MField(I18n.t("מספר הצ׳ק") + " *", number, "", false, true, false, null);
        numberField.changed += v => number = v;
        var amountField = new MField(I18n.t("סכום") + " *", amount, "", false, true, true, null);
        amountField.changed += v => amount = v;
        // Declared before it is assigned so that the date callback can refer to dl and redraw the
        // field after a pick.
        Live? dl = null;
        // Each pick stores the new date in the local and redraws only the date field.
        dl = new Live(() => new MDateField(I18n.t("תאריך") + " *", date, null, d => { date = d; dl?.Redraw(); }, null));
        TextBlock error = Ui.TV("", 13.8, 400, W.c.critical, 0, TextAlignment.Start); error.IsVisible = false;

        // Bank and branch share one row, and the number and date share another; the account and
        // amount each take a full row.
        var body = Ui.VS(12, HorizontalAlignment.Stretch,
            two(bankSel, branchField), accountField.Fill(), two(numberField, dl), amountField.Fill(), error)
            .With(c => c.Margin = new(0, 14, 0, 0));
        var footer = Ui.VS(9, HorizontalAlignment.Stretch,
            new MBtn("שמירה", MBtnKind.blue, false, null, false, false, true, () => Job.launch(async () =>
            {
                try
                {
                    // Sends every field, changed or not, with the date as its string or empty.
                    var r = await app.api.updateCheck(k.id, bank, branch, account, number, date?.toString() ?? "", amount);
                    done(r);
                    app.rentals = null;
                    app.toast("הצ׳ק עודכן");
                }
                catch (Exception e) { error.Text = err(e); error.IsVisible = true; }
            })),
            new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, close));
        return new MSheet(I18n.t("צ׳ק {0}").Replace("{0}", k.number), close, body, 440, null, footer);
    }

    /// Adds a run of checks at once. The account comes from the last check, the number moves on
    /// by one, and the first date is a month after the last check. A photo of the checks can
    /// fill the form.
    public static Control checksAddSheet(AppModel app, Rental x, Action close, Action<Rental> done)
    {
        // The latest check, found by comparing date strings ordinally, supplies the defaults. That
        // ordering holds only when the dates are stored in a year-first form whose characters sort
        // in time order.
        var last = x.checks.OrderBy(c => c.date, StringComparer.Ordinal).LastOrDefault();
        string bank = last?.bank ?? "", branch = last?.branch ?? "", account = last?.account ?? "";
        // The next number keeps the width of the last one: "0042" gives "0043" and "0099" gives
        // "0100". PadLeft never cuts, so "999" gives "1000". A number that does not parse as long
        // leaves the field empty.
        string number = last != null && long.TryParse(last.number, out var prev)
            ? (prev + 1).ToString().PadLeft(last.number.Length, '0') : "";
        string today = LocalDate.now().toString();
        // The first date defaults to one month after the latest check. When there is none, or its
        // date does not parse, the branch below is used.
        LocalDate? next = last != null ? LocalDate.parseOrNull(last.date)?.plusMonths(1) : null;
        LocalDate date;
        if (next.HasValue) date = next.Value;
        else
        {
            // Otherwise the last rent month in the list that is waiting, is not a debt and falls
            // due today or later is used. If there is none, today is used.
            var due = x.months.LastOrDefault(m => m.status == "wait" && !m.debt && string.CompareOrdinal(m.due, today) >= 0);
            date = (due != null ? LocalDate.parseOrNull(due.due) : null) ?? LocalDate.now();
        }
        // Twelve checks by default when the lease has no usable end date.
        int months = 12;
        // Counts the months from the first date through the end month, both included, clamped to
        // 1–24. An end one year and two months after the start gives 12 + 2 + 1 = 15. An end month
        // before the start gives 1.
        if (x.endsOn.Length > 0 && !x.pastEnd && LocalDate.parseOrNull(x.endsOn) is { } end)
            months = Math.Min(24, Math.Max(1, (end.year - date.year) * 12 + (end.monthValue - date.monthValue) + 1));
        string count = months.ToString();
        // The amount comes from the latest check, then from the monthly amount when it is
        // positive, then from the rent.
        string amount = Rt.plain(last?.amount ?? (x.monthAmount > 0 ? x.monthAmount : x.rent));

        // The add button is a Live block so that its label can follow the count field without
        // rebuilding the form.
        Live? go = null;
        TextBlock note = Ui.TV("", 13, 400, W.c.inkMuted, 0, TextAlignment.Start); note.IsVisible = false;
        TextBlock error = Ui.TV("", 13.8, 400, W.c.critical, 0, TextAlignment.Start); error.IsVisible = false;
        Live? form = null;
        // The whole form is rebuilt from the locals on each Redraw, which is how values read from
        // a photo appear in the fields.
        form = new Live(() =>
        {
            var bankSel = new MSelect(I18n.t("בנק") + " *", bank, bankOpts);
            bankSel.changed += v => bank = v;
            var branchField = new MField(I18n.t("סניף") + " *", branch, "", false, true, false, null);
            branchField.changed += v => branch = v;
            var accountField = new MField(I18n.t("חשבון") + " *", account, "", false, true, false, null);
            accountField.changed += v => account = v;
            var numberField = new MField(I18n.t("מספר הצ׳ק הראשון") + " *", number, "", false, true, false, null);
            numberField.changed += v => number = v;
            // A date pick redraws the whole form so that the field shows the new value.
            var dateField = new MDateField(I18n.t("תאריך הצ׳ק הראשון") + " *", date, null, d => { date = d; form?.Redraw(); }, null);
            var countField = new MField(I18n.t("כמה צ׳קים") + " *", count, "", false, true, false, null);
            // A count change redraws only the add button, whose label states the count.
            countField.changed += v => { count = v; go?.Redraw(); };
            var amountField = new MField(I18n.t("סכום כל צ׳ק") + " *", amount, "", false, true, true, null);
            amountField.changed += v => amount = v;
            return Ui.VS(12, HorizontalAlignment.Stretch,
                two(bankSel, branchField), accountField.Fill(), two(numberField, dateField), two(countField, amountField)).Fill();
        });

        // A picked photo or file is sent to the server's check reader while a progress note is
        // shown.
        var source = squares("צילום הצ׳קים", (data, name) => Job.launch(async () =>
        {
            note.Text = I18n.t("קוראים את הצ׳קים…"); note.IsVisible = true;
            try
            {
                var got = await app.api.readChecks(data, name);
                // Only fields the reader returned non-empty overwrite the form. Whatever the user
                // already typed stays for the rest.
                if (got.text("bank").Length > 0)
                {
                    // Leading zeros are stripped as in bankShort, so the code matches the select's
                    // options. An all-zero code is kept as read.
                    var code = got.text("bank").TrimStart('0');
                    bank = code.Length > 0 ? code : got.text("bank");
                }
                if (got.text("branch").Length > 0) branch = got.text("branch");
                if (got.text("account").Length > 0) account = got.text("account");
                if (got.text("number").Length > 0) number = got.text("number");
                if (LocalDate.parseOrNull(got.text("date")) is { } day) date = day;
                if (got.money("amount") > 0) amount = Rt.plain(got.money("amount"));
                // A count is taken only when above one, so a single photographed check leaves the
                // lease-based count alone.
                if (got.@int("count") is int many && many > 1) { count = many.ToString(); go?.Redraw(); }
                note.Text = I18n.t("מולאו הפרטים מהצילום. בודקים לפני ההוספה.");
                // The form is redrawn only after all locals are set, so the fields show the read
                // values together.
                form?.Redraw();
            }
            catch (Exception e)
            {
                // A read failure shows in the note, not in the error text, and the form stays as
                // it was.
                note.Text = (e as ApiException)?.message ?? I18n.t("לא הצלחנו לקרוא את הצ׳קים. אפשר למלא ביד.");
            }
        }));

        // Parses the count each time it is drawn. Text that is not a number shows as one check,
        // and so does zero or less.
        go = new Live(() =>
        {
            // For example, "0", "-3" and "abc" all give 1.
            int n = Math.Max(1, int.TryParse(count, out var cnt) ? cnt : 1);
            return new MBtn(n == 1 ? I18n.t("הוספת צ׳ק אחד") : I18n.t("הוספת {0} צ׳קים").Replace("{0}", n.ToString()),
                MBtnKind.blue, false, null, false, false, true, () => Job.launch(async () =>
                {
                    try
                    {
                        // The count is parsed again at click time with the same rule, so the
                        // server gets at least 1.
                        var r = await app.api.addChecks(x.id, bank, branch, account, number, date.toString(),
                            Math.Max(1, int.TryParse(count, out var parsed) ? parsed : 1), amount);
                        done(r);
                        app.rentals = null;
                        app.toast("הצ׳קים נוספו");
                    }
                    catch (Exception e) { error.Text = err(e); error.IsVisible = true; }
                }));
        });

        var body = Ui.VS(12, HorizontalAlignment.Stretch, source, note, form, error)
            .With(c => c.Margin = new(0, 14, 0, 0));
        var footer = Ui.VS(9, HorizontalAlignment.Stretch, go,
            new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, close));
        return new MSheet(I18n.t("הוספת צ׳קים"), close, body, 440, null, footer);
    }

    // ---- Extra charges -------------------------------------------------------------------------

    // The extra charges of a rent month, one row each: name, amount and status.
    public static Control? chargeRows(Rental x, RentalMonth m, Action<RentalCharge> open)
    {
        // No charges this month gives null, so the caller adds no block.
        if (m.charges.Count == 0) return null;
        var rows = new StackPanel { Margin = new(0, 0, 0, 8) };
        foreach (var g in m.charges)
        {
            var row = new Grid { ColumnDefinitions = new("*,110,150"), Margin = new(46, 0), MinHeight = 36 };
            var name = Ui.TV("+ " + g.name, 13.4, 400, W.c.ink2, 1, TextAlignment.Start).With(t => t.VerticalAlignment = VerticalAlignment.Center);
            var amt = MAmount.Make(Rt.money(g.amount), 14.9, 400).With(t => t.VerticalAlignment = VerticalAlignment.Center);
            // Checked in order: fully paid, then a draft document, then partly paid, then open.
            // With amount 300 and paid 100 the pill shows the 200 still missing. A paid charge
            // shows as paid even if its document is a draft.
            var status = g.paid >= g.amount ? toneChip(I18n.t("שולם"), "ok")
                : g.doc?.status == "draft" ? toneChip(I18n.t("בטיוטה"), "plain")
                : g.paid > 0 ? toneChip(I18n.t("חסרים {0}").Replace("{0}", Rt.money(g.amount - g.paid)), "warn")
                : toneChip(I18n.t("פתוח"), "plain");
            Grid.SetColumn(amt, 1); Grid.SetColumn(status, 2);
            row.Children.Add(name); row.Children.Add(amt); row.Children.Add(status);
            var id = g.id;
            rows.Children.Add(Ui.Button(row, () =>
            {
                // The charge passed on is looked up by id in the rental's own charge list. If it
                // is not found there, the tap does nothing.
                var it = x.charges.FirstOrDefault(z => z.id == id);
                if (it != null) open(it);
            }, null, 0, null).Fill());
        }
        return rows;
    }

    /// <summary>
    /// A row of single-choice pills that wraps. A tap reports the value; the caller stores it and
    /// redraws.
    /// </summary>
    static Control chips(IEnumerable<(string value, string label)> list, string cur, Action<string> pick)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var (value, label) in list)
        {
            // The selected pill gets white text, a coloured fill and a heavier weight.
            bool sel = value == cur;
            var key = value;
            IBrush ink = sel ? Brushes.White : W.c.ink2;
            // The radius of 999 gives pill ends. The right and bottom margins space pills that
            // wrap.
            IBrush bg = sel ? Addon.C(0xFF0B775CU) : W.c.plane;
            var b = Ui.Button(Ui.TV(label, 13, sel ? 600 : 400, ink, 1, TextAlignment.Start).With(t => t.Margin = new(12, 6)),
                () => pick(key), null, 999, bg);
            b.Margin = new(0, 0, 8, 8);
            wrap.Children.Add(b);
        }
        return wrap;
    }

    // A plain new charge: the form the ledger offers between the rent months. A scanned bill can
    // fill it.
    public static Control chargeAddSheet(AppModel app, MRouter router, Rental x, Action close,
        Action<Rental, string> done)
    {
        // The month the charge would ride with: the rental's next month, or the current month when
        // there is none.
        var nm = x.nextMonth.Length > 0 ? x.nextMonth : YearMonth.now().toString();
        // Defaults are a water charge with no amount, a tenant share of 100 percent, and "next",
        // meaning added with the next rent.
        string kind = "water", title = "", amount = "", period = "", share = "100", how = "next";
        bool monthly = false;
        (byte[] data, string name)? file = null;
        TextBlock note = Ui.TV("", 13, 400, W.c.inkMuted, 0, TextAlignment.Start); note.IsVisible = false;
        TextBlock error = Ui.TV("", 13.8, 400, W.c.critical, 0, TextAlignment.Start); error.IsVisible = false;
        // Declared before assignment so that the form's own callbacks and scan can redraw it.
        Live? form = null;

        // Keeps the picked file for upload with the charge, then asks the server's bill reader to
        // fill the form.
        void scan(byte[] data, string name) => Job.launch(async () =>
        {
            // The file is stored, and the form redrawn, before the read starts, so the file row
            // replaces the tiles at once.
            file = (data, name);
            note.Text = I18n.t("קוראים את החשבון…"); note.IsVisible = true; form?.Redraw();
            try
            {
                var got = await app.api.readBill(data, name);
                if (got.text("kind").Length > 0)
                {
                    // A kind read from the bill replaces the chip choice. Only "other" takes the
                    // supplier as the title, cut to 60 characters.
                    kind = got.text("kind");
                    if (kind == "other")
                    {
                        var supplier = got.text("supplier");
                        title = supplier != null && supplier.Length > 60 ? supplier[..60] : got.text("supplier");
                    }
                }
                // Only a positive amount and a non-empty period overwrite what is in the form.
                if (got.money("amount") > 0) amount = Rt.plain(got.money("amount"));
                if (got.text("periodText").Length > 0) period = got.text("periodText");
                note.Text = I18n.t("מולאו הפרטים מהחשבון. בודקים לפני ההוספה.");
            }
            catch (Exception e)
            {
                note.Text = (e as ApiException)?.message ?? I18n.t("לא הצלחנו לקרוא את החשבון. אפשר למלא ביד.");
            }
            // Runs after both success and failure, so the form and the note are current either
            // way.
            form?.Redraw();
        });

        // Rebuilt on each Redraw from the locals. The note and error blocks are created once and
        // moved into each new column.
        form = new Live(() =>
        {
            var col = Ui.VS(12, HorizontalAlignment.Stretch,
                chips(BILL_KINDS.Select(b => (b.key, I18n.t(b.label))), kind, k => { kind = k; form?.Redraw(); }));
            // The title field exists only for "other"; for the fixed kinds the kind itself names
            // the charge.
            if (kind == "other")
            {
                var what = new MField(I18n.t("על מה החיוב") + " *", title, "", false, false, false, null);
                what.changed += s => title = s;
                col.Children.Add(what.Fill());
            }
            // With a file kept, its name and a remove button are shown in place of the pickers.
            if (file is { } picked)
            {
                // Removing the file clears it, hides the note and redraws, which brings back the
                // photo and file tiles.
                var row = Ui.Row(8, Ui.Icon(Icons.BxDoc, 17, Addon.C(0xFF7C5CD6U)),
                    Ui.TV(picked.name, 15.4, 400, W.c.ink1, 1, TextAlignment.Start),
                    Ui.Spring(8),
                    Ui.Button(Ui.Icon(Icons.Close, 14, W.c.inkMuted).With(i => i.Margin = new(6)),
                        () => { file = null; note.IsVisible = false; form?.Redraw(); }, null, 0, null));
                col.Children.Add(new Border { Child = row, Padding = new(12, 8), CornerRadius = new(10), Background = W.c.plane }.Fill());
            }
            else col.Children.Add(squares("צילום החשבון", scan));
            (note.Parent as Panel)?.Children.Remove(note);
            (error.Parent as Panel)?.Children.Remove(error);
            // The note and error blocks are first taken out of the column they sat in on the last
            // draw, since an Avalonia control can have only one parent.
            col.Children.Add(note);
            var amountField = new MField(I18n.t("סכום") + " *", amount, "", false, true, true, null);
            amountField.changed += s => amount = s;
            var periodField = new MField(I18n.t("תקופה"), period, "למשל: ספטמבר-אוקטובר 2026", false, false, false, null);
            periodField.changed += s => period = s;
            col.Children.Add(two(amountField, periodField));
            // Options are the SHARES strings, shown with a percent sign and sent as strings.
            var shareSel = new MSelect(I18n.t("חלק השוכר"), share, SHARES.Select(s => (s, s + "%")).ToList());
            shareSel.changed += s => share = s;
            col.Children.Add(shareSel.Fill());
            // Choosing a separate document now turns the monthly switch off.
            col.Children.Add(chips(
                [("next", I18n.t("עם שכר הדירה של {0}").Replace("{0}", I18n.t(RentalWords.monthOnly(nm)))), ("now", I18n.t("מסמך נפרד עכשיו"))],
                how, k => { how = k; if (k == "now") monthly = false; form?.Redraw(); }));
            // Turning monthly on forces "next". A repeating charge always rides with the rent,
            // never as its own document.
            var sw = new MSwitch(monthly) { VerticalAlignment = VerticalAlignment.Center };
            // Both controls redraw the form, so the chips and the switch always show the rule
            // together.
            sw.changed += on => { monthly = on; if (on) how = "next"; form?.Redraw(); };
            col.Children.Add(Ui.Row(12,
                Ui.VS(2, HorizontalAlignment.Left,
                    Ui.T("כל חודש", 15.4, 600, W.c.ink1, 0, TextAlignment.Start),
                    Ui.T("לסכום קבוע כמו ועד בית: השורה נוספת כל חודש עד שמפסיקים.", 13, 400, W.c.inkMuted, 0, TextAlignment.Start)),
                Ui.Spring(12), sw).Fill());
            // Added last, below the monthly switch, so a failure shows at the bottom of the form.
            col.Children.Add(error);
            return col.Fill();
        });

        // The button sits outside the Live form and reads the locals at click time.
        var addBtn = new MBtn("הוספה", MBtnKind.blue, false, null, false, false, true, () => Job.launch(async () =>
        {
            try
            {
                // The month is sent only for "next", and the file bytes only when one was kept.
                // The server also returns the id of any document raised, which is passed to done.
                var (r, doc) = await app.api.addCharge(x.id, kind, title, amount, share, period, how, monthly,
                    how == "next" ? nm : "", file?.data, file?.name ?? "");
                app.rentals = null;
                app.toast("החיוב נוסף");
                done(r, doc);
            }
            catch (Exception e) { error.Text = err(e); error.IsVisible = true; }
        }));
        return new MSheet(I18n.t("חיוב נוסף ל{0}").Replace("{0}", x.clientName), close,
            form.With(c => c.Margin = new(0, 14, 0, 0)), 480, null,
            Ui.VS(9, HorizontalAlignment.Stretch, addBtn, new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, close)));
    }

    // One charge: its amount, share, period, document and bill file; stop a monthly charge or
    // delete it.
    public static Control chargeSheet(AppModel app, MRouter router, RentalCharge g, Action close,
        Action<Rental> done)
    {
        // As in the check sheet, changing buttons need this permission; without it only close is
        // offered.
        bool canDrafts = app.can("documents.draft");
        TextBlock error = Ui.TV("", 13.8, 400, W.c.critical, 0, TextAlignment.Start); error.IsVisible = false;
        void act(Func<Task> f) =>
            Job.launch(async () => { try { await f(); } catch (Exception e) { error.Text = err(e); error.IsVisible = true; } });

        // Tested in order: a separate document, then a stopped monthly charge with its last month,
        // then a running monthly charge with its first month, then a one-time charge with its rent
        // month.
        var whenText = g.how == "now" ? I18n.t("מסמך נפרד")
            : g.monthly && g.stoppedOn.Length > 0 ? I18n.t("כל חודש, עד {0}").Replace("{0}", RentalWords.monthName(g.stoppedOn))
            : g.monthly ? I18n.t("כל חודש, מ{0}").Replace("{0}", RentalWords.monthName(g.month))
            : I18n.t("עם שכר הדירה של {0}").Replace("{0}", RentalWords.monthName(g.month));
        // The share row appears only for a share below 100, with the percent and the tenant's due
        // amount. The period row appears only when set.
        var body = Ui.VS(0, HorizontalAlignment.Stretch,
            kv("סכום החשבון", Rt.money(g.amount)),
            g.share < 100 ? kv("חלק השוכר", Rt.plain(g.share) + "% · " + Rt.money(g.due)) : null,
            g.periodText.Length > 0 ? kv("תקופה", g.periodText) : null,
            kv("", whenText),
            g.doc is { } d
                ? Ui.Button(kv("מסמך", I18n.t(d.typeName) + (d.number.Length == 0 ? " · " + I18n.t("טיוטה") : " | " + d.number)),
                    () => { close(); router.push(MScreen.doc(d.id)); }, null, 0, null).Fill()
                : null,
            g.fileName.Length > 0
                ? Ui.Button(kv("החשבון", g.fileName), () => Job.launch(async () =>
                {
                    try
                    {
                        // Fetches the stored bill by the charge id. A null result means the server
                        // has no file, and a toast says so.
                        var bytes = await app.api.chargeFile(g.id);
                        // Saved under the charge's original file name.
                        if (bytes != null) { await WinFiles.save(bytes, g.fileName); return; }
                        app.toast("הקובץ לא נמצא");
                    }
                    catch (Exception e) { app.toast(err(e)); }
                }), null, 0, null).Fill()
                : null,
            error);
        body.Margin = new(0, 14, 0, 0);

        var footer = new StackPanel { Spacing = 9 };
        // Stopping is offered only for a monthly charge that has not been stopped yet.
        if (canDrafts && g.monthly && g.stoppedOn.Length == 0)
            footer.Children.Add(new MBtn("הפסקה", MBtnKind.grey, false, null, false, false, true,
                () => act(async () => { var r = await app.api.stopCharge(g.id); done(r); app.rentals = null; app.toast("החיוב הופסק"); close(); })));
        // Both changing actions close the sheet after success; on failure it stays open with the
        // error.
        if (canDrafts)
            footer.Children.Add(Ui.Button(Ui.T("מחיקת החיוב", 15.4, 600, W.c.critical, 1, TextAlignment.Start).With(
                t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new(0, 9); }),
                () => act(async () => { var r = await app.api.deleteCharge(g.id); done(r); app.rentals = null; app.toast("החיוב נמחק"); close(); }),
                null, 0, null).Fill());
        else footer.Children.Add(new MBtn("סגירה", MBtnKind.ghost, false, null, false, false, true, close));
        // The title is the charge's name passed through I18n.t.
        return new MSheet(I18n.t(g.name), close, body, 440, null, footer);
    }

    /// <summary>
    /// The key is what the form stores and sends; the label is passed through I18n.t when the chips
    /// are drawn.
    /// </summary>
    static readonly (string key, string label)[] BILL_KINDS =
    {
        ("arnona", "ארנונה"), ("water", "מים"), ("electricity", "חשמל"), ("gas", "גז"), ("vaad", "ועד בית"), ("other", "אחר"),
    };

    /// <summary>
    /// The tenant-share choices in percent, as strings, so they display and are sent as written.
    /// </summary>
    static readonly string[] SHARES = { "100", "75", "66.67", "50", "33.33", "25", "20", "10" };

    /// A tap target with the small icon and a label under it.
    static Control tile(string label, IconDef icon, uint tint, bool images, Action<byte[], string> onFile)
    {
        // A coloured square holding a white icon, with a label below.
        var col = Ui.VS(8, HorizontalAlignment.Center,
            new Border { Width = 42, Height = 42, CornerRadius = new(12), Background = Addon.C(tint),
                Child = Ui.Icon(icon, 24, Brushes.White).With(i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; }) },
            Ui.T(label, 14, 600, W.c.ink1, 1, TextAlignment.Start));
        // Opens the file picker in the background, and calls onFile only when a file was actually
        // chosen.
        return Ui.Button(col.With(v => v.VerticalAlignment = VerticalAlignment.Center),
            () => Job.launch(async () => { var f = await pickFile(images); if (f != null) onFile(f.Value.Item1, f.Value.Item2); }),
            null, 12, dyn(0xFFF2F3F5U, 0xFF2A2A2AU)).With(b => b.MinHeight = 92);
    }

    /// <summary>
    /// Returns the chosen file's bytes and name, or null when nothing was picked or the file is too
    /// large.
    /// </summary>
    static async Task<(byte[] Item1, string Item2)?> pickFile(bool images)
    {
        // Images-only allows JPEG and PNG; otherwise PDF is allowed too. Only one path is asked
        // for.
        var paths = await WinImport.pick(images
            ? new[] { "*.jpg", "*.jpeg", "*.png" }
            : new[] { "*.pdf", "*.jpg", "*.jpeg", "*.png" }, false);
        // A cancelled picker gives an empty list.
        if (paths.Count == 0) return null;
        // Only the first path is read.
        var data = await File.ReadAllBytesAsync(paths[0]);
        // The file is read in full first, then refused above 20 MB, which is 20 × 1024 × 1024 =
        // 20,971,520 bytes.
        if (data.Length > 20 * 1024 * 1024) { AppModel.instance.toast("הקובץ גדול מ-20MB"); return null; }
        return (data, Path.GetFileName(paths[0]));
    }

    /// The two tiles side by side: a photo and a file. Picking one hands its bytes and name back.
    static Control squares(string camLabel, Action<byte[], string> onFile)
    {
        // Two equal columns, with the photo on the left and the file on the right.
        var grid = new Grid { ColumnDefinitions = new("*,*") };
        // The photo tile accepts images only.
        var cam = tile(camLabel, Icons.Camera, 0xFF2F78D6U, true, onFile);
        // The file tile also accepts PDF.
        var bx = tile("קובץ", Icons.BxDoc, 0xFF12A37FU, false, onFile);
        cam.Margin = new(0, 0, 5, 0);
        bx.Margin = new(5, 0, 0, 0);
        Grid.SetColumn(bx, 1);
        grid.Children.Add(cam); grid.Children.Add(bx);
        return grid.Fill();
    }

    /// <summary>
    /// Puts two controls side by side in equal columns.
    /// </summary>
    static Grid two(Control a, Control b)
    {
        var row = new Grid { ColumnDefinitions = new("*,*") };
        // Overwrites each control's margin to leave a 12-unit gap between the columns.
        a.Margin = new(0, 0, 6, 0);
        // The right control sits at the bottom, so two fields of different heights line up on
        // their input edge.
        b.Margin = new(6, 0, 0, 0); b.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(b, 1);
        row.Children.Add(a); row.Children.Add(b);
        return row.Fill();
    }
}
