using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>The tax authority's uniform format for a period: the files are made, shown in brief and
/// saved, or sent by e-mail.</summary>
public sealed class MExport : Decorator
{
    readonly Guid tab;
    readonly AppModel app = AppModel.instance;
    readonly ExportModel m = new(AppModel.instance);
    readonly Live live;
    LocalDate from = G.lastMonthRange().from, to = G.lastMonthRange().to;

    public MExport(Guid tab)
    {
        this.tab = tab;
        live = new Live(build, m);
        Child = live;
        SnapshotActs.table["run"] = () => m.run(from.toString(), to.toString());
    }

    Control build()
    {
        var dates = new Grid { ColumnDefinitions = new("*,12,*"), Margin = new(0, 0, 0, 18) };
        var a = new MDateField("מתאריך", from, null, d => { from = d; live.Redraw(); });
        var b = new MDateField("עד תאריך", to, null, d => { to = d; live.Redraw(); });
        Grid.SetColumn(b, 2);
        dates.Children.Add(a);
        dates.Children.Add(b);
        var acts = Ui.HS(12,
            new MBtn("הפקת הקבצים", MBtnKind.blue, busy: m.busy, onClick: () => m.run(from.toString(), to.toString())),
            new MBtn("שליחה במייל", MBtnKind.grey, icon: Icons.Send, disabled: m.busy, onClick: () => m.send(from.toString(), to.toString())));
        var c = Ui.VS(18, HorizontalAlignment.Stretch, MCard.Make(
            MCardHead.Make("קבצים במבנה אחיד", "קבצי המבנה האחיד של רשות המיסים (BKMVDATA ו-INI) לתקופה, בקובץ ZIP."),
            Ui.Fill(dates),
            acts,
            m.error is { } e ? Ext.Pad(Ui.TV(I18n.t(e), 14.3, 400, W.c.critical, align: TextAlignment.Start), 0, 12, 0, 0) : null));
        // The files shown are those of the period on screen; an earlier period's stay out of sight.
        if (m.result is { } r && r.from == from.toString() && r.to == to.toString()) c.Children.Add(result(r));
        return MPage.Make("מבנה קבצים אחיד", tab, c);
    }

    /// What the files hold, and the button that saves them.
    Control result(OpenFormatExport r)
    {
        var rows = new List<Control?>
        {
            MCardHead.Make(r.businessName, I18n.t("מספר עוסק {0} · {1} – {2}").Replace("{0}", r.taxId).Replace("{1}", G.heDate(r.from)).Replace("{2}", G.heDate(r.to))),
        };
        foreach (var w in r.warnings) rows.Add(Ext.Pad(MNote.Make(w, W.c.warningWash), 0, 0, 0, 12));
        foreach (var (code, name, count) in r.records) rows.Add(line(code + " · " + I18n.t(name), $"{count}"));
        rows.Add(line("סך הכול רשומות", $"{r.total}", true));
        if (r.documentTypes.Count > 0) rows.Add(Ext.Pad(MRowLine.Make(), 0, 8));
        foreach (var d in r.documentTypes) rows.Add(line($"{d.code} · {I18n.t(d.name)} ({d.count})", G.money(d.total)));
        if (r.voided > 0) rows.Add(line("מסמכים מבוטלים", $"{r.voided}"));
        if (r.itaMessage.Length > 0) rows.Add(Ext.Pad(MNote.Make(r.itaMessage), 0, 12, 0, 0));
        rows.Add(Ext.Pad(Ui.TV(r.dir + " · " + r.primaryId, 12.7, 400, W.c.inkMuted), 0, 8, 0, 12));
        rows.Add(new MBtn("שמירת הקובץ", MBtnKind.blue, icon: Icons.Download, onClick: () => save(r)));
        return MCard.Make(rows.ToArray());
    }

    static Control line(string k, string v, bool bold = false)
    {
        var g = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 5) };
        g.Children.Add(Ui.TV(I18n.t(k), 14.9, bold ? 650 : 400, bold ? W.c.ink1 : W.c.ink2, 1));
        var n = Ui.TV(v, 14.9, bold ? 650 : 400, W.c.ink1, 1);
        Grid.SetColumn(n, 1);
        g.Children.Add(n);
        return Ui.Fill(g);
    }

    void save(OpenFormatExport r) => Job.launch(async () =>
    {
        if (await WinFiles.save(r.zip, r.fileName.Length > 0 ? r.fileName : "OPENFRMT.zip")) app.toast("הקובץ נשמר");
    });
}
