namespace Norvirex;

/// The pressed row's sheet content. `RowSheet.shared.kind` carries the
/// detail for the kinds that need one.
public sealed class RowSheet : Observable
{
    public static readonly RowSheet shared = new();
    /// <summary>
    /// Every assignment notifies, even of an equal value.
    /// </summary>
    public Kind? kind { get => field; set { field = value; notify(); } }
    public abstract record Kind
    {
        public sealed record preview(string title, byte[] pdf) : Kind;
        public sealed record receiptPays(DocDetail dd) : Kind;
    }
}
