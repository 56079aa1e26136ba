namespace Norvirex;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>The alerts panel opened from the top-bar alerts button. It gathers the app's alerts in one place:
/// document delivery and client decisions, documents suggested for clients, received forms that need
/// completing, the tax authority connection running out, rental and case alerts, and notices. One list:
/// a row that is still unopened sits on a tinted background until it is opened or marked as read.</summary>
public sealed class MAlerts : Panel {
    private readonly AppModel app = AppModel.instance;
    private readonly MRouter router = MRouter.shared;
    private readonly DocsModel m = new DocsModel(AppModel.instance);
    private readonly Action onClose;
    private TopLevel? top;
    private readonly Live live;
    /// <summary>
    /// While true, the document list and the tax authority and mailbox alerts all read as empty, so
    /// those rows drop out of both the body and its key.
    /// </summary>
    private static bool emptyForCheck;

    /// <summary>
    /// Maps each character outside ASCII letters, digits, '-', '.' and '_' to '_', caps the result
    /// at 80 characters and turns empty or null into "_". For example, "A/7 x" becomes "A_7_x". Ids
    /// that differ only in mapped characters give the same key.
    /// </summary>
    private static string alertKeySafe(string s) {
        string k = new string((s ?? "").Select(c => c < 128 && (char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_') ? c : '_').ToArray());
        if (k.Length > 80) k = k[..80];
        return k.Length == 0 ? "_" : k;
    }

    public MAlerts(Action onClose) {
        this.onClose = onClose;
        var scrim = new Border { Background = W.c.scrim };
        scrim.OnClick(onClose);
        Children.Add(scrim);
        // The body and its key are handed over as functions. Anything the body shows has to feed
        // the key as well, or a change to it will not reach the screen.
        live = new Live(panel, key, m, app);
        Children.Add(live);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        top = TopLevel.GetTopLevel(this);
        // The handler goes on the top level so Escape works wherever focus is. The detach step
        // takes it off again.
        top?.AddHandler(InputElement.KeyDownEvent, escape);
        // The row buttons sit in the shared bar's place, which is this panel's own corner: sheltering the
        // bar keeps a click on a button from dropping past into the rows underneath.
        RowActsBar.shared.hide();
        m.load();
        app.loadAlertsOpened();
        app.loadItaAlert();
        app.loadMailAlert();
        app.loadRentals();
        app.loadCases();
        // Every tab's numbers are worth a freshen here, opened or closed: the badges count toward this
        // panel too, without waiting for the tab to be visited.
        var n = new Nav();
        app.alertsTab(true, n);
        app.alertsTab(false, n);
        // This comes after every load and both tab refreshes, so whatever the touch wakes reads
        // the fresh state.
        MRouter.shared.touch();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnDetachedFromVisualTree(e);
        top?.RemoveHandler(InputElement.KeyDownEvent, escape);
        top = null;
        RowActsBar.shared.hide();
    }

    /// <summary>One way out: Escape closes the panel.</summary>
    private void escape(object? sender, KeyEventArgs e) {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        onClose();
    }

    private static BoxShadows shadows => new BoxShadows(new BoxShadow {
        OffsetY = 2, Blur = 6, Color = Color.FromArgb(0x47, 0, 0, 0)
    }, new[] { new BoxShadow { OffsetY = 6, Blur = 24, Color = Color.FromArgb(0x33, 0, 0, 0) } });

    /// <summary>Casts two layered shadows under a control.</summary>
    private static Control castShadows(Control c) => SwiftShadow.both(c, (0.28, 3, 2), (0.20, 12, 6));

    /// <summary>Nil while the panel's alert content is suppressed (<see cref="emptyForCheck"/>).</summary>
    private Consent? itaAlert => emptyForCheck ? null : app.itaAlert;
    private Mailbox? mailAlert => emptyForCheck ? null : app.mailAlert;
    /// <summary>The alert rows themselves: what the app's state says right now, in one list. The panel body and
    /// its cache key read from the same values, so the two cannot fall out of step.</summary>
    private Rows rows() {
        // A document list that is not loaded yet counts as empty rather than failing.
        var docs = emptyForCheck ? VList<Doc>.Empty : m.docs ?? VList<Doc>.Empty;
        var ship = G.shipAlerts(docs, null);
        var suggested = docs.Where(d => d.isDraft && d.suggested).ToList();
        var lit = new List<(string key, string? at)>();
        // Notices come first. They join this panel and the newest-unread dot just like the delivery rows do,
        // tinted until the alert is opened.
        foreach (var n in app.norvirexNotices) lit.Add(("sn:" + n.id, StringExt.isBlank(n.at) ? null : n.at));
        // This key format must match the one the row builds in the body, or opening a row would
        // not clear it here.
        foreach (var s in ship) lit.Add(("ship:" + alertKeySafe(s.doc.id) + ":" + alertKeySafe(s.kind), s.at));
        // This must match the key the suggested-document row opens with.
        foreach (var d in suggested) lit.Add(("doc:" + alertKeySafe(d.id), StringExt.isBlank(d.suggestedAt) ? null : d.suggestedAt));
        // Only the unopened alerts stay in the list. "Mark all as read" acts on exactly these, and
        // the key joins them.
        var shown = lit.Where(k => app.alertUnopened(k.key, k.at)).ToList();
        return new Rows(ship, suggested, shown);
    }

    /// <summary>Every thing the rows are made of, joined into one string: the panel's body reads from the same
    /// values, so one equal key is one equal panel.</summary>
    private object? key() {
        var r = rows();
        // Absent alerts stand in as "-". The unopened flag for the tax authority row is part of
        // the key, so opening that row alone still changes the key.
        var keys = new List<string> { itaAlert?.expiresAt ?? "-", mailAlert is { } mb ? $"{mb.waiting}:{mb.waitingUnseen}" : "-", app.alertUnopened("ita", null) ? "i1" : "i0" };
        // Notices join the key too: a fresh one changes it.
        foreach (var n in app.norvirexNotices) keys.Add("sn:" + n.id);
        // Each field the row prints is here, so a rename, a renumber or a new decision changes the
        // key.
        foreach (var s in r.ship) keys.Add($"{s.doc.id}:{s.kind}:{s.at}:{s.decision}:{s.doc.shownNumber}:{s.doc.clientName}");
        foreach (var d in r.suggested) keys.Add($"{d.id}:{d.suggestedAt}:{d.total}:{d.typeName}:{d.clientName}");
        foreach (var a in app.rentalsOn ? app.rentals?.alerts ?? [] : []) keys.Add($"rt:{a.key}:{a.days}");
        foreach (var a in app.lawyersOn ? app.cases?.alerts ?? [] : []) keys.Add($"lw:{a.key}:{a.days}:{a.amount}");
        // Opening any one alert drops it from this list, which changes the key even when nothing
        // else did.
        keys.Add(string.Join(",", r.lit.Select(x => x.key)));
        return string.Join("|", keys);
    }

    private Control panel() {
        var rr = rows();
        var (ship, suggested) = (rr.ship, rr.suggested);

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(22, 18, 22, 14) };
        head.Children.Add(Ui.T("התראות", 19.8, 700));
        // Marks every lit row as read at once.
        var markText = Ui.T("סימון הכול כנקרא", 14.3, 500, tone: W.c.seriesInk);
        var mark = new Border { Child = markText, Padding = new Thickness(0, 6), Background = Brushes.Transparent, Cursor = Ui.Hand, VerticalAlignment = VerticalAlignment.Center };
        mark.PointerEntered += (_, _) => markText.TextDecorations = TextDecorations.Underline;
        mark.PointerExited += (_, _) => markText.TextDecorations = null;
        // The list is taken when the body is built, so "mark all" marks the rows that were lit in
        // the body being shown.
        var lit = rr.lit;
        mark.OnClick(() => app.openAlerts(lit, true));
        Grid.SetColumn(mark, 2);
        head.Children.Add(mark);
        var close = new Border {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = Brushes.Transparent,
            Cursor = Ui.Hand, Margin = new Thickness(77, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new IconView(Icons.Close, 20, W.c.ink2) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        close.PointerEntered += (_, _) => close.Background = W.c.wash;
        close.PointerExited += (_, _) => close.Background = Brushes.Transparent;
        close.OnClick(onClose);
        Grid.SetColumn(close, 3);
        head.Children.Add(close);

        var col = new StackPanel();
        // Notices lead the list.
        foreach (var n in app.norvirexNotices) col.Children.Add(MCustomer.NoticeRow(n));
        if (itaAlert is { } ci) col.Children.Add(row(app.alertUnopened("ita", null), Icons.Lock, W.c.warning,
            "החיבור לרשות המיסים יפוג בקרוב", G.heDate(ci.expiresAt), () => { router.go(MScreen.settings); onClose(); }));
        // The mailbox row is tinted by its own unseen flag, not by the opened-alert store.
        if (mailAlert is { } mb)
            col.Children.Add(row(mb.waitingUnseen, Icons.Share, W.c.seriesInk,
                G.mailTitle(0, mb.waiting), I18n.t(mb.waiting == 1 ? "אחת מחכה להשלמה" : $"{mb.waiting} מחכות להשלמה"),
                () => { router.go(MScreen.received); onClose(); }));
        foreach (var s in ship) {
            var lost = s.kind == "decided" && s.decision == "declined";
            // Any kind other than opened, decided or bounced gets the delivered-but-unopened
            // message. Among those, only "stale" gets the warning tone.
            var msg = s.kind == "opened" ? "המסמך נפתח" : s.kind == "decided" ? (lost ? "ההצעה נדחתה" : "ההצעה אושרה") : s.kind == "bounced" ? "המייל חזר" : "נמסר ועוד לא נפתח";
            var key = "ship:" + alertKeySafe(s.doc.id) + ":" + alertKeySafe(s.kind);
            var at = s.at; var id = s.doc.id;
            col.Children.Add(row(app.alertUnopened(key, s.at), s.kind == "bounced" ? Icons.MailBack : s.kind == "decided" ? (lost ? Icons.QuoteNo : Icons.QuoteYes) : Icons.Opened,
                s.kind == "bounced" || lost ? W.c.critical : s.kind == "stale" ? W.c.warning : W.c.good,
                $"{I18n.t(s.doc.typeName)} | {s.doc.shownNumber} · {s.doc.clientName}", I18n.t(msg),
                () => { app.openAlerts([(key, at)], false); router.push(MScreen.doc(id)); onClose(); }));
        }
        // Lawyers: the count of cases with fees or costs not yet charged, and each case whose payment is late.
        foreach (var a in app.lawyersOn ? app.cases?.alerts ?? [] : []) {
            var caseId = a.caseId;
            // Case and rental rows always pass false, so they are never tinted and never join
            // "mark all".
            if (a.kind == "month") col.Children.Add(row(false, Icons.Clock, W.c.warning,
                I18n.t("{0} תיקים עם שכר טרחה או אגרות שעוד לא חויבו").Replace("{0}", a.count.ToString()),
                I18n.t("{0} לחיוב · {1} אגרות").Replace("{0}", G.money0(a.amount)).Replace("{1}", G.money0(a.costs)),
                () => { router.push(MScreen.cases); onClose(); }));
            else col.Children.Add(row(false, Icons.Clock, W.c.critical,
                (a.days == 1 ? I18n.t("{0} באיחור יום אחד") : I18n.t("{0} באיחור {1} ימים")).Replace("{0}", a.clientName).Replace("{1}", a.days.ToString()),
                $"{a.caseName} · {I18n.t("שכר טרחה")} · {G.money(a.amount)}",
                () => { MCaseStore.shared.one = null; router.push(MScreen.lcase(caseId)); onClose(); }));
        }
        // Tenants: cheques due to be deposited and the last cheque left come first, then late rent and
        // leases ending or ended.
        foreach (var a in app.rentalsOn ? app.rentals?.alerts.Where(a => a.kind is "check" or "checks_last") ?? [] : []) {
            var check = a.kind == "check";
            var rid = a.rentalId;
            // Empty parts are dropped, so a cheque with no period shows no trailing separator.
            var info = check ? string.Join(" · ", new[] { I18n.t("צ׳ק {0}").Replace("{0}", a.number), G.money(a.amount), a.period.Length > 0 ? I18n.t(RentalWords.monthOnly(a.period)) : "" }.Where(t => t.Length > 0)) : I18n.t("מבקשים את הצ׳קים הבאים");
            col.Children.Add(row(false, check ? Icons.Clock : Icons.Bell, check ? W.c.seriesInk : W.c.warning,
                (check ? I18n.t("צ׳ק להפקדה מ{0}") : I18n.t("נשאר צ׳ק אחד מ{0}")).Replace("{0}", a.clientName),
                string.Join(" · ", new[] { a.address, info }.Where(t => t.Length > 0)),
                () => { MTenants.openRentalCard(router, app.rentals?.rentals, rid, "checks"); onClose(); }));
        }
        foreach (var a in app.rentalsOn ? app.rentals?.alerts.Where(a => a.kind is not ("check" or "checks_last")) ?? [] : []) {
            var late = a.kind == "late";
            var ended = a.kind == "ended";
            // One day and zero days get their own wording. Any other count is written out.
            var act = late ? (a.days == 1 ? I18n.t("{0} באיחור יום אחד") : I18n.t("{0} באיחור {1} ימים")).Replace("{0}", a.clientName).Replace("{1}", a.days.ToString())
                : ended ? I18n.t("החוזה של {0} הסתיים").Replace("{0}", a.clientName)
                : (a.days == 0 ? I18n.t("החוזה של {0} מסתיים היום") : I18n.t("החוזה של {0} מסתיים בעוד {1} ימים")).Replace("{0}", a.clientName).Replace("{1}", a.days.ToString());
            var info = late ? (a.debt ? I18n.t("חוב קודם") : I18n.t("שכר דירה מ{0}").Replace("{0}", I18n.t(RentalWords.monthOnly(a.period)))) + " · " + G.money(a.amount)
                : string.Join(" · ", new[] { a.endsOn.Length > 0 ? G.heDate(a.endsOn) : "", ended ? I18n.t("ממשיכים מחודש לחודש") : "" }.Where(t => t.Length > 0));
            var sub = string.Join(" · ", new[] { a.address, info }.Where(t => t.Length > 0));
            var rid = a.rentalId;
            // A lease ending or ended gets a renew button: it opens this rental's card with the renewal ready.
            var renew = !late && app.can("documents.draft") ? new MBtn("חידוש", ended ? MBtnKind.grey : MBtnKind.blue, onClick: () => {
                // This must be set before the card opens, since the card reads it on opening.
                MRentalStore.shared.renewNext = rid;   // the card, and the list under it, open the wizard on this one
                MTenants.openRentalCard(router, app.rentals?.rentals, rid, "");
                onClose();
            }) : null;
            col.Children.Add(row(false, late ? Icons.Clock : Icons.Bell, late ? W.c.critical : W.c.warning, act, sub,
                () => { MTenants.openRentalCard(router, app.rentals?.rentals, rid, late || ended ? "" : "contract"); onClose(); }, renew));
        }
        foreach (var d in suggested) {
            var key = "doc:" + alertKeySafe(d.id);
            var at = d.suggestedAt;
            var id = d.id;
            col.Children.Add(row(app.alertUnopened(key, d.suggestedAt), Icons.SuggestDoc, W.c.seriesInk,
                $"הצעת מסמך: {I18n.t(d.typeName)} · {d.clientName}", G.money(d.total, d.currency),
                () => { app.openAlerts([(key, at)], false); router.push(MScreen.editor(id)); onClose(); }));
        }
        var scroll = new ScrollViewer { Content = col, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var scope = new Panel();
        scope.Children.Add(castShadows(scroll));

        // Every source the body lists has to be checked here. Otherwise the empty notice would sit
        // on top of real rows, since both share the same panel.
        if (ship.Count == 0 && suggested.Count == 0 && itaAlert == null && mailAlert == null && app.norvirexNotices.Count == 0
            && !(app.rentalsOn && app.rentals?.alerts.Count > 0) && !(app.lawyersOn && app.cases?.alerts.Count > 0))
            scope.Children.Add(castShadows(Ui.VS(14, HorizontalAlignment.Center, TitleTile.Make(Icons.Bell, (0xFF2F7FE0, 0xFF66B3FF)), Ui.VS(8, HorizontalAlignment.Center,
                Ui.T("אין התראות חדשות", 15.4, 600, maxLines: 0, align: TextAlignment.Center),
                Ui.T("מסמכים שהוכנו בשבילך אוטומטית, מסמכים שלקוחות מילאו, והודעות על החשבון", 13.8, 400, tone: W.c.inkMuted, maxLines: 0, align: TextAlignment.Center)))
                .With(c => { c.MaxWidth = 352; c.Margin = new Thickness(34, 0); c.HorizontalAlignment = HorizontalAlignment.Center; c.VerticalAlignment = VerticalAlignment.Center; }))
            .With(c => { c.HorizontalAlignment = HorizontalAlignment.Center; c.VerticalAlignment = VerticalAlignment.Center; }));

        // The header docks on top and the list fills the height left under it.
        var outer = new DockPanel { LastChildFill = true };
        var hd = castShadows(head);
        DockPanel.SetDock(hd, Dock.Top);
        outer.Children.Add(hd);
        outer.Children.Add(scope);
        var card = new Border {
            Child = outer, Width = 420, Margin = new Thickness(12),
            CornerRadius = new CornerRadius(16), Background = W.c.surface1, HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = false, BoxShadow = shadows
        };
        TextElement.SetForeground(card, W.c.ink1);
        return card;
    }

    private Control row(bool un, IconDef icon, IBrush tone, string title, string sub, Action action, Control? trail = null) {
        var badge = new Border {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = W.c.plane,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new IconView(icon, 18, tone) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        var text = Ui.VS(3, HorizontalAlignment.Left, Ui.TV(I18n.t(title), 15.4, un ? 600 : 400, maxLines: 2), sub == null ? null : Ui.TV(sub, 13.2, 400, W.c.ink2, maxLines: 0));
        text.VerticalAlignment = VerticalAlignment.Top;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        badge.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(badge);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var body = new Border {
            Child = grid,
            Padding = new Thickness(22, 12), Background = un ? RpDefs.dyn(0x13041E49, 0x1AFFFFFF) : Brushes.Transparent
        };
        var tapped = new Border { Child = body, Background = Brushes.Transparent, Cursor = Ui.Hand };
        Hover.HoverRow(tapped);
        tapped.OnClick(action);
        if (trail == null) return Ui.Fill(tapped);
        // The trailing button sits beside the tap area: a Grid keeps it out and its clicks its own.
        var both = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        both.Children.Add(tapped);
        trail.VerticalAlignment = VerticalAlignment.Center;
        trail.Margin = new Thickness(0, 0, 22, 0);
        Grid.SetColumn(trail, 1);
        both.Children.Add(trail);
        return Ui.Fill(both);
    }

    /// <summary>
    /// This holds only the alerts that are still unopened, not every row shown.
    /// </summary>
    private sealed record Rows(List<ShipAlert> ship, List<Doc> suggested, List<(string key, string? at)> lit);
}
