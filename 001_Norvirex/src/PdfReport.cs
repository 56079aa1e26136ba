namespace Norvirex;

/// <summary>A report as content: a file name and its blocks.</summary>
public sealed class PdfReport
{
    public string fileName { get; }
    public IReadOnlyList<PdfBlock> blocks { get; }

    public PdfReport(string fileName, IReadOnlyList<PdfBlock> blocks)
    {
        this.fileName = fileName;
        this.blocks = blocks;
    }

    /// <summary>The text content alone.</summary>
    public string text => string.Join("\n", blocks.Select(b => b switch
    {
        PdfBlock.Text t => t.text,
        PdfBlock.Row r => string.Join(" | ", r.cells.Select(c => c.text)),
        _ => ""
    }));
}

/// <summary>one line of a report, in content terms and no more.</summary>
public abstract record PdfBlock
{
    public sealed record Text(string text, Style style = Style.body) : PdfBlock;
    public sealed record Row(IReadOnlyList<Cell> cells, Kind kind = Kind.plain) : PdfBlock;

    public sealed class Cell
    {
        public string text { get; }
        /// <summary>a share of the printable width, so two cells are two columns.</summary>
        public double weight { get; }
        /// <summary>
        /// Marks a cell that reads left to right inside otherwise right-to-left text.
        /// </summary>
        public bool ltr { get; }
        public Cell(string text, double weight = 1, bool ltr = false)
        { this.text = text; this.weight = weight; this.ltr = ltr; }
    }

    public enum Style { title, sub, heading, body, strong, note }
    public enum Kind { head, plain, strong, total }
}
