using Avalonia.Controls;
using Avalonia.Layout;

namespace Norvirex;

// What a page shows while its data is on the way: the spinner in the middle of the room it gets.
public static class MLoading
{
    public static Control Make() => new Border
    {
        MinHeight = 120,
        Child = new MSpinner { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };
}
