/*
 * Issues a minus receipt in two stages. Make returns an empty panel at once. In the background it
 * fetches the preview. If the call fails or the preview carries a refusal, it shows a toast and
 * closes, and the panel stays empty. Otherwise the panel receives the sheet built by sheet. That
 * sheet lists each previewed invoice and what happens to it, asks for a reason, and makes the real
 * call from its red button. After a successful call it bumps the app model, closes, and hands the
 * new document to onDone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Linq;
namespace Norvirex;

// Issues a minus receipt against one document. A preview comes first and says which invoices
// reopen and where the receipt was sent, and only then is the real call made. Nothing is sent
// to the client unless the switch below is turned on.
public static class MMinusReceiptSheet
{
    // "name | number", or the name alone when there is no number.
    static string no(string name, string n)
    {
        // Only the name goes through I18n.t; the number is appended unchanged after " | ".
        var t = I18n.t(name);
        return n.Length > 0 ? t + " | " + n : t;
    }

    public static Control Make(Doc doc, System.Action onClose, System.Action<Doc> onDone)
    {
        var app = AppModel.instance;
        var host = new Panel();
        // The caller gets the host before the preview arrives. It shows nothing until the sheet is
        // added, and on every failure path onClose runs without any sheet ever being added.
        Job.launch(async () =>
        {
            MinusPreview p;
            // An API error with an empty message and any other exception both end in the same
            // generic retry toast.
            try { p = await app.api.minusReceiptPreview(doc.id); }
            catch (ApiException e) { app.toast(e.message.Length > 0 ? e.message : "לא ניתן לבדוק את הקבלה. אפשר לנסות שוב."); onClose(); return; }
            catch { app.toast("לא ניתן לבדוק את הקבלה. אפשר לנסות שוב."); onClose(); return; }
            // A receipt that cannot be cancelled says so before there is anything to confirm.
            if (p.refused != null) { app.toast(p.refused.Length > 0 ? p.refused : "אי אפשר לבטל את הקבלה הזו"); onClose(); return; }
            host.Children.Add(sheet(app, doc, p, onClose, onDone));
        });
        return host;
    }

    static Control sheet(AppModel app, Doc doc, MinusPreview p, System.Action onClose, System.Action<Doc> onDone)
    {
        // Abs turns a negative paidTotal into a positive sum, so the header and the explanatory
        // sentence show the same figure.
        var paid = G.money(System.Math.Abs(doc.paidTotal), doc.currency);
        // busy is shared by the red button and the back button. While the call runs, a second tap
        // on the red button does nothing and the back button does not close the sheet.
        bool busy = false;
        // A reason is required before anything is issued.
        var reason = new MTextBox("", 300) { Height = 120, Padding = new Thickness(13, 8) };
        reason.box.Watermark = I18n.t("למשל: הופקה פעמיים");
        reason.BorderBrush = W.c.border;
        reason.BorderThickness = new Thickness(1);
        reason.CornerRadius = new CornerRadius(7);

        // Off by default; it only counts when the preview named addresses.
        var sw = new MSwitch(false) { VerticalAlignment = VerticalAlignment.Center };
        var red = new Border
        {
            Height = 48, CornerRadius = new CornerRadius(24),
            Background = new SolidColorBrush(Color.FromRgb(217, 48, 37)), Cursor = Ui.Hand,
            Child = Ext.With(Ui.T("הפקת קבלה במינוס", 14, 600, Brushes.White), t => { t.HorizontalAlignment = HorizontalAlignment.Center; }),
        };
        Ui.OnClick(red, () =>
        {
            if (busy) return;
            var why = (reason.box.Text ?? "").Trim();
            // The reason is trimmed first, so text made only of spaces counts as missing. The
            // trimmed text is what gets sent.
            if (why.Length == 0) { app.toast("כתבו למה הקבלה מתבטלת"); return; }
            busy = true; red.Opacity = 0.6;
            // The send flag is read once, at the tap. It is false whenever the preview has no
            // addresses, because the switch is then never shown.
            var on = sw.IsOn && p.sendTo.Count > 0;
            Job.launch(async () =>
            {
                // The finally block clears busy and restores full opacity on every path. An
                // exception that is not an ApiException ends without any toast.
                try
                {
                    // The call yields the new document and a response object that may be null.
                    // That object shapes the toast only when sending was requested: status "sent"
                    // gives the sent message, otherwise a server message is shown if there is one,
                    // otherwise the plain cancellation message.
                    var (newDoc, res) = await app.grave(() => app.api.minusReceipt(doc.id, why, on));
                    if (on && res?.str("status") == "sent") app.toast("הקבלה במינוס הופקה ונשלחה ללקוח");
                    else if (on && res?.str("message") is { } m) app.toast(m);
                    else app.toast("הקבלה בוטלה בקבלה במינוס");
                    // onDone runs after onClose, so the new document is handed over once the sheet
                    // has been told to close.
                    app.bump();
                    onClose();
                    onDone(newDoc);
                }
                catch (ApiException e) { app.toast(e.message.Length > 0 ? e.message : "הביטול נכשל. אפשר לנסות שוב."); }
                catch { }
                finally { busy = false; red.Opacity = 1; }
            });
        });
        var body = Ui.VS(0, HorizontalAlignment.Left, new Control[]
        {
            Ext.Pad(Ui.TV("" + no(doc.typeName, doc.shownNumber) + " · " + paid, 13.8, 400, W.c.inkMuted), 0, 8, 0, 0),
            Ext.Pad(Ext.With(Ui.TV(
                I18n.t("תופק קבלה במינוס על {0} שמבטלת את הקבלה הזו. שתיהן נשארות בדוחות, ויחד הן מתקזזות. אי אפשר לבטל את הביטול.").Replace("{0}", paid),
                13.8, 400, W.c.inkMuted, 0, TextAlignment.Start), t => { t.TextWrapping = TextWrapping.Wrap; }), 0, 16, 0, 0),
        });

        // Each invoice gets one row. If openAfter is above zero, the invoice reopens and the row
        // shows that sum as due. Otherwise it stays paid, and a non-empty paidBy list is shown
        // joined with commas.
        foreach (var inv in p.invoices)
        {
            var status = inv.openAfter > 0
                ? Ui.VS(2, HorizontalAlignment.Right, new Control?[]
                {
                    Ui.T("תחזור להיות פתוחה", 14, 600, W.c.warning),
                    Ui.TV(I18n.t("{0} לתשלום").Replace("{0}", G.money(inv.openAfter, inv.currency)), 12.5, 400, W.c.inkMuted),
                })
                : Ui.VS(2, HorizontalAlignment.Right, new Control?[]
                {
                    Ui.T("נשארת שולמה", 14, 600, W.c.good),
                    inv.paidBy.Count > 0 ? Ui.TV(I18n.t("ב{0}").Replace("{0}", string.Join(", ", inv.paidBy)), 12.5, 400, W.c.inkMuted) : null,
                });
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var head = Ui.TV(no(inv.typeName, inv.number), 14, 400, W.c.ink1);
            head.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(head);
            Grid.SetColumn(status, 1);
            line.Children.Add(status);
            // In the dark theme the row gets a filled background and 14 units of side padding. In
            // the light theme it is transparent and has no side padding.
            body.Children.Add(Ui.Fill(new Border
            {
                Child = line, Padding = new Thickness(W.c.Dark ? 14 : 0, 11), CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 12, 0, 0),
                Background = W.c.Dark ? new SolidColorBrush(Color.FromUInt32(0xFF2F3032)) : Brushes.Transparent,
            }));
        }

        body.Children.Add(Ext.Pad(Ui.T("למה הקבלה מתבטלת?", 14, 400, W.c.inkMuted), 0, 12, 0, 6));
        body.Children.Add(Ui.Fill(reason));

        // Hidden outright when the receipt has no addresses, rather than offering a switch that
        // can only ever do nothing.
        if (p.sendTo.Count > 0)
        {
            // If the document was sent before, this line names that document instead of listing
            // addresses. Otherwise every address is listed, so two addresses read "a, b".
            var who = p.sentBefore
                ? I18n.t("לכתובות שאליהן נשלחה {0}").Replace("{0}", no(doc.typeName, doc.shownNumber))
                : string.Join(", ", p.sendTo);
            var toggle = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            toggle.Margin = new Thickness(0, 12, 0, 0);
            // A transparent background, unlike none, makes the whole row respond to the pointer,
            // which matches its hand cursor.
            toggle.Background = Brushes.Transparent;
            toggle.Cursor = Ui.Hand;
            toggle.Children.Add(Ui.VS(1, HorizontalAlignment.Left, new[]
            {
                Ui.T("שליחה ללקוח", 14, 600, null),
                Ui.TV(who, 12.7, 400, W.c.inkMuted),
            }));
            Grid.SetColumn(sw, 1);
            toggle.Children.Add(sw);
            body.Children.Add(Ui.Fill(toggle));
        }

        return new MSheet("ביטול הקבלה", onClose, body, 460, null, Ui.VS(8, HorizontalAlignment.Stretch, new Control[]
        {
            Ui.Fill(red),
            Ui.Fill(new MBtn("חזרה", MBtnKind.grey, false, null, false, false, true, () => { if (!busy) onClose(); })),
        }));
    }
}
