/// Business details screen.

using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// Screen for viewing and editing the current business's details: the name, address, contact and
/// activity fields, fixed legal identity, business names, inactive businesses, leaving the business
/// and the sheets that open on top of the page. It reads from and writes to the shared AppModel.
/// </summary>
public sealed class MBusinessSettings : Avalonia.Controls.Panel
{
    readonly AppModel app = AppModel.instance;
    readonly MRouter router = MRouter.shared;
    readonly System.Guid tab;
    readonly SetFloatField trade, nameEn, street, city, zip, phone, email, activity;
    readonly MBtn? saveBtn;
    readonly Border rowsHost = new();
    readonly Border leaveHost = new();
    readonly Avalonia.Controls.Panel sheetHost = new();
    readonly Control activityBox;
    /// <summary>
    /// loaded turns true once fill has copied a business into the fields. newBiz, offOpen and
    /// leaveOpen say which sheets showSheets builds. canLeave holds the last leaveAllowed result.
    /// </summary>
    bool loaded, newBiz, offOpen, leaveOpen, canLeave;
    /// <summary>
    /// Holds the last (showNames, showOff, namesSub) tuple that drawRows built from, so it rebuilds
    /// only when one of them differs.
    /// </summary>
    object? rowsKey;
    /// <summary>
    /// sheetBusy is the id of the inactive business being reactivated, or empty. taskFor starts as
    /// "\0" rather than null, so the first changed call runs the per-visit block even when no
    /// business is selected.
    /// </summary>
    string sheetBusy = "", taskFor = "\0";

    public MBusinessSettings(System.Guid tab)
    {
        this.tab = tab;
        trade = new SetFloatField("שם מסחרי", "", null, false, false, "set.trade", null, 0, null);
        nameEn = new SetFloatField("שם העסק באנגלית", "", null, false, false, "set.nameEn", null, 0, null);
        street = new SetFloatField("כתובת", "", null, false, false, "set.street", null, 0, null);
        city = new SetFloatField("עיר", "", null, false, false, "set.city", null, 0, null);
        zip = new SetFloatField("מיקוד", "", null, false, false, "set.zip", null, 0, null);
        phone = new SetFloatField("טלפון", "", null, false, false, "set.phone", null, 0, null);
        email = new SetFloatField("דוא״ל", "", null, false, false, "set.email", null, 0, null);
        activity = new SetFloatField("תחום העיסוק", "", null, false, false, "set.activity", null, 200, null);
        // One permission check gates every editable part: the two detail cards, the activity box
        // and whether a save button exists at all.
        bool canEdit = app.can("settings.business");

        var body = Ui.VS(0);
        body.Children.Add(Ui.Fill(head()));
        var details = setBox("פרטי העסק", Icons.BxStore, SettingsMac.C(0xFF2A78D6), SettingsMac.D(0xFFE3EEFA, 0xFF222C38),
            Ui.Fill(new Live(lockedPart, () => (app.business?.legalName, app.business?.entityType, app.business?.taxId), app)),
            Ui.T("לא ניתן לשינוי. ניתן לפתוח עסק חדש כאן", 13.8, 400, W.c.ink1),
            trade, nameEn);
        var contact = setBox("כתובת ופרטי קשר", Icons.BxPin, SettingsMac.C(0xFFD9930D), SettingsMac.D(0xFFFEF3E3, 0xFF3A3122),
            street,
            Ui.Fill(SettingsMac.Columns("*,10,150", city, zip)),
            Ui.Fill(SettingsMac.Columns("*,10,*", phone, email)));
        // The two cards sit in the outer columns of a three-column layout, with a fixed 14-unit
        // gap column between them.
        var row = SettingsMac.Columns("*,14,*", details, contact);
        row.IsEnabled = canEdit;
        body.Children.Add(Ui.Fill(row));
        activityBox = setBox("תחום העיסוק", Icons.Briefcase, SettingsMac.C(0xFF12A37F), SettingsMac.D(0xFFDEF2ED, 0xFF1F332E),
            Ui.Fill(Ui.VS(8, children:
            [
                activity,
                Ui.T("כדאי לפרט: לפי תחום העיסוק נוכל לקצר לך את זמן העבודה על המסמכים", 13.2, 400, W.c.ink2)
            ])));
        activityBox.IsEnabled = canEdit;
        // The activity box shares this layout with rowsHost. drawRows widens the box's column span
        // to 3 when there are no rows to show.
        var links = SettingsMac.Columns("*,14,*", activityBox, rowsHost);
        links.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(Ui.Fill(links));
        body.Children.Add(Ext.Pad(MCard.Make(
            Ui.T("מעבר מתוכנה אחרת", 16.5, 650),
            Ext.Pad(Ui.T("לקוחות, פריטים, מסמכים, הוצאות והגדרות מהתוכנה הקודמת: מקובץ במבנה אחיד, מ-Excel, או בחיבור ישיר", 13.8, 400, W.c.ink2), 0, 4, 0, 0),
            Ext.Pad(new MBtn("העברת הנתונים", MBtnKind.ghost, false, null, false, false, false, () => router.push(MScreen.importer), false), 0, 12, 0, 0)), 0, 14, 0, 0));
        // Without edit permission saveBtn stays null, and save returns at once when that is the
        // case.
        if (canEdit)
        {
            saveBtn = new MBtn("שמירה", MBtnKind.blue, false, null, false, false, false, save, false) { HorizontalAlignment = HorizontalAlignment.Left };
            body.Children.Add(Ext.Pad(saveBtn, 0, 18, 0, 0));
        }
        body.Children.Add(Ui.Fill(leaveHost));

        Children.Add(MPage.Make("הגדרות העסק", tab, Ui.Fill(body)));
        Children.Add(sheetHost);
        // Builds the side rows once before attaching, so the layout already has its final shape.
        // rowsKey keeps later calls from redoing the work.
        drawRows();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        app.changed += changed;
        // Each attach points these SnapshotActs keys at this instance, so invoking them opens the
        // matching sheet here.
        SnapshotActs.table["off"] = () => { offOpen = true; showSheets(); };
        SnapshotActs.table["leave"] = () => { leaveOpen = true; showSheets(); };
        SnapshotActs.table["newbiz"] = () => { newBiz = true; showSheets(); };
        // fill runs before changed here. When no business is set yet, fill returns early and
        // loaded stays false, so changed tries again on later model changes.
        fill();
        changed();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        app.changed -= changed;
        // Resetting taskFor makes an in-flight leaveAllowed result be thrown away. It also makes
        // the next attach run the per-visit block again.
        taskFor = "\0";
    }

    void changed()
    {
        // Fields are filled on the first change that has a business and again when the business
        // switches, so other model changes do not overwrite what the user is typing.
        if (!loaded) fill();
        // drawRows is cheap when nothing changed, because it compares against rowsKey.
        drawRows();
        // Whether anyone is left to take on a leaving owner is asked for once, per visit to this screen.
        var id = app.business?.id;
        if (id == taskFor) return;
        taskFor = id;
        // Refills on a switch to a different business, so the fields never show the previous
        // business's values.
        fill();
        app.refreshInactive();
        Job.launch(async () =>
        {
            var allowed = await leaveAllowed();
            // The business may have changed, or the screen may have detached, while awaiting. In
            // that case this result belongs to an old visit and is dropped.
            if (taskFor != id) return;
            canLeave = allowed;
            drawLeave();
        });
    }

    Control head() => new Live(headContent, () => (app.logo, app.business?.name, app.business?.legalName), app);
    Control headContent()
    {
        var b = app.business;
        var logo = app.logo;
        // When a logo exists, it becomes an image. Otherwise a coloured tile shows the first
        // letter of the business name.
        Avalonia.Media.Imaging.Bitmap? bitmap = logo is null ? null : SetImages.bitmap(logo.png);
        Control pic;
        if (bitmap is not null)
        {
            pic = new Image { Source = bitmap, Stretch = Stretch.Uniform };
        }
        else
        {
            pic = new Border
            {
                Background = W.c.avatar,
                Child = Ext.With(Ui.TV(G.firstLetter(b?.name ?? ""), 26, 650, Brushes.White), (t) =>
                {
                    t.HorizontalAlignment = HorizontalAlignment.Center;
                    t.VerticalAlignment = VerticalAlignment.Center;
                })
            };
        }
        // A fixed 60×60 frame with clipping keeps both the logo and the letter tile to the same
        // rounded square.
        var frame = new Border { Width = 60, Height = 60, CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = pic };
        var names = Ui.VS(4, children:
        [
            Ui.TV(b?.name ?? "", 19.8, 650),
            Ui.TV(b?.legalName ?? "", 13.8, 400, W.c.inkMuted)
        ]);
        names.VerticalAlignment = VerticalAlignment.Center;
        names.Margin = new Thickness(16, 0, 0, 0);
        var add = new MBtn("הוספת עסק חדש", MBtnKind.grey, true, null, false, false, false, () => { newBiz = true; showSheets(); }, false) { VerticalAlignment = VerticalAlignment.Center };
        // The null in the star column is an empty stretch that pushes the add button to the far
        // edge of the row.
        var row = SettingsMac.Columns("Auto,0,Auto,0,*,0,Auto", frame, names, null!, add);
        row.Margin = new Thickness(0, 0, 0, 26);
        return row;
    }
    Control lockedPart() => Ui.VS(18, children:
    [
        locked("שם רשמי", app.business?.legalName ?? ""),
        Ui.Fill(SettingsMac.Columns("*,14,*",
            locked("סוג העסק", SettingsMac.ENTITY_LABEL(app.business?.entityType ?? "")),
            locked(G.taxIdLabelFor(app.business?.taxId ?? ""), app.business?.taxId ?? "")))
    ]);
    static Control locked(string label, string value) => Ui.Fill(Ui.VS(4, children:
    [
        Ui.TV(I18n.t(label), 12, 400, W.c.ink2),
        Ui.HS(6, new IconView(Icons.Lock, 14, W.c.icon2), Ui.TV(value, 15.4))
    ]));
    /// <summary>
    /// Builds one settings card: an icon tile and title above a vertical stack of the given
    /// controls, with 18 units between rows.
    /// </summary>
    static Control setBox(string title, IconDef icon, IBrush tint, IBrush wash, params Control[] content)
    {
        var head = Ui.HS(12, SettingsMac.Tile(icon, tint, wash), Ui.T(title, 16.5, 700));
        head.Margin = new Thickness(0, 14, 0, 12);
        var stack = Ui.VS(18, children: content);
        stack.Margin = new Thickness(0, 8, 0, 16);
        var body = Ui.VS(0, children: [head, Ui.Fill(stack)]);
        var card = new Border { Child = body, Padding = new Thickness(16, 0), CornerRadius = new CornerRadius(14), Background = W.c.surface1, VerticalAlignment = VerticalAlignment.Stretch };
        Avalonia.Controls.Documents.TextElement.SetForeground(card, W.c.ink1);
        return Ui.Fill(card);
    }
    /// <summary>
    /// Finds the current business in app.businesses by id. It is false when the business is not in
    /// that list or its role is anything other than "owner".
    /// </summary>
    bool isOwner => app.businesses.FirstOrDefault(x => x.id == app.business?.id)?.roleKey == "owner";
    bool showNames => app.can("settings.business");
    /// <summary>
    /// Picks the subtitle by how many shown names there are. For 0 and 1 it uses fixed texts. For
    /// example, 3 replaces "{0}" in the plural text with "3".
    /// </summary>
    string namesSub { get { int count = app.business?.shownNames.Count ?? 0; return count switch { 1 => I18n.t("שם נוסף אחד"), 0 => I18n.t("כמה שמות על מספר עוסק אחד"), _ => I18n.t("{0} שמות נוספים").Replace("{0}", count.ToString()) }; } }
    /// <summary>
    /// The inactive-business row appears for owners, or for anyone while at least one inactive
    /// business exists.
    /// </summary>
    bool showOff => isOwner || app.inactiveBusinesses.Count > 0;
    void drawRows()
    {
        var key = (showNames, showOff, namesSub);
        // Equals compares the boxed tuples by value, so an identical state skips the rebuild.
        if (Equals(key, rowsKey)) return;
        rowsKey = key;
        bool any = showNames || showOff;
        // With no rows, the activity box spans all three columns and fills the space rowsHost
        // would take.
        Avalonia.Controls.Grid.SetColumnSpan(activityBox, any ? 1 : 3);
        rowsHost.IsVisible = any;
        if (!any) { rowsHost.Child = null; return; }
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (showNames) stack.Children.Add(MAzRow.Make("שמות העסק", SettingsMac.Tile(Icons.BxStore, MTint.blue.Item1, MTint.blue.Item2), namesSub, null, true, () => router.push(MScreen.names)));
        // The divider is drawn only between the two rows. Its 68-unit left margin starts it after
        // the icon tile.
        if (showNames && showOff) stack.Children.Add(Ext.With(MRowLine.Make(), (l) => l.Margin = new Thickness(68, 0, 0, 0)));
        if (showOff) stack.Children.Add(MAzRow.Make("עסק לא פעיל", SettingsMac.Tile(SettingsMac.BX_PAUSE, W.c.ink2, W.c.plane), null, null, true, () => { offOpen = true; showSheets(); }));
        Border card = new() { Child = stack, CornerRadius = new CornerRadius(14), Background = W.c.surface1, ClipToBounds = true };
        Avalonia.Controls.Documents.TextElement.SetForeground(card, W.c.ink1);
        rowsHost.Child = card;
    }
    void drawLeave()
    {
        // Clearing the child hides the leave card entirely when leaving is not allowed.
        if (!canLeave) { leaveHost.Child = null; return; }
        var row = Ui.HS(10, new IconView(SettingsMac.BxDoor, 20, W.c.critical), Ui.T("יציאה מהעסק", 15.4, 600, W.c.critical));
        row.HorizontalAlignment = HorizontalAlignment.Left;
        var card = new Border { Child = row, Padding = new Thickness(16), CornerRadius = new CornerRadius(14), Background = W.c.surface1, Cursor = Ui.Hand, Margin = new Thickness(0, 14, 0, 0) };
        Ui.OnClick(card, () => { leaveOpen = true; showSheets(); });
        leaveHost.Child = Ui.Fill(card);
    }
    /// <summary>
    /// Decides whether the user may leave. A member without the owner role may always leave. An
    /// owner may leave only with the users.view permission and when more than one owner is not
    /// disabled. For example, two owners with one of them disabled give a count of 1, so the answer
    /// is false. A missing business or a failed members call also gives false.
    /// </summary>
    async Task<bool> leaveAllowed()
    {
        var mine = app.businesses.FirstOrDefault(x => x.id == app.business?.id);
        if (mine is null) return false;
        if (mine.roleKey != "owner") return true;
        if (!app.can("users.view")) return false;
        try { return (await app.api.members()).members.Count(x => x.roleKey == "owner" && x.status != "disabled") > 1; }
        catch { return false; }
    }
    /// <summary>
    /// Rebuilds every open sheet from the three flags. Each close callback clears its flag and
    /// calls back here. Children added later sit above earlier ones in the Panel.
    /// </summary>
    void showSheets()
    {
        sheetHost.Children.Clear();
        if (newBiz) sheetHost.Children.Add(new MNewBusinessSheet(() => { newBiz = false; showSheets(); }));
        // The Live wrapper gets the inactive list, busy id and owner flag as its key, alongside
        // offSheet.
        if (offOpen) sheetHost.Children.Add(new Live(offSheet, () => (app.inactiveBusinesses, sheetBusy, isOwner), app));
        if (leaveOpen) sheetHost.Children.Add(leaveSheet());
    }
    Control offSheet()
    {
        var body = Ui.VS(0, children:
        [
            Ext.Pad(Ui.T("עסק לא פעיל יוצא מרשימת העסקים, אצלך ואצל כל מי שיש לו גישה אליו. הנתונים נשמרים, ואפשר להפעיל אותו מחדש.", 13.8, 400, W.c.ink2), 0, 12, 0, 0)
        ]);
        var inactive = app.inactiveBusinesses;
        for (int i = 0; i < inactive.Count; i++)
        {
            var b = inactive[i];
            if (i > 0) body.Children.Add(MRowLine.Make());
            TextBlock name = new() { FontFamily = Fonts.Rubik, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            name.Inlines!.Add(new Avalonia.Controls.Documents.Run(b.name) { FontSize = Fonts.rubik(14.9), FontWeight = Fonts.Weight(560) });
            name.Inlines!.Add(new Avalonia.Controls.Documents.Run(b.taxId.Length == 0 ? "" : " · " + b.taxId) { FontSize = Fonts.rubik(13), Foreground = W.c.inkMuted });
            // When the name's first strong character runs in the other direction from the UI
            // language, the text block takes the name's own direction and is end-aligned.
            if (Natural.firstStrongRtl(b.name) is bool rtl && rtl != I18n.rtl)
            {
                name.FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                name.TextAlignment = TextAlignment.End;
            }
            // Copies the id into a local, so each button's lambda keeps its own business id.
            string id = b.id;
            var go = new MBtn("הפעלה מחדש", MBtnKind.ghost, true, null, sheetBusy == id, false, false, () => activate(id), false);
            var row = SettingsMac.Columns("*,12,Auto", name, go);
            row.Margin = new Thickness(0, 8);
            body.Children.Add(Ui.Fill(row));
        }
        // Only an owner gets the button that makes the current business inactive.
        var deact = isOwner ? new MBtn("הפיכת העסק הזה ללא פעיל", MBtnKind.ghost, false, null, false, false, true, deactivate, false) : null;
        return new MSheet("עסק לא פעיל", () => { offOpen = false; showSheets(); }, body, 440, null, deact);
    }
    Control leaveSheet()
    {
        string name = app.business?.name ?? "";
        var btns = SettingsMac.Columns("*,9,*",
            new MBtn("יציאה מהעסק", MBtnKind.danger, false, null, false, false, true, () => { leaveOpen = false; showSheets(); app.leaveBusiness(); }, false),
            new MBtn("ביטול", MBtnKind.grey, false, null, false, false, true, () => { leaveOpen = false; showSheets(); }, false));
        return new MSheet(I18n.t("לצאת מ{0}?").Replace("{0}", G.heGlue(name)), () => { leaveOpen = false; showSheets(); }, SettingsMac.SheetBody(Ui.T("העסק ייעלם מרשימת העסקים שלך, ולא תהיה לך יותר גישה למסמכים שלו. כדי לחזור, מישהו מהעסק יצטרך להזמין אותך שוב.", 14.3), 12), 440, null, Ui.Fill(btns));
    }
    void activate(string id)
    {
        // Setting sheetBusy before the call lets offSheet mark the matching row's button while the
        // request runs.
        sheetBusy = id; showSheets();
        Job.launch(async () =>
        {
            // An error result is shown as a toast. If no reason is left to show the inactive row,
            // the sheet closes.
            try { var e = await app.activateBusiness(id); if (e != null) app.toast(e); if (!showOff) offOpen = false; }
            finally { sheetBusy = ""; showSheets(); }
        });
    }
    void deactivate() => Job.launch(async () =>
    {
        string name = app.business?.name ?? "";
        // Nothing changes unless the user confirms. The business name replaces "{0}" in the
        // question.
        if (!await WinAlert.ask(I18n.t("להפוך את ״{0}״ ללא פעיל? הוא ייצא מרשימת העסקים, אצלך ואצל כל מי שיש לו גישה אליו. הנתונים נשמרים, ואפשר להפעיל אותו מחדש.").Replace("{0}", name), "אישור", "ביטול", null)) return;
        offOpen = false; showSheets(); app.deactivateBusiness();
    });
    void fill()
    {
        // With no business, nothing is filled and loaded stays false.
        var b = app.business; if (b is null) return;
        loaded = true;
        trade.Text = b.tradeName; nameEn.Text = b.nameEn;
        street.Text = b.address.street; city.Text = b.address.city; zip.Text = b.address.zip;
        phone.Text = b.phone; email.Text = b.email; activity.Text = b.activity;
    }
    void save()
    {
        var b = app.business; if (b is null || saveBtn is null) return;
        saveBtn.Busy = true;
        // All values are read and trimmed before the async job starts, so typing during the save
        // does not affect what is sent.
        Address addr = b.address with { street = StringExt.trim(street.Text), city = StringExt.trim(city.Text), zip = StringExt.trim(zip.Text) };
        string t = StringExt.trim(trade.Text), ph = StringExt.trim(phone.Text), em = StringExt.trim(email.Text);
        string act = StringExt.trim(activity.Text), en = StringExt.trim(nameEn.Text);
        Job.launch(async () =>
        {
            try
            {
                // Activity is sent as null when its trimmed text equals the stored value. For
                // example, stored "Retail" with a field of "Retail " sends null.
                await app.grave(() => app.api.updateBusiness(t, addr, ph, em, act == b.activity ? null : act, en, null, null, null));
                // Reloading after the update brings the model in line with the server before the
                // success toast.
                await app.reloadBusiness(); app.toast("הפרטים נשמרו");
            }
            catch (ApiException e) { app.toast(e.message); }
            catch { }
            finally { saveBtn.Busy = false; }
        });
    }
}
