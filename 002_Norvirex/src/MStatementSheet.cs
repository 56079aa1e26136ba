/*
 * Shows a client's open invoices with a total and sends that statement either by email or as a
 * prepared WhatsApp message. The constructor draws a loading state, fetches the statement, stores
 * it in st or a message in err, and draws again. draw rebuilds the whole sheet from st and err but
 * reuses the recipient field and message box, so typed text survives redraws. The busy string ("",
 * "mail" or "wa") drives the two action buttons, which setBusy updates in place. Both send paths
 * call sendClientStatement, then app.bump, then close the sheet on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// The client's running balance: every open invoice with its total, and one tap to send it
/// by email or to WhatsApp.
///
/// The client is passed in by id and name; the statement itself is loaded when the sheet opens.
/// </summary>
public sealed class MStatementSheet : Panel {
    private readonly AppModel app = AppModel.instance;
    private readonly string clientId;
    private readonly string clientName;
    private readonly Action onClose;
    /// <summary>
    /// Filled with the statement's email on load, but only if it is still empty at that moment.
    /// </summary>
    private readonly MField to = new("אל", "", "כתובת המייל של הלקוח");
    private readonly MTextBox msg = new(I18n.t("שלום,\nזה מצב החשבון שלך. אלה החשבוניות שעוד פתוחות, וכל אחת בקישור שלה.\nתודה"), 2000) { Height = 96 };
    private ClientStatement? st;
    private string? err;
    /// <summary>
    /// Empty when idle, otherwise the name of the running send; any non-empty value disables both
    /// buttons.
    /// </summary>
    private string busy = "";
    /// <summary>
    /// References to the buttons from the latest actions() call, so setBusy can change them without
    /// a redraw.
    /// </summary>
    private MBtn? mailBtn, waBtn;
    public MStatementSheet(string clientId, string clientName, Action onClose) {
        this.clientId = clientId; this.clientName = clientName; this.onClose = onClose;
        draw();
        Job.launch(async () => {
            try {
                ClientStatement s = await app.api.clientStatement(clientId);
                st = s;
                // A whitespace-only field counts as empty here, so an address the user has already
                // typed is kept.
                if (to.Text.Trim().Length == 0) to.Text = s.email;
            } catch (ApiException e) {
                err = e.message;
            } catch {
                err = I18n.t("החשבוניות לא נטענו");
            }
            // Runs after both success and failure; if st was set, draw shows the statement and
            // ignores err.
            draw();
        });
    }
    private void draw() {
        // The inputs are reused across redraws: parenting one that is already in the
        // tree throws, so they are taken out of whatever holds them first.
        foreach (Control c in new Control[] { to, msg })
            if ((c.Parent as Panel) is { } p) p.Children.Remove(c);
        // Removes the previous sheet; the inputs were already detached above, so they can be added
        // again below.
        Children.Clear();
        var body = new StackPanel();
        body.Children.Add(Ui.TV(clientName + " · " + I18n.t("החשבוניות שעוד פתוחות"), 14.3, 400, W.c.ink2, 0, TextAlignment.Start)
            .With(t => { t.Margin = new(0, 10, 0, 14); t.TextWrapping = TextWrapping.Wrap; }));
        // Precedence: a loaded statement wins over an error, and an error wins over the loading
        // text.
        ClientStatement? s = st;
        if (s != null) {
            // With no open invoices only a notice is shown: no list, no inputs, and actions()
            // returns null, so there are no buttons.
            if (s.items.Count == 0) {
                body.Children.Add(Ui.T("אין ללקוח חשבוניות פתוחות.", 14.3, 400, W.c.ink2, 0, TextAlignment.Start));
            } else {
                body.Children.Add(list(s).With(l => l.Margin = new(0, 0, 0, 14)));
                body.Children.Add(Ui.Fill(to).With(f => f.Margin = new(0, 0, 0, 12)));
                body.Children.Add(Ui.T("ההודעה", 13.8, 400, W.c.ink2, 0, TextAlignment.Start).With(t => t.Margin = new(0, 0, 0, 5)));
                body.Children.Add(Ui.Fill(msg));
                body.Children.Add(Ui.T("במייל: קישור לכל חשבונית, ומצב החשבון כ-PDF מצורף.", 13.2, 400, W.c.inkMuted, 0, TextAlignment.Start).With(t => { t.Margin = new(0, 8, 0, 0); t.TextWrapping = TextWrapping.Wrap; }));
            }
        } else if (err != null) {
            body.Children.Add(Ui.TV(err, 14.3, 400, W.c.ink2, 0, TextAlignment.Start));
        } else {
            body.Children.Add(Ui.T("טוענים את החשבוניות הפתוחות…", 14.3, 400, W.c.ink2, 0, TextAlignment.Start));
        }
        Children.Add(new MSheet("מצב חשבון ללקוח", onClose, body, 440, null, actions()));
    }
    private Control? actions() {
        ClientStatement? s = st;
        // Nothing to send before loading or when there are no open invoices.
        if (s == null || s.items.Count == 0) return null;
        // Busy and disabled are derived from the current busy value, so a redraw during a send
        // keeps the buttons locked.
        mailBtn = new MBtn("שליחה במייל", MBtnKind.blue, icon: Icons.Send, busy: busy == "mail", disabled: busy.Length > 0, fill: true, onTap: mail);
        waBtn = new MBtn("וואטסאפ", MBtnKind.grey, icon: Icons.WhatsApp, busy: busy == "wa", disabled: busy.Length > 0, fill: true, onTap: () => whatsapp(s));
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,*") };
        g.Children.Add(mailBtn);
        Grid.SetColumn(waBtn, 2); g.Children.Add(waBtn);
        return Ui.Fill(g);
    }
    private void setBusy(string b) {
        busy = b;
        if (mailBtn != null) { mailBtn.Busy = b == "mail"; mailBtn.Disabled = b.Length > 0; }
        if (waBtn != null) { waBtn.Busy = b == "wa"; waBtn.Disabled = b.Length > 0; }
    }
    /// <summary>One row per invoice: the kind and number, then the date, the days
    /// overdue and the open total; a total row closes the list.</summary>
    private static Control list(ClientStatement s) {
        var stack = new StackPanel();
        for (int i = 0; i < s.items.Count; i++) {
            ClientStatement.Item it = s.items[i];
            if (i > 0) stack.Children.Add(MRowLine.Make());
            // daysLate 1 picks the singular phrase, 5 becomes the plural phrase with {0} replaced
            // by "5", and 0 or less gives an empty string.
            string late = it.daysLate == 1 ? I18n.t("באיחור של יום אחד") : it.daysLate > 1 ? 
                I18n.t("באיחור של {0} ימים").Replace("{0}", it.daysLate.ToString()) : "";
            var line = new TextBlock { FontFamily = Fonts.Rubik, FontSize = Fonts.rubik(13) };
            line.Inlines = new InlineCollection {
                new Run(G.heDate(it.date)) { Foreground = W.c.inkMuted },
                new Run(late.Length == 0 ? "" : " · " + late) { Foreground = W.c.critical },
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,Auto"), Margin = new(0, 11) };
            row.Children.Add(Ui.VS(2, HorizontalAlignment.Left,
                Ui.TV(I18n.t(it.typeName) + " | " + it.number, 14.3, 650, null, 0, TextAlignment.Start), line));
            // Each row is formatted in its own item's currency.
            var amount = MAmount.Make(G.money((decimal?)it.open, it.currency), 14.3).With(t => t.VerticalAlignment = VerticalAlignment.Center);
            Grid.SetColumn(amount, 2); row.Children.Add(amount);
            stack.Children.Add(row);
        }
        stack.Children.Add(MRowLine.Make());
        var total = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new(0, 11) };
        total.Children.Add(Ui.T("סה״כ לתשלום", 15.5, 650, null, 0, TextAlignment.Start));
        // The total is formatted as ILS whatever the item currencies are.
        var totalAmount = MAmount.Make(G.money((decimal?)s.total, "ILS"), 15.5, 650);
        Grid.SetColumn(totalAmount, 1); total.Children.Add(totalAmount);
        stack.Children.Add(total);
        return Ui.Fill(new Border { Child = stack, Padding = new(14, 4), CornerRadius = new(14), Background = W.c.wash });
    }
    private void mail() {
        // Ignores a tap while either send is running.
        if (busy.Length > 0) return;
        string[] emails = to.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (emails.Length == 0) { app.toast("כתבו לאן לשלוח"); return; }
        setBusy("mail");
        // Address and message are captured before the async call, so edits made during the send
        // don't change what is sent.
        string address = string.Join(",", emails), message = msg.Text;
        Job.launch(async () => {
            try {
                await app.api.sendClientStatement(clientId, "email", address, message);
                app.toast("מצב החשבון נשלח");
                app.bump();
                onClose();
            } catch (ApiException e) { app.toast(e.message); } catch { app.toast("השליחה נכשלה. אפשר לנסות שוב."); } finally { setBusy(""); }
        });
    }
    // The server prepares the message text; the client's phone, in international
    // form, goes into the WhatsApp link that is then opened.
    private void whatsapp(ClientStatement s) {
        if (busy.Length > 0) return;
        setBusy("wa");
        string message = msg.Text;
        Job.launch(async () => {
            try {
                // The "share" channel takes no address and returns the message text, read from its
                // "text" field.
                string text = (await app.api.sendClientStatement(clientId, "share", "", message)).text("text");
                string digits = new string(s.phone.Where(char.IsDigit).ToArray());
                // A local number such as "050-123-4567" becomes digits "0501234567" and then
                // "972501234567" (12 digits).
                if (digits.StartsWith('0')) digits = "972" + digits[1..];
                // Digit strings shorter than 11 are left out, so the link then carries only the
                // text and no phone.
                app.app.platform.open(new Uri("https://wa.me/" + (digits.Length >= 11 ? digits : "") + "?text=" + Uri.EscapeDataString(text)));
                app.bump();
                onClose();
            } catch (ApiException e) { app.toast(e.message); } catch { app.toast("לא הצלחנו להכין את ההודעה"); } finally { setBusy(""); }
        });
    }
}
