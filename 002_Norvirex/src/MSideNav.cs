/*
 * Builds the application's left sidebar as one DockPanel. Four parts are docked in order: an
 * optional caption strip, a business header, a fixed foot with the settings row and an external
 * admin link, and a scrolling list of nav rows that fills the rest. Nav rows come from the
 * sections property, which builds a fresh array on every read and includes the rentals and cases
 * rows only when the app model's add-on flags are on. The static closed set holds collapsed
 * section titles across rebuilds. Clicking a section header toggles it, re-navigates to the
 * current screen and asks the program to rebuild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// ---------------------------------------------------------------------------
//   sidebar
// ---------------------------------------------------------------------------
public static class MSideNav
{
    /// <summary>
    /// The tint colours the icon only while the row is not the current one; the current row draws
    /// its icon and text in white.
    /// </summary>
    sealed record Item(string t, MScreen screen, IconDef icon, IBrush tint);
    sealed record Section(string t, Item[] items);

    /// <summary>
    /// Shared brushes, created once and reused by every row of every sidebar build.
    /// </summary>
    static readonly IBrush green = new SolidColorBrush(Color.FromUInt32(0xFF12A37F));   // #12A37F
    static readonly IBrush blue = new SolidColorBrush(Color.FromUInt32(0xFF246DC8));    // #246DC8
    static readonly IBrush violet = new SolidColorBrush(Color.FromUInt32(0xFF7E57C2));  // #7E57C2
    static readonly IBrush amber = new SolidColorBrush(Color.FromUInt32(0xFFE08A00));    // #E08A00
    static readonly IBrush red = new SolidColorBrush(Color.FromUInt32(0xFFD94841));      // #D94841
    static readonly IBrush grey = new SolidColorBrush(Color.FromUInt32(0xFF7A7F87));     // #7A7F87

    /// <summary>
    /// Static, so collapsed state outlives each Make call and survives Program.Rebuild. It is keyed
    /// by title, so two sections with the same title would open and close together.
    /// </summary>
    static readonly HashSet<string> closed = new();  // section titles the user collapsed

    /// the nav sections; the rentals and cases rows follow the business's add-ons
    static Section[] sections => new[]
    {
        new Section("הכנסות",
        [
            new("מסמכי הכנסות", MScreen.docs, Icons.Docs, blue),
            new("טיוטות", MScreen.drafts, Icons.Edit, violet),
            new("לקוחות", MScreen.clients, Icons.People, blue),
            .. AppModel.instance.rentalsOn ? new Item[] { new("שוכרים", MScreen.rentals, Icons.Key, Addon.C(0xFFE2557F)) } : new Item[] { },
            .. AppModel.instance.lawyersOn ? new Item[] { new("תיקים", MScreen.cases, Icons.Scale, Lw.INDIGO) } : new Item[] { },
            new("תקבולים", MScreen.receipts, Icons.Receipt, green),
            new("חיובים פתוחים", MScreen.due, Icons.Clock, amber),
        ]),
        new("הוצאות", new[]
        {
            new Item("מסמכי הוצאות", MScreen.expenses, Icons.Wallet, red),
            new Item("סיווגי הוצאות", MScreen.classes, Icons.ItemLines, amber),
            new Item("ספקים", MScreen.suppliers, Icons.Truck, grey),
            new Item("שכר", MScreen.payroll, Icons.Payroll, green),
        }),
        new("דוחות", new[]
        {
            new Item("סיכום שנתי", MScreen.yearend, Icons.Calendar, violet),
            new Item("דוח הכנסות", MScreen.reports("income"), Icons.Chart, green),
            new Item("דוח הוצאות", MScreen.reports("expenses"), Icons.Chart, red),
            new Item("דוח רווח והפסד", MScreen.reports("pnl"), Icons.Chart, violet),
            new Item("דוח מע״מ", MScreen.reports("vat"), Icons.Percent, amber),
            new Item("דוח מקדמות", MScreen.reports("advance"), Icons.Calculator, blue),
            new Item("מבנה קבצים אחיד", MScreen.reports("export"), Icons.Download, grey),
            new Item("ספר תקבולים ותשלומים", MScreen.reports("book"), Icons.Ledger, green),
            new Item("רציפות מספור מסמכים", MScreen.reports("continuity"), Icons.Hash, grey),
        }),
        new("רשות המיסים", new[]
        {
            new Item("חיבור לרשות המיסים", MScreen.itaconnect, Icons.Building, blue),
            new Item("בדיקת מספר הקצאה", MScreen.allocheck, Icons.Check, green),
        }),
        new("שונות", new[]
        {
            new Item("קטלוג מוצרים או שירותים", MScreen.items, Icons.Box, amber),
            new Item("תנועות כספים", MScreen.cash, Icons.Bank, green),
            new Item("תוספים לעסק", MScreen.market("all"), Icons.AddOns, violet),
            new Item("הגדרות מסמכים", MScreen.docsettings, Icons.Sliders, grey),
            new Item("הגדרות דוחות והנהח\"ש", MScreen.acctsettings, Icons.Sliders, grey),
        }),
    };

    /// the whole left rail.
    public static Avalonia.Controls.Control Make(MRouter router, Avalonia.Controls.Window window)
    {
        // the nav rows scroll; the business header and the foot stay put
        var scroll = new StackPanel { Spacing = 1, Margin = new Thickness(10, 0, 10, 10) };
        // The home row and the alerts row sit above every section and cannot be collapsed.
        scroll.Children.Add(Row(router, new Item("ראשי", MScreen.lobby, Icons.Home, green)));
        scroll.Children.Add(AlertsRow(router));
        // Reading sections here evaluates the add-on flags at build time, so a flag change shows
        // only after the sidebar is built again.
        foreach (var s in sections) scroll.Children.Add(SectionView(router, s));

        // the desk colour is the panel
        var col = new Avalonia.Controls.DockPanel { LastChildFill = true, Background = W.c.deskSide };

        // Holds the business settings row and the external admin link. Both are pinned below the
        // scroll area.
        var foot = new StackPanel { Spacing = 1, Margin = new Thickness(10, 8, 10, 8) };   // the desk colour carries it
        foot.Children.Add(Row(router, new Item("הגדרות העסק", MScreen.settings, Icons.Gear, grey)));
        // lorvarex — the staff-management admin. A link out, styled as a settings
        // row, same height.
        foot.Children.Add(Ui.Button(Ext.Pad(Ui.Row(8, Ui.Frame(new LorvarexAppIcon(16), 18),
            Ui.Verbatim("Lorvarex", 13),
            Ui.Text("ניהול עובדים", 11, 400, W.c.inkMuted, 1), Ui.Spring(0)), 8, 0),
            () => Program.Open("https://lorvarex.example/admin"),
            wash: W.c.wash).WithHeight(26));

        // The caption strip exists only when the window buttons are not in the top bar. Otherwise
        // they would appear twice.
        if (!Desk.buttonsInTopBar)   // the title row owns them when it is up
        {
            // A transparent brush rather than no background keeps the whole strip hit-testable.
            // Its height matches the 52 passed to CaptionButtons.Make.
            var strip = new Avalonia.Controls.Panel { Height = 52, Background = Avalonia.Media.Brushes.Transparent };
            // Marks the strip with the title-bar role for the window decorations.
            Avalonia.Controls.Chrome.WindowDecorationProperties.SetElementRole(strip, WindowDecorationsElementRole.TitleBar);
            strip.Children.Add(CaptionButtons.Make(window, 52, false));
            Avalonia.Controls.DockPanel.SetDock(strip, Avalonia.Controls.Dock.Top);
            col.Children.Add(strip);
        }

        // Docked top after the strip, so it sits directly below the caption buttons when the strip
        // is present.
        var business = Business(router);
        business.Margin = new Thickness(10, 12, 10, 6);
           Avalonia.Controls.DockPanel.SetDock(business, Avalonia.Controls.Dock.Top);
           col.Children.Add(business);

            // The horizontal line sits above the foot and separates it from the scrolling rows.
            var bottom = new StackPanel();
            bottom.Children.Add(Ui.HLine(W.c.deskLine));
           bottom.Children.Add(foot);
          Avalonia.Controls.DockPanel.SetDock(bottom, Avalonia.Controls.Dock.Bottom);
          col.Children.Add(bottom);
           // Must be added last, because LastChildFill gives only the final child the remaining
           // space. Horizontal scrolling is disabled so rows take the rail's width. The vertical
           // bar is hidden, but its content stays scrollable.
           col.Children.Add(new Avalonia.Controls.ScrollViewer { Content = scroll, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden });
        return col;
    }

    // ------------------------------------------------------------------------
    // the business header at the top
    // ------------------------------------------------------------------------
    static Avalonia.Controls.Control Business(MRouter router)
    {
        // The header is built through Live from the BusinessView builder, a tuple of the business
        // name and the guest line, and the app instance.
        var app = AppModel.instance;
        return new Live(() => BusinessView(app),
            () => (name: app.business?.name, role: guestWho(app)),
            app);
    }

    static Avalonia.Controls.Control BusinessView(AppModel app)
    {
        // With no business the name is empty, so the avatar shows no letter. Otherwise it shows
        // the first character of the name.
        var name = app.business?.name ?? "";
        var avatar = new Avalonia.Controls.Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
            Background = W.c.avatar,
            Child = Ui.Verbatim(name.Length > 0 ? name.Substring(0, 1) : "", 14, 650, Avalonia.Media.Brushes.White).Centered(),
        };
        var labels = Ui.V(1, Ui.Verbatim(name, 13, 600));           // the business
        // Null for owners, or when the current business is not in the list; the second line is
        // then left out.
        var who = guestWho(app);
        if (who != null)                                            // the line says WHO signed in
        {
            var whoLine = Ui.Verbatim(who, 11.5, 400, W.c.inkMuted);
            whoLine.TextWrapping = TextWrapping.Wrap;
            whoLine.MaxLines = 2;
            whoLine.MaxWidth = 130;
            labels.Children.Add(whoLine);
        }
        labels.Children.Add(new MLogo(9, server: Program.DevServer) { HorizontalAlignment = HorizontalAlignment.Left });
        // The last padding argument is 4 only when the guest line is shown. Clicking the header
        // calls app.openBusinesses.
        var button = Ui.Button(Ext.Pad(Ui.Row(9,
            avatar, labels, Ui.Spring(),
            Ui.Icon(DeskIcons.UpDown, 12, W.c.inkMuted)),
            8, who == null ? 0d : 4), app.openBusinesses, null, 0);
        // Keeps the header at least 44 tall even when it holds only the name and the logo.
        button.MinHeight = 44;
        return button;
    }

    /// who is signed in to this business: for a guest role it becomes
    /// "<their name> · <standing>" and is worn small under the business name.
    static string guestWho(AppModel app)
    {
        // Looks up the current business in app.businesses by id. With no current business the id
        // is null, so only a row with a null id would match.
        var id = app.business?.id;
        BusinessRef row = null;
        foreach (var b in app.businesses)
            if (b.id == id) { row = b; break; }
        // Owners, blank role keys and businesses missing from the list get no guest line.
        if (row == null || row.roleKey.isBlank() || row.roleKey == "owner") return null;
        // The three known role keys map to fixed labels. Any other key falls back to the row's
        // role name, or to a generic label when that is blank. The result is passed through
        // I18n.t.
        var standing = I18n.t(row.roleKey switch
        {
            "accountant" => "הרשאת מייצג",
            "bookkeeper" => "הרשאת תפעול שוטף",
            "partner" => "הרשאת שותפים",
            _ => row.roleName.ifBlank("מורשה")
        });

        // Takes the first word of the trimmed full name, or the trimmed email when there is no
        // name. For a full name "A B" with the bookkeeper role the line reads "A · " plus that
        // role's label.
        var full = (app.me?.fullName ?? "").trim();                    // name first, then the standing
        var who = full.Length > 0 ? full.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]
                                  : (app.me?.email ?? "").trim();
        // When both the name and the email are empty, only the standing is shown.
        return (I18n.rtl ? "\u200F" : "") + (who.Length == 0 ? standing : who + " · " + standing);  // an RTL mark, so the · sits after the right word
    }

    // ------------------------------------------------------------------------
    // rows
    // ------------------------------------------------------------------------
    static bool Current(MRouter r, MScreen s) => r.current.navKey == s.navKey;

    static Avalonia.Controls.Control Row(MRouter router, Item it)
    {
        // A row is current when its screen's navKey equals the router's current one. Current rows
        // get the selection background and no hover wash.
        var current = Current(router, it.screen);
        var row = Ui.Button(Ext.Pad(Ui.Row(8,
                Ui.Frame(Ui.Icon(it.icon, 15, current ? Avalonia.Media.Brushes.White : it.tint), 18),
                Ui.Text(it.t, 13, current ? 500 : 400, current ? Avalonia.Media.Brushes.White : W.c.ink1, 1),
                Ui.Spring()), 8, 0), () => router.go(it.screen),
            wash: current ? null : W.c.wash, sel: current ? W.c.deskSel : null).WithHeight(26);
        // Every row built here, including the home and settings rows, gets a context menu that
        // opens its screen through router.newTab.
        var newTab = new MenuItem { Header = I18n.t("פתיחה בלשונית חדשה") };
        newTab.Click += (_, _) => router.newTab(it.screen);
        var menu = new ContextMenu();
        menu.Items.Add(newTab);
        row.ContextMenu = menu;
        return row;
    }

    static Avalonia.Controls.Control AlertsRow(MRouter router)
    {
        // Alerts is a toggle rather than a screen, so its highlight follows router.alertsOpen
        // instead of navKey.
        var current = router.alertsOpen;
        var kids = new List<Avalonia.Controls.Control>();
        kids.Add(Ui.Frame(Ui.Icon(Icons.Bell, 15, current ? Avalonia.Media.Brushes.White : amber), 18));
        kids.Add(Ui.Text("התראות", 13, 400, current ? Avalonia.Media.Brushes.White : W.c.ink1, 1));
        kids.Add(Ui.Spring());
        // The badge is added only for a positive count, so zero alerts shows no badge.
        var n = AppModel.instance.alerts;
        if (n > 0)
            kids.Add(new Avalonia.Controls.Border
            {
                Background = W.c.critical, CornerRadius = new CornerRadius(8), MinWidth = 18,
                MinHeight = 16, Padding = new Thickness(6, 0), Child = Ui.Verbatim(n.ToString(), 11, 600, Avalonia.Media.Brushes.White).Centered(),
            });
        // Clicking flips alertsOpen and does not navigate. The row takes the same 26 height as the
        // nav rows.
        return Ui.Button(Ext.Pad(Ui.Row(8, kids.ToArray()), 8, 0), () => router.alertsOpen = !router.alertsOpen,
            wash: current ? null : W.c.wash, sel: current ? W.c.deskSel : null).WithHeight(26);
    }

    static Avalonia.Controls.Control SectionView(MRouter router, Section s)
    {
        // A section is open unless its title is in the closed set, so every section starts
        // expanded.
        var open = !closed.Contains(s.t);
        var arrow = Ui.Icon(open ? DeskIcons.Down : DeskIcons.Closed, 10, W.c.inkMuted);
        // The chevron stays invisible until the pointer is over the header.
        arrow.Opacity = 0;
        var head = Ui.Button(Ui.Row(4,
                Ui.Text(s.t, 11, 600, W.c.inkMuted, 1),
                Ui.Spring(), arrow), () =>
        {
            // Remove returns false when the title was not collapsed, and the title is then added.
            // This single line toggles both ways.
            if (!closed.Remove(s.t)) closed.Add(s.t);
            // The closed set is updated before the rebuild, so the next SectionView call reads the
            // new state.
            router.go(router.current);          // re-mark the nav
            Program.Rebuild();
        }, null, 0);
        head.Padding = new Thickness(8, 12, 8, 3);
        head.PointerEntered += (_, _) => arrow.Opacity = 1;       // the chevron shows on hover
        head.PointerExited += (_, _) => arrow.Opacity = 0;

        var children = new StackPanel { Spacing = 1 };
        children.Children.Add(head);
        // A collapsed section keeps only its header, and its rows are not built at all.
        if (open)
            foreach (var it in s.items) children.Children.Add(Row(router, it));
        return children;
    }

}
