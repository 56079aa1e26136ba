/*
 * Sends a document to its client in one of three ways: by email, by a WhatsApp link, or by copying
 * a share link. The email path passes the address, a reminder flag and an optional message to the
 * API, then closes. The other two paths first fetch a share link, then either open WhatsApp with
 * it or put it on the clipboard, and record the share either way. The reminder switch and message
 * field are built only for a document that is open, overdue and of a payable type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Linq;
namespace Norvirex;

public static class MSendSheet
{
    public static Control Make(DocDetail detail, System.Action onClose)
    {
        var app = AppModel.instance;
        bool late = G.isOpen(detail.doc) && G.daysLate(detail.doc, null) > 0 && G.PAYABLE_TYPES.Contains(detail.doc.type);
        bool busy = false;
        bool reminder = false;
        MBtn emailBtn = null;
        var msg = new MField("הודעה ללקוח (לא חובה)", "", "", false, false, false, null) { IsVisible = false };
        // Pressing enter in the address field and tapping the button both call sendEmail. The
        // trimmed address must pass G.mailOk, and while a send is running a new one is refused.
        void sendEmail(MField to)
        {
            var addr = to.Text.trim();
            if (!G.mailOk(addr) || busy) { app.toast("כתובת הדוא״ל אינה תקינה"); return; }
            busy = true; emailBtn.Busy = true;
            var id = detail.doc.id;
            // A reminder goes out only when the switch is on and the document is late. A blank
            // message is sent as null.
            var rem = reminder && late;
            var text = msg.Text.trim().Length > 0 ? msg.Text.trim() : null;
            Job.launch(async () =>
            {
                try
                {
                    await app.grave(() => app.api.send(id, addr, true, rem, text, false));
                    app.toast("המסמך נשלח");
                    app.bump(); onClose();
                }
                catch (ApiException e) { app.toast(e.message); }
                catch { }
                finally { busy = false; emailBtn.Busy = false; }
            });
        }
        // to is declared before it is assigned so that the field's own enter callback can refer to
        // it.
        MField to = null;
        to = new MField("דוא״ל", detail.snapshot?.email ?? "", "name@example.com", false, true, false, () => sendEmail(to));
        emailBtn = new MBtn("שליחה בדוא״ל", MBtnKind.blue, false, Icons.Mail, false, false, true, () => sendEmail(to));
        void shareVia(bool whatsapp)
        {
            Job.launch(async () =>
            {
                var id = detail.doc.id;
                var phone = detail.snapshot?.phone ?? "";
                try
                {
                    var s = await app.api.shareLink(id);
                    if (whatsapp)
                    {
                        var digits = new string(phone.Where(char.IsDigit).ToArray());
                        // All non-digits are dropped first. A leading zero is then replaced with
                        // the 972 country code, so "0123" becomes "972123". Digits without a
                        // leading zero are used as they are.
                        var intl = digits.StartsWith('0') ? "972" + digits.Substring(1) : digits;
                        app.app.platform.open(
                            new Uri("https://wa.me/" + intl + "?text=" + Uri.EscapeDataString(s.text.ifBlank(s.url))));
                        app.shared(id, "share", s.url);
                    }
                    else
                    {
                        // When there is no top window or no clipboard, the copy is skipped, but
                        // the share is still recorded and the toast still shown.
                        var cb = WinFiles.top?.Clipboard;
                        if (cb != null) await ClipboardExtensions.SetTextAsync(cb, s.url);
                        app.shared(id, "copy", s.url);
                        app.toast("הקישור הועתק");
                    }
                    onClose();
                }
                catch (ApiException e) { app.toast(e.message); }
                catch { }
            });
        }
        MSwitch remind = null;
        if (late)
        {
            remind = new MSwitch(false);
            // The switch sets the reminder flag and also shows or hides the message field.
            remind.changed += val => { reminder = val; msg.IsVisible = val; };
        }
        var body = Ui.VS(14, HorizontalAlignment.Left, new Control?[]
        {
            Ui.Fill(to),
            late ? Ui.HS(10, new Control?[]
            {
                remind,
                Ui.T("תזכורת לתשלום", 14.9),
            }) : null,
            late ? Ui.Fill(msg) : null,
            emailBtn,
            MRowLine.Make(),
            new MBtn("שליחה בוואטסאפ", MBtnKind.grey, false, Icons.WhatsApp, false, false, true, () => shareVia(true)),
            new MBtn("העתקת הקישור", MBtnKind.grey, false, Icons.Copy, false, false, true, () => shareVia(false)),
        });
        body.Margin = new Thickness(0, 14, 0, 0);
        return new MSheet("שליחה ללקוח", onClose, body, 440, null, null);
    }
}
