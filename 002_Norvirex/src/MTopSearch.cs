using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Norvirex;

/// <summary>
/// The search box of the top bar. Typing, or focusing it with recent entries to show, opens the
/// results dropdown (MNavFound) under it; Up and Down move through the rows, Enter opens the
/// highlighted one or else the full search, Escape closes it. A rise of router.focusSearch puts
/// the focus in it.
/// </summary>
public static class MTopSearch
{
    // The last focus request served, shared by the boxes the bar builds again, so a request is
    // served once by whichever box is on screen.
    static int served;

    public static Control Make(MRouter router)
    {
        var app = AppModel.instance;
        var search = new MDeskSearch("", "חיפוש");
        var box = search.box;
        MNavFound? found = null;
        var pop = new Popup
        {
            PlacementTarget = search, Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true, ShouldUseOverlayLayer = true,
        };
        void close() => pop.IsOpen = false;
        void open()
        {
            var q = box.Text ?? "";
            // An empty box opens only onto recent entries; with none there is nothing to show.
            if (q.trim().Length == 0 && !MNavFound.HasRecent(app)) { close(); return; }
            if (found == null)
            {
                found = new MNavFound(q, close, v => { box.Text = v; box.CaretIndex = v.Length; });
                pop.Child = found;
            }
            else found.Query = q;
            pop.IsOpen = true;
        }
        // Typing opens it; emptying the box closes it, and the recent entries wait for the focus.
        search.changed += q => { if (q.trim().Length > 0) open(); else close(); };
        box.GotFocus += (_, _) => open();
        // Heard before the box's own keys, so Up and Down move the rows and not the caret.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Down or Key.Up:
                    if (!pop.IsOpen) open();
                    e.Handled = found != null && pop.IsOpen && found.Move(e.Key == Key.Down ? 1 : -1);
                    break;
                case Key.Enter:
                    e.Handled = true;
                    if (pop.IsOpen && found != null && found.OpenPicked()) break;
                    var q = (box.Text ?? "").trim();
                    if (q.Length == 0) break;
                    close();
                    RecentSearch.keep(app.store, app.business?.id ?? "", null, q);
                    router.push(MScreen.search(q));
                    break;
                case Key.Escape:
                    // The first Escape closes the dropdown and keeps the words; the next one is
                    // the box's own, which empties it.
                    if (!pop.IsOpen) break;
                    e.Handled = true;
                    close();
                    break;
            }
        }, RoutingStrategies.Tunnel);

        var host = new Panel { Children = { search, pop } };
        void focus()
        {
            if (router.focusSearch == served) return;
            served = router.focusSearch;
            Dispatcher.UIThread.Post(() => { box.Focus(); open(); });
        }
        Action heard = focus;
        host.AttachedToVisualTree += (_, _) => { router.changed += heard; focus(); };
        host.DetachedFromVisualTree += (_, _) => { router.changed -= heard; close(); };
        return host;
    }
}
