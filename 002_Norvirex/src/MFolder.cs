/*
 * Builds the folder-watch settings page from the single shared FolderWatch. The body method reads
 * the watcher's folder name, path, on/off state, problem flag and waiting files, and turns them
 * into a settings card plus an optional card of incoming files. Body and watcher are handed
 * together to Live. User actions go straight back to the watcher: the link calls choose, the
 * switch calls setOn, and each file row's buttons call add or ignore.
 */
using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Collections;
using static Norvirex.Ui;
namespace Norvirex;

/// Organized folder-watch connector page: one purpose title, one config block, one path row,
/// one enable row, then only the current incoming-file block when files are waiting.
public sealed class MFolder : Panel {
    /// <summary>
    /// Shared instance, so every MFolder page reads and changes the same watcher state.
    /// </summary>
    readonly FolderWatch w = FolderWatch.shared;
    public MFolder(Guid tab) {
        Children.Add(MPage.Make(title: "תיקיית חשבוניות", tab: tab, content: Fill(new Live(body, w))));
    }

    Control body() {
        // Columns: icon tile, a 12-pixel gap, name and path text taking the remaining width, then
        // the change link.
        var cfg = new Grid { ColumnDefinitions = new("Auto,12,*,Auto") };
        cfg.Children.Add(TitleTile.Make(Icons.Folder, (0xFF2F7FE0u, 0xFF66B3FFu)));
        var text = VS(2, HorizontalAlignment.Left, children: [TV(w.folderName, 15.4, FontWeight.SemiBold),
            Ext.With(TV(WinFolders.shown(w.path), 13.2, color: W.c.ink2), t => {
                // Left-to-right flow with prefix ellipsis trims the start of a long path, so its
                // end stays visible.
                t.FlowDirection = FlowDirection.LeftToRight;
                t.TextTrimming = TextTrimming.PrefixCharacterEllipsis; })]);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 2);
        cfg.Children.Add(text);
        var choose = Ext.With(MLink.Make("החלפה", w.choose), x => x.VerticalAlignment = VerticalAlignment.Center);
        Grid.SetColumn(choose, 3);
        cfg.Children.Add(choose);

        var sw = new MSwitch(w.isOn);
        // The switch starts from w.isOn as read when the body was built.
        sw.changed += on => w.setOn(on);
        var enableTxt = T("פעיל", 15.4, FontWeight.SemiBold);
        var enable = new Grid { ColumnDefinitions = new("*,Auto") }; enable.Children.Add(enableTxt);
        Grid.SetColumn(sw, 1); enable.Children.Add(sw);

        Control card = MCard.Make(rows: [Fill(VS(16, HorizontalAlignment.Left,
            Fill(cfg), MRowLine.Make(), Fill(enable),
            w.problem ? T("אין גישה לתיקייה. אפשר לבחור תיקייה אחרת.", 14.3, color: W.c.critical) : null))]);
        card.MaxWidth = 560; card.HorizontalAlignment = HorizontalAlignment.Left;

        Control? incoming = null;
        // With no waiting files, incoming stays null and no second card is built.
        if (w.waiting.Count > 0) {
            var stack = VS(12, HorizontalAlignment.Left, T("קבצים חדשים", 16.5, (FontWeight)650));
            foreach (var f in w.waiting) {
                var row = new Grid { ColumnDefinitions = new("*,10,Auto,10,Auto") };
                row.Children.Add(Ext.With(TV(f.name, 14.3), t => {
                    t.FlowDirection = FlowDirection.LeftToRight;
                    t.TextAlignment = I18n.rtl ? TextAlignment.Right : TextAlignment.Left;
                    t.TextTrimming = TextTrimming.CharacterEllipsis; }));
                // Each foreach pass has its own f, so each row's buttons act on that row's file.
                var add = new MBtn("הוספה", MBtnKind.blue, onClick: () => w.add(f)); Grid.SetColumn(add, 2);
                var skip = new MBtn("התעלמות", MBtnKind.grey, onClick: () => w.ignore(f)); Grid.SetColumn(skip, 4);
                row.Children.Add(add); row.Children.Add(skip);
                stack.Children.Add(Fill(row));
            }
            var blk = MCard.Make(rows: [Fill(stack)]); blk.MaxWidth = 560; blk.HorizontalAlignment = HorizontalAlignment.Left;
            incoming = blk;
        }
        return Fill(VS(18, HorizontalAlignment.Left,
            T("קבצים חדשים שמגיעים לתיקייה נכנסים ל-Norvirex", 14.3, color: W.c.ink2), card, incoming));
    }
}
