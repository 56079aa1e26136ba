/*
 * Shows a document-settings page with a tab bar, where only the design and numbering tabs have
 * editors and every other tab shows a card linking to the website. When attached, it loads the
 * business design, then the rendered sample PDF, then the numbering series, one after another in a
 * single job, and redraws as each result arrives. Design edits replace the in-memory `d` at once
 * and are saved through a 600 ms debounced job, which then re-renders the preview. Tapping an
 * editable series row sets `editSeries` and opens an overlay sheet in `sheetHost`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Norvirex {
public sealed class MDocSettings : Panel {
    readonly AppModel app = AppModel.instance;
    readonly Guid tab;
    /// <summary>
    /// The current tab key, matching the keys in `tabs`; any key other than "design" or "numbering"
    /// falls to the website card in `draw`.
    /// </summary>
    string which = "design";
    readonly Border bar = new(), body = new();
    /// <summary>
    /// It is added to `Children` after the page, so an open sheet is drawn above the page content.
    /// </summary>
    readonly Panel sheetHost = new();

    /// <summary>
    /// Stays null until the first load finishes, and every draw helper returns early or shows a
    /// loading view while it is null.
    /// </summary>
    Design? d;
    /// <summary>
    /// The rendered sample PDF bytes; null shows a 500-high loading placeholder in the preview.
    /// </summary>
    byte[]? sample;
    /// <summary>
    /// The pending debounced save, cancelled and replaced by each call to `change`.
    /// </summary>
    Job? saveTask;

    static readonly (string key, string title)[] tabs = {
        ("design", "עיצוב מסמכים"),
        ("content", "תוכן במסמכים"),
        ("mail", "דיוור ללקוחות"),
        ("numbering", "מספור מסמכים"),
        ("remind", "תזכורות לתשלום"),
        ("general", "הגדרות כלליות"),
    };

    /// <summary>
    /// Null until loaded or after a failed load, in which case the numbering tab shows the loading
    /// view.
    /// </summary>
    VList<Series>? series;
    Series? editSeries;

    public MDocSettings(Guid tab) {
        this.tab = tab;
        Children.Add(MPage.Make("הגדרות מסמכים", tab,
            Ui.Fill(Ui.VS(0, HorizontalAlignment.Left, Ui.Fill(bar), Ui.Fill(body))), null, null, null));
        Children.Add(sheetHost);
        draw();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        app.changed += appChanged;
        // These entries overwrite shared `SnapshotActs.table` keys, so whichever page attached
        // last answers these actions, and detaching does not remove them.
        SnapshotActs.table["numbering"] = () => { which = "numbering"; draw(); };
        SnapshotActs.table["content"] = () => { which = "content"; draw(); };
        SnapshotActs.table["series"] = () => {
            which = "numbering"; draw();
            // This opens the first unlocked series, but only if `series` has already loaded;
            // otherwise it only switches tabs.
            var t = series?.FirstOrDefault(x => !x.locked);
            if (t != null) { editSeries = t; showSheet(); }
        };
        Job.launch(async () => {
            // If the server call fails, it falls back to the design the app already holds, so `d`
            // is set either way.
            try { d = await app.api.design(); } catch { d = app.design; }
            // This does nothing on first attach, because `designView` is not built yet; the
            // following `draw` builds it from `d`.
            showDesign();
            draw();
            await refreshSample();
            await loadSeries();
        });
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnDetachedFromVisualTree(e);
        app.changed -= appChanged;
    }

    /// <summary>
    /// Boxed value tuples compare element by element, so the logo card is rebuilt only when the
    /// logo, busy flag or clean setting differs from the last `drawLogo`.
    /// </summary>
    void appChanged() {
        if (d != null && !Equals(logoKey, (app.logo, busyLogo, d.logoClean))) drawLogo();
    }

    void draw() {
        // The tab bar is rebuilt on every draw, and tapping a tab stores its key and redraws.
        bar.Child = SetTabs.Make(tabs, which, k => { which = k; draw(); });
        switch (which) {
        case "design": body.Child = design(); break;
        case "numbering": body.Child = numbering(); break;
        default:
            body.Child = MCard.Make(
                Ui.T("החלק הזה של ההגדרות עוד לא הגיע לאפליקציה ל-Windows. בינתיים הוא באתר.", 15.4, 400, pad: new()),
                Ext.Pad(new MBtn("פתיחה באתר", MBtnKind.blue, false, onTap: () =>
                    app.app.platform.open(new Uri(app.store.serverUrl + "/#docsettings"))), 0, 14, 0, 0));
            break;
        }
    }

    // MARK: עיצוב מסמכים

    Border logoCard = new();
    Border colors = new();
    Border bankHost = new();
    Border preview = new();
    SetFloatField? slogan, sloganEn;
    MSwitch? bankSwitch;
    MBankFields? bankFields;
    bool busyLogo;
    object? logoKey;
    Control? designView;

    Control design() {
        var dd = d;
        if (dd == null) return MLoading.Make();
        // The view is built once and reused so that typed field state survives tab switches; it is
        // detached from its previous host first because a control can have only one parent.
        if (designView != null) {
            if (designView.Parent is Decorator host) host.Child = null;
            return designView;
        }
        // Without the business-settings permission, the whole left column is disabled.
        var canEdit = app.can("settings.business");

        slogan = new SetFloatField("בעברית", dd.slogan, key: "ds.slogan");
        slogan.changed += v => change(x => x with { slogan = v });
        sloganEn = new SetFloatField("באנגלית", dd.sloganEn, key: "ds.sloganEn");
        sloganEn.changed += v => change(x => x with { sloganEn = v });
        bankSwitch = new MSwitch(dd.showBank);
        // Besides saving, this redraws `bankHost` because `drawBank` reads `showBank` from the
        // updated `d`.
        bankSwitch.changed += on => { change(x => x with { showBank = on }); drawBank(); };
        bankFields = new MBankFields(dd.bankParts, p => change(x => x with { bankParts = p }));

        var bank = SettingsMac.Columns("*,0,Auto",
            Ui.T("פרטי הבנק על המסמך", 16.5, 640, pad: new()),
            bankSwitch);
        var left = Ui.VS(24, HorizontalAlignment.Left,
            Ui.Fill(logoCard),
            MCard.Make(30,
                MCardHead.Make("משפט תיאור לעסק", "מוצג מתחת לשם העסק על גבי המסמך, לא חובה"),
                Ui.Fill(Ext.Pad(Ui.VS(16, HorizontalAlignment.Left, slogan, sloganEn), 0, 8, 0, 0))),
            Ui.Fill(colors),
            MCard.Make(30, Ui.Fill(bank), Ui.Fill(bankHost)));
        left.Width = 392;
        left.IsEnabled = canEdit;
        left.VerticalAlignment = VerticalAlignment.Top;
        var right = Ui.VS(14, HorizontalAlignment.Left,
            Ui.Fill(Ui.T("תצוגה מקדימה", 15.4, 400, pad: new(), align: TextAlignment.Center)),
            Ui.Fill(preview));
        right.VerticalAlignment = VerticalAlignment.Top;
        designView = Ui.Fill(SettingsMac.Columns("392,34,*", left, right));

        // These fill the placeholder borders that the layout above already contains.
        drawLogo();
        drawColors();
        drawBank();
        drawPreview();
        return designView;
    }

    void drawLogo() {
        var dd = d;
        if (dd == null) return;
        // This records the state being drawn so that `appChanged` can skip redundant rebuilds.
        logoKey = (app.logo, busyLogo, dd.logoClean);
        var canEdit = app.can("settings.business");
        var items = new List<Control> { logoHead(), box() };
        // The remove button and background-cleaning switch appear only when a logo exists and the
        // user may edit.
        if (app.logo != null && canEdit) {
            var trash = new Border { Child = new IconView(Icons.Trash, 18, W.c.iconInk), Background = Brushes.Transparent, Cursor = Ui.Hand };
            Ui.OnClick(trash, removeLogo);
            items.Add(Ui.Fill(Ext.Pad(SettingsMac.Columns("*,0,Auto",
                Ui.T("הלוגו שלך", 14.9, 600, pad: new()), trash), 0, 12, 0, 0)));
            var sw = new MSwitch(dd.logoClean);
            sw.changed += on => change(x => x with { logoClean = on });
            items.Add(Ui.Fill(Ext.Pad(SettingsMac.Columns("*,0,Auto",
                Ui.T("הסרת הרקע והתאמת הגודל", 14.9, 400, pad: new()), sw), 0, 14, 0, 0)));
        }
        logoCard.Child = MCard.Make(30, items.ToArray());
        return;

        Control box() {
            // This shows the logo bitmap when one exists and decodes, and otherwise an upload
            // prompt.
            Control img = app.logo is { } lg && SetImages.bitmap(lg.png) is { } bmp
                ? new Image { Source = bmp, Stretch = Stretch.Uniform, Margin = new Thickness(12) }
                : Ext.With(Ui.VS(6, HorizontalAlignment.Center,
                    new IconView(Icons.Upload, 24, W.c.icon2),
                    Ui.T("העלאת לוגו", 13.8, 400, W.c.ink2)), v => v.VerticalAlignment = VerticalAlignment.Center);
            // The dashed frame ignores hit testing so clicks reach the panel underneath.
            var dashCard = new Rectangle { RadiusX = 6, RadiusY = 6, Stroke = W.c.baseline, StrokeThickness = 1, StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 4 }, IsHitTestVisible = false };
            var c = new Panel {
                Width = 158, Height = 126, Background = Brushes.Transparent, Cursor = canEdit ? Ui.Hand : null,
                Children = {
                    new Border { CornerRadius = new CornerRadius(6), Background = W.c.plane, ClipToBounds = true, Child = img },
                    dashCard
                }
            };
            if (busyLogo) c.Children.Add(new MSpinner(true) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            if (canEdit) Ui.OnClick(c, pickLogo);
            c.HorizontalAlignment = HorizontalAlignment.Left;
            return c;
        }
    }

    static Control logoHead() {
        var s = I18n.t("כדאי להעלות תמונה ברזולוציה טובה. לפחות 200x200.");
        // The right-to-left mark keeps the end of the sentence, which follows "200x200", in
        // right-to-left order.
        if (I18n.rtl) s += "\u200F";
        return Ui.VS(3, HorizontalAlignment.Left,
            Ui.T("לוגו", 16.5, 640, W.c.ink1),
            Ext.Pad(Ui.TV(s, 13.8, 400, W.c.inkMuted), 0, 0, 0, 11));
    }

    /// <summary>
    /// Lowercase "#rrggbb" values, which `drawColors` compares against the stored accent after
    /// lowercasing it.
    /// </summary>
    static readonly string[] accents = { "#2a78d6", "#6b5bd6", "#12a37f", "#0e2240", "#e0457b", "#ee8420", "#444444" };

    void drawColors() {
        var dd = d;
        if (dd == null) return;
        var row = Ui.HS(10);
        foreach (var a in accents) {
            var on = dd.accent.ToLowerInvariant() == a;
            var swatch = new Panel {
                Width = 30, Height = 30, Background = Brushes.Transparent, Cursor = Ui.Hand,
                Children = {
                    new Ellipse { Fill = new SolidColorBrush(Color.FromUInt32(0xff000000 | Convert.ToUInt32(a[1..], 16))) },
                }
            };
            // A negative margin draws the selection ring 5.25 outside the 30-wide swatch.
            if (on) swatch.Children.Add(new Ellipse {
                Stroke = W.c.ink1, StrokeThickness = 2.5, Margin = new Thickness(-5.25), IsHitTestVisible = false
            });
            var captured = a;
            // Redrawing the row moves the ring to the new choice right away, before the save runs.
            Ui.OnClick(swatch, () => { change(x => x with { accent = captured }); drawColors(); });
            row.Children.Add(swatch);
        }
        row.HorizontalAlignment = HorizontalAlignment.Left;
        colors.Child = MCard.Make(30,
            MCardHead.Make("צבע המסמך"),
            Ext.Pad(row, 0, 6, 0, 0));
    }

    void drawBank() {
        var dd = d;
        if (dd == null || bankFields == null) return;
        // הפרטים נשארים באותו אובייקט גם כשמחביאים אותם, אחרת הקלט היה נוטש.
        if (bankFields.Parent is Decorator host) host.Child = null;
        // The fields are shown, with an 18 top gap, only while `showBank` is on in the current
        // `d`.
        bankHost.Child =
            dd.showBank ? new Border { Margin = new Thickness(0, 18, 0, 0), Child = bankFields } : null;
    }

    void drawPreview() {
        preview.Child = sample is { } s
            ? new FitPdf(s)
            : Ext.With(MLoading.Make(), c => c.Height = 500);
    }

    void change(Func<Design, Design> f) {
        // The local `d` changes at once, and the server is called only after 600 ms with no
        // further edit, so three edits made 200 ms apart send one request holding the last value.
        if (d is not { } cur) return;
        var next = f(cur);
        d = next;
        saveTask?.cancel();
        saveTask = Job.start(async () => {
            // Cancelling during the delay throws or sets the cancelled flag, and either way this
            // stale save is dropped.
            try { await Coroutines.delay(600); } catch { return; }
            if (Cancel.isCancelled) return;
            try {
                var saved = await app.api.updateDesign(next);
                // The server's returned design goes to the app state, but `d` keeps the local
                // value.
                app.setDesignState(saved);
                await refreshSample();
            } catch (ApiException e) { app.toast(e.message); } catch { }
        });
    }

    async Task refreshSample() {
        if (d is not { } dd) return;
        // The sample is rendered from the current `d`, and on failure the preview falls back to
        // loading.
        try { sample = await app.api.designSample(dd); } catch { sample = null; }
        drawPreview();
    }

    async Task reloadDesign() {
        // On failure the previous `d` is kept, and the controls are re-synced from it anyway.
        try { d = await app.api.design(); } catch { }
        showDesign();
    }

    void showDesign() {
        var dd = d;
        // This pushes values into existing controls only, because before `design` has run there is
        // nothing to update.
        if (dd == null || designView == null) return;
        slogan?.Text = dd.slogan;
        sloganEn?.Text = dd.sloganEn;
        bankSwitch?.IsOn = dd.showBank;
        bankFields?.Parts = dd.bankParts;
        drawLogo(); drawColors(); drawBank();
    }

    void pickLogo() => Job.launch(async () => {
        // This prevents a second upload while one is in progress.
        if (busyLogo) return;
        var bytes = await SetImages.pickPng(SetImages.anyImage);
        // A null result, such as a cancelled picker, leaves everything unchanged.
        if (bytes == null) return;
        busyLogo = true; drawLogo();
        try {
            await app.api.putDesignImage("logo", bytes);
            // After upload, this refreshes app-wide design state, then this page's `d`, then the
            // preview, in that order.
            app.refreshDesign(); await reloadDesign(); await refreshSample();
        } catch (ApiException e) { app.toast(e.message); } catch { } finally { busyLogo = false; drawLogo(); }
    });

    void removeLogo() => Job.launch(async () => {
        try {
            await app.api.deleteDesignImage("logo");
            app.refreshDesign(); await reloadDesign(); await refreshSample();
        } catch (ApiException e) { app.toast(e.message); } catch { }
    });

    // MARK: מספור

    async Task loadSeries() {
        try { series = await app.api.numbering(); } catch { series = null; }
        // This redraws only if the numbering tab is visible, since other tabs do not show series.
        if (which == "numbering") draw();
    }

    Control numbering() {
        if (series is not { } list) return MLoading.Make();
        var canSet = app.can("settings.numbering");
        return SimpleTable.Make(
            new[] { "סוג המסמך", "המספר הבא", "הונפקו", "מספור" },
            new double?[] { null, 160, 110, 260 }, list.Count,
            i => {
                var s = list[i];
                return (
                    new Control[] {
                        Ui.TV(I18n.t(s.typeName), 14.9, 400, W.c.ink1),
                        Ext.With(Ui.TV(G.seriesPreview(s), 14.9, 400, W.c.ink1), t => t.FontFeatures = FontFeatureCollection.Parse("tnum")),
                        Ui.TV($"{s.issuedCount}", 14.9, 400, W.c.ink2),
                        Ui.TV(I18n.t(G.numberingSub(s)), 14.9, 400, W.c.ink2),
                    },
                    canSet && !s.locked ? () => { editSeries = s; showSheet(); } : null);
            });
    }

    void showSheet() {
        // At most one sheet is shown; closing it clears `editSeries` and empties the host.
        sheetHost.Children.Clear();
        if (editSeries is { } s) {
            sheetHost.Children.Add(MSeriesSheet.Make(s,
                () => { editSeries = null; showSheet(); },
                () => { editSeries = null; showSheet(); Job.launch(loadSeries); }));
        }
    }
}

/// <summary>
/// תצוגת מסמך מותאמת לרוחב הזמין. התצוגה נבנית מחדש רק כשהרוחב משתנה
/// (שינוי גובה בלי שינוי רוחב לא בונה מחדש).
/// </summary>
sealed class FitPdf : Decorator {
    readonly byte[] data;
    double drawnFor;
    public FitPdf(byte[] data) => this.data = data;
    protected override Size MeasureOverride(Size availableSize) {
        // An unbounded width falls back to 480; otherwise the width is floored to whole pixels.
        var w = double.IsInfinity(availableSize.Width) ? 480.0 : Math.Floor(availableSize.Width);
        // `drawnFor` starts at 0, so the first measure always builds; after that, 600 to 600.9
        // floors back to 600 and no rebuild happens, while 600 to 602 rebuilds.
        if (Math.Abs(w - drawnFor) > 1) {
            drawnFor = w;
            Child = new MPdfPages(data, w);
        }
        return base.MeasureOverride(availableSize);
    }
}
}
