namespace Norvirex;

/// <summary>
/// A page the read says the document lacks: its number, and where in the upload it belongs
/// ("before" or "after"), as the add-page call takes it.
/// </summary>
public sealed record MissingPage(int page, string where)
{
    /// <summary>
    /// An absent object means no page is missing, so it reads as null.
    /// </summary>
    public static MissingPage? of(JObj? j) => j == null ? null : new(j.@int("page") ?? 0, j.text("where"));
}
