/*
 * Builds the shared pieces of the inbox screens. Four fixed lists of explanatory lines feed tip(),
 * which lays them out as a two-part bulleted panel. The other helpers give a business display
 * name, an icon-and-text row, a clickable text link, and a clipboard copy that reports through a
 * toast. InboxPalette adds two background brushes that switch on dark mode.
 */
using Microsoft.Win32;
using System;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Norvirex;

namespace Norvirex;

public static class InboxTexts {
    /// <summary>
    /// Each entry goes through I18n.t only when tip() builds the panel, not when the array is
    /// created.
    /// </summary>
    public static readonly string[] MAIL_READS = new string[] {
        "קובצי PDF, JPEG ו-PNG שבמייל, עד 20MB כל אחד. תמונות קטנות כמו לוגו וחתימה לא נקראות.",
        "מייל שהקבלה כתובה בגוף שלו נשמר כ-PDF ונקרא.",
        "הודעת האישור של Gmail מוצגת כאן, ולא נקראת כחשבונית.",
        "חשבונית שכבר נרשמה לא נשמרת שוב.",
        "לכל עסק שלכם כתובת משלו, כדי שכל חשבונית תיכנס לעסק הנכון.",
        "\"החלפת הכתובת\" נותנת כתובת חדשה, למשל אם מגיע ספאם. מאותו רגע הכתובת הקודמת לא מקבלת מיילים, ומעדכנים את כלל ההעברה ואת הספקים.",
    };
    public static readonly string[] MAIL_NOT = new string[] {
        "קישורים במייל לא נפתחים. מורידים את החשבונית ומעבירים את הקובץ.",
        "המייל עצמו לא נשמר: אחרי הקריאה הוא נמחק, והקובץ נשאר עם ההוצאה.",
        "מייל לכתובת שלא קיימת לא מתקבל.",
        "עד 200 מיילים ביום לכל עסק, ועד 30 קבצים במייל אחד, נגד ספאם. מה שמעבר לזה לא נקרא, ותופיע כאן הודעה.",
    };
    public static readonly string[] WA_READS = new string[] {
        "קובצי PDF, JPEG ו-PNG, כקובץ או כצילום, עד 20MB כל אחד. לתמונה הכי חדה שולחים כמסמך ולא כתמונה: וואטסאפ מקטין תמונות.",
        "Norvirex עונה על כל הודעה בצ׳אט: מה נשמר, מה מחכה ולמה, או שהחשבונית כבר רשומה.",
        "מספר טלפון מחובר לעסק אחד בכל פעם. שליחת הקוד של עסק אחר מעבירה אותו לעסק ההוא, והתשובה תאשר את זה.",
        "חשבונית שכבר נרשמה לא נשמרת שוב, גם אם הגיעה במייל.",
        "\"החלפת קוד החיבור\" עוצרת את הקישור ששיתפתם. מספרים שכבר מחוברים נשארים, עד שמנתקים אותם.",
    };
    public static readonly string[] WA_NOT = new string[] {
        "הודעות טקסט, הודעות קוליות, סרטונים וקישורים לא נקראים.",
        "ממספר שלא מחובר לא נשמרת אף חשבונית. הוא מקבל פעם אחת הסבר איך מתחברים.",
        "ההודעה עצמה לא נשמרת ב-Norvirex. הקובץ נשאר עם ההוצאה או ברשימה.",
        "Norvirex לא שולחת הודעות יזומות או פרסומות, רק עונה להודעה ששלחתם.",
        "עד 200 חשבוניות ביום לכל עסק, כולל אלה שמגיעות במייל, כדי למנוע ספאם.",
    };
    public static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas, .SF NS Mono, SF Mono, Menlo, Courier New");

    /// <summary>
    /// Each list gets its own header line. Headers use size 13.8 and weight 650, and bullets use
    /// 13.2 and 400. Ext.Pad adds extra space above the second header so the two lists read as
    /// separate groups.
    /// </summary>
    public static Control tip(string[] reads, string[] not) {
        var s = Ui.VS(6, HorizontalAlignment.Left,
            Ui.T("מה נקרא", 13.8, 650, null, 0, TextAlignment.Start));
        foreach (var x in reads)
            s.Children.Add(Ui.Fill(Ui.TV("• " + I18n.t(x), 13.2, 400, null, 0, TextAlignment.Start)));
        s.Children.Add(Ext.Pad(Ui.T("מה לא", 13.8, 650, null, 0, TextAlignment.Start), 0, 6, 0, 0));
        foreach (var x in not) s.Children.Add(Ui.Fill(Ui.TV("• " + I18n.t(x), 13.2, 400, null, 0, TextAlignment.Start)));
        // This runs after every child is added, so each line stretches to the full width even
        // though the stack itself is left-aligned.
        foreach (var c in s.Children) c.HorizontalAlignment = HorizontalAlignment.Stretch;
        // keepLastTwo walks the logical children and skips any text that does not wrap or already
        // holds a no-break space, so calling it on an already built panel leaves it unchanged.
        return ExpBidi.keepLastTwo(s);
    }

    public static string bizName(AppModel app) {
        var b = app.business;
        // Gives an empty string when there is no business. Otherwise the trade name is used unless
        // it is blank, and then the legal name is used.
        return b == null ? "" : (StringExt.isBlank(b.tradeName) ? b.legalName : b.tradeName);
    }

    public static Control row(IconDef icon, string title, string? sub) {
        // The icon sits in column 0, column 1 is a fixed 12-unit gap, and the title column (2)
        // takes the rest of the width.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,12,*"), Margin = new Thickness(4, 11) };
        g.Children.Add(new IconView(icon, 20, W.c.ink2) { VerticalAlignment = VerticalAlignment.Center });
        var col = Ui.VS(1, HorizontalAlignment.Left, Ui.T(title, 14.9, 500, W.c.ink1, 0, TextAlignment.Start), sub == null ? null : Ui.T(sub, 12.7, 400, W.c.inkMuted, 0, TextAlignment.Start));
        col.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(col, 2);
        g.Children.Add(col);
        return Ui.Fill(g);
    }

    public static Control link(string title, Action action, double size = 13.2) {
        // The transparent background makes the whole border take clicks, not just the glyphs of
        // the text.
        var b = new Border { Child = Ui.T(title, size, 600, W.c.seriesInk, 1, TextAlignment.Start), Background = Brushes.Transparent, Cursor = Ui.Hand };
        Ui.OnClick(b, action);
        return b;
    }

    /// <summary>
    /// Runs in the background through Job.launch. The done toast shows after the await, or right
    /// away when there is no top-level clipboard. If an exception is thrown, its message becomes
    /// the toast instead.
    /// </summary>
    public static void copy(string text, string done) => Job.launch(async () => {
        try {
            var clip = WinFiles.top?.Clipboard; if (clip != null) await clip.SetTextAsync(text);
            AppModel.instance.toast(done, null, false, null);
        } catch (Exception ex) { AppModel.instance.toast(ex.Message, null, false, null); }
    });
}

public static class InboxPalette {
    extension(Palette p) {
        // Each read builds a new brush. p.Dark picks the colour.
        public IBrush goodWash => new SolidColorBrush(Color.FromUInt32(p.Dark ? 0xFF28342Bu : 0xFFE3EDE6u), 1);
        public IBrush warningWash => new SolidColorBrush(Color.FromUInt32(p.Dark ? 0xFF372E1Bu : 0xFFF8E9E4u), 1);
    }
}
