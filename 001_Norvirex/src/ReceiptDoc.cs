namespace Norvirex;

/// <summary>
/// One document found in an uploaded receipt file, with what was read from it. read stays null
/// while the document is not read yet.
/// </summary>
public sealed record ReceiptDoc(ReceiptRead? read)
{
    public static ReceiptDoc of(JObj j) => new(j.obj("read") is { } r ? ReceiptRead.of(r) : null);
}
