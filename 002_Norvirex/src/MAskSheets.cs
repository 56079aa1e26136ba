using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// What a sensitive write asks for before the server lets it through (AppModel.grave): the business's
/// details for a business never set up, a code for an account with two-step sign-in, or the
/// password again. Each sheet shows the server's reason and answers the ask when what it sends is
/// taken; closing it answers no, and the write ends with the server's error.
/// </summary>
public static class MAskSheets
{
    static AppModel app => AppModel.instance;

    /// The registered name, kind, tax number, e-mail and activity, sent by AppModel.setupBusiness.
    public static Control Business(BusinessAsk ask)
    {
        var b = app.business;
        var d = new NewBusinessDraft { legal = b?.legalName ?? "", taxId = b?.taxId ?? "", entity = b?.entityType is { Length: > 0 } k ? k : "company" };
        string email = b?.email is { Length: > 0 } m ? m : app.me?.email ?? "", activity = b?.activity ?? "";
        var entity = new MSelect(I18n.t("סוג העסק"), d.entity, G.ENTITY_TYPES.Select(e => (e.t, I18n.t(e.n))).ToList());
        entity.changed += v => d.entity = v;
        var error = errorLine();
        MBtn save = null!;
        save = new MBtn("שמירה והמשך", MBtnKind.blue, wide: true, action: async () =>
        {
            save.Busy = true;
            try { await app.setupBusiness(d.legal.trim(), d.entity, d.taxId.trim(), email.trim(), activity.trim()); }
            catch (ApiException e) { error.Text = e.message; }
            save.Busy = false;
        });
        return sheet("פרטי העסק", ask.reason, () => app.answerBusiness(false), save, error,
            Lw.field("שם רשמי", d.legal, v => d.legal = v),
            Lw.two(entity, Lw.field("מספר עוסק או ח.פ", d.taxId, v => d.taxId = v, number: true)),
            Lw.field("דוא״ל", email, v => email = v, ltr: true),
            Lw.field("תחום העיסוק", activity, v => activity = v, "לא חובה"));
    }

    /// A code of two-step sign-in, mailed on opening and again on asking, as the sign-in's step does.
    public static Control Code(MfaAsk ask)
    {
        var error = errorLine();
        var code = new MField("קוד אימות", "", "", mono: true, numeric: true);
        async void mail()
        {
            try { await app.api.sendMfaEmail(); }
            catch (ApiException e) { error.Text = e.message; }
            catch { }
        }
        mail();
        MBtn ok = null!;
        ok = new MBtn("אישור", MBtnKind.blue, wide: true, action: async () =>
        {
            ok.Busy = true;
            try { await app.api.verifyMfa(code.Text, "email"); app.answerMfa(true); }
            catch (ApiException e) { error.Text = e.message; }
            ok.Busy = false;
        });
        return sheet("אימות דו־שלבי", ask.reason, () => app.answerMfa(false), ok, error,
            code, new MBtn("שליחת קוד חדש", MBtnKind.link, action: mail));
    }

    /// The account's password, taken by the server's step-up.
    public static Control Password(PwAsk ask)
    {
        var error = errorLine();
        var pw = new MField("סיסמה", "", "", secure: true, ltr: true);
        MBtn ok = null!;
        ok = new MBtn("אישור", MBtnKind.blue, wide: true, action: async () =>
        {
            ok.Busy = true;
            try { await app.api.stepUp(pw.Text); app.answerPassword(true); }
            catch (ApiException e) { error.Text = e.message; }
            ok.Busy = false;
        });
        return sheet("אישור בסיסמה", ask.reason, () => app.answerPassword(false), ok, error, pw);
    }

    static TextBlock errorLine() => Ui.TV("", 13.8, 400, W.c.critical, 0, TextAlignment.Start);

    static Control sheet(string title, string reason, System.Action close, MBtn go, TextBlock error, params Control[] fields)
    {
        var body = Ui.VS(14, HorizontalAlignment.Stretch,
            [Ui.TV(reason, 13.8, 400, W.c.ink2, 0, TextAlignment.Start), .. fields, error]);
        body.Margin = new Avalonia.Thickness(0, 14, 0, 0);
        return new MSheet(title, close, body, 480, actions: go);
    }
}
