using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// Claude, ChatGPT and Gemini: the business's address to give them, the connections made with it,
/// whether each may issue documents, and disconnecting one.
/// </summary>
public sealed class MAIConnect : Panel
{
    AIConnections? st; string? error; AIConnection? open; bool busy;
    readonly AppModel app = AppModel.instance;
    readonly Live live, sheets;
    int lastRevision;

    static readonly string[] steps =
    {
        "בהגדרות של Claude, ChatGPT או Gemini מוסיפים חיבור (Connector) חדש.",
        "מדביקים את הכתובת, ומתחברים עם חשבון Norvirex.",
        "שואלים בצ'אט על העסק: מסמכים, הוצאות, לקוחות ותזכורות.",
    };

    public MAIConnect(Guid tab)
    {
        lastRevision = app.revision;
        live = new Live(build, () => (st, error), app);
        Children.Add(MPage.Make("Claude, ChatGPT ו-Gemini", tab,
            Ui.VS(0, HorizontalAlignment.Left,
                Addon.hint("שאלו על העסק ובקשו פעולות בצ'אט: מסמכים, הוצאות, לקוחות ותזכורות", 22),
                Ui.Fill(live))));
        sheets = new Live(sheet);
        Children.Add(sheets);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); load(); app.changed += revision; }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) { base.OnDetachedFromVisualTree(e); app.changed -= revision; }
    void revision() { if (app.revision != lastRevision) { lastRevision = app.revision; load(); } }

    void load() => Job.launch(async () =>
    { try { st = await app.api.aiConnections(); error = null; } catch (ApiException ex) { error = ex.message; } catch { } live.Redraw(); sheets.Redraw(); });

    Control build()
    {
        var s = st;
        var how = new List<Control?> { MBoxSteps.Make(steps) };
        if (s != null && s.url.isNotEmpty())
        {
            var url = s.url;
            how.Add(Addon.line());
            how.Add(Addon.kv("הכתובת", url, 13.8, 500, null, 16, 12, true));
            how.Add(MAzAdd.Make("העתקת הכתובת", () => { Addon.copy(url); app.toast("הכתובת הועתקה"); }, Icons.Copy));
        }
        Control left = MAzBox.Make("איך מחברים", null, Icons.BxLink, MTint.violet.ink, MTint.violet.wash, null, null, how.ToArray());

        var mid = new List<Control>();
        if (s != null)
        {
            if (s.list.isEmpty)
                mid.Add(Ui.T("עוד אין חיבורים. אחרי ההתחברות מ-Claude, ChatGPT או Gemini הם יופיעו כאן.", 14.3, 400, W.c.ink2).With(x => x.Margin = new Thickness(16, 0, 16, 14)));
            foreach (var c in s.list)
            {
                mid.Add(Addon.line());
                var parts = new[] { c.userName.isEmpty() ? null : c.userName, c.createdAt is { } a ? G.heDate(a) : null };
                Control row = Addon.leadRow(Addon.letterTile(c.app.Length > 0 ? c.app[..1].ToUpperInvariant() : "?", W.c.avatar, 40, 16),
                    Ui.VS(2, HorizontalAlignment.Left,
                        Ui.HS(8, Ui.TV(c.app, FS.body, 600), c.canIssue ? Addon.chip("מפיק מסמכים", true) : null),
                        Ui.TV(I18n.t("חיבר:") + " " + string.Join(" · ", parts.OfType<string>()), 13.2, 400, W.c.ink2),
                        Ui.TV(c.lastUsedAt is { } u ? I18n.t("שימוש אחרון:") + " " + G.mailWhen(u) : I18n.t("עוד לא בשימוש"), 13.2, 400, W.c.inkMuted)),
                    Addon.chevron(), 12);
                row.Margin = new Thickness(16, 11);
                var conn = c;
                mid.Add(Addon.rowButton(row, () => { open = conn; sheets.Redraw(); }));
            }
        }
        else mid.Add(Ui.TV(error ?? I18n.t("טוענים את החיבורים…"), FS.sub, 400, W.c.ink2).With(x => x.Margin = new Thickness(16, 0, 16, 14)));
        Control active = MAzBox.Make("חיבורים פעילים", null, Icons.BxLink, MTint.blue.ink, MTint.blue.wash,
            s == null ? null : Addon.chip(s.list.isEmpty ? "לא מחובר" : "מחובר", !s.list.isEmpty), null, mid.ToArray());

        left.VerticalAlignment = active.VerticalAlignment = VerticalAlignment.Top;
        return SettingsMac.Columns("*,14,*", left, active);
    }

    Control sheet()
    {
        // The open connection is looked up again in each new list, so one gone from it closes.
        var k = open is { } o ? st?.list.FirstOrDefault(c => c.id == o.id) : null;
        if (k == null) return new Panel { IsHitTestVisible = false };
        var rows = new List<Control?>
        {
            Addon.kv("חיבר", k.userName.isEmpty() ? "—" : k.userName), MRowLine.Make(),
            Addon.kv("מאז", G.heDate(k.createdAt)), MRowLine.Make(),
            Addon.kv("שימוש אחרון", k.lastUsedAt is { } u ? G.mailWhen(u) : I18n.t("עוד לא")),
        };
        // Who may let a connection issue documents is the server's to say.
        if (st!.canIssue) { rows.Add(MRowLine.Make()); rows.Add(Addon.switchRow("הפקת מסמכים מהצ'אט", k.canIssue, on => setIssue(k, on), 0)); }
        return new MSheet(k.app, () => { open = null; sheets.Redraw(); }, SettingsMac.SheetBody(Addon.soft(rows.ToArray()), 14), 440, null,
            new MBtn("ניתוק", MBtnKind.danger, busy: busy, act: true, action: () => disconnect(k)));
    }

    void setIssue(AIConnection k, bool on) => Job.launch(async () =>
    {
        try { await app.grave(() => app.api.aiSetIssue(k.id, on)); load(); }
        catch (ApiException ex) { app.toast(ex.message); sheets.Redraw(); }
        catch { }
    });

    void disconnect(AIConnection k)
    {
        if (busy) return; busy = true; sheets.Redraw();
        Job.launch(async () =>
        {
            try { await app.api.aiDisconnect(k.id); app.toast("החיבור נותק"); open = null; load(); }
            catch (ApiException ex) { app.toast(ex.message); }
            catch { }
            finally { busy = false; sheets.Redraw(); }
        });
    }
}
