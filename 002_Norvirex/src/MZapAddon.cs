/*
 * Shows a page with example automations, buttons to open Zapier or Make, and the business's active
 * connections, plus a detail sheet for disconnecting one. load fetches from
 * app.api.zapConnections() into st or error, and build draws the page from those two fields
 * through the live view. The sheets layer is drawn separately by sheet and is driven by the open
 * field, so opening or closing a connection's details redraws only that layer. Data is loaded on
 * every attach and again whenever the app's revision counter moves.
 */
using Avalonia;using Avalonia.Controls;using Avalonia.Input;using Avalonia.Layout;using Avalonia.Media;using System;using System.Collections.Generic;using System.Linq;using System.Net;using System.Text.Json;using System.Text.RegularExpressions;using Norvirex;

namespace Norvirex
{
    // Zapier ו-Make: מחברים את Norvirex לאופנים אוטומטיים, בלי מתכנת.
    public sealed class MZapAddon : Panel
    {
        /// <summary>
        /// st holds the last loaded connections, error the last API error message, open the
        /// connection whose sheet is shown (null for none), and busy marks a disconnect in
        /// progress.
        /// </summary>
        ZapConnections? st; string? error; ZapConnection? open; bool busy;
        readonly AppModel app = AppModel.instance;
        readonly Live live, sheets;
        /// <summary>
        /// Revision seen at the last load; revision() compares against it so change events that
        /// leave the counter unchanged don't trigger a refetch.
        /// </summary>
        int lastRevision;
        public MZapAddon(System.Guid tab)
        {
            lastRevision = app.revision;
            live = new Live(build, () => (st, error), app);
            Children.Add(MPage.Make("Zapier ו-Make", tab,
                Ui.VS(0, HorizontalAlignment.Left,
                    Addon.hint("מחברים את Norvirex לאלפי אפליקציות, בלי מתכנת. כמה דוגמאות:", 22),
                    Ui.Fill(live))));
            // Added after the page, so it sits above it; redrawing it alone avoids rebuilding the
            // lists when the sheet opens or closes.
            sheets = new Live(sheet);
            Children.Add(sheets);
        }
        /// <summary>
        /// Subscribing on attach and unsubscribing on detach stops a removed page from reloading on
        /// app changes, and loading on each attach makes a reopened page fetch again.
        /// </summary>
        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); load(); app.changed += revision; }
        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e) { base.OnDetachedFromVisualTree(e); app.changed -= revision; }
        void revision() { if (app.revision != lastRevision) { lastRevision = app.revision; load(); } }
        /// <summary>
        /// An ApiException keeps st as it was and stores the message; build shows error only while
        /// st is null, so a failed reload after a good one keeps the old list on screen. Other
        /// exceptions are ignored, and the page is redrawn either way.
        /// </summary>
        void load() => Job.launch(async () =>
        { try { st = await app.api.zapConnections(); error = null; } catch (ApiException ex) { error = ex.message; } catch { } live.Redraw(); });

        /// <summary>
        /// Each pair is a trigger and its result, drawn as left ← right in the how-it-works box.
        /// </summary>
        static readonly (string, string)[] examples = [
            ("תשלום ב-PayPal", "חשבונית מס קבלה"),
            ("טופס באתר", "לקוח חדש ב-Norvirex"),
            ("מסמך חדש ב-Norvirex", "שורה ב-Google Sheets"),
            ("מסמך חדש ב-Norvirex", "הודעה בסלאק"),
        ];

        Control build()
        {
            var left = new StackPanel();
            for (int i = 0; i < examples.Length; i++)
            {
                if (i > 0) left.Children.Add(Addon.line());
                var r = Ui.HS(10,
                    Ui.T(examples[i].Item1, FS.table, 400, null, 0, TextAlignment.Start),
                    Ui.TV("←", 15.4, 400, W.c.inkMuted, 0, TextAlignment.Start),
                    Ui.T(examples[i].Item2, FS.table, 600, null, 0, TextAlignment.Start));
                r.Margin = new Thickness(16, 12); r.HorizontalAlignment = HorizontalAlignment.Left;
                left.Children.Add(r);
            }
            var items = new List<Control> { Ui.Fill(left) };
            var st2 = st;
            // The buttons block appears only if at least one URL is set, and each button only if
            // its URL parses as an absolute Uri.
            if (st2 != null && (st2.zapierUrl.isNotEmpty() || st2.makeUrl.isNotEmpty()))
            {
                var bl = Ui.HS(10,
                    st2.zapierUrl.isNotEmpty() && Uri.TryCreate(st2.zapierUrl, UriKind.Absolute, out var zu)
                        ? new MBtn("פתיחה ב-Zapier", MBtnKind.blue, action: () => app.app.platform.open(zu)) : null,
                    st2.makeUrl.isNotEmpty() && Uri.TryCreate(st2.makeUrl, UriKind.Absolute, out var mu)
                        ? new MBtn("פתיחה ב-Make", MBtnKind.grey, action: () => app.app.platform.open(mu)) : null);
                var fb = Ui.VS(10, HorizontalAlignment.Left, bl,
                    Ui.T("ב-Zapier או ב-Make מתחברים עם חשבון Norvirex, ובוחרים את העסק.", 13.2, 400, W.c.inkMuted, 0, TextAlignment.Start));
                fb.Margin = new Thickness(16);
                items.Add(Ui.Fill(fb));
            }
            Control how = MAzBox.Make(null, null, null, null, null, null, null, items.ToArray());

            var mid = new List<Control>();
            var st1 = st;
            if (st1 != null)
            {
                // A null st means not loaded yet or failed, handled by the else branch below; an
                // empty list means loaded with no connections.
                if (st1.list.isEmpty)
                {
                    mid.Add(Ui.T("עוד אין חיבורים. אחרי ההתחברות ב-Zapier או ב-Make הם יופיעו כאן.", 14.3, 400, W.c.ink2, 0, TextAlignment.Start).With(x => x.Margin = new Thickness(16, 0, 16, 14)));
                }
                else
                {
                    foreach (var c in st1.list)
                    {
                        mid.Add(Addon.line());
                        // OfType<string> drops the null entries, so with no user name and no date
                        // the line is just the label, and with both they are joined by " · ".
                        var parts = new[] { c.userName.isEmpty() ? null : c.userName, c.createdAt is { } a ? G.heDate(a) : null };
                        Control right = Addon.leadRow(mark(c.app), Ui.VS(2, HorizontalAlignment.Left,
                            Ui.TV(c.app, FS.body, 600, null, 0, TextAlignment.Start),
                            Ui.TV(I18n.t("חיבר:") + " " + string.Join(" · ", parts.OfType<string>()), 13.2, 400, W.c.ink2, 0, TextAlignment.Start),
                            Ui.TV(action(c.lastAction) + (c.lastActionAt is { } aa ? " · " + G.mailWhen(aa) : ""), 13.2, 400, W.c.inkMuted, 0, TextAlignment.Start)), Addon.chevron(), 12);
                        right.Margin = new Thickness(16, 11);
                        var conn = c;
                        mid.Add(Addon.rowButton(right, () => { open = conn; sheets.Redraw(); }));
                    }
                }
            }
            else mid.Add(Ui.TV(error ?? I18n.t("טוענים את החיבורים…"), FS.sub, 400, W.c.ink2, 0, TextAlignment.Start).With(x => x.Margin = new Thickness(16, 0, 16, 14)));
            Control active = MAzBox.Make("חיבורים פעילים", null, Icons.BxLink, MTint.blue.Item1, MTint.blue.Item2, null, null, mid.ToArray());

            // Two equal columns with a 14-wide gutter between them: the how box goes in column 0
            // and active connections in column 2.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };
            how.VerticalAlignment = VerticalAlignment.Top; active.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(how);
            Grid.SetColumn(active, 2); grid.Children.Add(active);
            return grid;
        }

        static Control mark(string name)
        {
            // Any name starting with "make" in any case gets an M tile; every other name gets a Z
            // tile.
            bool m = name.ToLowerInvariant().StartsWith("make");
            return Addon.letterTile(m ? "M" : "Z", Addon.C(m ? 0xFF6D00CC : 0xFFFF4F00), 40, 16);
        }
        /// <summary>
        /// Example: "Invoice | 1042" has no space after its last " | ", so the head is translated
        /// and "1042" kept; "לקוח חדש: Dana" translates the prefix and wraps the name in Unicode
        /// directional isolates, while after "טיוטה: " the rest is translated too.
        /// </summary>
        static string action(string? a) => a == null ? I18n.t("עוד לא עשה כלום")
            : a.LastIndexOf(" | ", StringComparison.Ordinal) is var p and >= 0 && !a[(p + 3)..].Contains(' ')
                ? I18n.t(a[..p]) + " | " + a[(p + 3)..]
            : new[] { "לקוח חדש", "טיוטה" }.FirstOrDefault(x => a.StartsWith(x + ": ", StringComparison.Ordinal)) is { } pre
                ? I18n.t(pre) + ": " + (pre == "טיוטה" ? I18n.t(a[(pre.Length + 2)..]) : "\u2068" + a[(pre.Length + 2)..] + "\u2069")
                : I18n.t(a);
        static Control kv(string k, string v) => Addon.kv(k, v, 14.9, 400, null, 0, 11, true);

        Control sheet()
        {
            // With nothing open, an empty panel that ignores hit testing keeps this overlay layer
            // from catching clicks meant for the page.
            var k = open; if (k == null) return new Panel { IsHitTestVisible = false };
            var rows = new List<Control>
            {
                kv("חיבר", k.userName.isEmpty() ? "—" : k.userName), MRowLine.Make(), kv("מאז", G.heDate(k.createdAt)),
                MRowLine.Make(), kv("פעולה אחרונה", action(k.lastAction)),
            };
            if (k.lastActionAt is { } la) { rows.Add(MRowLine.Make()); rows.Add(kv("מתי", G.mailWhen(la))); }
            var content = new Border { Padding = new Thickness(0, 14, 0, 0), Child = Addon.soft(rows.ToArray()) };
            return new MSheet(k.app, () => { open = null; sheets.Redraw(); }, content, 440, null,
                new MBtn("ניתוק", MBtnKind.danger, busy: busy, act: true, action: () => disconnect(k)));
        }
        void disconnect(ZapConnection k)
        {
            // busy rejects a second tap while the request runs, and the redraw shows the button's
            // busy state at once.
            if (busy) return; busy = true; sheets.Redraw();
            Job.launch(async () =>
            {
                // On success the sheet closes, this page reloads and app.loadZap() refreshes
                // app-wide data; finally clears busy so a failed call leaves the button usable
                // again.
                try { await app.api.aiDisconnect(k.id); app.toast("החיבור נותק"); open = null; load(); app.loadZap(); }
                catch (ApiException ex) { app.toast(ex.message); }
                catch { }
                finally { busy = false; sheets.Redraw(); }
            });
        }
    }
}
