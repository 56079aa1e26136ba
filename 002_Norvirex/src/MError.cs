using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// A load that failed: the message, and a button that tries again when there is a way to.
public static class MError
{
    public static Control Make(string text, Action? retry = null)
    {
        var col = Ui.VS(14, HorizontalAlignment.Center,
            Ui.TV(text, 15.4, 400, W.c.ink2, 0, TextAlignment.Center).With(t => t.MaxWidth = 420),
            retry == null ? null : new MBtn("לנסות שוב", MBtnKind.grey, true, action: retry));
        col.Margin = new Avalonia.Thickness(24);
        return col;
    }
}
