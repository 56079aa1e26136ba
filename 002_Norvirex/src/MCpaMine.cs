/*
 * Shows the client's accountants and pending invitations, or an invite form when both lists are
 * empty, next to a fixed card listing what an accountant can and cannot do. loadAsync fetches the
 * data from app.api.accountantMine into st and err. It then redraws two Live regions: the page
 * body built by build, and an overlay built by sheet that shows a detail sheet for the row whose
 * key is in opened. Loading happens on attach and whenever app.changed fires with a new
 * app.revision. Every successful invite, setting change, removal or cancellation ends by calling
 * loadAsync again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static Norvirex.W;

namespace Norvirex;

/// <summary>רואה החשבון — the client's accountants: the ones on the books and the
/// pending invites, opened into a per-accountant sheet.</summary>
public sealed class MCpaMine : Panel
{
    private readonly AppModel app = AppModel.instance;
    /// <summary>
    /// Holds the last successful result. A later failed load leaves it in place, so build keeps
    /// showing the old lists and shows err only when nothing has loaded yet.
    /// </summary>
    private AccountantMine? st;
    private string? err;
    /// <summary>
    /// name and email hold the invite form's values across redraws. busy is "" when idle, "send"
    /// while an invite is sent, or an accountant's user id while that accountant is being removed.
    /// </summary>
    private string name = "", email = "", busy = "";
    /// <summary>
    /// Key of the open sheet: "a:" plus a user id for an accountant, or "i:" plus an invitation id.
    /// The prefix keeps the two id spaces apart.
    /// </summary>
    private string? opened;
    /// <summary>
    /// Switch values set on this page, keyed as userId + "|" + field. They override the server
    /// value in sw, and an entry is removed only when saving it fails.
    /// </summary>
    private readonly Dictionary<string, bool> toggled = new();
    private readonly Live live, sheets;
    /// <summary>
    /// Set in the constructor so that a change event which did not bump app.revision does not
    /// trigger a second load.
    /// </summary>
    private int lastRevision;

    private static readonly string[] canYes = { "מסמכים, הוצאות ודוחות: צפייה והורדה", "דיווח מע״מ ומקדמות" };
    private static readonly string[] canNo = { "הפקת מסמכים" };

    public MCpaMine(System.Guid tab)
    {
        lastRevision = app.revision;
        live = new Live(build, () => (st, err), app);
        Children.Add(MPage.Make("רואה החשבון שלי", tab, Ui.VS(0, HorizontalAlignment.Left, 
            Addon.hint("רואה החשבון רואה את המסמכים, ההוצאות והדוחות של העסק, ומוריד קבצים בעצמו. לא צריך לשלוח לו כלום כל חודש.", 22),
            Ui.Fill(live))));
        // sheets is added after the page, so as the later child it draws on top as the overlay
        // layer.
        sheets = new Live(sheet);
        Children.Add(sheets);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        load();
        // Subscribed on attach and unsubscribed on detach, so a page that is off screen does not
        // keep reloading.
        app.changed += revision;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        app.changed -= revision;
    }

    private void revision()
    {
        if (app.revision == lastRevision) return;
        lastRevision = app.revision;
        load();
    }

    private void load() => Job.launch(loadAsync);

    private async Task loadAsync()
    {
        try { st = await app.api.accountantMine(); err = null; }
        catch (ApiException ex) { err = ex.message; } catch { }
        // Both regions are redrawn on every outcome, so an open sheet either shows fresh data or
        // disappears if its item is gone.
        live.Redraw();
        sheets.Redraw();
    }

    private Control build()
    {
        var s = st;
        if (s is null) return err is { } e ? Ui.TV(e, 14.3, 400, c.critical, align: Avalonia.Media.TextAlignment.Start) : MLoading.Make();

        // With an accountant or an invitation present, the list replaces the form, so this page
        // offers no invite form until both lists are empty again.
        var right = Ui.VS(12, HorizontalAlignment.Center,
            Ui.Fill(s.accountants.isEmpty && s.invitations.isEmpty ? inviteForm() : list(s)),
            Ui.T("רואה החשבון לא משלם, ולא צריך עסק משלו ב-Norvirex.", 13.2, 400, c.inkMuted, align: Avalonia.Media.TextAlignment.Start));
        var card = MAzBox.Make("מה רואה החשבון יכול", null, Icons.BxEye, MTint.violet.wash, MTint.violet.ink, null, null, yesNo());
        right.VerticalAlignment = card.VerticalAlignment = VerticalAlignment.Top;

        // Two equal star columns with a 14px gap between them; right stays in column 0 and card
        // goes into column 2.
        var wrap = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };
        wrap.Children.Add(right);
        Grid.SetColumn(card, 2);
        wrap.Children.Add(card);
        return wrap;
    }

    private static Control yesNo()
    {
        var col = Ui.VS(8, HorizontalAlignment.Left);
        foreach (var t in canYes) col.Children.Add(Addon.role(true, t).With(x => x.HorizontalAlignment = HorizontalAlignment.Left));
        foreach (var t in canNo) col.Children.Add(Addon.role(false, t).With(x => x.HorizontalAlignment = HorizontalAlignment.Left));
        col.Margin = new Thickness(16, 4, 16, 16);
        return Ui.Fill(col);
    }

    private Control inviteForm()
    {
        var nm = new MFloatField("השם", name, null, false, false, "cpa.name");
        // The field handlers write straight into name and email, which send reads.
        nm.changed += v => name = v;
        var em = new MFloatField("המייל של רואה החשבון", email, null, false, true, "cpa.email");
        em.changed += v => email = v;
        var col = Ui.VS(18, HorizontalAlignment.Left, Ui.Fill(nm), Ui.Fill(em),
                    new MBtn("שליחת הזמנה", MBtnKind.blue, busy: busy == "send", onClick: send));
        col.Margin = new Thickness(16, 8, 16, 16);
        return MAzBox.Make("הזמנת רואה החשבון", null, Icons.BxCalc, MTint.blue.wash, MTint.blue.ink, null, null, Ui.Fill(col));
    }

    private static Control avatar(string name, string email, double size = 40)
    {
        var circle = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = c.avatar,
            Child = Ui.TV(G.firstLetter(name.ifBlank(email)), size * 0.42, 650, Brushes.White, 1,
                          align: Avalonia.Media.TextAlignment.Start)
                .With(x => { x.HorizontalAlignment = HorizontalAlignment.Center; x.VerticalAlignment = VerticalAlignment.Center; }),
        };
        return circle;
    }

    private Control list(AccountantMine s)
    {
        var rows = new List<Control>();
        foreach (var a in s.accountants)
        {
            rows.Add(Addon.line());
            var id = "a:" + a.userId;
            // Any status other than "active" shows the suspended chip, and an active accountant
            // gets no chip. cpaSeen turns the last login into the sub line.
            rows.Add(row(a.fullName, a.email, cpaSeen(a.lastLoginAt), a.status == "active" ? null : "מושעה", () => { opened = id; sheets.Redraw(); }));
        }
        foreach (var v in s.invitations)
        {
            rows.Add(Addon.line());
            var id = "i:" + v.id;
            // Invitations have no login line and always carry the awaiting-approval chip.
            rows.Add(row(v.fullName, v.email, null, "ממתין לאישור", () => { opened = id; sheets.Redraw(); }));
        }
        return MAzBox.Make("רואה החשבון", null, Icons.BxCalc, MTint.blue.wash, MTint.blue.ink, null, null, rows.ToArray());
    }

    private static Control row(string name, string email, string? sub2, string? chip, System.Action action)
    {
        var titleLine = Ui.HS(8,
            Ui.TV(name.ifBlank(email), 15.4, 600, align: Avalonia.Media.TextAlignment.Start),
            chip is null ? null : new Border
            {
                Padding = new Thickness(8, 2),
                CornerRadius = new CornerRadius(999),
                Background = c.plane,
                Child = Ui.T(chip, 12, 600, c.ink2, 1, align: Avalonia.Media.TextAlignment.Start),
            });
        // The email line is omitted when the name is empty, since the title already falls back to
        // the email.
        var text = Ui.VS(2, HorizontalAlignment.Left,
            titleLine,
            name.isEmpty() ? null : Ui.TV(email, 13.2, 400, c.ink2, align: Avalonia.Media.TextAlignment.Start).With(x => x.FlowDirection = Avalonia.Media.FlowDirection.LeftToRight),
            sub2 is null ? null : Ui.TV(sub2, 13.2, 400, c.inkMuted, align: Avalonia.Media.TextAlignment.Start));
        var inner = Addon.leadRow(avatar(name, email), text, Addon.chevron(), 12);
        inner.Margin = new Thickness(16, 11);
        return Addon.rowButton(inner, action);
    }

    private static Control who(string name, string email) =>
        Addon.leadRow(avatar(name, email, 52),
            Ui.VS(2, HorizontalAlignment.Left,
                Ui.TV(name.ifBlank(email), 18, 600, align: Avalonia.Media.TextAlignment.Start),
                name.isEmpty() ? null : Ui.TV(email, 14.3, 400, c.ink2, align: Avalonia.Media.TextAlignment.Start)), null, 12);

    private static Control kv(string k, string v) => Addon.kv(k, v);

    /// <summary>
    /// Shows the locally set value when one exists, otherwise the server value. Toggling records
    /// the new value first and then calls set.
    /// </summary>
    private Control sw(string t, string key, bool value, System.Action<bool> set) =>
        Addon.switchRow(t, toggled.GetValueOrDefault(key, value), on => { toggled[key] = on; set(on); });

    private static Control top14(Control c)
    {
        var b = new Border { Padding = new Thickness(0, 14, 0, 0), Child = c };
        return b;
    }

    private void close() { opened = null; sheets.Redraw(); }

    private Control sheet()
    {
        if (st is { } s)
        {
            // opened is resolved against the current st on each redraw. If the item was removed or
            // cancelled, neither lookup matches and the sheet closes.
            if (s.accountants.FirstOrDefault(a => "a:" + a.userId == opened) is { } a) return accSheet(a);
            if (s.invitations.FirstOrDefault(v => "i:" + v.id == opened) is { } v) return invSheet(v);
        }
        // The empty overlay ignores hit testing so it does not block clicks on the page beneath.
        return new Panel { IsHitTestVisible = false };
    }

    private Control accSheet(Accountant a)
    {
        var body = Ui.VS(12, HorizontalAlignment.Left,
            who(a.fullName, a.email),
            Addon.soft(kv("מצב", I18n.t(a.status == "active" ? "פעיל" : "מושעה")),
                MRowLine.Make(),
                kv("כניסה אחרונה", a.lastLoginAt is { } seen ? G.heDateTime(seen) : I18n.t("עוד לא"))),
            Addon.soft(
                sw("דוח חודשי במייל לרואה החשבון", a.userId + "|monthlyMail", a.monthlyMail, on => setting(a.userId, "monthlyMail", on)),
                MRowLine.Make(),
                sw("הודעה כשמשהו חסר בחודש", a.userId + "|missingNotice", a.missingNotice, on => setting(a.userId, "missingNotice", on))));
        return new MSheet("רואה החשבון", close, top14(body), 440, null,
           new MBtn("הסרת רואה החשבון", MBtnKind.danger, busy: busy == a.userId, block: true,
                                onClick: () => remove(a.userId)));
    }

    private Control invSheet(Invitation v)
    {
        var body = Ui.VS(12, HorizontalAlignment.Left,
            who(v.fullName, v.email),
            Addon.soft(kv("מצב", I18n.t("ממתין לאישור")), MRowLine.Make(), kv("ההזמנה נשלחה", G.heDate(v.createdAt))),
            Ui.T("כשרואה החשבון נכנס מהקישור במייל, הוא יופיע כאן.", 13.2, 400, c.inkMuted, align: Avalonia.Media.TextAlignment.Start));
        var act = new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,*") };
        // Resending only shows a toast; it leaves the sheet open and does not reload.
        act.Children.Add(new MBtn("שליחה שוב", MBtnKind.grey, block: true, onClick: () => Job.launch(async () =>
        {
            try { await app.api.resendInvitation(v.id); app.toast("ההזמנה נשלחה שוב"); }
            catch (ApiException ex) { app.toast(ex.message); } catch { }
        })));
        var cancel = new MBtn("ביטול ההזמנה", MBtnKind.danger, block: true, onClick: () => Job.launch(async () =>
        {
            // opened is cleared before reloading, so the redraw closes the sheet instead of
            // looking up the cancelled invitation.
            try { await app.api.cancelInvitation(v.id); app.toast("ההזמנה בוטלה"); opened = null; await loadAsync(); }
            catch (ApiException ex) { app.toast(ex.message); } catch { }
        }));
        Grid.SetColumn(cancel, 2);
        act.Children.Add(cancel);
        return new MSheet("רואה החשבון", close, top14(body), 440, null, act);
    }

    private void send()
    {
        // An email of only spaces is rejected before any busy state or network call.
        if (email.trim().isEmpty()) { app.toast("כתבו את המייל של רואה החשבון"); return; }
        busy = "send"; live.Redraw();
        // Trimmed copies are captured before the job starts, so edits made while it runs do not
        // change what is sent.
        var e = email.trim();
        var n = name.trim();
        Job.launch(async () =>
        {
            // The fields are not cleared. Once the reload returns the new invitation, build shows
            // the list instead of the form.
            try { await app.api.inviteAccountant(e, n); app.toast("ההזמנה נשלחה"); busy = ""; await loadAsync(); }
             catch (ApiException ex) { app.toast(ex.message); }
            catch { }
            finally { busy = ""; live.Redraw(); }
        });
    }

    private void setting(string userId, string field, bool on) => Job.launch(async () =>
    {
        // Only the changed flag is sent, with the other passed as null. For example, field
        // "missingNotice" with on true sends (userId, null, true).
        try { await app.api.accountantSettings(userId, field == "monthlyMail" ? on : null, field == "monthlyMail" ? null : on); await loadAsync(); }
        catch (ApiException ex) { toggled.Remove(userId + "|" + field); app.toast(ex.message); sheets.Redraw(); }
        catch { }
    });

    private void remove(string userId)
    {
        // Marks only this accountant's remove button as busy, since the sheet compares busy with
        // a.userId.
        busy = userId;
        sheets.Redraw();
        Job.launch(async () =>
        {
            try
            {
                await app.grave(() => app.api.removeMember(userId));
                app.toast("רואה החשבון הוסר");
                // Cleared before the reload so the sheet closes rather than briefly showing a
                // removed accountant.
                opened = null;
                await loadAsync();
            }
            catch (ApiException ex) { app.toast(ex.message); }
            catch { }
            finally
            {
                // Reset on every path so the remove button leaves its busy state even when removal
                // fails.
                busy = "";
                sheets.Redraw();
            }
        });
    }

    private static string cpaSeen(string? iso)
    {
        // Empty or unparsable input reads as never logged in. A timestamp without an offset is
        // taken as UTC, then converted to local time.
        if (string.IsNullOrEmpty(iso) || !System.DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d))
            return I18n.t("עוד לא נכנס");
        var local = d.ToLocalTime();
        var hh = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Compares local calendar dates. A login at 23:50 yesterday local time gives the yesterday
        // text with "23:50".
        if (local.Date == System.DateTime.Today) return I18n.t("נכנס לאחרונה היום, {0}").Replace("{0}", hh);
        if (local.Date == System.DateTime.Today.AddDays(-1)) return I18n.t("נכנס לאחרונה אתמול, {0}").Replace("{0}", hh);
        // Older logins show only a date, formatted by G.heDate from the raw iso string rather than
        // from the converted local value.
        return I18n.t("נכנס לאחרונה ב-{0}").Replace("{0}", G.heDate(iso));
    }
}
