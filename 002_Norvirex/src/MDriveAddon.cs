/*
 * Shows a Google Drive page with the account state, where files are stored, and saving of monthly
 * reports on request. The constructor seeds the view from a cached status and hands build to a
 * Live view that is redrawn on demand. Attaching to the visual tree reloads the status and
 * subscribes to app changes and window activation; detaching unsubscribes. reload fetches a fresh
 * DriveStatus into st, or an error message, then redraws. Every button action goes through run,
 * which allows one call at a time through the shared busy flag, toasts the result and then reloads
 * the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

public sealed class MDriveAddon : Panel {
    private readonly AppModel app;
    /// <summary>
    /// Last known status. It is null until a status is available, and while it is null the page
    /// shows the error or a spinner.
    /// </summary>
    private DriveStatus st;
    private string error;
    private bool busy;
    private string month; /// yyyy-MM chosen for the monthly reports
    private readonly Live live;
    /// <summary>
    /// App revision last acted on, so that app changes which do not bump the revision do not cause
    /// a reload.
    /// </summary>
    private int lastRevision;
    /// <summary>
    /// Window whose Activated event is subscribed, kept so that the same handler can be removed on
    /// detach.
    /// </summary>
    private Window window;

    public MDriveAddon(Guid tab) {
        this.app = AppModel.instance;
        // peek supplies whatever status is already at hand, so the page can draw before the first
        // reload finishes.
        this.st = AppModel.instance.api.peek<DriveStatus>(a => a.driveStatus());
        YearMonth prev = YearMonth.from(G.today());
        // Reports default to the previous month, the one that was last closed.
        prev = prev.minusMonths(1);
        this.month = prev.toString();
        this.lastRevision = app.revision;
        // The tuple lists every value build reads, and app is passed as the observable source.
        this.live = new Live(build, () => (st, error, busy, month, app.business?.name, app.can("vat.view")), new Observable[] {app});
        Children.Add(MPage.Make("Google Drive", tab, live));
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        reload();
        // The status is re-fetched on attach and again each time the window regains focus, for
        // example after the browser flow for connecting or picking a folder.
        app.changed += revision;
        window = TopLevel.GetTopLevel(this) as Window;
        if (window != null)
            window.Activated += activated;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnDetachedFromVisualTree(e);
        app.changed -= revision;
        if (window != null)
            window.Activated -= activated;
        // Cleared so that the next attach resolves the top-level window again.
        window = null;
    }

    private void activated(object s, EventArgs e) => reload();

    private void revision() {
        if (app.revision == lastRevision)
            return;
        lastRevision = app.revision;
        reload();
    }

    /// <summary>
    /// An ApiException leaves st as it was and sets error, so build shows the error only when no
    /// status was ever loaded. Any other failure changes nothing. The page redraws in every case.
    /// </summary>
    private void reload() => Job.launch(async () => {
        try {
            st = await app.api.driveStatus();
            error = null;
        } catch (ApiException e) {
            error = e.message;
        } catch {
            // The screen keeps what it had.
        }

        live.Redraw();
    });

    private string home => "Norvirex › " + (app.business?.name ?? I18n.t("העסק"));

    private Control build() {
        StackPanel page = Ui.VS(0, HorizontalAlignment.Left, Addon.hint("כל מסמך שמופק, והדוחות של כל חודש, נשמרים לבד בתיקייה של העסק", 22));
        DriveStatus s = st;
        if (s != null) {
            StackPanel first = new StackPanel {Spacing = 14};
            account(s, first);
            first.Children.Add(whereBox(s));

            StackPanel second = new StackPanel {Spacing = 14};
            if (s.connected && app.can("vat.view"))
                second.Children.Add(reports());
            if (s.canConnect && s.connected)
                second.Children.Add(MAzBox.Make(null, null, null, null, null, null, null, MAzAdd.Make("ניתוק", () => run(async Task<string> () => await app.grave(() => app.api.driveDisconnect())), Icons.BxMinus, true)));

            // With no report or disconnect box, the second column is Auto (empty), so the account
            // column takes the full width; otherwise the two columns split the width evenly.
            Grid both = new Grid {ColumnDefinitions = new ColumnDefinitions(second.Children.Count == 0 ? "*,14,Auto" : "*,14,*")};
            first.VerticalAlignment = VerticalAlignment.Top;
            second.VerticalAlignment = VerticalAlignment.Top;
            both.Children.Add(first);
            Grid.SetColumn(second, 2);
            both.Children.Add(second);
            page.Children.Add(Ui.Fill(both));
        } else if (error != null) {
            page.Children.Add(Ui.TV(error, 14.3, 400, W.c.critical, 0, TextAlignment.Start));
        } else {
            page.Children.Add(MLoading.Make());
        }

        return page;
    }

    // ---------------- the account ----------------

    private void account(DriveStatus s, StackPanel into) {
        // The chip is chosen in order: connected, then status "expired", then configured but not
        // connected. An unconfigured server gets no chip.
        string chip = s.connected ? "מחובר" : s.status == "expired" ? "החיבור פג" : s.configured ? "לא מחובר" : null;

        List<Control> body = new List<Control>();
        if (!s.configured) {
            body.Add(para("החיבור ל-Google Drive עוד לא הוגדר בשרת."));
        } else if (!s.connected) {
            body.Add(para(s.status == "expired" ? "ההרשאה ב-Google בוטלה או פגה. אחרי חיבור מחדש, מה שממתין יעלה, ושום דבר לא הולך לאיבוד." : "אחרי החיבור, כל מסמך שמופק נשמר כ-PDF, ובתחילת כל חודש נשמרים גם ריכוז הכנסות, ריכוז הוצאות ודוח מע״מ של החודש שעבר."));
        }

        if (s.configured && s.canConnect && !s.connected) {
            // The label is "connect" when there is no prior status or it was "revoked", and
            // "reconnect" otherwise, for example "expired". The URL returned by driveConnect is
            // opened externally.
            body.Add(new MBtn(s.status == null || s.status == "revoked" ? "חיבור ל-Google Drive" : "חיבור מחדש", MBtnKind.blue, false, null, busy, false, false, () => run(async Task<string> () => {
                open(await app.grave(() => app.api.driveConnect()));
                return null;
            })) {
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(16, 0, 16, 16),
            });
        }

        if (s.connected) {
            body.Add(Addon.line());
            body.Add(Addon.kv("קבצים שנשמרו", $"{s.done}"));
            // The pending and failed rows appear only when their counts are above zero; the saved
            // count always shows.
            if (s.pending > 0) {
                body.Add(Addon.line());
                body.Add(Addon.kv("ממתינים", $"{s.pending}"));
            }

            if (s.failed > 0) {
                body.Add(Addon.line());
                body.Add(Addon.kv("נכשלו", $"{s.failed}"));
            }

            if (s.lastUploadAt is { } when) {
                body.Add(Addon.line());
                body.Add(Addon.kv("שמירה אחרונה", G.heDateTime(when)));
            }

            if (s.folderUrl.isNotEmpty()) {
                body.Add(Addon.line());
                body.Add(MAzAdd.Make("פתיחת התיקייה ב-Drive", () => open(s.folderUrl), Icons.BxExt, false));
            }

            body.Add(Addon.line());
            body.Add(MAzAdd.Make("שמירה עכשיו", () => run(async Task<string> () => {
                DriveStatus now = await app.api.driveSync();
                // The reply is based on the status after the sync: full success only when nothing
                // is pending or failed.
                return now.pending == 0 && now.failed == 0 ? "הכול שמור ב-Drive" : "חלק מהקבצים עוד לא נשמרו";
            }), Icons.BxRefresh, false));
        }

        into.Children.Add(MAzBox.Make("Google Drive", s.connected ? s.email : null, null, null, null, chip == null ? null : Addon.chip(chip, s.connected), Addon.iconTile(Icons.BxCloud, Addon.C(0xFF1FA463), W.c.plane, 12, 22), body.ToArray()));

        // The last error is shown only while something is still pending or failed, so an old error
        // does not linger after everything uploads.
        if (s.connected && s.lastError is { } cause && (s.pending > 0 || s.failed > 0))
            into.Children.Add(note(I18n.t("שגיאה אחרונה") + ": " + cause));
        if (s.connected && s.folderLost.isNotEmpty())
            into.Children.Add(note(I18n.t("התיקייה שבחרת לא נמצאה") + ". " + I18n.t("היא נמחקה, הועברה לאשפה או שהשיתוף שלה בוטל. הקבצים נשמרים מעכשיו בתיקייה הרגילה, {0}, ושום דבר לא הלך לאיבוד.").Replace("{0}", home)));
    }

    // ---------------- where the files go ----------------

    private Control whereBox(DriveStatus s) {
        // A folder counts as custom whenever folderName is non-empty.
        bool custom = s.folderName.isNotEmpty();
        // Shadows the home property. It is the chosen folder's name when one is set, otherwise
        // "Norvirex › business".
        string home = custom ? s.folderName : this.home;

        List<Control> body = new List<Control>();
        if (s.connected) {
            body.Add(Addon.line());
            body.Add(MAzRow.Make(home, Addon.iconTile(Icons.BxFolder, MTint.amber.Item1, MTint.amber.Item2, 12, 22), I18n.t(folderSub(s)), null, true));
        }

        StackPanel tree = Ui.VS(4, HorizontalAlignment.Left, path(I18n.t("{0} › מסמכים › שנה › חודש › סוג המסמך").Replace("{0}", home)), path(I18n.t("{0} › דוחות › הכנסות / הוצאות").Replace("{0}", home)));
        // The path lines are indented further when the folder row above them is shown, that is,
        // when connected.
        tree.Margin = new Thickness(s.connected ? 68 : 16, 0, 16, 12);
        body.Add(Ui.Fill(tree));

        // Picking starts a browser flow through the URL from drivePickStart. The reset option
        // appears only when a custom folder is set.
        if (s.connected && s.canPick) {
            body.Add(Addon.line());
            body.Add(MAzAdd.Make(custom ? "החלפת תיקייה" : "בחירת תיקייה אחרת", () => run(async Task<string> () => {
                open(await app.grave(() => app.api.drivePickStart()));
                return null;
            }), Icons.BxFolder, false));
            if (custom) {
                body.Add(Addon.line());
                body.Add(MAzAdd.Make("חזרה לתיקייה הרגילה", () => run(async Task<string> () => await app.grave(() => app.api.driveFolderReset())), Icons.BxRefresh, false));
            }
        }

        return MAzBox.Make("איפה הקבצים", null, Icons.BxTree, MTint.blue.Item1, MTint.blue.Item2, null, null, body.ToArray());
    }

    // ---------------- reports ----------------

    private Control reports() {
        List<(string, string)> months = monthOptions();
        // The menu label is the option whose key matches month. If month is outside the list,
        // FirstOrDefault returns a default tuple whose Item2 is null, and the raw month string is
        // shown instead.
        MFloatMenu pick = new MFloatMenu("", months.FirstOrDefault(o => o.Item1 == month).Item2 ?? month, months, m => {
            // Choosing a month only changes the field and redraws; nothing is saved until the save
            // action runs.
            month = m;
            live.Redraw();
        }) {
            Width = 160,
        };
        Grid period = new Grid {ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(16, 8)};
        period.Children.Add(Ui.T("חודש", 14.3, 400, W.c.ink2, 0, TextAlignment.Start));
        Grid.SetColumn(pick, 2);
        period.Children.Add(pick);

        return MAzBox.Make("שמירת דוחות לחודש", "בתחילת כל חודש הדוחות נשמרים לבד. כאן אפשר לשמור, או לעדכן, חודש אחר.", Icons.BxCal, MTint.green.Item1, MTint.green.Item2, null, null,
            Ui.Fill(period),
            Addon.line(),
            MAzAdd.Make("שמירת ריכוז הכנסות, הוצאות ודוח מע״מ", saveReports, Icons.BxSave, false));
    }

    // ---------------- pieces ----------------

    private static Control para(string t) => Ui.T(t, 14.3, 400, W.c.ink2, 0, TextAlignment.Start).With(x => x.Margin = new Thickness(16, 0, 16, 14));

    /// <summary>
    /// Every note on this page uses the red tint.
    /// </summary>
    private static Control note(string t) => MNote.Make(t, MTint.red.Item2);

    private static Control path(string text) => Ui.TV(text, 13.2, 400, W.c.ink2, 0, TextAlignment.Start);

    /// <summary>
    /// A chosen folder shows when it was set, if known. Next comes the lost-folder case, then the
    /// default folder.
    /// </summary>
    private string folderSub(DriveStatus s) {
        if (s.folderName.isNotEmpty())
            return s.folderSetAt is { } at ? I18n.t("נבחרה ב-{0}").Replace("{0}", G.heDate(at)) : "התיקייה שנבחרה";
        if (s.folderLost.isNotEmpty())
            return "התיקייה שנבחרה לא נמצאה, ולכן הקבצים נשמרים כאן";
        return "התיקייה הרגילה, שנוצרה בחיבור";
    }

    /// The current month and the twenty-three before it, newest first
    private static List<(string, string)> monthOptions() {
        YearMonth now = YearMonth.from(G.today());
        return Enumerable.Range(0, 24).Select(i => {
            YearMonth m = now.minusMonths(i);
            // The key is the YearMonth string; the label pads the month to two digits, so month 3
            // reads "03/" followed by the year.
            return (m.toString(), $"{m.monthValue:00}/{m.year}");
        }).ToList();
    }

    private void open(string url) {
        // Strings that do not parse as absolute URIs, including null, are silently ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri u))
            app.app.platform.open(u);
    }

    /// One slow call at a time, with a toast for what it returns
    private void run(Func<Task<string>> block) {
        // A second action while one is running is dropped rather than queued.
        if (busy)
            return;
        busy = true;
        live.Redraw();
        Job.launch(async () => {
            try {
                string note = await block();
                if (note != null)
                    app.toast(note, null);
                // busy is cleared before reload so that the redraw after the reload no longer
                // shows the action as running.
                busy = false;
                reload();
            } catch (ApiException e) {
                app.toast(e.message, null);
            } catch {
                // Nothing to say.
            } finally {
                busy = false;
                live.Redraw();
            }
        });
    }

    /// Saves the income, expense and VAT reports for the chosen month, and tells which are still waiting
    private void saveReports() {
        // The month is captured at click time, so changing the menu while the save runs does not
        // change which period is saved.
        string period = month;
        run(async () => {
            YearMonth ym = YearMonth.parse(period);
            int vatMonths;
            try {
                vatMonths = (await app.api.reportSettings()).vatMonths;
            } catch {
                // Any failure to read settings falls back to single-month VAT periods.
                vatMonths = 1;
            }

            // With two-month VAT periods, an even month starts its period one month earlier: month
            // 6 gives a period starting at month 5, while month 5 starts at itself. Income and
            // expense always cover one month.
            YearMonth vatStart = vatMonths == 2 && ym.monthValue % 2 == 0 ? ym.minusMonths(1) : ym;
            VList<DriveFile> income = await app.api.driveReport("income", period, 1);
            VList<DriveFile> expense = await app.api.driveReport("expense", period, 1);
            VList<DriveFile> vat = await app.api.driveReport("vat", vatStart.toString(), vatMonths);
            List<DriveFile> waiting = income.Concat(expense).Concat(vat).Where(f => f.status != "done").ToList();
            // Any file whose status is not "done" counts as waiting. The toast shows the first
            // waiting file's error, or a general message if that error is null.
            return waiting.Count == 0 ? "הדוחות נשמרו ב-Drive" : waiting.FirstOrDefault()?.error ?? "חלק מהדוחות לא נשמרו";
        });
    }
}
