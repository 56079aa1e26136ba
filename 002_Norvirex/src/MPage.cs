/*
 * Builds a standard page and a footer row of links. Make stacks an optional header and the content
 * in a width-capped column inside a vertical-only ScrollViewer, and records the page title for the
 * tab in the shared router. It can also pin a bottom control below the scrolling area. MSiteFoot
 * builds three centered links that open pages on the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// דף עם גלילה, כותרת ותוכן.
public static class MPage
{
    /// כותרת אוטומטית בסרגל התוספות.
    public static Control Make(string title, Guid tab, Control content, Control? sub = null, Control? top = null, Control? trailing = null, Control? bottom = null)
    {
        var col = new StackPanel
        {
            Orientation = Orientation.Vertical,
            MaxWidth = 1120,
            Margin = new Thickness(24, 22, 24, 28),
        };
        // The header grid is only built when at least one of top, sub or trailing is given, so a
        // page with none of them starts directly with content.
        if (top != null || sub != null || trailing != null)
        {
            // Column 0 takes the remaining width for top and sub, and the Auto column holds
            // trailing at its natural size, vertically centered.
            var head = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 0, 0, 18) };
            head.Children.Add(Ui.VS(6, HorizontalAlignment.Left, top, sub));
            if (trailing != null) { Grid.SetColumn(trailing, 1); trailing.VerticalAlignment = VerticalAlignment.Center; head.Children.Add(trailing); }
            col.Children.Add(head);
        }
        col.Children.Add(content);
        {
            // setTitle is only called when the stored title for this tab differs, so rebuilding a
            // page with the same title leaves the router untouched.
            if (MRouter.shared.titles.GetValueOrDefault(tab) != title) MRouter.shared.setTitle(tab, title);
        }
        col.FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The ScrollViewer itself is pinned left-to-right, while the column inside follows
        // I18n.rtl, so only the page contents mirror for right-to-left text.
        Control page = new ScrollViewer { Content = col, FlowDirection = FlowDirection.LeftToRight, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        if (bottom == null) return page;
        // With a bottom control, a "*,Auto" grid gives the scroller all the height left after the
        // bottom row, so the bottom stays fixed while the page scrolls.
        var outer = new Grid { RowDefinitions = new("*,Auto") };
        outer.Children.Add(page);
        Grid.SetRow(bottom, 1);
        outer.Children.Add(bottom);
        return outer;
    }
}

/// קישורים שמופיעים בסוף דף
public static class MSiteFoot
{
    public static Control Make()
    {
        var app = AppModel.instance;
        var row = Ui.HS(22, new[] {
            ("/terms", "תנאי שימוש"),
            ("/privacy", "מדיניות פרטיות"),
            ("/accessibility", "הצהרת נגישות") }.Select<(string, string), Control>(i =>
        {
            var tb = Ui.T(i.Item2, 13, 400, W.c.inkMuted, 1, align: TextAlignment.Start);
            // A transparent background makes the whole Border area respond to hover and click, not
            // just the text glyphs.
            var link = new Border { Child = tb, Background = Brushes.Transparent,
                Cursor = Ui.Hand };
            link.PointerEntered += (_, _) => { tb.Foreground = W.c.seriesInk; tb.TextDecorations = TextDecorations.Underline; };
            link.PointerExited += (_, _) => { tb.Foreground = W.c.inkMuted; tb.TextDecorations = null; };
            // The path is appended to serverUrl as a plain string, so a serverUrl ending in a
            // slash would yield a double slash.
            Ui.OnClick(link, () => app.app.platform.open(new Uri(app.store.serverUrl + i.Item1)));
            return link;
        }).ToArray());
        row.HorizontalAlignment = HorizontalAlignment.Center;
        return Ui.Fill<StackPanel>(row);
    }
}
