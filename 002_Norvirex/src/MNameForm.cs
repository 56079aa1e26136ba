/*
 * Edits one extra business name used on documents: its name, English name, contact details, bank
 * details and logo. It then creates or updates the record through app.api and navigates back. The
 * constructor builds the fields, loads the existing record by id through fill, and lays out the
 * page. savedId starts as the given id and becomes the server id after a first create, so isNew,
 * title and the remove card follow it. The remove and restore dialogs are bottom sheets in
 * sheetHost, rebuilt by showSheets from the removeUses and restoreId state. Network calls run in
 * Job.launch, and API errors become toasts.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace Norvirex
{
    public sealed class MNameForm : Panel
    {
        private readonly AppModel app = AppModel.instance;
        private readonly MRouter router = MRouter.shared;

        private readonly Guid tab;
        private readonly string id;
        /// <summary>
        /// An empty value means the name is not stored yet (isNew). It is set from id in fill and
        /// from the createBrand result in doSave.
        /// </summary>
        private string savedId = "";

        private readonly SetFloatField name;
        private readonly SetFloatField nameEn;
        private readonly SetFloatField addr;
        private readonly SetFloatField phone;
        private readonly SetFloatField email;
        private readonly MBankFields bank;
        private readonly MBtn save;

        private readonly Border tileHost = new Border();
        private readonly Border removeHost = new Border();
        private readonly Panel sheetHost = new Panel();

        private Bitmap logo;
        private BankParts bankParts = new BankParts();
        private bool busy;
        private bool loaded;

        /// <summary>
        /// keep is sent to deleteBrand and chooses whether existing uses stay on this name. A
        /// non-null removeUses shows the remove sheet, and a non-null restoreId shows the restore
        /// sheet.
        /// </summary>
        private bool keep;
        private List<JObj> removeUses;
        private string restoreId;


        public MNameForm(string id, Guid tab)
        {
            this.id = id; this.tab = tab;


            this.name = new SetFloatField("שם העסק", "", null, false, false, "nf.name", null, 120);
            this.nameEn = new SetFloatField("השם באנגלית", "", null, false, true, "nf.nameEn", null, 120);
            this.addr = new SetFloatField("כתובת", "", null, false, false, "nf.addr", null, 200);
            this.phone = new SetFloatField("טלפון", "", null, false, true, "nf.phone", null, 0);
            this.email = new SetFloatField("דוא״ל", "", null, false, true, "nf.email", null, 0);
            this.save = new MBtn("שמירה", MBtnKind.blue, false, null, false, true, false, doSave) { HorizontalAlignment = HorizontalAlignment.Left };

            // fill runs before MBankFields is built, so the bank editor starts with the loaded
            // bankParts rather than an empty set.
            fill();

            // The callback keeps bankParts in step with user edits, so doSave and sameBank work on
            // the current value.
            this.bank = new MBankFields(bankParts, new Action<BankParts>(p => { bankParts = p; }));

            name.changed += new Action<string>(_ =>
            {
                drawTile();
                // Save stays disabled while the name is blank after trimming, matching the guard
                // in doSave.
                save.Disabled = name.Text.trim().Length == 0;
            });
            // Sets the initial state after fill, since the handler only reacts to later edits.
            save.Disabled = name.Text.trim().Length == 0;

            Children.Add(MPage.Make(title, tab, page()));
            Children.Add(sheetHost);
        }

        private bool isNew => savedId.Length == 0;
        /// <summary>
        /// After a save, the title is looked up from the reloaded business. If no record matches
        /// savedId, it falls back to the new-name label.
        /// </summary>
        private string title => isNew ? "שם חדש" : (app.business?.nameOf(savedId)?.name ?? "שם חדש");


        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Entries are keyed by name, so each attach overwrites the previous form's actions.
            // restore always sets a non-null restoreId (savedId, or "-" when blank), so showSheets
            // displays the restore sheet.
            SnapshotActs.table["remove"] = new Action(() => { if (!isNew) askRemove(); });
            SnapshotActs.table["restore"] = new Action(() => { restoreId = savedId.ifBlank("-"); showSheets(); });
        }


        private Control page()
        {
            StackPanel top = Ui.VS(0, HorizontalAlignment.Left, MNames.underTitle("מה שיישאר ריק יילקח מהעסק הרשום"));

            tileHost.Cursor = Ui.Hand;
            tileHost.Background = Brushes.Transparent;
            ToolTip.SetTip(tileHost, I18n.t("לוגו"));
            // Clicking the tile opens the image picker; the picked logo is only uploaded on save.
            Ui.OnClick(tileHost, new Action(pickLogo));
            drawTile();

            Control box1 = MAzBox.Make("השם על המסמכים", null, Icons.BxStore, MTint.blue.ink, MTint.blue.wash, tileHost, null,
                Ui.Fill<StackPanel>(Ext.With<StackPanel>(Ui.VS(18, HorizontalAlignment.Left, name, nameEn), x =>
                {
                    x.Margin = new Thickness(16, 8, 16, 16);
                })));

            // Filled before removeHost is placed, so a stored name shows its remove card from the
            // start.
            drawRemove();
            StackPanel left = Ui.VS(14, HorizontalAlignment.Left, box1, Ui.Fill<Border>(removeHost));

            Control box2 = MAzBox.Make("פרטי קשר", null, Icons.BxPin, MTint.amber.ink, MTint.amber.wash, sameContact(), null,
                Ui.Fill<StackPanel>(Ext.With<StackPanel>(Ui.VS(18, HorizontalAlignment.Left, addr, Ui.Fill<Grid>(SettingsMac.Columns("*,10,*", phone, email))), x =>
                {
                    x.Margin = new Thickness(16, 8, 16, 16);
                })));

            Control box3 = MAzBox.Make("פרטי בנק במסמך", null, Icons.BxBank, MTint.violet.ink, MTint.violet.wash, sameBank(), null,
                Ui.Fill<Border>(Ext.With<Border>(new Border(), x =>
                {
                    x.Margin = new Thickness(16, 8, 16, 16);
                    x.Child = bank;
                })));

            StackPanel right = Ui.VS(14, HorizontalAlignment.Left, box2, box3);
            left.VerticalAlignment = VerticalAlignment.Top; right.VerticalAlignment = VerticalAlignment.Top;
            // Two equal columns with a 14-pixel gap, both aligned to the top.
            top.Children.Add(Ui.Fill<Grid>(SettingsMac.Columns("*,14,*", Ui.Fill<StackPanel>(left), Ui.Fill<StackPanel>(right))));

            top.Children.Add(save.Pad(0, 18, 0, 0));
            return Ui.Fill<StackPanel>(top);
        }

        private void drawRemove()
        {
            // Hidden for a new name. doSave redraws it after a first create with a logo error,
            // when the page stays open.
            removeHost.IsVisible = !isNew;
            removeHost.Child = isNew ? null : MAzBox.Make(null, null, null, null, null, null, null,
                MAzAdd.Make("הסרת השם", askRemove, SettingsMac.BxMinus, true));
        }

        private void drawTile()
        {
            // The tile is drawn from savedId, the current name text and the picked logo, which is
            // null until one is chosen.
            tileHost.Child = new MBrandTile(savedId, 30, name.Text, logo, false);
        }

        private Control sameContact()
        {
            Business biz = app.business;
            // Because && binds tighter than ||, there is no button when the main business is
            // missing or has no address, phone and email. The null return leaves the box without
            // an action.
            if (biz == null || biz.address.oneLine().Length == 0 && biz.phone.Length == 0 && biz.email.Length == 0)
                return null;
            return new MBtn("כמו בעסק הראשי", MBtnKind.link, true, null, false, false, false, () =>
            {
                // Copies the values once from the business captured when the page was built.
                addr.Text = biz.address.oneLine(); phone.Text = biz.phone; email.Text = biz.email;
            });
        }

        private Control sameBank()
        {
            BankParts main = app.design.bankParts;
            // With empty main bank details there is nothing to copy, so no button is shown.
            if (main.isEmpty) return null;
            return new MBtn("כמו בעסק הראשי", MBtnKind.link, true, null, false, false, false, () =>
            {
                // Updates both the form's copy used by save and the editor's display.
                bankParts = main; bank.Parts = main;
            });
        }

        private void fill()
        {
            // Guard so the record is loaded only once.
            if (loaded) return; loaded = true;
            savedId = id;
            BrandName b = app.business?.nameOf(id);
            // An unknown id leaves the fields empty, but savedId still equals id, so isNew depends
            // only on whether id was empty.
            if (b == null) return;
            name.Text = b.name; nameEn.Text = b.nameEn;
            addr.Text = b.address.oneLine(); phone.Text = b.phone; email.Text = b.email;
            bankParts = b.bankParts;
        }

        private void pickLogo()
        {
            Job.launch(async () =>
            {
                // A cancelled pick gives null and keeps the current logo.
                Bitmap b = await SetImages.pick(SetImages.pngJpeg);  if (b == null) return;
                logo = b; drawTile();
            });
        }


        private void doSave()
        {
            // Ignores clicks while the name is blank or a save is already running.
            if (name.Text.trim().Length == 0 || busy) return;
            busy = true; save.Busy = true;
            // Values are trimmed and captured before the async work, so edits made during the
            // request do not change what is sent.
            string n = name.Text.trim(), en = nameEn.Text.trim(), a = addr.Text.trim(), ph = phone.Text.trim(), em = email.Text.trim();
            BankParts bp = bankParts;

            Job.launch(async () =>
            {
                try
                {
                    // A create stores the new id in savedId, so the logo upload and any later save
                    // target that record.
                    if (isNew) { savedId = await app.api.createBrand(n, en, a, ph, em, bp); }   else { await app.api.updateBrand(savedId, n, en, a, ph, em, bp); }
                    string logoErr = null;
                    Bitmap img = logo;
                    if (img != null)
                    {
                        byte[] png = SetImages.png(img);
                        // 512 << 10 is 524288 bytes. A larger logo is not sent, but the name
                        // itself is already saved.
                        if (png.Length > 512 << 10) logoErr = "השם נשמר, אבל התמונה גדולה מ-512KB. אפשר לבחור אחרת";
                        else
                        {
                            try { await app.api.putBrandLogo(savedId, png); }
                            catch { logoErr = "השם נשמר, אבל הלוגו לא נשמר. אפשר לנסות שוב"; }
                        }
                    }
                    // Reloads so nameOf and title see the saved record.
                    await app.reloadBusiness();
                    if (logoErr != null)
                    {
                        // On a logo error the page stays open. The picked logo is dropped, and the
                        // tile, remove card and tab title are redrawn for the stored record.
                        logo = null; drawTile(); drawRemove();
                        router.setTitle(tab, title);
                        app.toast(logoErr);
                    }   else { app.toast("נשמר"); router.back(); }
                }
                catch (ApiException ex)
                {
                    // The server reports that the name belongs to a removed record and gives its
                    // id, so the restore sheet is offered instead of a toast.
                    if (ex.code == "name_removed" && ex.dataId.Length > 0)
                    {
                        restoreId = ex.dataId; showSheets();
                    }   else app.toast(ex.message);
                }
                catch { }
                finally { busy = false; save.Busy = false; }
            });
        }

        private void askRemove()
        {
            Job.launch(async () =>
            {
                // Fetches what uses this name and resets keep to moving them to the main name
                // before the sheet opens.
                try { removeUses = await app.api.brandUses(savedId); keep = false; showSheets(); }
                catch (ApiException ex) { app.toast(ex.message); }
                catch { }
            });
        }

        private void showSheets()
        {
            // Rebuilt from scratch on every state change. If both sheets are pending, the restore
            // sheet is added last and lies on top.
            sheetHost.Children.Clear();
            if (removeUses != null) sheetHost.Children.Add(removeSheet(removeUses));
            if (restoreId != null) sheetHost.Children.Add(restoreSheet(restoreId));
        }

        private Control removeSheet(List<JObj> uses)
        {
            StackPanel s = Ui.VS(16, HorizontalAlignment.Left, Ui.T("השם יישאר ברשימה באפור, ואי אפשר יהיה לבחור בו. מסמכים שכבר הופקו בו לא ישתנו.", 14.3, 400, W.c.ink2));

            // Only when something uses the name are the counts and the choice shown, and the sheet
            // widens from 440 to 600.
            if (uses.Count > 0)
            {
                StackPanel list = Ui.VS(9, HorizontalAlignment.Left, Ui.T("משתמשים בשם הזה", 13.2, 600));
                foreach (JObj o in uses)
                    list.Children.Add(Ui.Fill<Grid>(SettingsMac.Columns("*,8,Auto",
                        Ui.TV(I18n.t(o.text("label")), 14.3, 400, W.c.ink2), Ui.TV($"{o.@int("count").GetValueOrDefault()}", 14.3, 600))));
                Border card = new Border { Child = list, Padding = new Thickness(14), CornerRadius = new CornerRadius(14), Background = W.c.plane, VerticalAlignment = VerticalAlignment.Top };
                // Each choice sets keep and rebuilds the sheets, so the selected card redraws.
                StackPanel choose = Ui.VS(10, HorizontalAlignment.Left, Ui.T("מה יקרה איתם?", 13.2, 600),
                    choice(!keep, "יעברו להפיק בשם הראשי", app.business?.name ?? "", () => { keep = false; showSheets(); }),
                    choice(keep, "ימשיכו להפיק בשם הזה", I18n.t("השם לא יופיע יותר בבחירה"), () => { keep = true; showSheets(); }));
                choose.VerticalAlignment = VerticalAlignment.Top;
                s.Children.Add(Ui.Fill<Grid>(SettingsMac.Columns("*,14,*", card, Ui.Fill<StackPanel>(choose))));
            }

            Grid b = SettingsMac.Columns("*,9,*",
                new MBtn("הסרה", MBtnKind.danger, false, null, false, false, true, remove),
                new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, () => { removeUses = null; showSheets(); }));
            // Closing the sheet clears removeUses, just like the cancel button.
            return new MSheet("הסרת השם", () => { removeUses = null; showSheets(); },
                SettingsMac.SheetBody(s, 14), uses.Count > 0 ? 600 : 440, null, Ui.Fill<Grid>(b));
        }

        private static Control choice(bool on, string title, string sub, Action action)
        {
            // Radio-style marker: a filled blue circle with a white dot when selected, otherwise
            // an outlined ring.
            Panel bubble = new Panel { Width = 19, Height = 19, Margin = new Thickness(0, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            if (on)
            {
                bubble.Children.Add(new Ellipse { Fill = MTint.blue.ink });
                bubble.Children.Add(new Ellipse { Fill = Brushes.White, Width = 8, Height = 8 });
            }
            else bubble.Children.Add(new Ellipse { Stroke = W.c.ink2, StrokeThickness = 2, Margin = new Thickness(-1) });

            StackPanel text = Ui.VS(2, HorizontalAlignment.Left, Ui.T(title, 14.9, 600), Ui.TV(sub, 13.2, 400, W.c.ink2));
            Grid row = SettingsMac.Columns("Auto,11,*", bubble, text);
            Border card = new Border { Child = row, Padding = new Thickness(15, 13), CornerRadius = new CornerRadius(14), Background = on ? MTint.blue.wash : W.c.plane, Cursor = Ui.Hand };
            Ui.OnClick(card, action);
            return Ui.Fill<Border>(card);
        }


        private void remove()
        {
            // Captured before the async call, so a later change of choice does not affect this
            // request.
            bool k = keep;
            Job.launch(async () =>
            {
                try
                {
                    await app.api.deleteBrand(savedId, k);
                    // On success the sheet is cleared and the page closes.
                    await app.reloadBusiness(); removeUses = null; showSheets();  router.back();
                }
                catch (ApiException ex) { app.toast(ex.message); }
                catch { }
            });
        }

        /// <summary>
        /// Restores the removed record given by brandId. The sheet shows the current name text as
        /// the name being restored.
        /// </summary>
        private Control restoreSheet(string brandId)
        {
            Grid row = SettingsMac.Columns("*,9,*",
                new MBtn("החזרת השם", MBtnKind.blue, false, null, false, false, true, new Action(() =>
                {
                    Job.launch(async () =>
                    {
                        try
                        {
                            // The order matters: restore, reload the business, clear the sheet
                            // state and redraw, then leave the page.
                            await app.api.restoreBrand(brandId); await app.reloadBusiness(); restoreId = null; showSheets();
                            app.toast("נשמר"); router.back();
                        }
                        catch (ApiException ex) { app.toast(ex.message); }
                        catch { }
                    });
                })),
                new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, () => { restoreId = null; showSheets(); }));

            StackPanel s = Ui.VS(8, HorizontalAlignment.Left, Ui.TV(name.Text, 14.9, 600), Ui.T("השם הזה הוסר בעבר. להחזיר אותו?", 14.3, 400, W.c.ink2));
            return new MSheet("שם חדש", () => { restoreId = null; showSheets(); }, SettingsMac.SheetBody(s, 14), 440, null, Ui.Fill<Grid>(row));
        }


        /// <summary>
        /// Same behaviour as the actions registered in SnapshotActs.table.
        /// </summary>
        private void snapshotRemove() { if (!isNew) askRemove(); }
        private void snapshotRestore() { restoreId = savedId.ifBlank("-"); showSheets(); }
    }
}
