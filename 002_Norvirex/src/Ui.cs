using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Norvirex;

/// <summary>
/// The building blocks the screens are written with. The page dialect: text (T, TV), stacks (VS,
/// HS), Fill, OnClick, the hand cursor. The desk dialect, in px sizes: Text, Verbatim, Row and
/// Spring, H and V, Frame, Icon, Button, HLine.
/// </summary>
public static class Ui
{
    static Cursor? hand;

    /// The pointing hand, made on first use, once the platform is up.
    public static Cursor Hand => hand ??= new Cursor(StandardCursorType.Hand);

    // ---------------------------------------------------------------- page dialect

    /// <summary>
    /// Text through I18n.t. color, brush and tone are one thing under the names callers use; a
    /// null brush inherits the parent's. maxLines 0 wraps freely, 1 keeps one trimmed line.
    /// </summary>
    public static TextBlock T(string text, double size = 15.4, int weight = 400, IBrush? color = null, int maxLines = 0,
        TextAlignment align = TextAlignment.Start, Thickness pad = default, double maxWidth = double.PositiveInfinity,
        IBrush? brush = null, IBrush? tone = null)
    {
        var t = TV(I18n.t(text), size, weight, color ?? brush ?? tone, maxLines, align);
        t.Padding = pad;
        t.MaxWidth = maxWidth;
        return t;
    }

    public static TextBlock T(string text, double size, FontWeight weight) => T(text, size, (int)weight);

    /// Text shown as given (already translated, or data); otherwise as T.
    public static TextBlock TV(string text, double size = 15.4, int weight = 400, IBrush? color = null, int maxLines = 0,
        TextAlignment align = TextAlignment.Start, bool bold = false, IBrush? brush = null)
    {
        var t = new TextBlock
        {
            Text = text,
            FontFamily = Fonts.Rubik,
            FontSize = Fonts.rubik(size),
            FontWeight = Fonts.Weight(bold ? 700 : weight),
            TextAlignment = align,
            TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap,
            MaxLines = maxLines,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if ((color ?? brush) is { } ink) t.Foreground = ink;
        return t;
    }

    public static TextBlock TV(string text, double size, FontWeight weight) => TV(text, size, (int)weight);

    /// <summary>
    /// A column. Children that set no horizontal alignment of their own, now or when added later,
    /// take align; null children are left out.
    /// </summary>
    public static StackPanel VS(double spacing, HorizontalAlignment align = HorizontalAlignment.Stretch, params Control?[] children) =>
        Stack(Orientation.Vertical, spacing, children, c =>
        {
            if (!c.IsSet(Layoutable.HorizontalAlignmentProperty)) c.HorizontalAlignment = align;
        });

    /// A line of children, centred on its height unless they set their own vertical alignment.
    public static StackPanel HS(double spacing, params Control?[] children) =>
        Stack(Orientation.Horizontal, spacing, children, c =>
        {
            if (!c.IsSet(Layoutable.VerticalAlignmentProperty)) c.VerticalAlignment = VerticalAlignment.Center;
        });

    static StackPanel Stack(Orientation o, double spacing, Control?[] children, Action<Control> place)
    {
        var s = new StackPanel { Orientation = o, Spacing = spacing };
        s.Children.CollectionChanged += (_, e) =>
        {
            foreach (Control c in e.NewItems ?? Array.Empty<Control>()) place(c);
        };
        foreach (var c in children)
            if (c != null) s.Children.Add(c);
        return s;
    }

    /// Stretches c across the width it is given.
    public static T Fill<T>(T c) where T : Control
    {
        c.HorizontalAlignment = HorizontalAlignment.Stretch;
        return c;
    }

    /// Runs action on a click or tap on c, which then goes no further up; a null action does nothing.
    /// A press that a control inside c handled (a row's own button) is not a click on c.
    public static void OnClick(Control c, Action? action)
    {
        if (action == null) return;
        var mine = false;
        c.AddHandler(InputElement.PointerPressedEvent, (_, e) => mine = !e.Handled, RoutingStrategies.Bubble, true);
        c.Tapped += (_, e) =>
        {
            if (!mine) return;
            e.Handled = true;
            action();
        };
    }

    /// <summary>
    /// A hover fill: rest moved by amount toward black on the light theme and toward white on the
    /// dark one. A brush that is not a plain colour is kept.
    /// </summary>
    public static IBrush Lift(IBrush rest, double amount)
    {
        if (rest is not ISolidColorBrush s) return rest;
        var to = W.c.Dark ? 255 : 0;
        byte mix(byte v) => (byte)Math.Round(v + (to - v) * amount);
        var k = s.Color;
        return new ImmutableSolidColorBrush(Color.FromArgb(k.A, mix(k.R), mix(k.G), mix(k.B)), s.Opacity);
    }

    // ---------------------------------------------------------------- desk dialect (px sizes)

    /// Desk text through I18n.t, one line unless lines says otherwise.
    public static TextBlock Text(string text, double size, int weight = 400, IBrush? color = null, int lines = 1) =>
        DeskText.T(I18n.t(text), size, weight, color, lines);

    /// Desk text shown as given.
    public static TextBlock Verbatim(string text, double size, int weight = 400, IBrush? color = null) =>
        DeskText.T(text, size, weight, color);

    public static StackPanel H(double spacing, params Control?[] children) => HS(spacing, children);

    public static StackPanel V(double spacing, params Control?[] children) => VS(spacing, HorizontalAlignment.Stretch, children);

    /// <summary>
    /// A row: one column per child, in order, sized to the child; a Spring's column takes what is
    /// left. Children are centred on the row's height unless they set their own.
    /// </summary>
    public static Grid Row(double spacing, params Control?[] children)
    {
        var g = new Grid { ColumnSpacing = spacing };
        foreach (var c in children)
        {
            if (c == null) continue;
            g.ColumnDefinitions.Add(c is Gap ? new ColumnDefinition(GridLength.Star) { MinWidth = c.MinWidth } : new ColumnDefinition(GridLength.Auto));
            Grid.SetColumn(c, g.Children.Count);
            if (!c.IsSet(Layoutable.VerticalAlignmentProperty)) c.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(c);
        }
        return g;
    }

    /// The empty stretch of a Row, at least min wide.
    public static Control Spring(double min = 0) => new Gap { MinWidth = min };

    sealed class Gap : Control { }

    /// c centred in a w by h box; a NaN side follows the child.
    public static Border Frame(Control c, double w = double.NaN, double h = double.NaN) =>
        new() { Width = w, Height = h, Child = c.Centered() };

    public static IconView Icon(IconDef icon, double size, IBrush tint) => new(icon, size, tint);

    /// <summary>
    /// A clickable box around content with the hand cursor. sel fills it at rest (the picked row);
    /// otherwise wash fills it while hovered. A null onClick leaves it inert.
    /// </summary>
    public static Border Button(Control content, Action? onClick, IBrush? wash = null, double radius = 6, IBrush? sel = null)
    {
        var b = new Border { Child = content, Background = sel ?? Brushes.Transparent, CornerRadius = new CornerRadius(radius), Cursor = Hand };
        if (sel == null && wash != null) b.HoverRow(radius, wash);
        OnClick(b, onClick);
        return b;
    }

    /// A one-unit rule across the width.
    public static Border HLine(IBrush brush) => new() { Height = 1, Background = brush };
}
