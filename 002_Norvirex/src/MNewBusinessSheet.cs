using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// Opens another business: its registered name, trade name, kind and tax number, on the
/// onboarding draft (NewBusinessDraft). AppModel.createBusiness sends it and moves into the new
/// business; while it runs, and when it fails, the sheet shows the model's state: the error, a
/// tax number held elsewhere, or one of the person's own businesses to move to instead.
/// </summary>
public sealed class MNewBusinessSheet : Decorator
{
    readonly AppModel app = AppModel.instance;
    readonly NewBusinessDraft d = new();
    readonly Action onClose;
    readonly MField legal, trade, taxId;
    readonly MSelect entity;
    MBtn? go;

    public MNewBusinessSheet(Action onClose)
    {
        this.onClose = onClose;
        app.taxIdTaken = false;
        app.taxIdYours = null;
        // The fields are made once, so what is typed survives the redraws of the model's state.
        legal = Lw.field("שם רשמי", d.legal, v => { d.legal = v; ready(); });
        trade = Lw.field("שם מסחרי", d.trade, v => d.trade = v, "לא חובה");
        taxId = Lw.field("מספר עוסק או ח.פ", d.taxId, v => { d.taxId = v; ready(); }, number: true);
        entity = new MSelect(I18n.t("סוג העסק"), d.entity, G.ENTITY_TYPES.Select(e => (e.t, I18n.t(e.n))).ToList());
        entity.changed += v => d.entity = v;
        Child = new Live(build, () => (app.switchingBusiness, app.newBusinessError, app.taxIdTaken, app.taxIdYours), app);
    }

    // Opening asks for the registered name and the tax number.
    void ready()
    {
        if (go != null) go.Disabled = d.legal.trim().Length == 0 || d.taxId.trim().Length == 0;
    }

    void close()
    {
        app.closeNewBusiness();
        onClose();
    }

    Control build()
    {
        foreach (var f in new Control[] { legal, trade, taxId, entity })
            if (f.Parent is Panel p) p.Children.Remove(f);
        var body = Ui.VS(14, HorizontalAlignment.Stretch, legal, trade, Lw.two(entity, taxId));
        body.Margin = new Avalonia.Thickness(0, 14, 0, 0);
        if (app.taxIdTaken)
            body.Children.Add(Ui.T("מספר העוסק כבר רשום ב-Norvirex בחשבון אחר", 13.8, 400, W.c.critical, 0, TextAlignment.Start));
        else if (app.taxIdYours is { } mine)
            body.Children.Add(Ui.VS(8, HorizontalAlignment.Left,
                Ui.TV(I18n.t("העסק {0} כבר שלך").Replace("{0}", mine.name), 13.8, 400, W.c.ink2, 0, TextAlignment.Start),
                new MBtn(I18n.t("מעבר ל{0}").Replace("{0}", G.heGlue(mine.name)), MBtnKind.grey, true, action: () => { close(); app.switchBusiness(mine.id); })));
        else if (app.newBusinessError is { Length: > 0 } err)
            body.Children.Add(Ui.TV(err, 13.8, 400, W.c.critical, 0, TextAlignment.Start));
        go = new MBtn("פתיחת העסק", MBtnKind.blue, busy: app.switchingBusiness, wide: true,
            action: () => app.createBusiness(d.legal.trim(), d.trade.trim(), d.taxId.trim(), d.entity));
        ready();
        return new MSheet("עסק חדש", close, body, 480, actions: Ui.VS(9, HorizontalAlignment.Stretch, go,
            new MBtn("ביטול", MBtnKind.ghost, wide: true, action: close)));
    }
}
