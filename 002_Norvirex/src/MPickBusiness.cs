/*
 * Shows a card with one tappable row per business in app.businesses and switches the app to the
 * tapped business. Each tap records the row's id in busy, redraws so that row shows a spinner,
 * then awaits app.selectBusiness off the tap handler. Whether the call succeeds or fails, busy is
 * cleared and the list is redrawn; an ApiException also shows its message as a toast. draw
 * rebuilds every row from scratch, so busy is the only state carried between redraws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;


namespace Norvirex;
/// <summary>A user with more than one business picks where to work.</summary>
public sealed class MPickBusiness : Panel {
    private readonly AppModel app = AppModel.instance;
    private readonly Border card = new();
    /// <summary>
    /// Id of the business whose selection is in progress, or null when none; it only decides which
    /// row gets the spinner.
    /// </summary>
    private string? busy = null;
    public MPickBusiness() {
        var stack = Ui.VS(16, HorizontalAlignment.Center,
            new MLogo(44, dev: MRoot.isDevServer(app.store.serverUrl)),
            Ui.T("באיזה עסק עובדים עכשיו?", 19, 650, align: TextAlignment.Start),
            Ui.Fill(card), new MBtn("יציאה", MBtnKind.link, onTap: () => app.logout()));
        stack.Width = 440;
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(stack);
        draw();
    }



    /// <summary>
    /// Builds a fresh row list and replaces card.Child with it, discarding the previous rows, so it
    /// can run as often as busy changes.
    /// </summary>
    private void draw() {
        var rows = new List<Control>();
        foreach (BusinessRef b in app.businesses) {
            // Copied to a local so each row's click lambda captures its own business id rather
            // than the loop variable.
            string id = b.id;
            // Avatar square holding the first character of the name, taken with take(1).
            var mark = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = W.c.avatar,
                Child = LayoutExt.Centered(Ui.TV(b.name.take(1), 15, 650, Brushes.White, 0, TextAlignment.Start)) };
            var text = Ui.VS(2, HorizontalAlignment.Left, Ui.TV(b.name, 15.4, 600, maxLines: 1, align: TextAlignment.Start), Ui.TV(G.businessPickDesc(b), 13.2, color: W.c.inkMuted, maxLines: 1, align: TextAlignment.Start));
            text.Margin = new Thickness(12, 0, 0, 0);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Children.Add(mark);
            Grid.SetColumn(text, 1); row.Children.Add(text);
            // Only the row whose id equals busy gets the spinner in its third, auto-sized column.
            if (busy == id) {
                var spin = new MSpinner(); Grid.SetColumn(spin, 2); row.Children.Add(spin);
            }
            // Grid is Panel, not a Decorator: Padding would silently do nothing
            // here. Wrap it in a Border.
            var body = Hover.HoverRow(new Border { Child = row, Padding = new Thickness(12), Background = Brushes.Transparent,
                Cursor = Ui.Hand }, radius: 8);
            Ui.OnClick(body, () => pick(id));
            rows.Add(Ui.Fill(body));
        }
        card.Child = MCard.Make(8, rows.ToArray());
    }
    private void pick(string id) {
        // Busy is set and the list redrawn before the async call starts, so the spinner appears at
        // once.
        busy = id;
        draw();
        Job.launch(async () => {
            try {
                await app.selectBusiness(id);
            } catch (ApiException e) {
                app.toast(e.message);
            } catch {
            } finally {
                // Runs on every outcome, including swallowed non-API exceptions, so the spinner
                // never stays after the call ends.
                busy = null;
                draw();
            }
        });
    }
}
