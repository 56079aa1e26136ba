/*
 * Builds the phone's report hub: a tabs row, then two cards of report entries, with a host panel
 * layered above them for a full-screen report sheet. Tapping an entry either sends the router to
 * another screen (VAT is pushed, year-end is gone to) or opens a sheet in the host through show.
 * The sheet kind open in each tab is kept in a static map keyed by the tab's Guid. A view rebuilt
 * for a tab the router still holds therefore reopens the same sheet instead of starting from the
 * list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Platform.Storage;

namespace Norvirex;

/// <summary>
/// The report screens on a phone: a group of entries per kind of report, each opening a full
/// screen with its own range and year, like every other mobile tab.
/// </summary>
public sealed class MReports : Panel {
    readonly MRouter router = MRouter.shared;
    /// <summary>
    /// Shared across instances and keyed by tab; a null value records that the tab was showing the
    /// list with no sheet open.
    /// </summary>
    private static readonly Dictionary<Guid, string> sheets = new();
    private readonly string open;
    private readonly Guid tab;
    private MReportSheet sheetView;
    readonly Panel sheetHost = new Panel();
    public MReports(string open, Guid tab) {
        this.open = open; this.tab = tab;
        // Restoring needs both a router title for this tab and a recorded entry; otherwise any
        // leftover entry is dropped and the open argument decides what appears.
        bool tabWasThere = router.titles.ContainsKey(tab) && sheets.ContainsKey(tab);
        // The sheet host is added after the page, so a sheet placed in it is laid out over the
        // page.
        Children.Add(MPage.Make("הפקת דוחות", tab, body()));
        Children.Add(sheetHost);
        if (tabWasThere) show(sheets[tab]); else {
            sheets.Remove(tab);
            // For "vat" no sheet is opened: null is recorded, and the router replaces this screen
            // with the VAT screen, posted so it runs after the constructor has returned.
            if (open is not null) { string k = open; show(k == "vat" ? null : k);
                if (k == "vat") Dispatcher.UIThread.Post(() => router.replace(MScreen.vat));
            }
        }
    }
    /// <summary>
    /// Records the kind first so a later rebuild of this tab restores it; null only clears the
    /// host. The sheet gets a close callback that calls back here with null.
    /// </summary>
    void show(string kind) { sheets[tab] = kind; sheetHost.Children.Clear(); sheetView = null;
        if (kind is null) return;
        sheetView = new MReportSheet(kind, () => show(null));
        sheetHost.Children.Add(sheetView);
    }
    Control body() {
        var v = new StackPanel();
        v.Children.Add(MReportsTabs.Make("all").Pad(0, 0, 0, 12));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        var accounting = group("דוחות חשבונאיים", Icons.BxChart, 0xFF12A37F, RpDefs.dyn(0xFFE2F4EF, 0xFF1F302B), RpDefs.ACCOUNTING);
        // The export entry is left out of the authorities card.
        var authorities = group("דוחות לרשויות", Icons.BxGov, 0xFF2A78D6, RpDefs.dyn(0xFFE3EEFA, 0xFF222C38), RpDefs.AUTHORITIES.Where(r => r.key != "export"));
        accounting.VerticalAlignment = VerticalAlignment.Top; authorities.VerticalAlignment = VerticalAlignment.Top;
        // Column 1 is the 16-unit gap between the two cards.
        Grid.SetColumn(authorities, 2);
        grid.Children.Add(accounting); grid.Children.Add(authorities);
        v.Children.Add(grid);
        return v;
    }
    /// <summary>
    /// Row icons come from this key map rather than from RpDef.icon; any key not listed gets the
    /// generic document icon.
    /// </summary>
    static IconDef bxIcon(string key) => key switch {
        "yearend" => Icons.BxCal, "income" => Icons.BxReceipt, "expenses" => Icons.BxWallet,
        "pnl" => Icons.BxSwap, "vat" => Icons.BxPercent, "advance" => Icons.BxChart,
        "export" => Icons.BxDownload, "book" => Icons.BxBook, "continuity" => Icons.BxHash,
        _ => Icons.BxDoc
    };

    Control group(string t, IconDef icon, uint color, IBrush wash, IEnumerable<RpDef> list) {
        var v = new StackPanel();
        var head = Ui.HS(12, RpDefs.tile(icon, 22, RpDefs.argb(color), wash),
            Ui.T(t, 16.5, 700, maxLines: 1, align: TextAlignment.Start));
        head.HorizontalAlignment = HorizontalAlignment.Left;
        head.Margin = new Thickness(0, 14, 0, 12);
        v.Children.Add(head);
        foreach (RpDef r in list) {
            // A divider goes before every row, the first one included, so one sits right under the
            // header.
            v.Children.Add(MRowLine.Make());
            RpDef rr = r;
            // Each row is drawn by rowView with the hover flag; VAT and year-end go through the
            // router, and every other key opens its sheet in place.
            v.Children.Add(Hover.RowButton(h => rowView(rr, h), () => {
                if (rr.key == "vat") router.push(MScreen.vat);
                else if (rr.key == "yearend") router.go(MScreen.yearend);
                else show(rr.key);
            }, 0, Brushes.Transparent, false));
        }
        var card = new Border { Child = v, Padding = new Thickness(16, 0), CornerRadius = new CornerRadius(14),
            Background = W.c.surface1 };
        TextElement.SetForeground(card, W.c.ink1);
        return Ui.Fill(card);
    }
    static Control rowView(RpDef r, bool h) {
        // The title switches to the icon ink while hovered, and the three lines are pinned to
        // heights of 25, 20 and 20 so that every row lines up whatever its text.
        var text = Ui.VS(0, HorizontalAlignment.Left,
            RpDefs.line(Ui.T(r.title, 16.5, 600, h ? W.c.iconInk : W.c.ink1, maxLines: 1,
                align: TextAlignment.Start), 25),
            RpDefs.line(Ui.T(r.sub, 13.5, 400, W.c.ink2, maxLines: 1, align: TextAlignment.Start), 20).Pad(0, 1, 0, 0),
            RpDefs.line(Ui.T(r.who, 13.0, 400, W.c.inkMuted, maxLines: 1, align: TextAlignment.Start), 20).Pad(0, 3, 0, 0));
        text.VerticalAlignment = VerticalAlignment.Center;
        // Columns hold the icon tile, then text filling the rest, then a chevron.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 13),
            Background = Brushes.Transparent };
        var t = RpDefs.tile(bxIcon(r.key), 22, W.c.icon, RpDefs.dyn(0xFFF5F5F5, 0xFF2B2B2B), 40, 12);
        t.Margin = new Thickness(0, 0, 14, 0);
        t.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(t);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        var ch = new IconView(Icons.ChevronForward, 16, W.c.icon2)
            { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(ch, 2);
        row.Children.Add(ch);
        return row;
    }
}
