/*
 * Shows one client's card as an Avalonia page: a Live control is given build() and a snapshot
 * tuple of the client, documents, error, tab, switch state, permissions and rentals, and explicit
 * live.Redraw() calls rebuild it. build() draws a header and a tab bar, then a single tab body:
 * documents summary, a shared rental pane, the contact form, notes or the overview chart. On the
 * documents tab, rows can be picked into the picked set, and every pick change goes through
 * pickChanged, which redraws and repaints the floating action bar in barHost. That bar starts
 * receipt, credit or PDF download jobs. Sheets such as the account statement are stacked in
 * sheetHost on the page itself, and the constructor registers named actions in SnapshotActs.table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norvirex;

/// כרטיס לקוח: לשוניות מסמכים, שכירות, פרטי התקשרות, הערות ומבט על.
public sealed class MClientPage : Panel {
    /// <summary>
    /// Appears in the info popup beside the general balance line, which docsTab adds only when the
    /// open total and the general total differ.
    /// </summary>
    const string GENERAL_TIP = "החשבוניות הפתוחות, פחות כסף שהתקבל בקבלות שלא הופקו על חשבונית. במינוס: הלקוח שילם יותר ממה שפתוח.";

    /// <summary>
    /// Client id: filters rentals, builds the model and is the target of updateClient in save().
    /// </summary>
    readonly string id;
    readonly Guid tab;
    readonly AppModel app = AppModel.instance;
    readonly MRouter router = MRouter.shared;
    readonly ClientModel m;
    /// <summary>
    /// Any key that build() does not recognise falls to the documents tab through the switch's
    /// default arm.
    /// </summary>
    string tabKey = "docs";
    /// עותק מקומי של השדות הניתנים לעריכה, תוך כדי הקלדה.
    Client form;
    /// <summary>
    /// Passed as the busy state when the contact tab is rebuilt, so a redraw during a save keeps
    /// the button busy.
    /// </summary>
    bool saving;
    readonly Live live;

    /// שכבת הגיליון — גיליונות נפתחים על הכרטיס עצמו, לא ניווט.
    readonly Panel sheetHost = new();

    /// המסמכים שנבחרו — מזהים.
    readonly HashSet<string> picked = new();
    /// <summary>
    /// Anchor for Shift range picks; set by every pickOne and cleared by pickClear, by a successful
    /// receipt or credit, or when its document leaves the list.
    /// </summary>
    string pickLast;
    /// הורדת קבצי ה-PDF של הבחירה. (i, n): כמה כבר נכתבו מתוך כמה.
    (int, int)? pdfSaving;
    /// <summary>
    /// Blocks a second credit job while one is in flight, and makes paintBar show a progress bar
    /// instead of the actions.
    /// </summary>
    bool crediting;
    /// סרגל הפעולות הצף — מתעדכן בנפרד מה-Live.
    readonly Panel barHost = new() { Margin=new Thickness(0, 0, 0, 22) };
    TextBlock notesNoteText;
    /// <summary>
    /// Set only while the contact tab is built with edit permission and null otherwise, so
    /// updateSave and save skip it.
    /// </summary>
    MBtn saveBtn;
    /// <summary>
    /// Read once by the constructor and reset to null there, so only the next page created opens on
    /// this tab.
    /// </summary>
    public static string openTab; // טאב שיפתח עם הכניסה

    /// שכירות הלקוח.
    MRentalPane rentPane;
    /// <summary>
    /// Recomputed on each read: empty when rentals are off, otherwise the loaded list, else the
    /// store's known list, else empty, filtered to this client.
    /// </summary>
    List<Rental> rents =>
        !app.rentalsOn ? new() : (app.rentals?.rentals ?? MRentalStore.shared.known ?? Array.Empty<Rental>())
            .Where(r => r.clientId == id).ToList();

    public MClientPage(string id, Guid tab) {
        this.id = id; this.tab = tab;
        // Consumes the one-shot static request.
        if (openTab is { } t) { tabKey = t; openTab = null; }
        m = new ClientModel(app, id);
        live = new Live(build, () => {
            // הלקוח — בלי ההערות: הקלדה בהערות לא בונה את המסך מחדש.
            var lightClient = m.client is null ? null : m.client with { notes = "" };
            return (lightClient, m.docs, m.error, tabKey, m.switching,
                app.can("clients.edit"), app.can("documents.send"), app.rentals);
        }, m, app);
        // Horizontal scrolling is disabled so the card is laid out to the viewport width.
        var scroll = new ScrollViewer { Content = live,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility=ScrollBarVisibility.Hidden };
        Children.Add(scroll);
        // הסרגל צף בשכבה משלו, מתחת לגיליון.
        barHost.VerticalAlignment=VerticalAlignment.Bottom;
        barHost.HorizontalAlignment=HorizontalAlignment.Center;
        Children.Add(barHost);
        // Panel draws later children above earlier ones, so sheetHost added last covers both the
        // scroll content and the bar.
        Children.Add(sheetHost);
        // הבחירה נשמרת רק למסמכים שעדיין ברשימה.
        m.changed += pickKeep;
        // בחירה אוטומטית: שני המסמכים הפתוחים הראשונים, או שני הראשונים כשאין כאלה.
        SnapshotActs.table["pick"] = () => {
            // Adds to any picks already made rather than replacing them. Example: with one open
            // tax invoice and four other rows, two.Count is 1, so the first two rows of the whole
            // list are picked.
            var docs = pickRows();
            var two = docs.Where(d => G.isOpen(d) && d.type is "tax_invoice" or "proforma").ToList();
            foreach (var d in (two.Count >= 2 ? two : docs).Take(2)) picked.Add(d.id);
            pickChanged();
        };
        // Notes are kept out of the snapshot, so this handler updates the save-state line directly
        // instead of waiting for a rebuild.
        m.changed += () => { if (notesNoteText is not null) {
            notesNoteText.Text = m.notesNote is { } n ? I18n.t(n) : "";
            notesNoteText.IsVisible = m.notesNote is not null; } };
        SnapshotActs.table["statement"] = openStatement;
        foreach (var k in new[] { "contact", "notes", "overview", "rent", "lease", "checks" })
            SnapshotActs.table[k] = () => { tabKey = k; if (k == "contact") form = m.client; live.Redraw(); };
        SnapshotActs.table["renew"] = () => {
            tabKey = "rent"; live.Redraw();
            // Posted to the UI thread so it runs after the current work, giving the redraw a
            // chance to create rentPane; if no pane exists by then, nothing opens.
            Dispatcher.UIThread.Post(() => rentPane?.OpenRenew());
        };
        SnapshotActs.table["rentstep"] = () => {
            tabKey = "lease"; live.Redraw();
            Dispatcher.UIThread.Post(() => rentPane?.OpenRentStep());
        };
        SnapshotActs.table["ckadd"] = () => {
            tabKey = "checks"; live.Redraw();
            Dispatcher.UIThread.Post(() => rentPane?.OpenChecksAdd());
        };
        SnapshotActs.table["chgadd"] = () => {
            tabKey = "rent"; live.Redraw();
            Dispatcher.UIThread.Post(() => rentPane?.OpenCharge());
        };
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // The client and documents load each time the page enters the visual tree, and rentals
        // load only if they are enabled and not loaded yet.
        m.load();
        if (app.rentalsOn && app.rentals is null) app.loadRentals();
    }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnDetachedFromVisualTree(e);
        // Writes any pending notes before the page leaves, since notes edits are not part of a
        // save action.
        m.flushNotes();
    }

    Control build() {
        var col = new StackPanel { MaxWidth=1120, Margin=new Thickness(30, 44, 30, 70),
            HorizontalAlignment=HorizontalAlignment.Stretch };

        // כותרת: אווטאר + שם + תת-כותרת | מסמך או לקוח חדש.
        var head = new Grid { ColumnDefinitions=new("Auto,Auto,Auto,*,Auto"), Margin=new(0,43,0,55) };
        // Falls back to an empty name and number 0 while the client is not loaded.
        var avatar = MAvatar.Make(m.client?.name ?? "", (int)(m.client?.number ?? 0), 56);
        var name = Ui.TV(m.client?.name ?? "", 30.8, 650);
        var sub = Ui.TV("/ " + I18n.t("כרטיס לקוח"), 16.5, 400, W.c.ink2);
        var newDoc = new MBtn("+ מסמך או לקוח חדש", MBtnKind.blue, false, null, false, false, false,
            () => router.go(MScreen.wclient), false) {
            RenderTransform = new TranslateTransform(0, -40),
        };
        // The empty Panel fills the star column and pushes the new-document button to the far
        // edge.
        Control[] items = { avatar, name, sub, new Panel(), newDoc };
        for (int i = 0; i < items.Length; i++) {
            items[i].VerticalAlignment = VerticalAlignment.Center;
            // Only the avatar and the name get a trailing gap.
            if (i < 2) items[i].Margin = new Thickness(0, 0, 14, 0);
            Grid.SetColumn(items[i], i);
            head.Children.Add(items[i]);
        }
        col.Children.Add(head);

        // Copies the loaded rentals into the shared store, which rents falls back to whenever
        // app.rentals is null.
        if (app.rentals is { } loaded) MRentalStore.shared.known = loaded.rentals;
        // בלי שכירות — טאבי השכירות חוזרים למסמכים, אלא אם השכירות עוד נטענת.
        var rl = rents;
        // Example: rentals enabled but app.rentals still null keeps a rent tab, and rentTab shows
        // a spinner; once loaded with no rentals for this client, or with rentals off, the tab
        // falls back to documents.
        if (rl.Count == 0 && tabKey is "rent" or "lease" or "checks"
            && (app.rentals is not null || !app.rentalsOn)) tabKey = "docs";
        if (m.client is { } c) {
            var panel = new StackPanel { };
            // The checks tab is offered only when at least one rental is paid by checks.
            panel.Children.Add(tabs(c, rl.Count > 0, rl.Any(x => x.payMethod == "checks")));
            panel.Children.Add(new Border { Height=1, Background=W.c.border });
            panel.Children.Add(tabKey switch {
                "contact"  => contact(c),
                "notes"    => notes(c),
                "overview" => overview(),
                "rent" or "lease" or "checks" => rentTab(rl),
                _          => docsTab(),
            });
            col.Children.Add(new Border {
                Child = panel, Background = W.c.surface1, CornerRadius = new(12), ClipToBounds = true,
            });
            // רשימת המסמכים מתחת לכרטיס — רק בטאב המסמכים.
            if (tabKey is not ("contact" or "notes" or "overview" or "rent" or "lease" or "checks"))
                col.Children.Add(docsList());
        }
        else if (m.error is { } e) col.Children.Add(MError.Make(e, () => m.load()));
        else col.Children.Add(MLoading.Make());
        return col;
    }

    /// אותה חלונית שכירות לטאבי השכירות, החוזה והצ׳קים — נבנית פעם אחת ומתעדכנת.
    Control rentTab(List<Rental> rl) {
        // An empty list here means the rentals are still loading, since build() has already moved
        // an empty, loaded list to documents.
        if (rl.Count == 0) return MLoading.Make().With(l => l.Margin = new Thickness(44));
        // One pane is kept for all three rental tabs. On creation it is given the lease flag and
        // then Set with both lease and checks flags.
        if (rentPane is null) {
            rentPane = new MRentalPane(rl, tabKey == "lease", sheetHost);
            rentPane.Set(rl, tabKey == "lease", tabKey == "checks");
        } else {
            (rentPane.Parent as Panel)?.Children.Remove(rentPane);
            rentPane.Set(rl, tabKey == "lease", tabKey == "checks");
        }
        return rentPane;
    }

    // ---------------------------------------------------------------- טאבים

    Control tabs(Client c, bool tenant, bool checks = false) {
        var bar = new StackPanel { Orientation=Orientation.Horizontal };
        // ״שכירות״ ו״החוזה״ אחרי ״מסמכים״.
        var tablist = new List<(string key, string t)> { ("docs", "מסמכים") };
        if (tenant) { tablist.Add(("rent", "שכירות")); tablist.Add(("lease", "החוזה")); }
        if (tenant && checks) tablist.Add(("checks", "צ׳קים"));
        tablist.AddRange(new (string, string)[] { ("contact","פרטי התקשרות"), ("notes","הערות"), ("overview","מבט על") });
        foreach (var (k, t) in tablist) {
            bool on = tabKey == k;
            var label = Ui.T(t, 15.4, on?650:400, on?W.c.iconInk:W.c.ink2);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(18, 0);
            var tab = new Panel { Height = 64 };
            tab.Children.Add(label);
            if (on) tab.Children.Add(new Border { Height=2, Background=W.c.iconInk, VerticalAlignment=VerticalAlignment.Bottom });
            var btn = new Border { Child=tab, Background=Brushes.Transparent, Cursor=Ui.Hand };
            Ui.OnClick(btn, () => {
                tabKey = k;
                // The bar is repainted before the redraw so it disappears at once on tabs without
                // a document list.
                paintBar();
                // Seeds form with the client the tab bar was built from, dropping unsaved edits.
                if (k == "contact") form = c;
                live.Redraw();
            });
            bar.Children.Add(btn);
        }
        // הפקת מסמך על לקוח — פעולה קבועה אחרי הלשוניות, לא טאב.
        var make = new Border {
            Padding = new Thickness(22, 0),
            Background = Brushes.Transparent, Cursor = Ui.Hand,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = Ui.HS(6, new IconView(Icons.DocPlus, 17, W.c.iconInk),
                    Ui.T("הפקת מסמך ללקוח זה", 14.9, 650, W.c.iconInk))
                .With(h => h.VerticalAlignment = VerticalAlignment.Center),
        };
        // Opens document creation with this client preselected through its id.
        Ui.OnClick(make, () => router.push(MScreen.wtype(c.id)));
        bar.Children.Add(make);
        var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"),
            Margin = new Thickness(10, 0) };
        row.Children.Add(bar);
        // מתג פעיל / לא פעיל בעמודה האחרונה.
        if (app.can("clients.edit")) {
            // The switch is disabled while a status change is in progress; its change calls
            // setActive on the model.
            var toggle = new MSwitch(c.isActive) { IsEnabled = !m.switching };
            toggle.changed += on => m.setActive(on);
            var status = Ui.HS(8, Ui.T(c.isActive ? "פעיל" : "לא פעיל", 14.9, 400, W.c.ink2), toggle);
            status.Margin = new Thickness(20, 0); status.VerticalAlignment=VerticalAlignment.Center;
            Grid.SetColumn(status, 2);
            row.Children.Add(status);
        }
        return row;
    }

    // ---------------------------------------------------------------- מסמכים

    Control docsTab() {
        // Drafts are dropped and rows ordered by issue date as plain ordinal strings, newest
        // first; missing dates compare as empty and go last.
        var docs = (m.docs ?? VList<Doc>.Empty)
            .Where(d => d.status != "draft")
            .OrderByDescending(d => d.issueDate ?? "", StringComparer.Ordinal).ToList();
        // Each document adds its revenue using its type's sign from the catalog, or 0 when the
        // type is unknown.
        decimal revenue = docs.Aggregate(0m, (a, d) => a + G.revenueOf(d, app.catalog?.type(d.type)?.sign ?? 0, true));
        // Only documents flagged paysCount add to the received total, each converted with d.ils.
        decimal paid = docs.Where(d => d.paysCount).Aggregate(0m, (a, d) => a + d.ils(d.paidTotal));
        decimal owed = docs.Where(G.isOpen).Aggregate(0m, (a, d) => a + d.ils(G.openBalance(d)));
        var stats = new StackPanel();
        // פער בין היתרה הפתוחה ליתרה הכללית — מוצגת גם היתרה הכללית.
        decimal gap = m.client?.generalTotal is { } general ? (m.client?.openTotal ?? 0) - general : 0;
        Control debt = stat("חיובים פתוחים", owed);
        // Half an agora is the threshold, so rounding noise does not show the extra line.
        if (Math.Abs(gap) >= 0.005m) {
            var generalLine = Ui.HS(2, Ui.T("יתרה כללית", 14.3, 400, W.c.ink2),
                MInfoButton.Make("מה זו יתרה כללית",
                    () => Ui.T(GENERAL_TIP, 13.8, 400, W.c.ink1).With(t => t.TextWrapping = TextWrapping.Wrap)),
                new TextBlock { Text=G.money(owed-gap, "ILS"), FontFamily=Fonts.Rubik,
                    FontSize=Fonts.rubik(14.3), FontWeight=FontWeight.SemiBold, Foreground=W.c.ink1,
                    VerticalAlignment=VerticalAlignment.Center, FlowDirection=FlowDirection.LeftToRight });
            generalLine.VerticalAlignment = VerticalAlignment.Center;
            debt = Ui.VS(6, HorizontalAlignment.Left, stat("יתרה חשבונאית פתוחה", owed), generalLine);
        }
        var stripInner = Ui.HS(56, stat("סה״כ הכנסות", revenue), stat("סה״כ תקבולים", paid), debt);
        stripInner.VerticalAlignment = VerticalAlignment.Top;
        stripInner.Margin = new Thickness(46, 44, 46, 30);
        stats.Children.Add(stripInner);
        // שליחת מצב חשבון — מהדף עצמו.
        if (Math.Abs(owed) >= 0.005m && app.can("documents.send"))
            stats.Children.Add(new MBtn("שליחת מצב חשבון", MBtnKind.ghost, true, Icons.Send, false, false, false,
                openStatement, false) {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(46, -16, 0, 14),
            });
        return stats;
    }

    /// רשימת המסמכים, בקבוצות לפי חודש — לחיצה על מסמך פותחת אותו.
    Control docsList() {
        var docs = (m.docs ?? VList<Doc>.Empty)
            .Where(d => d.status != "draft")
            .OrderByDescending(d => d.issueDate ?? "", StringComparer.Ordinal).ToList();
        var col = new StackPanel { Margin = new Thickness(0, 22, 0, 20) };
        // The list shows a spinner only while the documents are null; an empty loaded list gets
        // the text below.
        if (m.docs is null) { col.Children.Add(MLoading.Make()); return col; }

        if (docs.Count == 0) {
            col.Children.Add(Ui.T("אין עדיין מסמכים ללקוח הזה.", 14.3).With(
                t => t.Margin = new Thickness(21, 4, 21, 0)));
            return col;
        }

        // The header pick box covers every listed document, so clicking it picks or clears them
        // all.
        col.Children.Add(cdLine(MPickBox.Make(pickState(docs), on => pickGroup(docs), false), cdRow(40,
            cdTh(""), cdTh("מספר"), cdTh("תאריך"), cdTh("סוג המסמך"), cdTh("תיאור"), cdTh("סכום")))
            .With(x => x.Margin = new Thickness(10, 0)));
        bool firstGroup = true;
        // Groups by the first seven characters of the issue date; a key that YearMonth cannot
        // parse gets an empty month label.
        foreach (var g in docs.GroupBy(d => StringExt.take(d.issueDate ?? "", 7))) {
            var list = g.ToList();
            decimal paid = list.Where(d => d.paysCount).Aggregate(0m, (a, d) => a + d.ils(d.paidTotal));
            // סה״כ התקבל בחודש — רק כשיש מה להציג.
            var head = new DockPanel { Margin=new Thickness(21, firstGroup ? 4 : 24, 21, 9) };
            // The month's received badge is shown only above half an agora.
            if (paid > 0.005m) {
                var badge = Ui.HS(0, Ui.TV(I18n.t("סה״כ התקבל:") + " ",13.8,500,W.c.inkMuted),
                    Ui.TV(G.money0(paid, "ILS"),13.8,600,W.c.ink1));
                badge.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(badge, Dock.Right);
                head.Children.Add(badge);
            }
            head.Children.Add(Ui.HS(6,
                MPickBox.Make(pickState(list), on => pickGroup(list), false)
                    .With(x => { x.Height = 20; x.Margin = new Thickness(-11, 0, -6, 0); }),
                Ui.TV(YearMonth.parseOrNull(g.Key) is { } month ? I18n.t(G.monthLabel(month)) : "",13.8,500,W.c.inkMuted),
                Ui.TV("(" + list.Count + ")",13.8,400,W.c.inkMuted)));
            col.Children.Add(head);
            var groupRows = new StackPanel();
            for (int i = 0; i < list.Count; i++) {
                var d = list[i];
                // Separators go between rows only, and the first and last rows get 5 units of
                // extra padding.
                if (i > 0) groupRows.Children.Add(MRowLine.Make().With(l => l.Margin = new Thickness(20, 0)));
                int top = i == 0 ? 5 : 0, bottom = i == list.Count - 1 ? 5 : 0;
                // Captured when the list is built; every pick change redraws, so it stays current.
                bool on = picked.Contains(d.id);
                groupRows.Children.Add(Hover.RowButton(_ => {
                    var status = G.statusOf(d);
                    return cdLine(MPickBox.Make(on ? MPickState.on : MPickState.off, shift => pickOne(d, shift), false),
                        cdRow(64, MPill.Make(status.text, status.tone), cdText(d.shownNumber),
                            cdText(G.heDate(d.issueDate)), cdText(I18n.t(d.typeName)),
                            cdText(d.title.Length>0 ? d.title : d.items.FirstOrDefault() ?? "", W.c.ink2),
                            MAmount.Make(G.money(d.shownTotal, d.currency), 14.9, 400)))
                        .With(x => x.Margin = new Thickness(10, top, 10, bottom));
                },
                    () => router.push(MScreen.doc(d.id)),
                    0, on ? W.c.picked : W.c.clgroupPress, false)
                    .With(b => { if (on) { b.Background = W.c.picked;
                        b.PointerExited += (_,_) => b.Background = W.c.picked; } }));
            }
            col.Children.Add(new Border { Background=W.c.clgroup, CornerRadius=new(26), ClipToBounds=true,
                Child = groupRows });
            firstGroup = false;
        }
        return col;
    }

    /// סדר הרשימה — לפיו נבחר טווח ב-Shift.
    List<Doc> pickRows() => (m.docs ?? VList<Doc>.Empty)
        .Where(d => d.status != "draft")
        .OrderByDescending(d => d.issueDate ?? "", StringComparer.Ordinal).ToList();
    /// <summary>
    /// Example: 3 of 5 picked gives some, 5 of 5 gives on; an empty collection gives off.
    /// </summary>
    MPickState pickState(IReadOnlyCollection<Doc> docs) {
        int n = docs.Count(d => picked.Contains(d.id));
        return n == 0 ? MPickState.off : n == docs.Count ? MPickState.on : MPickState.some;
    }
    void pickOne(Doc d, bool shift) {
        // The clicked row's new state, which a Shift range applies to every row between the anchor
        // and the click.
        bool to = !picked.Contains(d.id);
        var rows = pickRows();
        int a = pickLast is null ? -1 : rows.FindIndex(x => x.id == pickLast), b = rows.FindIndex(x => x.id == d.id);
        // Example: anchor at index 2, unpicked row at 5 clicked with Shift, so rows 2 to 5 are all
        // added. Without an anchor found in the list, only the clicked row toggles.
        if (shift && a >= 0 && b >= 0)
            for (int j = Math.Min(a, b); j <= Math.Max(a, b); j++) { if (to) picked.Add(rows[j].id); else picked.Remove(rows[j].id); }
        else if (to) picked.Add(d.id); else picked.Remove(d.id);
        pickLast = d.id;
        pickChanged();
    }
    void pickGroup(IReadOnlyCollection<Doc> docs) {
        // A fully picked group is cleared; a partly picked or unpicked one is fully picked.
        if (pickState(docs) == MPickState.on) foreach (var d in docs) picked.Remove(d.id);
        else foreach (var d in docs) picked.Add(d.id);
        pickChanged();
    }
    /// <summary>
    /// Runs on every model change and drops picks whose documents are gone; it repaints the bar but
    /// does not redraw.
    /// </summary>
    void pickKeep() {
        var keys = pickRows().Select(d => d.id).ToHashSet();
        picked.RemoveWhere(k => !keys.Contains(k));
        if (pickLast is not null && !keys.Contains(pickLast)) pickLast = null;
        paintBar();
    }
    void pickChanged() {
        live.Redraw();
        paintBar();
    }
    void pickClear() { picked.Clear(); pickLast = null; pickChanged(); }

    /// קבלה אחת על כמה מסמכים: רק מסמכים פתוחים שהופקו, של אותו לקוח ובאותו מטבע.
    static List<Doc> receiptList(List<Doc> chosen) {
        // Fewer than two documents, or a first document without a client, give no receipt.
        if (chosen.Count < 2 || chosen[0].clientId is not { } who) return null;
        var first = chosen[0];
        if (chosen.Any(d => d.status != "issued" || d.cancelDocId is not null
            || d.type is not ("tax_invoice" or "proforma")
            || d.clientId != who || d.currency != first.currency || !G.isOpen(d))) return null;
        // Ordered by issue date, then by number with a missing number treated as 0.
        return chosen.OrderBy(d => d.issueDate ?? "", StringComparer.Ordinal)
            .ThenBy(d => d.number ?? 0).ToList();
    }

    /// קבלה על המסמכים שנבחרו: "קבלה עבור" וכל קבוצה "סוג המסמך | מספרים".
    void receiptFor(List<Doc> list) {
        Job.launch(async () => {
            try {
                var first = list[0];
                // Summed in the documents' own currency; receiptList has already required one
                // currency.
                decimal owed = list.Aggregate(0m, (a, d) => a + G.openBalance(d));
                string method = "transfer";
                // Uses the client's last payment method when the catalog knows it, else transfer;
                // an API error here keeps the default.
                try { if (await app.api.clientLastPayment(first.clientId) is { } last
                    && app.catalog?.method(last) is not null) method = last; } catch (ApiException) { }
                // Each group reads as type name, a bar, then its document numbers joined with
                // commas; the groups are joined with the conjunction prefix.
                var title = "קבלה עבור " + string.Join(" ו", list.GroupBy(d => d.typeName)
                    .Select(g => g.Key + " | " + string.Join(", ", g.Select(d => d.shownNumber))));
                // The receipt takes the first document's currency, rate and language, and carries
                // one payment of the full open amount dated today.
                var created = await app.api.createDocument(JsonText.obj(
                    ("type", "receipt"), ("clientId", first.clientId),
                    ("currency", first.currency), ("currencyRate", first.currencyRate),
                    ("lang", first.lang), ("title", title),
                    ("receiptOf", list.Select(d => d.id).ToList()),
                    ("payments", new List<object> { JsonText.obj(
                        ("methodKey", method), ("amount", owed), ("paidDate", G.today().ToString())) })));
                // The selection is cleared before the receipt opens in the editor; API errors show
                // as a toast and other exceptions are swallowed.
                picked.Clear(); pickLast = null;
                paintBar();
                app.bump();
                router.push(MScreen.editor(created));
            } catch (ApiException x) { app.toast(x.message); } catch { }
        });
    }

    /// יצירת טיוטת זיכוי למסמכים שנבחרו, עם הגנה מכפל לחיצה.
    void creditFor(List<Doc> chosen) {
        Job.launch(async () => {
            // The flag is set before the first await, so a later launch while the job is in flight
            // returns here.
            if (crediting) return;
            crediting = true;
            paintBar();
            try {
                var id = await app.api.creditDraft(chosen.Select(d => d.id).ToList());
                picked.Clear(); pickLast = null;
                app.bump();
                router.push(MScreen.editor(id));
            } catch (ApiException x) { app.toast(x.message); }
            catch { }
            finally { crediting = false; paintBar(); }
        });
    }

    /// הורדת קבצי ה-PDF של המסמכים שהופקו או בוטלו, כל אחד לקובץ משלו בתיקייה שנבחרה.
    void download(List<Doc> chosen) {
        Job.launch(async () => {
            // Only issued or cancelled documents have PDFs to fetch; if none are picked nothing
            // happens.
            var docs = chosen.Where(d => d.status is "issued" or "cancelled").ToList();
            if (docs.Count == 0) return;
            // ביטול בחירת התיקייה — בלי הודעה.
            string dir = await WinFiles.folder("שמירה כאן");
            if (dir is null) return;
            int done = 0;
            try {
                for (int i = 0; i < docs.Count; i++) {
                    // The first value is how many files are already written, so the bar starts at
                    // 0 of n.
                    pdfSaving = (i, docs.Count);
                    paintBar();
                    try {
                        var pdf = await app.api.documentPdf(docs[i], false);
                        await File.WriteAllBytesAsync(Path.Combine(dir, pdf.name), pdf.bytes);
                        done++;
                    } catch { }
                }
            } finally { pdfSaving = null; paintBar(); }
            app.toast(done == docs.Count
                ? I18n.t("{0} מסמכים נשמרו").Replace("{0}", $"{done}")
                : I18n.t("נשמרו {0} מתוך {1} מסמכים").Replace("{0}", $"{done}").Replace("{1}", $"{docs.Count}"));
        });
    }

    /// סרגל הפעולות על המסמכים שנבחרו.
    void paintBar() {
        // Order of precedence: hidden tabs, download progress, credit progress, then actions for
        // the picked rows.
        barHost.Children.Clear();
        // בטאבים בלי רשימת מסמכים אין סרגל.
        if (tabKey is "contact" or "notes" or "overview") return;
        if (pdfSaving is { } ps) {
            barHost.Children.Add(MPickBar.Make(
                I18n.t("מכינים את הקובץ… {0} מתוך {1}").Replace("{0}", $"{ps.Item1}").Replace("{1}", $"{ps.Item2}")));
            return;
        }
        if (crediting) { barHost.Children.Add(MPickBar.Make(I18n.t("פותחים חשבונית זיכוי…"))); return; }
        // Picks are resolved against the current list, so an id no longer listed adds no button.
        var chosen = pickRows().Where(d => picked.Contains(d.id)).ToList();
        if (chosen.Count == 0) return;
        // A receipt needs draft permission and a set that receiptList accepts.
        var rcpt = app.can("documents.draft") ? receiptList(chosen) : null;
        bool canCredit = app.can("documents.draft") && G.creditable(chosen) && !G.paturBlocked(app.business?.entityType, "credit_invoice");
        var btns = new List<Control>();
        if (rcpt is not null) btns.Add(MPickBar.Button("קבלה", MPickBar.Kind.go, () => receiptFor(rcpt)));
        if (canCredit) btns.Add(MPickBar.Button("זיכוי", MPickBar.Kind.go, () => creditFor(chosen)));
        // Download is shown in the quiet style when a receipt or credit action is also offered.
        if (app.can("documents.send")) btns.Add(MPickBar.Button("הורדה", rcpt is not null || canCredit ? MPickBar.Kind.quiet : MPickBar.Kind.plain, () => download(chosen)));
        btns.Add(MPickBar.Button("ביטול הבחירה", MPickBar.Kind.quiet, pickClear));
        barHost.Children.Add(MPickBar.Make(chosen.Count == 1 ? I18n.t("נבחר מסמך אחד") : I18n.t("נבחרו {0} מסמכים").Replace("{0}", $"{chosen.Count}"),
            btns.ToArray()));
    }

    /// <summary>
    /// The pick box is docked left and the row takes the rest of the width.
    /// </summary>
    static DockPanel cdLine(Control box, Grid row) {
        DockPanel.SetDock(box, Dock.Left);
        var line = new DockPanel();
        line.Children.Add(box);
        line.Children.Add(row);
        return line;
    }

    static Grid cdRow(double height, params Control[] cells) {
        // Fixed widths for all columns but the description, which takes the remainder with at
        // least 72; cells go into columns by their index.
        var grid = new Grid { ColumnDefinitions = new("77,117,167,148,*,140"), Height = height };
        grid.ColumnDefinitions[4].MinWidth = 72;
        for (int i = 0; i < cells.Length; i++) {
            var cell = cells[i];
            cell.Margin = new Thickness(10, 0);
            cell.VerticalAlignment = VerticalAlignment.Center;
            cell.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    static TextBlock cdTh(string t) => Ui.T(t, 13.8, 500, W.c.inkMuted, 1);

    static TextBlock cdText(string t, IBrush fg = null) => Ui.TV(t, 14.9, 400, fg ?? W.c.ink1, 1);

    /// סכום גדול: ₪ ואגורות קטנים, השקלים בגדול.
    static Control stat(string label, decimal v) {
        // Example: if G.money gives "₪1,234.50", the sign is removed and the text split at the
        // first dot, so "1,234" is large and ".50" small; with no dot the small part is empty.
        var parts = G.money(v, "ILS").Replace("₪", "").Split('.', 2);
        var amount = new TextBlock { FlowDirection = FlowDirection.LeftToRight, Height = 34,
            FontFamily = Fonts.Rubik, Foreground = W.c.ink1 };
        amount.Inlines = new InlineCollection {
            new Run("₪ ") { FontSize = Fonts.rubik(17.36) },
            new Run(parts[0]) { FontSize = Fonts.rubik(31) },
            new Run(parts.Length > 1 ? "." + parts[1] : "") { FontSize = Fonts.rubik(17.36) },
        };
        return Ui.VS(8, HorizontalAlignment.Left, amount, Ui.T(label, 15.4, 400, W.c.ink2));
    }

    // ---------------------------------------------------------------- פרטים

    /// שם | סוג הלקוח; מס׳ עוסק | איש קשר; דוא״ל | טלפון;
    /// רחוב | עיר | מיקוד; תנאי תשלום. בלי הרשאת עריכה — לא עורכים.
    Control contact(Client c) {
        // Reads from form once editing starts, so typed values survive redraws.
        var s = form ?? c;
        bool canEdit = app.can("clients.edit");
        // Each change applies its setter to the current form, or to the client when none exists
        // yet, then updates the save button.
        MField field(string label, string text, bool ltr, Func<Client, string, Client> set) {
            var f = new MField(label, text, "", false, ltr, false, null);
            f.changed += val => { form = set(form ?? c, val); updateSave(c); };
            return f;
        }
        var name = field("שם הלקוח", s.name, false, (x, v) => x with { name = v });
        var kind = new MSelect("סוג הלקוח", s.kind, G.CLIENT_KINDS.Select(k => (k.Item1, k.Item2)).ToList());
        kind.changed += val => { form = (form ?? c) with { kind = val }; updateSave(c); };
        var taxId = field("מספר עוסק או ת״ז", s.taxId, true, (x, v) => x with { taxId = v });
        var contactName = field("איש קשר", s.contactName, false, (x, v) => x with { contactName = v });
        var email = field("דוא״ל", s.email, true, (x, v) => x with { email = v });
        var phone = field("טלפון", s.phone, true, (x, v) => x with { phone = v });
        var street = field("רחוב", s.address.street, false, (x, v) => x with { address = x.address with { street = v } });
        var city = field("עיר", s.address.city, false, (x, v) => x with { address = x.address with { city = v } });
        var zip = field("מיקוד", s.address.zip, true, (x, v) => x with { address = x.address with { zip = v } });
        var type = new MSelect("תנאי תשלום", $"{s.paymentTermsDays}",
            G.termsOptions(s.paymentTermsDays).Select(t => ($"{t.Item1}", t.Item2)).ToList())
            { Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
        type.changed += val => {
            // A value that does not parse as an integer sets 0 days.
            form = (form ?? c) with { paymentTermsDays = int.TryParse(val, out var d) ? d : 0 };
            updateSave(c);
        };
        var col = Ui.VS(16, HorizontalAlignment.Left,
            row(name, kind),
            row(taxId, contactName),
            row(email, phone),
            row3(street, city, zip),
            type);
        if (canEdit) {
            // Disabled until form differs from the client by record equality, and busy while
            // saving.
            saveBtn = new MBtn("שמירה", MBtnKind.blue, false, null, saving, form is null || form == c, false, save, false) {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin=new Thickness(0,6,0,0),
            };
            col.Children.Add(saveBtn);
        }
        else saveBtn = null;
        col.Margin = new Thickness(30);
        // Without edit permission the whole form is disabled rather than hidden.
        col.IsEnabled = canEdit;
        return Ui.Fill(col);
    }

    /// <summary>
    /// Two equal columns with a 16 gap; row3 adds a third, fixed 120 wide for the postal code.
    /// </summary>
    static Grid row(Control a, Control b) {
        var g = new Grid { ColumnDefinitions = new("*,16,*") };
        g.Children.Add(a); Grid.SetColumn(b, 2); g.Children.Add(b);
        return Ui.Fill(g);
    }

    static Grid row3(Control a, Control b, Control zip) {
        var g = new Grid { ColumnDefinitions = new("*,16,*,16,120") };
        g.Children.Add(a);
        Grid.SetColumn(b, 2); g.Children.Add(b);
        Grid.SetColumn(zip, 4); g.Children.Add(zip);
        return Ui.Fill(g);
    }

    void updateSave(Client c) {
        // Re-enables saving only when the edits differ from the client the tab was built with.
        if (saveBtn is not null) saveBtn.Disabled = form is null || form == c;
    }

    void save() {
        // The form as it is now is captured, so typing during the request does not change what is
        // sent.
        var f = form;
        if (f is null) return;
        saving = true;
        if (saveBtn is not null) saveBtn.Busy = true;
        Job.launch(async () => {
            try {
                await app.grave(() => app.api.updateClient(id, f));
                app.toast("הפרטים נשמרו");
                app.bump();
                // After a save the client and documents reload from the model.
                m.load();
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
            finally { saving = false; if (saveBtn is not null) saveBtn.Busy = false; }
        });
    }

    Control notes(Client c) {
        // שדה הערות גבוה, ומתחתיו הערת מצב השמירה.
        var box = new MTextBox(m.client?.notes ?? "", 0) { MinHeight = 200 };
        box.changed += val => m.editNotes(val);
        // Kept in a field so the model-change handler from the constructor can update this line
        // without a rebuild.
        notesNoteText = Ui.TV(m.notesNote is {} tw ? I18n.t(tw) : "", 13.2, 400, W.c.inkMuted);
        notesNoteText.IsVisible = m.notesNote is not null;
        var col = Ui.VS(10, HorizontalAlignment.Left, Ui.Fill(box), notesNoteText);
        col.Margin = new Thickness(30);
        return Ui.Fill(col);
    }

    Control overview() {
        // סימן לכל סוג מסמך, לפי הקטלוג.
        var signs = new Dictionary<string, int>();
        // TryAdd keeps the first sign when the catalog repeats a type key.
        foreach (var t in app.catalog?.types ?? VList<DocType>.Empty) signs.TryAdd(t.key, t.sign);
        // Figures cover 12 months up to today, with a flag for the osek_patur entity type.
        var figures = ClientOverviewFigures.of(m.docs ?? VList<Doc>.Empty, signs, G.today(), 12,
            app.business?.entityType == "osek_patur");
        var col = Ui.VS(10, HorizontalAlignment.Left,
            MCardHead.Make("הכנסות לפי חודש", "12 החודשים האחרונים"),
            Ui.Fill(new MBarChart(figures.months, figures.income) { Height = 220 }));
        col.Margin = new Thickness(30);
        return Ui.Fill(col);
    }

    void openStatement() {
        // Does nothing before the client is loaded.
        if (m.client is not { } c) return;
        // Existing sheets are removed so only one statement is open; its close callback clears the
        // layer again.
        sheetHost.Children.Clear();
        sheetHost.Children.Add(new MStatementSheet(c.id, c.name,
            () => sheetHost.Children.Clear()));
    }
}
