/*
 * Two list desks share one pattern: the item catalog with search, selection and an edit sheet, and
 * a read-only list of every payment row. Each desk hands its model and a build callback to Live,
 * which draws a waiting view until data arrives and then the desk. On each draw, build makes fresh
 * table and panel hosts, and selectionChanged fills the side panel and the router's subtitle,
 * status and actions from the current selection. The selection set and the catalog query are
 * fields, so they outlast each redraw. Snapshot acts registered on attach drive selection, search
 * and the sheet.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

//  The inventory and payment desks — Items (the shared catalog) and Receipts.
//  The panel, table, and search look exactly as the other desks.

// ==== Items (the shared catalog) ====

//  The catalog — searchable and sortable.
//  Selecting a row shows its details on the side; opening a row or "item" opens the item sheet.
public sealed class MItems : Decorator
{
    /// <summary>
    /// Key for every router call, so the title, subtitle, status and actions land on this desk's
    /// own tab.
    /// </summary>
    private readonly Guid tab;
    private readonly AppModel app = AppModel.instance;
    private readonly MRouter router = MRouter.shared;
    private readonly ItemsModel m = new(AppModel.instance);
    /// <summary>
    /// Kept across rebuilds and handed to a newly made search box, so the filter text outlasts a
    /// redraw.
    /// </summary>
    private string query = "";
    /// <summary>
    /// Item ids, not row positions; the table gets this same set by reference, so the table's
    /// clicks and the snapshot acts change one selection.
    /// </summary>
    private readonly HashSet<string> sel = [];
    private readonly Live live;
    /// <summary>
    /// Shares a Panel with live and is added after it, so an open sheet draws over the desk; it is
    /// emptied when no sheet is open.
    /// </summary>
    private readonly Panel sheetHost = new();
    private MDeskSearch? search;
    /// <summary>
    /// count, tableHost and panelHost are replaced on every build; refresh and selectionChanged
    /// always write into the most recently built ones.
    /// </summary>
    private TextBlock count = new();
    private Border tableHost = new();
    private Border panelHost = new();
    private readonly ListsActs acts = new();

    public MItems(Guid tab)
    {
        this.tab = tab;
        router.setTitle(tab, I18n.t("קטלוג מוצרים או שירותים"));
        // build makes the content, and Live also gets the (items, error) pair and the model.
        live = new Live(() => build(), () => (m.items, m.error), m);
        var host = new Panel();
        host.Children.Add(live);
        host.Children.Add(sheetHost);
        Child = host;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Starts the model before registering acts; every act except "new" is wrapped by
        // acts.When, which is given the condition that items have loaded.
        m.start();
        // Selects from the full catalog, not the filtered rows; selectionChanged later keeps only
        // ids that still pass the query.
        SnapshotActs.table["sel1"] = acts.When(() => m.items != null, () =>
        { sel.Clear(); sel.UnionWith(all.Take(1).Select(it => it.id)); refresh(); });
        SnapshotActs.table["sel3"] = acts.When(() => m.items != null, () =>
        { sel.Clear(); sel.UnionWith(all.Take(3).Select(it => it.id)); refresh(); });
        SnapshotActs.table["new"] = () => openSheet(null);
        SnapshotActs.table["edit1"] = acts.When(() => m.items != null, () =>
        { if (all.FirstOrDefault() is { } first) openSheet(first); });
        //  Find runs through the live box:
        //  find types a name, find0 a name that is not there, which is the empty state.
        SnapshotActs.table["find"] = acts.When(() => m.items != null, () => { if (search != null) search.box.Text = "עיצוב"; });
        // Typing into the live box fires its changed event, so the query and table update as if a
        // user had typed.
        SnapshotActs.table["find0"] = acts.When(() => m.items != null, () => { if (search != null) search.box.Text = "zzzz"; });
    }

    /// <summary>
    /// Falls back to an empty list before loading, so Take, Count and matching work without null
    /// checks.
    /// </summary>
    private VList<Item> all => m.items ?? VList<Item>.Empty;

    private Control build()
    {
        // Before the first load, shows the waiting view with any error and a retry that calls
        // m.load.
        if (m.items == null) return ListsBits.Waiting(m.error, () => m.load());
        search ??= makeSearch();
        // The search box is reused across rebuilds, and an Avalonia control may have only one
        // parent, so it is detached from the old bar first.
        if (search.Parent is Panel existing) existing.Children.Remove(search);
        search.HorizontalAlignment = HorizontalAlignment.Left;
        count = ListsBits.Text("", 11, 400, W.c.inkMuted, 1);
        var bar = MDeskBar.Make(search, Ui.HS(8,
            new ListsText(count),
            MDeskSmallBtn.Make("פריט חדש", () => openSheet(null), Icons.Plus, true)
        ));
        tableHost = new Border();
        panelHost = new Border();
        var desk = MDeskList.Make(bar, tableHost, panelHost);
        // Fills the new table and panel hosts before the desk is returned to Live.
        refresh();
        acts.Drawn();
        return desk;
    }

    private MDeskSearch makeSearch()
    {
        var s = new MDeskSearch(query, "שם, מק״ט או תיאור");
        // Each change stores the query and refilters at once; nothing is rebuilt, only the table
        // and panel are replaced.
        s.changed += q => { query = q; refresh(); };
        return s;
    }

    //  Filtering, sorting, and the selection all live in the table, transient to this window.
    private void refresh()
    {
        if (m.items == null) return;
        var rows = G.matching(all, query);
        // Shows matches over the catalog size, for example 3/10 when three of ten items match the
        // query.
        count!.Text = rows.Count + "/" + all.Count;
        // Two empty messages: one when the catalog itself is empty, another when it has items but
        // none match.
        tableHost!.Child = rows.Count == 0
            ? MDeskEmpty.Make(all.Count == 0 ? "עוד אין פריטים בקטלוג" : "לא נמצאו פריטים")
            : table(rows);
        // Called after every refilter, so the panel and router status follow the filter as well as
        // the selection.
        selectionChanged();
    }

    //  One item shows its price, description, and an edit button.
    private void selectionChanged()
    {
        if (m.items == null) return;
        // Ids hidden by the filter stay in sel but are not picked; with two selected and one
        // filtered out, the panel shows the single visible item.
        var rows = G.matching(all, query);
        var picked = rows.Where(it => sel.Contains(it.id)).ToList();
        panelHost!.Child = panel(picked);
        router.setSub(tab, ListsBits.Count("{0} פריטים", all.Count));
        router.setStatus(tab, ListsBits.Count("מוצגים {0}", rows.Count));
        // The edit action is offered only when exactly one item is picked.
        router.setActs(tab, picked.Count == 1
            ? new global::System.Collections.Generic.List<RowAct> { new("itemedit", "עריכה", Icons.Edit, () => openSheet(picked[0])) }
            : []);
    }

    private Control panel(List<Item> picked)
    {
        if (picked.Count == 1)
        {
            var it = picked[0];
            // The price shown prefers the gross unit price and falls back to the net one; the
            // description block is left out when the description is empty.
            return MDeskPanel.Make(
                MDeskPanelHead.Make(it.name, it.sku, Icons.Box),
                ListsBits.Big(G.money(it.grossUnitPrice ?? it.unitPrice)),
                it.description.Length == 0 ? null
                    : MDeskKVBox.Make(new ListsText(DeskText.T(it.description, 12, 400, W.c.ink1, 0))),
                MDeskPanelBtn.Make("עריכה", () => openSheet(it), true, false, Icons.Edit)
            );
        }
        // Both no selection and a multiple selection show this same catalog summary.
        return MDeskPanel.Make(
            ListsBits.Lead("בחרו פריט כדי לראות את פרטיו"),
            MDeskKVBox.Make(ListsBits.KV("פריטים בקטלוג", all.Count.ToString())),
            MDeskHint.Make("לחיצה כפולה פותחת פריט לעריכה.")
        );
    }

    private Control table(List<Item> list)
    {
        // Name sorts by current culture, sku by ordinal, price by gross-or-net value; the
        // description column has no comparer.
        var cols = new List<DeskCol<Item>>
        {
            new() { id = "name", title = I18n.t("שם"),
                sort = (a, b) => string.Compare(a.name, b.name, global::System.StringComparison.CurrentCulture),
                cell = (it, _) => ListsBits.Cell(it.name) },
            new() { id = "desc", title = I18n.t("תיאור"), width = 260,
                cell = (it, on) => ListsBits.Cell(it.description, DeskText.ink(on, W.c.ink2)) },
            new() { id = "sku", title = I18n.t("מק״ט"), width = 120,
                sort = (a, b) => string.CompareOrdinal(a.sku, b.sku),
                cell = (it, on) => ListsBits.Cell(it.sku, DeskText.ink(on, W.c.ink2), mono: true) },
            new() { id = "price", title = I18n.t("מחיר"), width = 120, end = true,
                sort = (a, b) => (a.grossUnitPrice ?? a.unitPrice).CompareTo(b.grossUnitPrice ?? b.unitPrice),
                cell = (it, _) => ListsBits.Cell(G.money(it.grossUnitPrice ?? it.unitPrice), mono: true, end: true) },
        };
        // Rows are keyed by item id against the shared sel; opening a row and the one-row context
        // menu both open the sheet.
        return new MDeskTable<Item>("items", cols, list, it => it.id, sel, selectionChanged,
            open: (it, _) => openSheet(it),
            menu: its => its.Count == 1 ? [new RowAct("itemedit", "עריכה", Icons.Edit, () => openSheet(its[0]))] : []);
    }

    private void openSheet(Item? it)
    {
        // Cleared first so at most one sheet is ever open.
        sheetHost.Children.Clear();
        // After a save or delete the sheet closes and the catalog model reloads, which redraws the
        // list.
        sheetHost.Children.Add(MItemSheet.Make(it, closeSheet, () => { closeSheet(); m.load(); }));
    }
    private void closeSheet() => sheetHost.Children.Clear();
}

//  New or edit an item — the shared catalog row.
//  The name is required; an empty price counts as zero.
public static class MItemSheet
{
    public static Control Make(Item? item, Action onClose, Action onSaved)
    {
        var app = AppModel.instance;
        var name = new MField("שם", item?.name ?? "");
        var sku = new MField("מק״ט", item?.sku ?? "", mono: true);
        var desc = new MField("תיאור", item?.description ?? "");
        // The field edits the net unitPrice, not the gross one the list shows; a new item starts
        // empty.
        var price = new MField("מחיר לפני מע״מ", item != null ? G.editable(item.unitPrice) : "", mono: true, numeric: true);
        MBtn save = null!;
        // Save starts disabled when the trimmed name is empty; the name handler below keeps it in
        // step.
        save = new MBtn("שמירה", MBtnKind.blue, false, null, false, StringExt.trim(name.Text).Length == 0, true, () =>
        {
            // An empty price is parsed as "0"; a price that fails to parse shows a toast and
            // returns before the button turns busy.
            if (G.parseDecimal(price.Text.Length == 0 ? "0" : price.Text) is not { } p)
            { app.toast("המחיר אינו תקין"); return; }
            save.Busy = true;
            // For an edit, with copies the existing record so its id and untouched fields carry
            // over; for a new item it starts from a blank Item. The gross price is set to null and
            // only the net price is written.
            var next = (item ?? new Item()) with
            {
                name = StringExt.trim(name.Text),
                sku = StringExt.trim(sku.Text),
                description = StringExt.trim(desc.Text),
                unitPrice = p,
                grossUnitPrice = null,
            };
            // Updates when an item was given, else creates, then refreshes the catalog, toasts and
            // calls onSaved. An ApiException's message is toasted; other exceptions end with no
            // message, and finally always clears Busy.
            Job.launch(async () =>
            {
                try
                {
                    if (item != null) await app.api.updateItem(item.id, next); else await app.api.createItem(next);
                    await app.refreshCatalog();
                    app.toast("הפריט נשמר");
                    onSaved();
                }
                catch (ApiException x) { app.toast(x.message); }
                catch { }
                finally { save.Busy = false; }
            });
        }, false);
        name.changed += t => save.Disabled = StringExt.trim(t).Length == 0;
        // Only an existing item gets a delete button.
        var deleteRow = item == null ? null : new MBtn("מחיקת הפריט", MBtnKind.danger, false, null, false, false, true, () =>
        {
            if (item is not { } saved) return;
            Job.launch(async () =>
            {
                try
                {
                    await app.api.deleteItem(saved.id);
                    app.toast("הפריט נמחק");
                    // Delete reuses onSaved, so the sheet closes and the list reloads just as
                    // after a save.
                    onSaved();
                }
                catch (ApiException x) { app.toast(x.message); }
                catch { }
            });
        }, false);
        var actions = Ui.VS(9, HorizontalAlignment.Stretch, save, deleteRow);
        var body = new Border
        {
            Child = Ui.VS(12, HorizontalAlignment.Left, name, sku, desc, price)
        };
        body.Padding = new Thickness(0, 14, 0, 0);
        // The title depends on whether an item was given; the sheet is 440 wide.
        return new MSheet(item == null ? "פריט חדש" : "הפריט או השירות", onClose, body, 440, null, actions);
    }
}

// ==== Receipts (every payment logged on a document) ====

//  Every payment row across every document, and what that total comes to.
//  Opening a row goes to its document.
public sealed class MReceipts : Decorator
{
    private readonly Guid tab;
    private readonly Live live;
    private readonly MRouter router = MRouter.shared;
    private readonly PaymentsModel m = new(AppModel.instance);
    /// <summary>
    /// Holds row positions as strings ("0", "1", ...), not payment ids, so after a reload the same
    /// keys point at whichever rows now sit there.
    /// </summary>
    private readonly HashSet<string> sel = [];
    private Border panelHost = new();
    private readonly ListsActs acts = new();

    public MReceipts(Guid tab)
    {
        this.tab = tab;
        router.setTitle(tab, "תקבולים");
        // Watches the total as well as the rows, so a changed total alone also reaches Live.
        live = new Live(() => build(), () => (m.rows, m.total, m.error), m);
        Child = live;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        m.start();
        // Unlike the catalog desk, these acts redraw the whole Live, because build is what calls
        // selectionChanged.
        SnapshotActs.table["sel1"] = acts.When(() => m.rows != null, () =>
        { sel.Clear(); sel.Add("0"); live.Redraw(); });
        SnapshotActs.table["sel3"] = acts.When(() => m.rows != null, () =>
        { sel.Clear(); sel.UnionWith(["0", "1", "2"]); live.Redraw(); });
    }

    //  Each row keyed by the line it sits on.
    private static List<(string, PaymentRow)> rowsOf(VList<PaymentRow> all) =>
        all.Select((p, i) => ($"{i}", p)).ToList();

    private Control build()
    {
        // Before the rows load, shows the waiting view with a retry that calls m.load.
        if (m.rows == null) return ListsBits.Waiting(m.error, () => m.load());
        var all = m.rows;
        var bar = MDeskBar.Make(ListsBits.BarLine("כל שורות התשלום שנרשמו על המסמכים"));
        var rows = rowsOf(all);
        // With no rows, the empty message takes the table's place.
        var table = rows.Count == 0 ? MDeskEmpty.Make("עוד אין תקבולים") : this.table(rows);
        panelHost = new Border();
        var desk = MDeskList.Make(bar, table, panelHost);
        // Runs only after panelHost is replaced, so the panel lands in the desk just built.
        selectionChanged();
        acts.Drawn();
        return desk;
    }

    //  One payment shows who paid, by what, and its details.
    private void selectionChanged()
    {
        if (m.rows is not { } all) return;
        // Each row's key is its index as a string, for example the third row is "2", and picks are
        // matched by that key.
        var picked = rowsOf(all).Where(r => sel.Contains(r.Item1)).Select(r => r.Item2).ToList();
        panelHost!.Child = panel(picked, all);
        router.setSub(tab, ListsBits.Count("{0} תקבולים", all.Count));
        // The status line takes the model's overall total, put in for {0} after translation.
        router.setStatus(tab, I18n.t("סך הכול {0}").Replace("{0}", G.money(m.total)));
        router.setActs(tab, picked.Count == 1
            ? new global::System.Collections.Generic.List<RowAct> { new("viewdoc", "צפייה במסמך", Icons.Eye, () => router.push(MScreen.doc(picked[0].documentId))) }
            : []);
    }

    private Control panel(List<PaymentRow> picked, VList<PaymentRow> all)
    {
        if (picked.Count == 1)
        {
            var p = picked[0];
            // The panel shows the amount in the row's own currency, the document number, and the
            // joined details line when it is not empty.
            var details = MReceipts.receiptDetails(p);
            return MDeskPanel.Make(
                MDeskPanelHead.Make(p.clientName, I18n.t(p.methodName) + " · " + G.heDate(p.paidDate), Icons.Receipt),
                ListsBits.Big(G.money(p.amount, p.currency)),
                MDeskKVBox.Make(ListsBits.KV("מסמך", p.number), details.Length == 0 ? null : ListsBits.KV("", details)),
                MDeskPanelBtn.Make("צפייה במסמך", () => router.push(MScreen.doc(p.documentId)), true, false, Icons.Eye)
            );
        }
        // Several picks show their count and a sum of amountIls, not of the per-row amount the
        // table shows; none picked shows the overall total, the row count and the top method.
        var fact = picked.Count > 1
            ? MDeskKVBox.Make(ListsBits.KV("נבחרו", $"{picked.Count}"),
                ListsBits.KV("סכום", G.money(picked.Aggregate(0m, (a, r) => a + r.amountIls))))
            : MDeskKVBox.Make(ListsBits.KV("סה״כ תקבולים", G.money(m.total)),
                ListsBits.KV("מספר תקבולים", all.Count.ToString()),
                ListsBits.KV("האמצעי הנפוץ", I18n.t(topName(all))));
        return MDeskPanel.Make(picked.Count > 1 ? ListsBits.Empty() : ListsBits.Lead("בחרו תקבול כדי לראות את פרטיו"), fact);
    }

    /// <summary>
    /// Sums amountIls per methodKey and names the method with the largest sum; for example cash 100
    /// + 50 against cheque 120 gives cash at 150. The label kept is the methodName of the last row
    /// seen for that key, and no rows give a dash.
    /// </summary>
    private static string topName(IEnumerable<PaymentRow> rows)
    {
        var byMethod = new Dictionary<string, decimal>();
        var label = new Dictionary<string, string>();
        foreach (var r in rows) { byMethod[r.methodKey] = byMethod.GetValueOrDefault(r.methodKey) + r.amountIls; label[r.methodKey] = r.methodName; }
        if (byMethod.Count == 0) return "—";
        var top = byMethod.MaxBy(kvp => kvp.Value);
        return label.TryGetValue(top.Key, out var l) ? l : "—";
    }

    private Control table(List<(string, PaymentRow)> rows)
    {
        var cols = new List<DeskCol<(string, PaymentRow)>>
        {
            // Dates sort by ordinal order of the raw string, and methods by ordinal order of their
            // translated names; amounts sort by amountIls, though the cell shows amount with its
            // currency.
            new() { id = "date", title = I18n.t("תאריך"), width = 104,
                sort = (a, b) => string.CompareOrdinal(a.Item2.paidDate, b.Item2.paidDate),
                cell = (r, on) => ListsBits.Cell(G.heDate(r.Item2.paidDate), DeskText.ink(on, W.c.ink2), mono: true) },
            new() { id = "doc", title = I18n.t("מסמך"), width = 84,
                sort = (a, b) => string.CompareOrdinal(a.Item2.number, b.Item2.number),
                cell = (r, _) => ListsBits.Cell(r.Item2.number, mono: true) },
            new() { id = "client", title = I18n.t("לקוח"), width = 200,
                sort = (a, b) => string.Compare(a.Item2.clientName, b.Item2.clientName, global::System.StringComparison.CurrentCulture),
                cell = (r, _) => ListsBits.Cell(r.Item2.clientName) },
            new() { id = "method", title = I18n.t("אמצעי"), width = 110,
                sort = (a, b) => string.CompareOrdinal(I18n.t(a.Item2.methodName), I18n.t(b.Item2.methodName)),
                cell = (r, on) => ListsBits.Cell(I18n.t(r.Item2.methodName), DeskText.ink(on, W.c.ink2)) },
            new() { id = "details", title = I18n.t("פרטים"),
                cell = (r, on) => ListsBits.Cell(MReceipts.receiptDetails(r.Item2), DeskText.ink(on, W.c.ink2)) },
            new() { id = "amount", title = I18n.t("סכום"), width = 116, end = true,
                sort = (a, b) => a.Item2.amountIls.CompareTo(b.Item2.amountIls),
                cell = (r, _) => ListsBits.Cell(G.money(r.Item2.amount, r.Item2.currency), mono: true, end: true) },
        };
        // A row opens its document in a new tab or in the current one. Rows are grouped by the
        // first seven characters of paidDate, read as a YearMonth; a key that does not parse gets
        // an empty group name.
        return new MDeskTable<(string, PaymentRow)>("receipts", cols, rows, r => r.Item1, sel, selectionChanged,
            open: (r, newTab) => { if (newTab) router.newTab(MScreen.doc(r.Item2.documentId)); else router.push(MScreen.doc(r.Item2.documentId)); },
            group: r => StringExt.take(r.Item2.paidDate, 7),
            groupName: k => YearMonth.parseOrNull(k) is { } ym ? I18n.t(G.monthLabel(ym)) : ""
        );
    }

    //  Everything a customer needs to recognise a deposit — the bank's reference, the cheque or the
    //  card's digits — joined the way a line is written down.
    public static string receiptDetails(PaymentRow p)
    {
        // Bank code, branch and account are joined with hyphens, and empty parts are dropped, so
        // only a branch and account give "branch-account".
        var bank = new List<string> { p.bankCode, p.branchCode, p.accountNumber }.Where(s => s.Length > 0).ToList();
        // Each missing part becomes null and is dropped below; the line starts with the formatted
        // paid date when there is one, and a card without a brand shows only its masked last
        // digits.
        string[] parts =
        [
            p.paidDate.Length == 0 ? null! : G.heDate(p.paidDate),
            p.chequeNumber.Length == 0 ? null! : I18n.t("המחאה") + " " + p.chequeNumber,
            p.cardLast4.Length == 0 ? null! : string.Join(" ", new[] { p.cardBrand, "···" + p.cardLast4 }.Where(s => s.Length > 0)),
            bank.Count == 0 ? null! : string.Join("-", bank),
            p.reference.Length == 0 ? null! : p.reference,
        ];
        // The parts that remain are joined with bullets, so a cheque and a reference alone give
        // "cheque N • reference".
        return string.Join(" • ", parts.Where(x => x != null!));
    }
}
