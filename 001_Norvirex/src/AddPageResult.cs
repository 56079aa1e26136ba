namespace Norvirex;

/// <summary>
/// A page added to an open upload: the upload's page count now, where the page went, how far
/// the pages after it moved, and the document read again with it.
/// </summary>
public sealed record AddPageResult(int pages, string where, int shift, VList<ExpenseItem> items,
    ReceiptRead document, MissingPage? missingPage);
