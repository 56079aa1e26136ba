using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// Year-end: the year's totals, what is still missing, and the two things
// you leave with — the package for the accountant, and the 6111 file for
// the tax authority. It only collects and shows: every number comes from
// the server. A year the books only started part-way through gets a sheet
// that says so before the 6111 is downloaded.
public sealed class MYearEnd : Avalonia.Controls.Panel
{
    readonly AppModel app = AppModel.instance;
    readonly MRouter router = MRouter.shared;
    readonly Guid tab;
    readonly Live body;
    readonly Live sheets;
    string busy = "";

    // which year is on screen, and the answers the fields gave it
    int year;
    YearEndData? data;
    string? err;
    /// <summary>
    /// Null means no settings sheet is open; the value is what the save button does after saving.
    /// </summary>
    bool? settings;       // branch & kind, before the 6111: true = save and download, false = save only
    /// <summary>
    /// Set only when the 6111 is asked for in a part-year; while set, this sheet is drawn ahead of
    /// the settings one.
    /// </summary>
    YearEndData? @partial; // a 6111 that only covers part of the year
    int loads;

    public MYearEnd(Guid tab)
    {
        this.tab = tab;
        body = new Live(build, Array.Empty<Observable>());
        sheets = new Live(sheet, Array.Empty<Observable>());
        Children.Add(MPage.Make("סיכום שנתי", tab, body));
        Children.Add(sheets);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        load();
    }

    void load()
    {
        // Each load takes a new number; a reply whose number is no longer the latest is dropped,
        // so switching years quickly never lets an older year's answer overwrite the newer one.
        var n = ++loads;
        Job.launch(async () =>
        {
            try
            {
                var d = await app.api.yearEnd(year);
                // Checked after the await, because a year chip may have been pressed while this
                // request was out.
                if (n != loads) return;
                data = d; err = null;
            }
            catch (Exception ex)
            {
                if (n != loads) return;
                // The server's own message when there is one; otherwise the exception's text.
                err = (ex as ApiException)?.message ?? ex.Message;
            }
            showTitle();
            body.Redraw();
        });
    }

    void showTitle()
    {
        var word = I18n.t("סיכום שנתי");
        var page = word + (data is { } d ? $" · {d.year}" : "");
        if (router.titles.GetValueOrDefault(tab) != page) router.setTitle(tab, page);
    }

    Control build()
    {
        var child = data is { } d ? content(d)
                  : err != null ? MError.Make(err, load)
                  : MLoading.Make();
        var column = Ui.VS(16, children: [Ui.Fill(child)]);
        column.MaxWidth = 980;
        return Ui.Fill(column);
    }

    Control content(YearEndData d)
    {
        Control? select = null;
        if (d.years.Count > 1)
        {
            var bar = Ui.HS(8);
            foreach (var y in d.years)
            {
                bool on = y == d.year;
                var chip = new Border { Padding = new Thickness(14, 0), Height = 32,
                    CornerRadius = new CornerRadius(16),
                    Background = on ? W.c.series1 : W.c.plane,
                    Cursor = Ui.Hand,
                    Child = Ui.TV($"{y}", 14, on ? 600 : 400, on ? Avalonia.Media.Brushes.White : W.c.ink1, 1) };
                // A copy per chip, so each click handler keeps its own year.
                int yy = y;
                // Clearing data first shows the loading state and drops the old year from the
                // title until the new one arrives.
                Ui.OnClick(chip, () => { if (yy != d.year) { data = null; year = yy; showTitle(); body.Redraw(); load(); } });
                bar.Children.Add(chip);
            }
            select = bar;
        }

        var totals = new List<Control>
        {
            yeRow(I18n.t(d.patur ? "הכנסות" : "הכנסות, בלי מע״מ"), d.income),
            MRowLine.Make(),
            yeRow(I18n.t("הוצאות"), d.expenses),
            MRowLine.Make(),
            yeRow(I18n.t(d.profit < 0 ? "הפסד לפני מס" : "רווח לפני מס"), d.profit, bold: true),
        };
        // The non-deductible and taxable rows appear only when some expenses are not deductible.
        if (d.excess != 0)
        {
            totals.Add(MRowLine.Make());
            totals.Add(yeRow(I18n.t("הוצאות שאינן מוכרות למס"), d.excess, sign: true));
            totals.Add(MRowLine.Make());
            totals.Add(yeRow(I18n.t("הכנסה חייבת"), d.taxable, bold: true));
        }

        var left = Ui.VS(16, children:
        [
            MCard.Make(22, totals.ToArray()),
            sections(d),
        ]);
        left.VerticalAlignment = VerticalAlignment.Top;
        var right = Ui.VS(16, children: [missing(d), actions(d)]);
        right.VerticalAlignment = VerticalAlignment.Top;

        // two columns — the totals first, because the summary is what they came for
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };
        grid.Children.Add(left);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        Control? note = null;
        // An empty startsAt means the books cover the whole year; otherwise the note explains the
        // partial totals.
        if (d.startsAt.Length > 0)
            note = Ui.Fill(new Border { Child = Ui.TV(
                    I18n.t("השנה ב-Norvirex מתחילה ב-{0}.").Replace("{0}", G.heDate(d.startsAt))
                    + " " + I18n.t("הסכומים כאן הם רק מה שב-Norvirex מאז. לפני ההגשה, רואה החשבון מוסיף את מה שהיה לפני."),
                    13.8, 400, W.c.ink1, 0), Padding = new Thickness(14, 11), CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromUInt32(W.c.Dark ? 0xFF3A2F12 : 0xFFFDF1D3), 1) });
        return Ui.VS(16, children: [select!, note, Ui.Fill(grid)]);
    }

    // a number that is not typed in is the server's to say, not yours
    static Control yeRow(string title, decimal amount, bool bold = false, bool sign = false)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 44 };
        row.Children.Add(Ui.TV(title, 15.4, bold ? 700 : 400, sign ? W.c.ink2 : null, 0));
        var sum = MAmount.Make(sign
                ? (amount > 0 ? "+" : "−") + G.money0(Math.Abs(amount), "ILS")
                : G.money0(amount, "ILS"),
            14.9, bold ? 700 : 650);
        sum.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(sum, 1);
        row.Children.Add(sum);
        return Ui.Fill(row);
    }

    // a card's heading: one weight, one smaller word set off to the side on
    // the same line
    static Control yeHead(string title, string? endWord = null)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(Ui.T(title, 15.5, 650, null, 0));
        if (endWord != null)
        {
            var end = Ui.T(endWord, 13, 400, W.c.inkMuted, 0);
            Grid.SetColumn(end, 1);
            row.Children.Add(end);
        }
        return Ui.Fill(row);
    }

    // a label shows only what follows its first " · "
    static string yeLabel(string l)
    {
        int i = l.IndexOf(" · ", StringComparison.Ordinal);
        // Cuts after the three-character separator: "A · B · C" gives "B · C".
        return i >= 0 ? l[(i + 3)..] : l;
    }

    static Control sections(YearEndData d)
    {
        var rows = new List<Control> { yeHead("לפי סעיפי 6111", "טופס 6111") };
        for (int k = 0; k < d.sections.Count; k++)
        {
            if (k > 0) rows.Add(MRowLine.Make());
            var s = d.sections[k];
            // The code is put back in front, so the row reads as code · label.
            rows.Add(yeRow($"{s.code} · " + I18n.t(yeLabel(s.label)), s.amount));
        }
        return MCard.Make(22, rows.ToArray());
    }

    // what is left, said as nouns the owner recognises and with the screen
    // each one is mended on
    Control missing(YearEndData d)
    {
        var left = new[]
        {
            (d.noDocument, "הוצאות בלי מסמך", MScreen.expenses, "nodoc"),
            (d.noSection, "הוצאות בלי סעיף 6111", MScreen.classes, ""),
            (d.bankOpen, "תנועות בנק פתוחות", MScreen.cash, ""),
            (d.waiting, "חשבוניות שהגיעו ועוד לא נקראו", MScreen.expenses, ""),
            (d.unallocated, "הוצאות שצריכות מספר הקצאה", MScreen.expenses, "alloc"),
        }.Where(r => r.Item1 > 0).ToList();

        var rows = new List<Control> { yeHead("מה עוד חסר לשנה") };
        if (left.Count == 0) rows.Add(Ext.With(Ui.T("הכול מוכן לשנה", 15.4, 400, null, 0),
            t => t.MinHeight = 44));
        for (int k = 0; k < left.Count; k++)
        {
            if (k > 0) rows.Add(MRowLine.Make());
            var r = left[k];
            rows.Add(Hover.RowButton(h =>
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), MinHeight = 48, Background = Avalonia.Media.Brushes.Transparent,
                    Children =
                    {
                        Ui.T(r.Item2, 15.4, 400, h ? W.c.iconInk : W.c.ink1, 0),
                    } };
                var n = Ui.TV($"{r.Item1}", 15.4, 650, null, 0);
                n.Margin = new Thickness(8, 0, 10, 0);
                Grid.SetColumn(n, 1);
                row.Children.Add(n);
                // a word carries the destination; the chevron says it is one
                var go = new IconView(Icons.ChevronForward, 18, W.c.iconMuted) { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(go, 2);
                row.Children.Add(go);
                return row;
            }, () =>
            {
                // Only some rows name a filter; it is passed to the expenses screen through a
                // static before navigating.
                if (r.Item4.Length > 0) MExpenses.openYear = new ExpYearView(d.year, r.Item4);
                router.go(r.Item3);
            }));
        }
        return MCard.Make(22, rows.ToArray());
    }

    // what you leave with. Every line says only what it turns on, so the
    // same page reads differently in year one and in year five
    Control actions(YearEndData d)
    {
        var children = new List<Control>
        {
            new MBtn("חבילת סוף שנה לרואה החשבון", MBtnKind.blue, busy: busy == "pack1",
                onClick: () => download("pack1", () => app.api.yearEndPackage(d.year, 1, d.asOf))),
        };
        if (d.parts > 1)
        {
            children.Add(Ui.TV(I18n.t("החשבוניות גדולות לקובץ אחד, ולכן החבילה ב-{0} חלקים:")
                .Replace("{0}", $"{d.parts}"), 13.5, 400, W.c.inkMuted, 0));
            // Starts at 2 because part 1 is the blue button above.
            for (int p = 2; p <= d.parts; p++)
            {
                // A per-iteration copy for the click handler, which runs after the loop has ended.
                int pp = p;
                children.Add(new MBtn(I18n.t("חלק {0} מתוך {1}").Replace("{0}", $"{p}").Replace("{1}", $"{d.parts}"),
                    MBtnKind.grey, busy: busy == $"pack{p}",
                    onClick: () => download($"pack{pp}", () => app.api.yearEndPackage(d.year, pp, d.asOf))));
            }
        }

        children.Add(new MBtn("קובץ 6111 להגשה", MBtnKind.grey, busy: busy == "6111", onClick: () =>
        {
            // a year whose file still lacks its identifying numbers is not a
            // file the ITA can take — open the sheet for those rather than
            // let the server refuse with its own words
            if (d.problems.Count > 0 && (d.branch.Length == 0 || d.kind == 0)) { settings = true; sheets.Redraw(); return; }
            if (d.problems.Count > 0) { app.toast(string.Join(". ", d.problems.Select(I18n.t))); return; }
            // A part-year stops here for the warning sheet; its "download anyway" goes through
            // downloadAnyway.
            if (d.startsAt.Length > 0) { @partial = d; sheets.Redraw(); return; }
            download("6111", () => app.api.yearEnd6111(d.year));
        }));

        // Null when the kind is unset or unknown; then the branch and kind line with its change
        // link is hidden.
        var kind = G.YE_KINDS.FirstOrDefault(k => k.code == d.kind).name;
        if (kind != null)
        {
            var change = Ui.T("שינוי", 13.5, 400, W.c.seriesInk, 0);
            change.Cursor = Ui.Hand;
            Ui.OnClick(change, () => { settings = false; sheets.Redraw(); });
            children.Add(Ui.HS(4, Ui.TV(I18n.t("ענף") + " " + d.branch + " · " + I18n.t(kind) + " ·", 13.5, 400, W.c.inkMuted, 0), change));
        }

        // A company without a balance sheet is told the file lacks it; with a balance the note
        // says where it came from.
        if (d.company && !d.balance)
            children.Add(fine("חברה: הקובץ יוצא בלי המאזן. רואה החשבון משלים אותו."));
        if (d.balance)
            children.Add(fine("המאזן בקובץ מהנהלת החשבונות."));
        // Under the threshold, the turnover is shown with the note that filing a 6111 is not
        // required.
        if (!d.over)
            children.Add(Ui.TV(I18n.t("המחזור של השנה:") + " " + G.money0(d.turnover, "ILS") + ". " + I18n.t("עד 300,000 ₪ אין חובה להגיש 6111."),
                13.5, 400, W.c.inkMuted, 0));

        return Ui.Fill(Ui.VS(10, children: children.ToArray()));
    }

    static Control fine(string t) => Ui.T(t, 13.5, 400, W.c.inkMuted, 0);

    // run one download: the save dialog and the server's message around it.
    // The button shows busy until the file is down
    void download(string key, Func<Task<HttpFile>> get)
    {
        // Only one download at a time; a second button press while one runs is ignored, whichever
        // button it is.
        if (busy.Length > 0) return;
        busy = key;
        body.Redraw();
        Job.launch(async () =>
        {
            try
            {
                var f = await get();
                // The toast shows only when the save dialog reports the file was saved, so
                // cancelling the dialog stays silent.
                if (await WinFiles.save(f.bytes, f.name ?? "Norvirex.zip")) app.toast("הקובץ הורד");
            }
            catch (Exception e)
            {
                app.toast((e as ApiException)?.message ?? "ההורדה נקטעה. נסו שוב.");
            }
            finally
            {
                // In finally so the busy state clears on failure too; otherwise every download
                // button would stay disabled.
                busy = "";
                body.Redraw();
            }
        });
    }

    // the sheets in front of the 6111: a warning when the year in the books
    // starts part-way, and the branch and kind of business the file needs
    Control sheet()
    {
        if (@partial is { } p)
        {
            var anyway = new MBtn("הורדה בכל זאת", MBtnKind.grey, onClick: downloadAnyway);
            var cancel = new MBtn("ביטול", MBtnKind.ghost, onClick: () => { @partial = null; sheets.Redraw(); });
            var text = Ext.With(Ui.TV(I18n.t("קובץ 6111 יכלול רק את מה שב-Norvirex מ-{0}.").Replace("{0}", G.heDate(p.startsAt))
                + " " + I18n.t("רואה החשבון צריך להוסיף את החודשים שלפני לפני ההגשה."), 15.4, 400,
                W.c.ink2, 0), t => t.Margin = new Thickness(0, 12));
            return new MSheet("השנה ב-Norvirex לא שלמה", () => { @partial = null; sheets.Redraw(); },
                Ui.VS(0, children: [Ui.Fill(text)]), width: 440, foot: Ui.Fill(Ui.VS(9, children: [anyway, cancel])));
        }
        if (settings is { } then && data is { } d)
        {
            var branch = new MField("מספר הענף", d.branch, "", numeric: true);
            var kindSel = new MSelect("סוג העסק", d.kind > 0 ? $"{d.kind}" : "",
                new[] { ("", "") }.Concat(G.YE_KINDS.Select(k => ($"{k.code}", k.name))).ToList());
            bool saving = false;
            MBtn btn = null!;
            btn = new MBtn(then ? "שמירה והורדה" : "שמירה", MBtnKind.blue, onClick: () =>
            {
                // Guards against a second save while the first is still in flight; cleared again
                // only on failure.
                if (saving) return;
                // the branch is four digits, and a kind must be picked
                var number = (branch.box.Text ?? "").Trim();
                // Exactly four ASCII digits; other Unicode digits are refused as well.
                if (number.Length != 4 || !number.All(char.IsAsciiDigit))
                { app.toast("מספר הענף הוא ארבע ספרות"); return; }
                // The empty first option parses to nothing, so leaving the kind unpicked fails
                // here.
                if (!int.TryParse(kindSel.Value, out var kind) || kind <= 0)
                { app.toast("צריך לבחור את סוג העסק"); return; }
                saving = true; if (btn != null) btn.Busy = true;
                Job.launch(async () =>
                {
                    try
                    {
                        await app.api.yearEndSettings(number, kind);
                        // The sheet closes as soon as the save succeeds, before the fresh data
                        // arrives.
                        settings = null;
                        sheets.Redraw();
                        // The year is fetched again because the saved branch and kind change the
                        // problems and the file header.
                        var fresh = await app.api.yearEnd(d.year);
                        data = fresh; body.Redraw();
                        // Without `then` (the "change" link), a clean year only saves and
                        // refreshes. A year that still has problems toasts them whichever way the
                        // sheet was opened.
                        if (then && fresh.problems.Count == 0)
                        {
                            // The same part-year warning as from the button, so the fresh data
                            // still passes through it.
                            if (fresh.startsAt.Length > 0) { @partial = fresh; sheets.Redraw(); }
                            else download("6111", () => app.api.yearEnd6111(fresh.year));
                        }
                        else if (fresh.problems.Count > 0)
                            app.toast(string.Join(". ", fresh.problems.Select(I18n.t)));
                    }
                    catch (Exception e) { saving = false; if (btn != null) btn.Busy = false; app.toast((e as ApiException)?.message ?? e.Message); }
                });
            });
            var form = Ui.VS(14, children: [Ext.With(Ui.T("רשות המיסים מבקשת אותם בראש הקובץ. מספר הענף מופיע בשומה, ורואה החשבון יודע אותו.", 15.4, 400, W.c.ink2, 0),
                t => t.Margin = new Thickness(0, 12, 0, 0)), Ui.Fill(branch), Ui.Fill(kindSel)]);
            return new MSheet("פרטים לקובץ 6111", () => { settings = null; sheets.Redraw(); }, form, width: 440, foot: btn);
        }
        // An empty panel when no sheet applies, so the overlay layer takes nothing.
        return new Panel();
    }

    void downloadAnyway()
    {
        // Cleared before the download so the warning sheet closes; the year is kept in a local for
        // the request.
        var d = @partial!;
        @partial = null;
        sheets.Redraw();
        download("6111", () => app.api.yearEnd6111(d.year));
    }
}
