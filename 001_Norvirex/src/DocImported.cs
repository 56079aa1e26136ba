namespace Norvirex;

/// <summary>
/// What is known of a document imported from other software: original says whether its file
/// came with it.
/// </summary>
public sealed record DocImported(bool original)
{
    /// <summary>
    /// An absent object reads as an import without a file.
    /// </summary>
    public static DocImported of(JObj? j) => new(j?.@bool("original") ?? false);
}
