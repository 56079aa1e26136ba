/*
 * Builds a 40px toolbar strip: the start control fills the free width, an optional end control
 * keeps its natural size on the right, and a line runs along the bottom only.
 */
namespace Norvirex;

public static class MDeskBar
{
    public static Avalonia.Controls.Border Make(Avalonia.Controls.Control start, Avalonia.Controls.Control end = null)
    {
        var g = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto") };
        // No column is set on start, so it stays in column 0, the star column.
        g.Children.Add(start);
        if (end != null)
        {
            Avalonia.Controls.Grid.SetColumn(end, 1);
            g.Children.Add(end);
        }
        return new Avalonia.Controls.Border
        {
            Child = g,
            Padding = new Avalonia.Thickness(12, 0),
            Height = 40,
            Background = W.c.deskTable,
            BorderBrush = W.c.deskLine,
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
        };
    }
}
