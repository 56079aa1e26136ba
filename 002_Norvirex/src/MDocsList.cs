/*
 * Shows either the issued documents or the drafts as a filterable table, with a side panel that
 * reflects what is selected. The data comes from a DocsModel, which is started when the control is
 * attached and reloaded whenever the app's revision moves. The whole grid is rebuilt by build
 * whenever the show() key changes. selectionChanged does less: it refills only the panel host and
 * pushes the count, the status line and the bar actions to the router for this tab. The filter
 * fields and the sel set are shared state; every filter callback goes through refilter, which
 * trims sel to the visible rows and redraws.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Norvirex;

/// Documents list: the table on one side, what is selected on the other.
public sealed class MDocsList : Decorator {
    readonly AppModel app = AppModel.instance;
    readonly MRouter router = MRouter.shared;
    /// <summary>
    /// A model is created for each list instance, but it loads nothing until start is called on
    /// attach.
    /// </summary>
    readonly DocsModel m = new DocsModel(AppModel.instance);

    /// Filter state, plus the selection. Selecting is what reveals the panel – singular when
    /// exactly one row is picked, a summary when several are.
    string query = "", period = "", method = "";
    /// <summary>
    /// The bounds are kept as the raw typed text and parsed by G.parseDecimal on every rowsNow
    /// call, so invalid text reaches the filter only after parsing.
    /// </summary>
    string minAmount = "", maxAmount = "";
    /// <summary>
    /// Both sets hold keys; while a set is empty its filter button shows the placeholder label and
    /// is not marked active.
    /// </summary>
    readonly HashSet<string> types = new(), statuses = new();
    /// <summary>
    /// Holds document ids rather than Doc objects, so picks survive a reload; ids that stop being
    /// visible are removed by refilter.
    /// </summary>
    readonly HashSet<string> sel = new();
    /// <summary>
    /// Chooses which rows count as base rows, the texts, the table id, and whether the status and
    /// method filters and the bulk download exist.
    /// </summary>
    readonly bool drafts;
    /// <summary>
    /// Every router call (title, sub, status, acts) is addressed by this tab id.
    /// </summary>
    readonly Guid tab;
    /// <summary>
    /// True while downloadPicked is writing files; the panel's download button shows a saving label
    /// meanwhile.
    /// </summary>
    bool saving;
    /// <summary>
    /// The app revision the current data belongs to; revision() compares against it to skip
    /// redundant reloads.
    /// </summary>
    int lastRevision;
    readonly Live live;

    /// The search box. It lives here because the bar is rebuilt on every refresh, and a new box
    /// each time would lose its focus and caret.
    MDeskSearch? search;

    /// Draws the panel's box without redrawing the list behind it.
    Border panelHost = new();

    /// <summary>
    /// Seeding lastRevision with the current revision means a change event that arrives before the
    /// revision moves does not trigger an extra load.
    /// </summary>
    public MDocsList(bool drafts, Guid tab) {
        this.drafts = drafts;
        this.tab = tab;
        lastRevision = app.revision;
        router.setTitle(tab, drafts ? "טיוטות" : "מסמכי הכנסות");
        // Live is given build as its factory, show as its rebuild key, and the model.
        live = new Live(build, () => show(), [m]);
        Child = live;
    }

    /// <summary>
    /// Attaching starts the model and subscribes to app changes. It also registers three snapshot
    /// hooks under fixed keys in a shared table, and a later attach overwrites them.
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        m.start();
        app.changed += revision;
        // Snapshot hooks: select one or three rows, or preview the first issued document.
        SnapshotActs.table["sel1"] = () => {
            // Picks the first shown row of this list's kind by isDraft, and does nothing when
            // there is none.
            var d = (m.shown ?? []).FirstOrDefault(d => drafts ? d.isDraft : !d.isDraft);
            if (d is not null) {
                sel.Clear();
                sel.Add(d.id);
                // Changing sel does not rebuild anything by itself, so Redraw is called to show
                // the new pick.
                live.Redraw();
            }
        };
        SnapshotActs.table["sel3"] = () => {
            sel.Clear();
            // Takes up to three rows that are not drafts, in model order, replacing any earlier
            // selection.
            foreach (var d in (m.shown ?? []).Where(d => !d.isDraft).Take(3)) sel.Add(d.id);
            live.Redraw();
        };
        SnapshotActs.table["peek1"] = () => {
            // Previews the first non-draft document; with no such row, nothing happens.
            var d = (m.shown ?? []).FirstOrDefault(d => !d.isDraft);
            if (d is not null) peek(d);
        };
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnDetachedFromVisualTree(e);
        // Only the change handler is removed here; the model that was started on attach is not
        // touched.
        app.changed -= revision;
    }

    void revision() {
        // Reloads only on a real revision change: if revision 7 was seen, an event at 7 returns
        // early, and an event at 8 stores 8 and calls m.load.
        if (app.revision == lastRevision) return;
        lastRevision = app.revision;
        m.load();
    }

    // ----- data -----

    List<Doc> baseRows => (m.shown ?? []).Where(d => drafts ? d.status == "draft" : d.status != "draft").ToList();

    /// <summary>
    /// Applies every filter to baseRows from scratch on each call. baseRows keeps status "draft"
    /// rows for the drafts list and all other rows otherwise, and it is empty while the model has
    /// no data. The period key is turned into a range by G.docPeriodRange.
    /// </summary>
    List<Doc> rowsNow() {
        return G.filterDocs(baseRows, types, statuses, query, G.docPeriodRange(period),
            method, G.parseDecimal(minAmount), G.parseDecimal(maxAmount));
    }

    // ----- body -----

    Control build() {
        // With no data yet, an error shows a centred message whose retry calls m.load; otherwise a
        // loading indicator is shown.
        if (m.shown is null) {
            if (m.error is { } err) return MError.Make(err, () => m.load()).With(c => {
                c.HorizontalAlignment = HorizontalAlignment.Center;
                c.VerticalAlignment = VerticalAlignment.Center;
            });
            return MLoading.Make();
        }
        // The unfiltered count separates "nothing exists yet" from "the filters hid everything",
        // both in the empty message and in the bar's shown/total.
        var unfiltered = baseRows;
        var rows = rowsNow();
        // Row 0 holds the bar and row 1 the content; column 0 stretches for the table and column 1
        // sizes to the panel.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var bar = filterBar(rows.Count, unfiltered.Count, rows);
        Grid.SetColumnSpan(bar, 2);
        grid.Children.Add(bar);

        // With no rows left, an empty base shows the kind-specific nothing-yet text, and an empty
        // filter result shows the not-found text.
        Control tableView = rows.Count == 0
            ? new Border {
                Background = W.c.deskTable,
                Child = DeskText.T(I18n.t(unfiltered.Count == 0 ? (drafts ? "אין טיוטות" : "עוד לא הופקו מסמכים") : "לא נמצאו מסמכים"), 13, 400, W.c.inkMuted).With(t => {
                    t.HorizontalAlignment = HorizontalAlignment.Center;
                    t.VerticalAlignment = VerticalAlignment.Center;
                }),
            }
            : table(rows);
        Grid.SetRow(tableView, 1);
        grid.Children.Add(tableView);

        // A fresh host is made on every build, so it must be assigned before selectionChanged
        // below writes into it; otherwise the panel would land in the previous grid.
        panelHost = new Border();
        Grid.SetRow(panelHost, 1);
        Grid.SetColumn(panelHost, 1);
        grid.Children.Add(panelHost);

        // The panel and the router bars are not part of the Live key, so a full rebuild refreshes
        // them here explicitly.
        selectionChanged();
        return grid;
    }

    /// Redraws the panel and the bars from whatever is now selected, without touching the table itself.
    void selectionChanged() {
        // Three views of the data: all base rows for the tab count, filtered rows for the status
        // line, and picked rows limited to selected ids that are still visible.
        var rows = baseRows;
        var shown = rowsNow();
        var picked = shown.Where(d => sel.Contains(d.id)).ToList();
        panelHost.Child = panel(picked, shown);
        // The tab's sub-title counts every base row, ignoring the filters.
        router.setSub(tab, countText(rows.Count));
        router.setStatus(tab, statusLine(shown, picked));
        router.setActs(tab, barActs(picked));
    }

    string countText(int n) => I18n.t(drafts ? "{0} טיוטות" : "{0} מסמכים").Replace("{0}", $"{n}");

    string statusLine(List<Doc> rows, List<Doc> picked) {
        // With picks, the line reads shown count, picked count and picked sum; without picks, it
        // reads shown count and the total of all shown rows. Parts are joined with a spaced dot.
        var parts = new List<string> { I18n.t("מוצגים {0}").Replace("{0}", $"{rows.Count}") };
        if (picked.Count > 0) {
            parts.Add(I18n.t("נבחרו {0}").Replace("{0}", $"{picked.Count}"));
            parts.Add(sumText(picked));
        }
        else parts.Add(I18n.t("סך הכול {0}").Replace("{0}", sumText(rows)));
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Converts everything to ILS before adding it up. For example, an ILS row of 200 adds 200, and
    /// a 100 USD row with currencyRate 3.7 adds 370, giving 570 formatted as ILS.
    /// </summary>
    static string sumText(IEnumerable<Doc> docs) =>
        G.money(docs.Aggregate(0m, (a, d) => a + (d.currency == "ILS" ? d.shownTotal : d.shownTotal * d.currencyRate)), "ILS");

    /// What the bottom bar offers for the current picks.
    List<RowAct> barActs(List<Doc> picked) {
        // One pick gets its row actions minus view, client and edit. Several issued-side picks get
        // a receipt action when eligible, plus download; OfType drops a null receipt. Every other
        // case gets no actions.
        if (picked.Count == 1) return RowActions.doc(picked[0], router).Where(a => a.id is not ("view" or "client" or "edit")).ToList();
        if (picked.Count > 1 && !drafts) return new List<RowAct?> { receiptAct(picked),
            new("dl", "הורדה", Icons.Download, () => downloadPicked(picked)) }.OfType<RowAct>().ToList();
        return new List<RowAct>();
    }

    /// One receipt for several open invoices, for a client who has paid across several of them. The
    /// title is generated from the documents' types and numbers.
    RowAct? receiptAct(List<Doc> picked) {
        // A combined receipt needs the issued-side list, the documents.draft permission and at
        // least two picks.
        if (drafts || !app.can("documents.draft") || picked.Count < 2) return null;
        var firstPick = picked[0];
        // Every pick must be issued, not cancelled by another document, a tax_invoice or proforma,
        // and still open. Each must share the first pick's client and currency, and the first pick
        // must have a client.
        if (firstPick.clientId is null ||
            picked.Any(d => d.status != "issued" || d.cancelDocId is not null || d.type is not ("tax_invoice" or "proforma")
                || d.clientId != firstPick.clientId || d.currency != firstPick.currency || !G.isOpen(d))) return null;
        // Sorted oldest first by the ordinal issue-date string, with a missing date sorting as
        // empty and therefore first, and then by number.
        var list = picked.OrderBy(d => d.issueDate ?? "", StringComparer.Ordinal).ThenBy(d => d.number ?? 0).ToList();
        return new RowAct("receipt", "קבלה", Icons.Receipt, () => Job.launch(async () => {
            try {
                var first = list[0];
                // The receipt pays the whole remaining amount in one payment; open balances of 500
                // and 250 give a single payment of 750.
                var owed = list.Aggregate(0m, (a, d) => a + G.openBalance(d));
                /// Reuse the client's last payment method when the catalog still has it.
                var method = "transfer";
                try {
                    var last = await app.api.clientLastPayment(first.clientId!);
                    if (last is not null && app.catalog?.method(last) is not null) method = last;
                }
                catch (ApiException) { }
                // Groups the documents by type name and lists each group's numbers; for example,
                // invoices 12 and 15 plus proforma 3 become two segments, "type | 12, 15" and
                // "type | 3", joined with a connective.
                var title = "קבלה עבור " + string.Join(" ו", list.GroupBy(d => d.typeName)
                    .Select(g => g.Key + " | " + string.Join(", ", g.Select(d => d.shownNumber))));
                // Currency, rate and language are copied from the earliest document, and receiptOf
                // carries every picked id in sorted order.
                var id = await app.api.createDocument(JsonText.obj([
                    ("type", "receipt"), ("clientId", first.clientId), ("currency", first.currency), ("currencyRate", first.currencyRate),
                    ("lang", first.lang), ("title", title), ("receiptOf", list.Select(d => d.id).ToList()),
                    ("payments", new List<object?> { JsonText.obj([("methodKey", method), ("amount", owed), ("paidDate", G.today().ToString())]) }),
                ]));
                // Clears the picks and bumps the app before opening the new receipt in the editor.
                sel.Clear();
                app.bump();
                router.push(MScreen.editor(id));
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
        }));
    }

    void open(Doc d, bool newTab) {
        // Anything in the drafts list, or any draft document, opens in the editor; issued
        // documents open in the document view, either in a new tab or in the current one.
        var screen = drafts || d.isDraft ? MScreen.editor(d.id) : MScreen.doc(d.id);
        if (newTab) router.newTab(screen); else router.push(screen);
    }

    // Space shows the document's PDF without opening it; a draft gets a rendered preview.
    void peek(Doc d) => Job.launch(async () => {
        // A draft is rendered through previewPdf with its issue date, and its title has no number;
        // an issued document uses its stored PDF, and the title includes the number.
        try {
            if (d.isDraft) {
                var p = await app.api.previewPdf(d.id, d.issueDate);
                DeskPeek.show(p.bytes, I18n.t(d.typeName) + " · " + d.clientName);
            }
            else DeskPeek.show(await app.api.viewPdf(d.id), $"{I18n.t(d.typeName)} | {d.shownNumber} · {d.clientName}");
        }
        catch (ApiException e) { app.toast(e.message); }
        catch { }
    });

    /// Writes every issued or cancelled doc in the selection into one chosen folder, keeping each
    /// file's own name.
    void downloadPicked(List<Doc> picked) => Job.launch(async () => {
        // Cancelling the folder picker returns null and ends the job before anything changes.
        var dir = await WinFiles.folder("שמירה כאן");
        if (dir is null) return;
        // Only issued or cancelled documents are written; any other picks are neither attempted
        // nor counted.
        var docs = picked.Where(d => d.status is "issued" or "cancelled").ToList();
        saving = true;
        // Redrawing the panel right after setting saving makes the download button show its
        // progress label.
        selectionChanged();
        var done = 0;
        try {
            foreach (var d in docs) {
                // Each document's failure, including a rejected file name, is swallowed so the
                // rest still get saved; done counts only successful writes.
                try {
                    var f = await app.api.documentPdf(d);
                    await File.WriteAllBytesAsync(fileIn(dir, f.name), f.bytes);
                    done++;
                }
                catch { }
            }
        }
        finally {
            // The finally clears the saving state even if the loop throws.
            saving = false;
            selectionChanged();
        }
        // The toast reports a full count, or a partial "done of total", for example 4 saved of 5.
        app.toast(done == docs.Count ? I18n.t("{0} מסמכים נשמרו").Replace("{0}", $"{done}")
            : I18n.t("נשמרו {0} מתוך {1} מסמכים").Replace("{0}", $"{done}").Replace("{1}", $"{docs.Count}"));
    });

    /// The path of a file named `name` directly inside `dir`; any folder part of the name is dropped.
    static string fileIn(string dir, string name) {
        // Backslashes are turned into slashes first so GetFileName strips Windows-style folders
        // too: "a\\b\\x.pdf" becomes "x.pdf".
        var file = Path.GetFileName(name.Replace('\\', '/'));
        // An empty name, ".", or ".." would point at the folder itself or its parent, so it
        // throws; the caller counts that as a failure.
        if (file.Length == 0 || file is "." or "..") throw new IOException("invalid file name");
        return Path.Combine(dir, file);
    }

    // ----- filters -----

    /// Drops whatever the new filters hid from the selection, too, then redraws both halves.
    void refilter() {
        var visible = rowsNow();
        // Keeps only the picks that are still visible: sel {a,b} with visible rows {b,c} becomes
        // {b}.
        sel.IntersectWith(visible.Select(d => d.id));
        live.Redraw();
    }

    Control filterBar(int shown, int total, List<Doc> rows) {
        // The search box is created once and reused. Because an Avalonia control can have only one
        // parent, it is removed from the previous bar before being placed in the new one.
        search ??= makeSearch();
        if (search.Parent is Panel oldHost) oldHost.Children.Remove(search);
        // This local named period shadows the field, so the field is reached through this.period
        // throughout.
        var period = Ui.HS(8, search,
            MDeskFilter.Make(G.docPeriods().FirstOrDefault(x => x.key == this.period).label ?? "כל התקופות",
                this.period.Length > 0, () => G.docPeriods().Where(x => x.key != "range").Select(x =>
                    MDeskFilter.Item(x.label, () => { this.period = x.key; refilter(); })).ToList()),
            MDeskFilter.Make(types.Count == 0 ? "סוג המסמך" : string.Join(", ", types.Select(typeName)),
                types.Count > 0, () => new List<Control>()
                    .Concat([MDeskFilter.Item("הכול", () => { types.Clear(); refilter(); })])
                    .Concat((app.catalog?.types ?? VList<DocType>.Empty).Select(t => MDeskFilter.Check(t.name, types.Contains(t.key), on => {
                        // Ticking or unticking a type updates the key set and refilters straight
                        // away.
                        if (on) types.Add(t.key); else types.Remove(t.key);
                        refilter();
                    }))).ToList()),
            drafts ? null : MDeskFilter.Make(statuses.Count == 0 ? "סטטוס" : string.Join(", ",
                    G.STATUS_FILTER.Where(s => statuses.Contains(s.key)).Select(s => I18n.t(s.label))),
                statuses.Count > 0, () => new List<Control>()
                    .Concat([MDeskFilter.Item("הכול", () => { statuses.Clear(); refilter(); })])
                    .Concat(G.STATUS_FILTER.Select(s => MDeskFilter.Check(s.label, statuses.Contains(s.key), on => {
                        // Status checks behave like the type checks, against the fixed
                        // STATUS_FILTER list.
                        if (on) statuses.Add(s.key); else statuses.Remove(s.key);
                        refilter();
                    }))).ToList()),
            drafts ? null : MDeskFilter.Make(method.Length > 0 ? (app.catalog?.method(method)?.name ?? method) : "אמצעי תשלום",
                method.Length > 0, () => new List<Control>()
                    .Concat([MDeskFilter.Item("הכול", () => { method = ""; refilter(); })])
                    .Concat((app.catalog?.methods ?? VList<PayMethod>.Empty).Select(pm =>
                        MDeskFilter.Item(pm.name, () => { method = pm.key; refilter(); }))).ToList()),
            amountFilter());

        // The right side shows shown/total and exports the currently filtered rows.
        var right = Ui.HS(8,
            DeskText.T($"{shown}/{total}", 11, 400, W.c.inkMuted),
            MDeskSmallBtn.Make("ייצוא ל-CSV", () => exportCsv(rows), Icons.Download));

        return MDeskBar.Make(period, right);
    }

    MDeskSearch makeSearch() {
        // The box starts with the current query, so a rebuilt search keeps its text.
        var s = new MDeskSearch(query, "חיפוש ברשימה");
        s.changed += q => {
            query = q;
            // The server is queried only from two characters on, while local filtering runs on
            // every change.
            if (q.Length >= 2) m.searchServer(q);
            refilter();
        };
        return s;
    }

    /// <summary>
    /// Falls back to the raw key when the catalog is missing or lacks the type.
    /// </summary>
    string typeName(string key) => I18n.t(app.catalog?.type(key)?.name ?? key);

    Control amountFilter() {
        // Active when either bound has text; the label shows the raw text, so a minimum alone of
        // 100 reads "100–".
        var active = minAmount.Length > 0 || maxAmount.Length > 0;
        var box = new Border {
            Height = 24, Padding = new Thickness(9, 0), CornerRadius = new CornerRadius(6),
            Background = active ? W.c.deskSelSoft : W.c.deskField, Cursor = Ui.Hand,
            Child = Ui.HS(5, DeskText.T(active ? minAmount + "–" + maxAmount : I18n.t("סכום"), 12, active ? 600 : 400,
                    active ? W.c.seriesInk : W.c.ink1),
                new IconView(Icons.Chevron, 9, W.c.inkMuted)),
        };
        Ui.OnClick(box, () => {
            // Both fields are seeded with the current text each time the flyout opens.
            MField lo = new("מסכום") { Text = minAmount }, hi = new("עד סכום") { Text = maxAmount };
            var flyout = new Flyout();
            flyout.Content = Ui.VS(10, HorizontalAlignment.Left,
                Ui.Fill(lo),
                Ui.Fill(hi),
                Ui.HS(8,
                    new MBtn("איפוס", MBtnKind.grey, compact: true, onClick: () => {
                        // Reset clears both bounds and refilters.
                        minAmount = ""; maxAmount = "";
                        flyout.Hide();
                        refilter();
                    }),
                    new MBtn("סגירה", MBtnKind.blue, compact: true, onClick: () => {
                        // Close stores the text exactly as typed; parsing happens later in
                        // rowsNow.
                        minAmount = lo.Text;
                        maxAmount = hi.Text;
                        flyout.Hide();
                        refilter();
                    }))).With(v => { v.Width = 208; v.Margin = new Thickness(16); v.FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; });
            flyout.ShowAt(box);
        });
        return box;
    }

    // ----- table -----

    Control table(List<Doc> rows) {
        // The sorts treat a missing number as 0 and a missing date as empty. Type and client
        // compare in the current culture. Amount compares shownTotal regardless of currency, and
        // status compares translated labels.
        List<DeskCol<Doc>> cols =
        [
            new() {
                id = "num",
                title = I18n.t("מספר"),
                width = 74,
                sort = (a, b) => (a.number ?? 0).CompareTo(b.number ?? 0),
                cell = (d, _) => DeskText.T(d.numberText ?? d.number?.ToString() ?? "—"),
            },
            new() {
                id = "date",
                title = I18n.t("תאריך"),
                width = 112,
                sort = (a, b) => string.CompareOrdinal(a.issueDate ?? "", b.issueDate ?? ""),
                cell = (d, on) => DeskText.T(G.heDate(d.issueDate), paint: DeskText.ink(on, W.c.ink2)),
            },
            new() {
                id = "type",
                title = I18n.t("סוג"),
                width = 140,
                sort = (a, b) => string.Compare(I18n.t(a.typeName), I18n.t(b.typeName), StringComparison.CurrentCulture),
                cell = (d, on) => DeskText.T(I18n.t(d.typeName), paint: DeskText.ink(on, W.c.ink2)),
            },
            new() {
                id = "client",
                title = I18n.t("לקוח"),
                sort = (a, b) => string.Compare(a.clientName, b.clientName, StringComparison.CurrentCulture),
                cell = (d, _) => DeskText.T(d.clientName),
            },
            new() {
                id = "amount",
                title = I18n.t("סכום"),
                width = 120,
                end = true,
                sort = (a, b) => a.shownTotal.CompareTo(b.shownTotal),
                cell = (d, _) => DeskText.T(G.money(d.shownTotal, d.currency)).With(t => t.FlowDirection = FlowDirection.LeftToRight),
            },
            new() {
                id = "status",
                title = I18n.t("סטטוס"),
                width = 96,
                sort = (a, b) => string.Compare(I18n.t(G.statusOf(a).text), I18n.t(G.statusOf(b).text), StringComparison.CurrentCulture),
                cell = (d, _) => { var s = G.statusOf(d); return MDeskChip.Make(s.text, s.tone); },
            },
        ];
        // The table gets a per-kind id, the same sel set with selectionChanged as its callback,
        // and a year-month group key (the first seven characters of the issue date, or empty). The
        // older-documents button appears only for issued documents while the model reports more.
        return new MDeskTable<Doc>((drafts ? "drafts" : "docs"), cols, rows, d => d.id,
            sel, selectionChanged,
            (d, newTab) => open(d, newTab),
            menu, peek, d => d.issueDate is { } x ? x.take(7) : "", groupName,
            m.more && !drafts ? MDeskSmallBtn.Make(m.loadingOlder ? "טוענים…" : "מסמכים ישנים יותר", () => m.loadOlder()) : null);
    }

    /// Right-click actions: the row's own for one document, a bulk download for several.
    List<RowAct> menu(List<Doc> docs) {
        // One document gets its row actions minus view. Several issued-side documents get a single
        // download item naming the count. Drafts with several picks get nothing.
        if (docs.Count == 1) return RowActions.doc(docs[0], router).Where(a => a.id != "view").ToList();
        if (!drafts) return new List<RowAct> {
            new("dl", I18n.t("הורדת {0} מסמכים").Replace("{0}", $"{docs.Count}"), Icons.Download, () => downloadPicked(docs)) };
        return new List<RowAct>();
    }

    /// "2025-03" reads as a calendar month, so the group heading can say "מרץ 2025" instead.
    static string groupName(string ym) => YearMonth.parseOrNull(ym) is { } d ? I18n.t(G.monthLabel(d)) : I18n.t("בלי תאריך");

    // ----- panel -----

    Control panel(List<Doc> picked, List<Doc> rows) {
        // One pick shows the detail view, and several show a summary; with zero picks, the switch
        // falls through to the overview below.
        switch (picked.Count) {
            case 1:
                return MDeskPanel.Make(one(picked[0]).ToArray());
            case > 1: {
                // The receipt button appears only when eligible. The download button is compact
                // only when there is no receipt button above it, so the first button in the column
                // is the compact one.
                var buttons = Ui.VS(8, HorizontalAlignment.Left,
                    receiptAct(picked) is { } r ? MDeskPanelBtn.Make(r.label, r.run, compact: true, icon: Icons.Receipt) : null,
                    drafts ? null : MDeskPanelBtn.Make(saving ? "שומרים…" : "הורדה", () => downloadPicked(picked),
                        compact: receiptAct(picked) is null, icon: Icons.Download),
                    MDeskPanelBtn.Make("ייצוא ל-CSV", () => exportCsv(picked)),
                    MDeskPanelBtn.Make("ביטול הבחירה", () => { sel.Clear(); live.Redraw(); }));
                return MDeskPanel.Make(
                    DeskText.T(I18n.t("נבחרו {0} מסמכים").Replace("{0}", $"{picked.Count}"), 15, 650),
                    DeskText.T(sumText(picked), 22, 700),
                    Ui.Fill(buttons));
            }
        }
        // Without picks, the panel summarizes the filtered rows: their count and their ILS total.
        var right = Ui.VS(8, HorizontalAlignment.Left,
            MDeskKV.Make(drafts ? "טיוטות מוצגות" : "מסמכים מוצגים", $"{rows.Count}"),
            MDeskKV.Make("סך הכול", sumText(rows)));
        if (!drafts) {
            // Open documents are those whose status text equals the open label; their count and
            // sum are added for the issued list only.
            var open = rows.Where(d => G.statusOf(d).text == "פתוח").ToList();
            right.Children.Add(MDeskKV.Make("פתוחים", $"{open.Count} · {sumText(open)}"));
        }
        return MDeskPanel.Make(
            DeskText.T(I18n.t(drafts ? "בחרו טיוטה כדי לראות את פרטיה" : "בחרו מסמך כדי לראות את פרטיו"), 13, paint: W.c.inkMuted, maxLines: 0),
            Ui.Fill(right),
            DeskText.T(I18n.t("לחיצה כפולה פותחת, רווח מציג את המסמך, ולחיצה ימנית מראה מה אפשר לעשות."), 11, paint: W.c.inkMuted, maxLines: 0));
    }

    IEnumerable<Control> one(Doc d) {
        yield return Ui.HS(10,
            new Border {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromUInt32(W.c.Dark ? 0xFF1C2E47u : 0xFFDCEBFCu)),
                Child = new IconView(Icons.Docs, 20, new SolidColorBrush(Color.FromUInt32(W.c.Dark ? 0xFF9CC3F5u : 0xFF1F6FD1u)))
                    .With(v => { v.HorizontalAlignment = HorizontalAlignment.Center; v.VerticalAlignment = VerticalAlignment.Center; }),
            },
            Ui.VS(2, HorizontalAlignment.Left,
                DeskText.T(d.isDraft ? I18n.t(d.typeName) : $"{I18n.t(d.typeName)} | {d.shownNumber}", 14, 650, maxLines: 2),
                DeskText.T(d.clientName, 12, 400, W.c.inkMuted)));
        var st = G.statusOf(d);
        // The amount sits in the first column and the status chip in the third, with the star
        // column between them pushing the chip to the far edge.
        yield return Ui.Fill(new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") }.With(g => {
            g.Children.Add(DeskText.T(G.money(d.shownTotal, d.currency), 22, 700).With(t => t.FlowDirection = FlowDirection.LeftToRight));
            var chip = MDeskChip.Make(st.text, st.tone);
            chip.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chip, 2);
            g.Children.Add(chip);
        }));
        // A null is passed for each detail that does not apply. The due date shows only when the
        // type prints it, and the sent date keeps the first ten characters of originalAt.
        yield return Ui.Fill(new Border {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(9),
            Background = W.c.deskTable,
            Child = Ui.VS(8, HorizontalAlignment.Left,
                MDeskKV.Make("תאריך", G.heDate(d.issueDate)),
                d.dueDate is { Length: > 0 } due && G.showsDueOnPaper(d.type) ? MDeskKV.Make("לתשלום עד", G.heDate(due)) : null,
                d.paidTotal > 0 ? MDeskKV.Make("שולם", G.money(d.paidTotal, d.currency)) : null,
                d.vatTotal > 0 ? MDeskKV.Make("מע״מ", G.money(d.vatTotal, d.currency)) : null,
                d.allocationNumber is { Length: > 0 } alloc ? MDeskKV.Make("מספר הקצאה", alloc) : null,
                d.originalAt.Length > 0 ? MDeskKV.Make("נשלח ללקוח", G.heDate(d.originalAt.take(10))) : null,
                d.origin == "imported" ? MDeskKV.Make("מקור", I18n.t("יובא מתוכנה אחרת")) : null),
        });
        // For an issued document with a linked counterpart, the label depends on whether this
        // document is the cancelling receipt. The linked amount is formatted in this document's
        // currency, and the eye opens the other document in the current tab.
        if (!d.isDraft && d.minusPair is { } other) yield return Ui.Fill(Ui.VS(6, HorizontalAlignment.Left,
            DeskText.T(I18n.t(d.isMinusReceipt ? "מבטלת את" : "בוטלה בקבלה"), 11, 600, W.c.inkMuted),
            Ui.Fill(new Border {
                Padding = new Thickness(12, 0), CornerRadius = new CornerRadius(9), Background = W.c.deskTable,
                Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 8),
                    Children = {
                        DeskText.T($"{I18n.t(other.typeName)} | {other.number}", 12, 600).With(t => { t.VerticalAlignment = VerticalAlignment.Center; }),
                        DeskText.T(G.money(other.amount, d.currency), 12, paint: null).With(t => { t.FlowDirection = FlowDirection.LeftToRight; t.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(t, 1); }),
                        new Border {
                            Width = 22, Height = 22, Background = Brushes.Transparent, Cursor = Ui.Hand,
                            Margin = new Thickness(8, 0, 0, 0),
                            Child = new IconView(Icons.Eye, 15, W.c.icon).With(v => { v.HorizontalAlignment = HorizontalAlignment.Center; v.VerticalAlignment = VerticalAlignment.Center; }),
                        }.With(v => { ToolTip.SetTip(v, I18n.t("צפייה במסמך")); Ui.OnClick(v, () => router.push(MScreen.doc(other.id))); Grid.SetColumn(v, 2); }),
                    } },
            })));
        var acts = RowActions.doc(d, router);
        var actions = Ui.VS(8, HorizontalAlignment.Left);
        // n counts the non-danger buttons so that only the first is compact; danger actions
        // follow, then quick view for issued documents.
        var n = 0;
        foreach (var a in acts.Where(x => !x.danger))
            actions.Children.Add(MDeskPanelBtn.Make(a.label, a.run, compact: n++ == 0, icon: a.icon));
        foreach (var a in acts.Where(x => x.danger))
            actions.Children.Add(MDeskPanelBtn.Make(a.label, a.run, danger: true, icon: a.icon));
        if (!d.isDraft) actions.Children.Add(MDeskPanelBtn.Make("תצוגה מהירה (רווח)", () => peek(d), icon: Icons.Eye));
        yield return Ui.Fill(actions);
    }

    /// <summary>
    /// CSV quoting wraps the value and doubles inner quotes: ab"c becomes "ab""c".
    /// </summary>
    static string q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    void exportCsv(List<Doc> rows) {
        // With nothing selected, every given row is exported; otherwise only the given rows that
        // are selected.
        var pick = sel.Count == 0 ? rows : rows.Where(d => sel.Contains(d.id)).ToList();
        List<string> lines = ["מספר,תאריך,סוג,לקוח,סכום,מטבע,סטטוס"];
        lines.AddRange(pick.Select(d => string.Join(",", q(d.numberText ?? d.number?.ToString() ?? ""), q(d.issueDate ?? ""),
            q(d.typeName), q(d.clientName), d.shownTotal.toPlainString(), d.currency, q(G.statusOf(d).text))));
        // Lines are joined with CRLF and encoded as UTF-8, with three fixed bytes placed before
        // the text.
        var data = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", lines))).ToArray();
        // The save dialog is offered a default name per kind.
        Job.launch(async () => await WinFiles.save(data, drafts ? "drafts.csv" : "documents.csv"));
    }

    /// <summary>
    /// This key decides when the live view rebuilds: a change in the rows shown or their data,
    /// error, more flag or loading state. Selection changes use Redraw or selectionChanged instead.
    /// </summary>
    object show() => (m.shown?.toVList(), m.error, m.more, m.loadingOlder);
}
