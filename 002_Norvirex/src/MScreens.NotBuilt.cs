/*
 * Placeholder page for routes with no page here: a card with a short note and a blue button that
 * opens the store's server address through the platform.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

public static class MNotBuilt
{
    public static Control Make(MScreen screen, System.Guid tab)
    {
        var app = AppModel.instance;
        // The button sits 16 units below the text.
        return MPage.Make("בקרוב ב-Norvirex ל-Windows", tab, MCard.Make(
            Ui.T("המסך הזה עוד לא הגיע לאפליקציה ל-Windows. בינתיים הוא באתר.", 15.4,
                maxWidth: 400, align: TextAlignment.Start),
            (Control)Ext.Pad(new MBtn("פתיחה באתר", MBtnKind.blue,
                    onClick: () => app.app.platform.open(new Uri(app.store.serverUrl))), 0, 16, 0, 0)));
    }
}
