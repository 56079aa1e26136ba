using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Norvirex;

/// <summary>A page note box on a light tinted fill (or the given background), its text translated.</summary>
public static class MNote
{
    /// <summary>
    /// Translation happens here, so callers pass the untranslated text. The default fill follows
    /// the theme current at the time of the call.
    /// </summary>
    public static Control Make(string text, IBrush? bg = null) => Ui.Fill(new Border
    {
        Padding = new Thickness(12, 10),
        CornerRadius = new CornerRadius(12),
        Background = bg ?? Addon.dyn(0xFFFDF0D2, 0xFF3A3220),
        Child = Ui.TV(I18n.t(text), 14, 400),
    });
}
