/*
 * Shows a floating-label dropdown whose box displays the given text. Each click builds a fresh
 * menu from options, showing each translated label and passing its untranslated tag to pick. The
 * box's text is not changed here after a pick.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// A floating-label dropdown: the chevron box plus the straddling label; a
// click opens the options.
public sealed class MFloatMenu : Panel
{
    public MFloatMenu(string label, string text,
                      System.Collections.Generic.IReadOnlyList<(string tag, string label)> options,
                      System.Action<string> pick, IBrush bg = null)
    {
        var box = FloatBox.Make(Ui.T(text, 15.4, 400, W.c.ink1));
        Ui.OnClick(box, () =>
        {
            var m = new MenuFlyout();
            foreach (var (tag, l) in options)
            {
                var it = new MenuItem { Header = I18n.t(l) };
                var tg = tag;
                // Each item's handler passes its own tag, not its label.
                it.Click += (_, _) => pick(tg);
                m.Items.Add(it);
            }
            m.ShowAt(box);
        });
        Children.Add(box);
        Children.Add(FloatLabel.Make(label, bg));
    }
}
