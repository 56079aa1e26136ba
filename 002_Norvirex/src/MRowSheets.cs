using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static Norvirex.W;
using Panel = Avalonia.Controls.Panel;

namespace Norvirex;

/// <summary>
/// The two sheets a document row can raise above the list: the document's PDF
/// preview, and the choice of a receipt's payments to put on a tax invoice.
/// </summary>
public static class MRowSheets
{
    /// <summary>
    /// The sheet for the shared holder's current kind, redrawn whenever the
    /// kind changes. The row actions set the kind; closing a sheet clears it.
    /// </summary>
    public static Control Make()
    {
        // The holder is read once here, so the sheet follows that one instance; the second
        // function tells the live view which value to watch for a redraw.
        RowSheet s = RowSheet.shared;
        return new Live(() => build(s), () => s.kind, s);
    }

    static Control build(RowSheet s) => s.kind switch
    {
        RowSheet.Kind.preview p => new MSheet(p.title, () => s.kind = null, new MPdfPages(p.pdf, 524).Pad(0, 12, 0, 0), 560),
        RowSheet.Kind.receiptPays r => new PaysSheet(r.dd),
        // No sheet: an empty panel that lets clicks through to the list.
        _ => new Panel { IsHitTestVisible = false },
    };

    /// "On which payments? | Select all", one row per payment of the receipt,
    /// the total the invoice will carry, and continue / cancel.
    ///
    /// The picking set and the busy flag are the sheet's own, so re-picking a
    /// payment redraws this instance instead of rebuilding it.
    sealed class PaysSheet : Panel
    {
        readonly DocDetail dd;
        readonly HashSet<int> picked;
        bool busy;

        public PaysSheet(DocDetail dd)
        {
            this.dd = dd;
            // Starts with every open payment picked; covered payments never enter the set.
            picked = dd.payments.Where(p => !p.covered).Select(p => p.lineNo).ToHashSet();
            draw();
        }

        void draw()
        {
            RowSheet s = RowSheet.shared;
            List<Payment> open = dd.payments.Where(p => !p.covered).ToList();
            List<Payment> chosen = open.Where(p => picked.Contains(p.lineNo)).ToList();
            // The invoice total is capped at what the document has not yet invoiced; a missing
            // amount counts as zero, and a missing uninvoiced amount caps the total at zero. With
            // payments of 300 and 500 picked and 600 uninvoiced, the total shows 600.
            decimal sum = Math.Min(chosen.Aggregate(0m, (a, p) => a + (p.amount ?? 0m)), dd.doc.uninvoiced ?? 0m);

            Grid bar = new() { ColumnDefinitions = new("*,Auto"), Margin = new(0, 12, 0, 6) };
            bar.Children.Add(Ui.T("על אילו תשלומים בקבלה?", 14.3, 400, c.ink2));
            MBtn all = new("בחירת הכול", MBtnKind.link, chev: true, onClick: () =>
            {
                // Adds only open payments, so covered ones stay out of the set.
                picked.UnionWith(open.Select(p => p.lineNo));
                draw();
            });
            Grid.SetColumn(all, 1);
            bar.Children.Add(all);

            StackPanel list = new() { Orientation = Orientation.Vertical };
            list.Children.Add(bar);

            foreach (Payment p in dd.payments)
            {
                // Copied so each row's click handler keeps its own payment.
                Payment pp = p;
                // A covered payment always draws unchecked, even if its number were in the set.
                bool on = !p.covered && picked.Contains(p.lineNo);
                Border ck = new()
                {
                    Width = 20, Height = 20, CornerRadius = new(5),
                    Background = on ? c.series1 : Brushes.Transparent,
                    BorderBrush = on ? Brushes.Transparent : c.border,
                    BorderThickness = new(1.5),
                    Child = on ? new IconView(Icons.Check, 14, c.onSeries)
                        { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null,
                };
                // A covered payment lists the invoices that already cover it; an open one shows
                // its cheque due date when it has one, otherwise the date it was paid.
                string sub = p.covered ? I18n.t("יש עליו חשבונית מס") + " | " + string.Join(", ", p.invoicedBy)
                    : p.chequeDue.Length > 0 ? I18n.t("לפירעון") + " " + G.heDate(p.chequeDue)
                    : G.heDate(p.paidDate);
                StackPanel mid = Ui.VS(2, HorizontalAlignment.Left,
                    Ui.TV(G.payLabel(p, true), 14.3, 600),
                    Ui.TV(sub, 13, 400, c.inkMuted));
                Grid row = new()
                {
                    ColumnDefinitions = new("Auto,12,*,Auto"),
                    Margin = new(0, 10), Opacity = p.covered ? 0.5 : 1,
                };
                row.Children.Add(ck);
                Grid.SetColumn(mid, 2);
                row.Children.Add(mid);
                TextBlock amt = MAmount.Make(G.money(p.amount ?? 0m, dd.doc.currency), 14.3, 400);
                Grid.SetColumn(amt, 3);
                row.Children.Add(amt);
                Border hit = new() { Child = row, Background = Brushes.Transparent, Cursor = Ui.Hand };
                Ui.OnClick(hit, () =>
                {
                    // Covered rows are dimmed and ignore clicks.
                    if (pp.covered) return;
                    // Toggles: if removing fails the payment was not picked, so it is added.
                    if (!picked.Remove(pp.lineNo)) picked.Add(pp.lineNo);
                    draw();
                });
                list.Children.Add(Ui.Fill(hit));
                list.Children.Add(MRowLine.Make());
            }

            Grid total = new() { ColumnDefinitions = new("*,Auto"), Margin = new(0, 12, 0, 0) };
            total.Children.Add(Ui.T("סה״כ לחשבונית", 15.5, 650));
            TextBlock sumT = MAmount.Make(G.money(sum, dd.doc.currency), 15.5, 650);
            Grid.SetColumn(sumT, 1);
            total.Children.Add(sumT);
            list.Children.Add(total);

            // Disabled when nothing is picked. The chosen list is the one taken when this draw
            // ran, and every toggle redraws, so it matches what is on screen.
            MBtn cont = new("המשך לחשבונית", MBtnKind.blue, disabled: chosen.Count == 0, busy: busy, stretch: true, onClick: () =>
            {
                // Marks the button busy and redraws before the work starts, so the spinner shows
                // while the invoice is made.
                busy = true;
                draw();
                Job.launch(async () =>
                {
                    bool done = await RowActions.invoiceReceipt(dd, chosen, MRouter.shared);
                    busy = false;
                    // On success the sheet closes by clearing the kind; on failure it redraws
                    // here, leaving the picks as they were.
                    if (done) s.kind = null; else draw();
                });
            });
            Grid foot = new() { ColumnDefinitions = new("*,9,*") };
            foot.Children.Add(cont);
            MBtn cancel = new("ביטול", MBtnKind.ghost, stretch: true, onClick: () => s.kind = null);
            Grid.SetColumn(cancel, 2);
            foot.Children.Add(cancel);

            // Each draw replaces the whole content, so the sheet holds only the latest MSheet.
            base.Children.Clear();
            base.Children.Add(new MSheet("חשבונית מס על", () => s.kind = null, list, 440, foot: foot));
        }
    }
}
