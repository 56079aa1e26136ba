namespace Norvirex;

// A quick look at a document's PDF without opening it: the row sheet's preview, under the
// document's title. With no PDF there is nothing to show.
public static class DeskPeek
{
    public static void show(byte[]? pdf, string title)
    {
        if (pdf is { Length: > 0 }) RowSheet.shared.kind = new RowSheet.Kind.preview(title, pdf);
    }
}
