using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Norvirex;

/// <summary>
/// A modal sheet over the page: the scrim takes every click beneath it, and the card in the
/// middle holds the title with its close button, the body (scrolling when it runs long) and the
/// actions under it. Escape closes it as the close button does.
/// </summary>
public sealed class MSheet : Panel
{
    /// Callers name the actions by other names too (acts, foot, footer, save, action); any of them
    /// is the row under the body. trailing sits in the title row, before the close button.
    public MSheet(string title, Action onClose, Control body, double width = 440, Control? trailing = null, Control? actions = null,
        Control? acts = null, Control? foot = null, Control? footer = null, Control? save = null, Control? action = null)
    {
        actions ??= acts ?? foot ?? footer ?? save ?? action;
        FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Children.Add(new Border { Background = W.c.scrim });

        var close = Ui.Button(Ui.Frame(new IconView(Icons.Close, 16, W.c.icon2), 28, 28), onClose, W.c.wash, 14).Tip("סגירה");
        // The title takes what the row leaves, so a long one wraps instead of pushing the close
        // button out.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 4) };
        var name = Ui.T(title, 18.7, 700, W.c.ink1, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(name);
        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 1);
            head.Children.Add(trailing);
        }
        close.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(close, 2);
        head.Children.Add(close);
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        grid.Children.Add(head);
        var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        if (actions != null)
        {
            actions.Margin = new Thickness(0, 20, 0, 0);
            Grid.SetRow(actions, 2);
            grid.Children.Add(actions);
        }
        var card = new Border
        {
            Child = grid, Width = width, Margin = new Thickness(24), Padding = new Thickness(18, 16, 18, 20),
            CornerRadius = new CornerRadius(14), Background = W.c.surface1,
            BoxShadow = BoxShadows.Parse("0 12 40 0 #40000000"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        Avalonia.Controls.Documents.TextElement.SetForeground(card, W.c.ink1);
        Children.Add(card);

        // Escape is heard on the window, wherever the focus is, while the sheet is on screen; only
        // the sheet drawn on top (the last in the window's tree) takes it, whichever was added first.
        EventHandler<KeyEventArgs> escape = (s, e) =>
        {
            if (e.Key != Key.Escape || e.Handled || (s as Visual)?.GetVisualDescendants().OfType<MSheet>().LastOrDefault() != this) return;
            e.Handled = true;
            onClose();
        };
        AttachedToVisualTree += (_, e) => (e.RootVisual as InputElement)?.AddHandler(KeyDownEvent, escape);
        DetachedFromVisualTree += (_, e) => (e.RootVisual as InputElement)?.RemoveHandler(KeyDownEvent, escape);
    }
}
