/*
 * Builds the editing sheet for one document type's numbering series. Save validates the digit
 * count, trims the prefix, and sends a starting number only when no documents have been issued
 * yet. A local busy flag blocks repeated saves until the request ends, and success calls
 * `onSaved`.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// גיליון עריכת המספור של סוג מסמך.
/// </summary>
public static class MSeriesSheet {
    public static Control Make(Series s, Action onClose, Action onSaved) {
        var app = AppModel.instance;
        var prefix = new MField("קידומת", s.prefix, "");
        var digits = new MField("מספר ספרות", $"{s.digits}", "");
        var next = new MField("המספר הראשון", $"{s.nextNumber}", "");
        var yearly = s.resetYearly;
        var busy = false;
        MBtn save = null!;
        save = new MBtn("שמירה", MBtnKind.blue, enter: true, onTap: () => {
            if (busy) return;
            // The digit count must parse as an integer from 1 to 12; otherwise a toast is shown
            // and nothing is sent.
            if (!int.TryParse(digits.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var dg) || dg < 1 || dg > 12) {
                app.toast("מספר הספרות אינו תקין"); return;
            }
            busy = true; save.Busy = true;
            var p = prefix.Text.trim();
            var y = yearly;
            // Only numeric characters are kept, so "1,000" becomes 1000; once any document is
            // issued, or parsing fails, null is sent.
            long? n = s.issuedCount == 0 && long.TryParse(new string(next.Text.Where(char.IsNumber).ToArray()), out var v) ? v : null;
            Job.launch(async () => {
                try {
                    await app.grave(() => app.api.setNumbering(s.type, p, dg, y, n));
                    app.toast("המספור נשמר");
                    onSaved();
                } catch (ApiException e) { app.toast(e.message); } catch { }
                finally { busy = false; save.Busy = false; }
            });
        });

        var body = Ui.VS(12, HorizontalAlignment.Left,
            prefix, digits,
            s.issuedCount == 0 ? next : null,
            G.resetYearlyAllowed(s, !s.resetYearly) || s.resetYearly
                ? SettingsMac.SwitchRow(yearly, "מספור מחדש בכל שנה", v => yearly = v)
                : null);
        return new MSheet(I18n.t(s.typeName), onClose, SettingsMac.SheetBody(body, 14), 440, save: save);
    }
}
