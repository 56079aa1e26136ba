/*
 * Shows every issued document that still has an open balance, ordered by due date, in a table with
 * a side panel and a summary bar. Live is handed build, a tuple of the model's docs, older count
 * and error, and the model itself. Each build filters the model's shown documents through
 * openDocs, makes the table or an empty message, and calls selectionChanged. selectionChanged
 * fills the panel and sends this tab's count, totals and actions to the router. The table and this
 * class share the sel set, and the table calls selectionChanged whenever the marking changes.
 */
namespace Norvirex;

/// <summary>The open-receivables desk: every issued document with an unpaid balance, oldest due date first, with the overdue
/// ones flagged. Above the list a summary bar; beside it a panel with the marked document, or the totals.</summary>
public sealed class MDue : Avalonia.Controls.Decorator
{
    readonly System.Guid tab;
    readonly Live live;
    readonly MRouter router = MRouter.shared;
    readonly DocsModel m = new(AppModel.instance);
    /// <summary>
    /// Holds the ids of marked documents; as a field it outlives each rebuild, and ids no longer
    /// open are simply not matched in selectionChanged.
    /// </summary>
    readonly HashSet<string> sel = [];
    /// <summary>
    /// Replaced on every build, so selectionChanged always writes into the border that is actually
    /// on screen.
    /// </summary>
    Avalonia.Controls.Border panelHost = new();
    readonly ListsActs acts = new();

    public MDue(System.Guid tab)
    {
        this.tab = tab;
        router.setTitle(tab, "חיובים פתוחים");
        live = new Live(build, () => (m.docs, m.older.Count, m.error), m);
        Child = live;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        m.start();
        // These snapshot actions mark the first one or three open documents, run only once shown
        // is non-null, and overwrite any earlier entries under the same keys in the shared table.
        SnapshotActs.table["sel1"] = acts.When(() => m.shown != null, () =>
            { sel.Clear(); sel.UnionWith((openDocs() ?? []).Take(1).Select(d => d.id)); live.Redraw(); });
        SnapshotActs.table["sel3"] = acts.When(() => m.shown != null, () =>
            { sel.Clear(); sel.UnionWith((openDocs() ?? []).Take(3).Select(d => d.id)); live.Redraw(); });
    }

    /// <summary>The open issued documents, oldest due date first.</summary>
    System.Collections.Generic.List<Doc>? openDocs()
    {
        var s = m.shown;
        // A null shown list means nothing is loaded yet, which build turns into the waiting view;
        // otherwise a document must be open and have status "issued".
        return s == null ? null : G.dueOrder(s.Where(d => G.isOpen(d) && d.status == "issued"));
    }

    Avalonia.Controls.Control build()
    {
        var open = openDocs();
        // The waiting view gets the model's error and a retry that calls load.
        if (open == null) return ListsBits.Waiting(m.error, () => m.load());

        var summary = MDeskBar.Make(ListsBits.BarLine("מסמכים שעוד לא שולמו במלואם"), null);
        Avalonia.Controls.Control body = open.Count == 0 ? MDeskEmpty.Make("אין חיובים פתוחים") : table(open);
        // Made fresh before selectionChanged runs, because that call sets this border's child.
        panelHost = new Avalonia.Controls.Border();
        var root = MDeskList.Make(summary, body, panelHost);
        // Runs once per build so the panel and router status match the freshly filtered list.
        selectionChanged();
        acts.Drawn();
        return root;
    }

    void selectionChanged()
    {
        var open = openDocs();
        if (open == null) return;
        // Totals cover all open documents, not just the marked ones.
        var totals = G.dueTotals(open, G.today());
        var picked = open.Where(d => sel.Contains(d.id)).ToList();
        panelHost.Child = panel(picked, open, totals);
        router.setSub(tab, ListsBits.Count("{0} מסמכים", open.Count));
        router.setStatus(tab, $"{I18n.t("סה״כ פתוח")} {G.money(totals.totalOpen)}  ·  {I18n.t("מתוכם באיחור")} {G.money(totals.late)}");
        // Actions are offered only when exactly one document is marked, and the one with id "view"
        // is dropped; two or more marked clears them.
        router.setActs(tab, picked.Count == 1 ? RowActions.doc(picked[0], router).Where(a => a.id != "view").ToList() : []);
    }

    /// <summary>The right panel: the document and a column of its buttons when exactly one document is marked, otherwise just the totals.</summary>
    Avalonia.Controls.Control panel(System.Collections.Generic.List<Doc> picked, System.Collections.Generic.List<Doc> open,
        (decimal totalOpen, decimal late) t)
    {
        // With zero or several marked, the panel falls through to the totals view.
        if (picked.Count == 1)
        {
            var d = picked[0];
            var col = Ui.VS(8, Avalonia.Layout.HorizontalAlignment.Left);
            var act = 0;
            // Danger actions are skipped; act++ == 0 is true only for the first button, which gets
            // the highlighted flag.
            foreach (var a in RowActions.doc(d, router).Where(a => !a.danger))
                col.Children.Add(MDeskPanelBtn.Make(a.label, a.run, act++ == 0, false, a.icon));
            return MDeskPanel.Make([
                MDeskPanelHead.Make($"{I18n.t(d.typeName)} | {d.shownNumber}", d.clientName),
                ListsBits.Big(G.money(G.openBalance(d), d.currency)),
                MDeskKVBox.Make([
                    ListsBits.KV("תאריך", G.heDate(d.issueDate)),
                    ListsBits.KV("לתשלום עד", G.heDate(d.dueDate ?? d.issueDate)),
                    ListsBits.KV("סכום המסמך", G.money(d.shownTotal, d.currency)),
                    d.paidTotal > 0 ? ListsBits.KV("שולם", G.money(d.paidTotal, d.currency)) : null]),
                Ui.Fill(col)]);
        }
        return MDeskPanel.Make([
            MDeskKVBox.Make([ListsBits.KV("סה״כ פתוח", G.money(t.totalOpen)), ListsBits.KV("מתוכם באיחור", G.money(t.late)),
                ListsBits.KV("מסמכים", $"{open.Count}")]),
            MDeskHint.Make("לחיצה כפולה פותחת את המסמך.")]);
    }

    /// <summary>The open-receivables table: number, due date, type, client, balance and overdue status.</summary>
    Avalonia.Controls.Control table(System.Collections.Generic.List<Doc> open)
    {
        // Sorting treats a missing number as 0 and compares date strings ordinally, falling back
        // to the issue date and then to "". Balances are compared after each row's ils call on its
        // open balance. The type column has no sort.
        var cols = new System.Collections.Generic.List<DeskCol<Doc>>
        {
            new() { id = "num", title = I18n.t("מספר"), width = 80,
                sort = (a, b) => (a.number ?? 0).CompareTo(b.number ?? 0),
                cell = (d, _) => ListsBits.Cell(d.shownNumber, null, true) },
            new() { id = "date", title = I18n.t("לתשלום עד"), width = 104,
                sort = (a, b) => string.CompareOrdinal(a.dueDate ?? a.issueDate ?? "", b.dueDate ?? b.issueDate ?? ""),
                cell = (d, on) => ListsBits.Cell(G.heDate(d.dueDate ?? d.issueDate), DeskText.ink(on, W.c.ink2), true) },
            new() { id = "type", title = I18n.t("סוג"), width = 130,
                cell = (d, on) => ListsBits.Cell(I18n.t(d.typeName), DeskText.ink(on, W.c.ink2)) },
            new() { id = "client", title = I18n.t("לקוח"),
                sort = (a, b) => string.Compare(a.clientName, b.clientName, System.StringComparison.CurrentCulture),
                cell = (d, _) => ListsBits.Cell(d.clientName, null) },
            new() { id = "bal", title = I18n.t("יתרה"), width = 120, end = true,
                sort = (a, b) => a.ils(G.openBalance(a)).CompareTo(b.ils(G.openBalance(b))),
                cell = (d, _) => ListsBits.Cell(G.money(G.openBalance(d), d.currency), null, true, true) },
            new() { id = "late", title = I18n.t("סטטוס"), width = 130,
                sort = (a, b) => G.daysLate(a).CompareTo(G.daysLate(b)),
                cell = (d, _) => { var l = G.daysLate(d); return MDeskChip.Make(l > 0 ? I18n.t("באיחור {0} ימים").Replace("{0}", $"{l}") : I18n.t("פתוח"), l > 0 ? Tone.crit : Tone.good); } },
        };
        // Rows are keyed by id. Opening a row pushes the document screen onto this tab, or opens
        // it in a new tab when asked. The row menu has actions only for a single row.
        return new MDeskTable<Doc>("due", cols, open, d => d.id, sel, selectionChanged,
            (d, newTab) => { if (newTab) router.newTab(MScreen.doc(d.id)); else router.push(MScreen.doc(d.id)); },
            ds => ds.Count == 1 ? RowActions.doc(ds[0], router) : []);
    }
}
