using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// A squared checkbox toggle for the desk.
public static class MDeskToggle {
  /// <summary>
  /// The toggle keeps no state of its own: a click asks for the opposite of the value it was built
  /// with, and the caller is expected to build it again.
  /// </summary>
  public static Control Make(string title, bool on, Action<bool> set) {
    Border box = new() { Width = 11, Height = 11, CornerRadius = new CornerRadius(2.5), VerticalAlignment = VerticalAlignment.Center,
      Background = on ? W.c.deskSel : Brushes.Transparent, BorderBrush = on ? W.c.deskSel : W.c.inkMuted,
      BorderThickness = new Thickness(on ? 0 : 1),
      Child = on ? new IconView(Icons.Check, 9, Brushes.White) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null };
    Border b = new() { Height = 24, Padding = new Thickness(9, 0), CornerRadius = new CornerRadius(6),
      Background = on ? W.c.deskSelSoft : W.c.deskField, Cursor = Ui.Hand,
      Child = Ui.HS(5, box, DeskText.T(I18n.t(title), 12, 400, W.c.ink1, 1)) };
    Ui.OnClick(b, () => set(!on));
    return b;
  }
}

/// A box with nothing in it, in the middle.
public static class MDeskEmpty {
  public static Control Make(string text) =>
    new Border { Background = W.c.deskTable, Child = Ext.With(DeskText.T(I18n.t(text), 13, 400, W.c.inkMuted, 1), t => {
      t.HorizontalAlignment = HorizontalAlignment.Center;
      t.VerticalAlignment = VerticalAlignment.Center;
    }) };
}

/// A dim hint text.
public static class MDeskHint {
  public static Control Make(string text) => DeskText.T(I18n.t(text), 11, 400, W.c.inkMuted, 0);
}

/// A box of key/value lines.
public static class MDeskKVBox {
  public static Control Make(params Control[] kids) {
    StackPanel col = Ui.VS(8, HorizontalAlignment.Left, kids);
    // Each line stretches across the box, even though the column itself is laid out from the left.
    foreach (Control c in col.Children) c.HorizontalAlignment = HorizontalAlignment.Stretch;
    Border b = new() { Child = col, Padding = new Thickness(12), CornerRadius = new CornerRadius(9), Background = W.c.deskTable };
    return Ui.Fill(b);
  }
}

/// The head of a panel: an icon in a rounded square, then the title and the line under it.
public static class MDeskPanelHead {
  public static Control Make(string title, string sub = "", IconDef? icon = null) {
    // The colors are chosen once, when the head is built, so a change of mode needs a new head.
    Color mint = W.c.Dark ? Color.FromUInt32(0xFF1C2E47) : Color.FromUInt32(0xFFDCEBFC);
    Color mintInk = W.c.Dark ? Color.FromUInt32(0xFF9CC3F5) : Color.FromUInt32(0xFF1F6FD1);
    Border square = new() { Width = 38, Height = 38, CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(mint),
      Child = new IconView(icon ?? Icons.Docs, 20, new SolidColorBrush(mintInk)) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
    return Ui.HS(10, square, Ui.VS(2, HorizontalAlignment.Left,
      DeskText.T(title, 14, 650, null, 2),
      sub.Length == 0 ? null : DeskText.T(sub, 12, 400, W.c.inkMuted, 1)));
  }
}

/// The list with a panel open: the row bar up top, then the table, and the panel on its own side.
public static class MDeskList {
  public static Grid Make(Control bar, Control table, Control panelHost) {
    // The bar spans both columns; below it the table takes the rest of the width and the panel
    // only what it needs.
    Grid g = new() { RowDefinitions = new RowDefinitions("Auto,*"), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
    Grid.SetColumnSpan(bar, 2);
    g.Children.Add(bar);
    Grid.SetRow(table, 1);
    g.Children.Add(table);
    Grid.SetRow(panelHost, 1);
    Grid.SetColumn(panelHost, 1);
    g.Children.Add(panelHost);
    return g;
  }
}
