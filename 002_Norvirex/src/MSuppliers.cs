/*
 * Two Avalonia list views for the same kind of tab: one lists suppliers, the other lists expense
 * categories and can add new ones. Each view asks the API for its data when it is attached, stores
 * the result or an error message, and calls Redraw, after which build either shows a waiting view
 * or assembles the bar, the table and a side panel. The table and the view share one selection
 * set, and every selection change rebuilds the side panel and refreshes the router's subtitle,
 * status and actions for the tab. Both views also register "sel1" and "sel3" snapshot actions that
 * select the first one or three rows once data has arrived.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex
{
    /// <summary>
    /// Suppliers view whose rows are keyed by their position in the ordered list, so selection is
    /// tracked by index strings rather than by any field of the supplier.
    /// </summary>
    public sealed class MSuppliers : Decorator
    {
        private readonly System.Guid tab;
        private readonly AppModel app = AppModel.instance;
        private readonly MRouter router = MRouter.shared;
        /// <summary>
        /// Stays null until the load succeeds, which is what build and the snapshot actions test
        /// for.
        /// </summary>
        private List<Supplier>? list;
        /// <summary>
        /// Shown by the waiting view when the load fails; a cancelled load leaves it null.
        /// </summary>
        private string? error;
        private readonly Live live;
        /// <summary>
        /// Holds row ids ("0", "1", …) and is handed to the table, which updates it in place before
        /// calling selectionChanged.
        /// </summary>
        private readonly HashSet<string> sel = new HashSet<string>();
        /// <summary>
        /// Replaced on every build, so selectionChanged always writes into the panel slot of the
        /// tree currently shown.
        /// </summary>
        private Border panelHost = new Border();
        private readonly ListsActs acts = new ListsActs();

        public MSuppliers(System.Guid tab)
        {
            this.tab = tab;
            router.setTitle(tab, "ספקים");
            live = new Live(build);
            Child = live;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Registered on each attach, so they overwrite any actions another view left under the
            // same keys; the guard keeps them from firing before the list exists. Because ids are
            // positions, "0" is the first supplier after ordering.
            SnapshotActs.table["sel1"] = acts.When(() => list != null, delegate
            {
                sel.Clear();
                sel.Add("0");
                live.Redraw();
            });
            SnapshotActs.table["sel3"] = acts.When(() => list != null, delegate
            {
                sel.Clear();
                sel.UnionWith(new[] { "0", "1", "2" });
                live.Redraw();
            });
            Job.launch(async () =>
            {
                // The API result is put through G.supplierOrder before it is stored, which fixes
                // the positions that become row ids.
                try { list = G.supplierOrder(await app.api.suppliers()); }
                catch (ApiException ex) { error = ex.message; }
                catch (System.OperationCanceledException) { }
                catch (System.Exception ex) { error = ex.Message; }
                // Runs after success and after every caught failure, so the waiting view can show
                // the error or the table can appear.
                live.Redraw();
            });
        }

        /// <summary>
        /// Pairs each supplier with its index as a string id; for three suppliers this gives "0",
        /// "1" and "2".
        /// </summary>
        private static List<(string id, Supplier row)> rowsOf(List<Supplier> l) =>
            l.Select((s, i) => (id: $"{i}", row: s)).ToList();

        private Control build()
        {
            List<Supplier>? l = list;
            if (l == null) return ListsBits.Waiting(error);
            List<(string id, Supplier row)> rows = rowsOf(l);
            Border bar = MDeskBar.Make(ListsBits.BarLine("הספקים מההוצאות שנרשמו"));
            Control body = rows.Count == 0 ? MDeskEmpty.Make("עוד אין ספקים") : table(rows);
            // Must be assigned before selectionChanged below, otherwise the panel would be placed
            // into the previous, discarded Border.
            panelHost = new Border();
            Grid root = MDeskList.Make(bar, body, panelHost);
            selectionChanged();
            acts.Drawn();
            return root;
        }

        private void selectionChanged()
        {
            List<Supplier>? l = list;
            if (l == null) return;
            // Recomputes the ids with rowsOf so they match the ids the table uses; any stale id in
            // sel that is past the end of the list matches nothing.
            List<Supplier> picked = rowsOf(l).Where(r => sel.Contains(r.id)).Select(r => r.row).ToList();
            panelHost.Child = panel(picked, l);
            router.setSub(tab, ListsBits.Count("{0} ספקים", l.Count));
            router.setStatus(tab, null);
            router.setActs(tab);
        }

        private Control panel(List<Supplier> picked, List<Supplier> l)
        {
            // A single pick gets a detail panel; no pick or several picks fall through to a
            // summary.
            if (picked.Count == 1)
            {
                Supplier s = picked[0];
                return MDeskPanel.Make(
                    MDeskPanelHead.Make(s.name, s.taxId, Icons.Truck),
                    MDeskKVBox.Make(
                        ListsBits.KV("סיווג עיקרי", I18n.t(s.mainCategory)),
                        ListsBits.KV("מסמכים", s.count.ToString()),
                        ListsBits.KV("לפני מע״מ", G.money(s.net))));
            }
            // With no selection the net total covers every supplier, otherwise only the picked
            // ones; picking two suppliers with net 100 and 250 shows 350, while the count line
            // still shows the size of the whole list.
            IEnumerable<Supplier> scope = picked.Count == 0 ? l : picked;
            return MDeskPanel.Make(MDeskKVBox.Make(
                ListsBits.KV("ספקים", l.Count.ToString()),
                ListsBits.KV("לפני מע״מ", G.money(scope.Aggregate(0m, (a, s) => a + s.net)))));
        }

        private Control table(List<(string id, Supplier row)> rows)
        {
            var cols = new List<DeskCol<(string id, Supplier row)>>
            {
                new DeskCol<(string id, Supplier row)>
                    { id = "name", title = I18n.t("ספק"),
                      sort = (a, b) => string.Compare(a.row.name, b.row.name, System.StringComparison.CurrentCulture),
                      cell = (r, _) => ListsBits.Cell(r.row.name) },
                new DeskCol<(string id, Supplier row)>
                    { id = "tax", title = I18n.t("מספר עוסק"), width = 120,
                      sort = (a, b) => string.CompareOrdinal(a.row.taxId, b.row.taxId),
                      cell = (r, on) => ListsBits.Cell(r.row.taxId, on: DeskText.ink(on, W.c.ink2), mono: true) },
                new DeskCol<(string id, Supplier row)>
                    { id = "cat", title = I18n.t("סיווג עיקרי"), width = 170,
                      sort = (a, b) => string.CompareOrdinal(I18n.t(a.row.mainCategory), I18n.t(b.row.mainCategory)),
                      cell = (r, on) => ListsBits.Cell(I18n.t(r.row.mainCategory), on: DeskText.ink(on, W.c.ink2)) },
                new DeskCol<(string id, Supplier row)>
                    { id = "count", title = I18n.t("מסמכים"), width = 80, end = true,
                      sort = (a, b) => a.row.count.CompareTo(b.row.count),
                      cell = (r, _) => ListsBits.Cell(r.row.count.ToString(), mono: true) },
                new DeskCol<(string id, Supplier row)>
                    { id = "net", title = I18n.t("לפני מע״מ"), width = 120, end = true,
                      sort = (a, b) => a.row.net.CompareTo(b.row.net),
                      cell = (r, _) => ListsBits.Cell(G.money(r.row.net), mono: true, rtl: true) }
            };
            // The last argument is an empty handler, so that table event does nothing in this
            // view.
            return new MDeskTable<(string id, Supplier row)>("suppliers", cols, rows, r => r.id, sel,
                selectionChanged, (_, _) => { });
        }
    }

    /// <summary>
    /// Expense category view: same load, build and select cycle as the supplier view, but rows are
    /// keyed by category id and the panel can create a new category.
    /// </summary>
    public sealed class MClasses : Decorator
    {
        private readonly System.Guid tab;
        private readonly AppModel app = AppModel.instance;
        private readonly MRouter router = MRouter.shared;
        private VList<ExpenseCategory>? list;
        private string? error;
        private readonly Live live;

        /// <summary>
        /// Holds the text typed for a new category across rebuilds; the field is recreated from it
        /// each time the panel is built, so typing survives a redraw.
        /// </summary>
        private string newName = "";
        private readonly HashSet<string> sel = new HashSet<string>();
        private Border panelHost = new Border();
        private readonly ListsActs acts = new ListsActs();

        public MClasses(System.Guid tab)
        {
            this.tab = tab;
            router.setTitle(tab, "סיווגי הוצאות");
            live = new Live(build);
            Child = live;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            SnapshotActs.table["sel1"] = acts.When(() => list != null, delegate
            {
                sel.Clear();
                // Uses the real category ids of the first entry; the null fallback covers the list
                // being cleared between the guard check and this body.
                sel.UnionWith((list ?? VList<ExpenseCategory>.Empty).Take(1).Select(c => c.id));
                live.Redraw();
            });
            SnapshotActs.table["sel3"] = acts.When(() => list != null, delegate
            {
                sel.Clear();
                sel.UnionWith((list ?? VList<ExpenseCategory>.Empty).Take(3).Select(c => c.id));
                live.Redraw();
            });
            Job.launch(load);
        }

        /// <summary>
        /// Reused after a successful add, so a new category appears through the same path as the
        /// first load.
        /// </summary>
        private async Task load()
        {
            try { list = await app.api.expenseCategories(); }
            catch (ApiException ex) { error = ex.message; }
            catch (System.OperationCanceledException) { }
            catch (System.Exception ex) { error = ex.Message; }
            live.Redraw();
        }

        private Control build()
        {
            VList<ExpenseCategory>? l = list;
            if (l == null) return ListsBits.Waiting(error);
            Border bar = MDeskBar.Make(ListsBits.BarLine("הסיווגים של ההוצאות, וכמה מהן מוכר למס ולמע״מ"));
            Control body = l.Count == 0 ? MDeskEmpty.Make("אין מה להציג") : table(l);
            panelHost = new Border();
            Grid root = MDeskList.Make(bar, body, panelHost);
            selectionChanged();
            acts.Drawn();
            return root;
        }

        private void selectionChanged()
        {
            VList<ExpenseCategory>? l = list;
            if (l == null) return;
            // Stale ids from a previous load simply match no category.
            List<ExpenseCategory> picked = l.Where(c => sel.Contains(c.id)).ToList();
            panelHost.Child = panel(picked);
            router.setSub(tab, ListsBits.Count("{0} סיווגים", l.Count));
            router.setStatus(tab, null);
            router.setActs(tab);
        }

        private Control panel(List<ExpenseCategory> picked)
        {
            List<Control> kids = new List<Control>();
            if (picked.Count == 1)
            {
                ExpenseCategory c = picked[0];
                kids.Add(MDeskPanelHead.Make(I18n.t(c.name), "", Icons.ItemLines));
                kids.Add(MDeskKVBox.Make(
                    ListsBits.KV("מוכר למס הכנסה", G.plain(c.taxShare) + "%"),
                    ListsBits.KV("מע״מ לניכוי", G.plain(c.vatShare) + "%"),
                    ListsBits.KV("הוצאות", c.count.ToString())));
            }
            // The add controls appear only when the app grants the expenses.edit permission;
            // without it the panel shows details alone, or nothing when not exactly one category
            // is picked.
            if (app.can("expenses.edit"))
            {
                kids.Add(new ListsText(DeskText.T(I18n.t("סיווג חדש"), 13, 650))
                { Margin = new Thickness(0, picked.Count == 1 ? 8 : 0, 0, 0) });
                MField field = new MField(null, newName, "שם הסיווג החדש", false);
                field.box.Name = "classes-new";
                Control addBtn = MDeskPanelBtn.Make("הוספה", () =>
                {
                    // The button stays clickable while dimmed, so the click checks the trimmed
                    // name again and ignores blank input.
                    if (StringExt.trim(newName).Length > 0) add(field);
                }, true, false, Icons.Plus);
                // The button's original cursor is kept so it can be restored when the name becomes
                // non-blank again.
                Cursor cursor = addBtn.Cursor;
                void setEnabled()
                {
                    bool dim = StringExt.trim(newName).Length == 0;
                    addBtn.Opacity = dim ? 0.25 : 1;
                    addBtn.Cursor = dim ? Cursor.Default : cursor;
                }
                // Each keystroke updates newName and the button state without a full redraw.
                field.changed += t =>
                {
                    newName = t;
                    setEnabled();
                };
                setEnabled();
                kids.Add(field);
                kids.Add(addBtn);
            }
            return MDeskPanel.Make(kids.ToArray());
        }

        private void add(MField field)
        {
            // The trimmed name is taken before the job starts, so later typing does not change
            // what is sent.
            string n = StringExt.trim(newName);
            Job.launch(async () =>
            {
                try
                {
                    // The three nulls leave the other category properties unset in the request.
                    await app.api.createExpenseCategory(n, null, null, null);
                    newName = "";
                    field.Text = "";
                    // Reloading calls Redraw, which rebuilds the panel with the now-empty field.
                    await load();
                }
                catch (ApiException ex) { app.toast(ex.message); }
                catch { }
            });
        }

        private Control table(VList<ExpenseCategory> l)
        {
            var cols = new List<DeskCol<ExpenseCategory>>
            {
                new DeskCol<ExpenseCategory>
                    { id = "name", title = I18n.t("סיווג"),
                      sort = (a, b) => string.CompareOrdinal(I18n.t(a.name), I18n.t(b.name)),
                      cell = (c, _) => ListsBits.Cell(I18n.t(c.name)) },
                new DeskCol<ExpenseCategory>
                    { id = "tax", title = I18n.t("מוכר למס הכנסה"), width = 130, end = true,
                      sort = (a, b) => a.taxShare.CompareTo(b.taxShare),
                      cell = (c, on) => ListsBits.Cell(G.plain(c.taxShare) + "%",
                          on: DeskText.ink(on, W.c.ink2), mono: true) },
                new DeskCol<ExpenseCategory>
                    { id = "vat", title = I18n.t("מע״מ לניכוי"), width = 120, end = true,
                      sort = (a, b) => a.vatShare.CompareTo(b.vatShare),
                      cell = (c, on) => ListsBits.Cell(G.plain(c.vatShare) + "%",
                          on: DeskText.ink(on, W.c.ink2), mono: true) },
                new DeskCol<ExpenseCategory>
                    { id = "count", title = I18n.t("הוצאות"), width = 90, end = true,
                      sort = (a, b) => a.count.CompareTo(b.count),
                      cell = (c, _) => ListsBits.Cell(c.count.ToString(), mono: true) }
            };
            // Passes a new list built from the VList, with each category's id as its row key.
            return new MDeskTable<ExpenseCategory>("classes", cols, l.ToList(), c => c.id, sel,
                selectionChanged, (_, _) => { });
        }
    }
}
