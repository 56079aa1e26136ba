namespace Norvirex;

/// <summary>The page's heading out of public.tab() for one buyer-facing tab.</summary>
public sealed record PublicHead
{
   /// <summary>The page's id, the key SignedOut caches under.</summary>
   public string page { get; init; }

   /// <summary>The page's own title, distinct from its displayed heading; <c>""</c> when it has none.</summary>
   public string pageTitle { get; init; }

   /// <summary>The hyphenated path the page is reached by.</summary>
   public string title { get; init; }

   /// <summary>The html <c>#id</c> the heading's own element carries; <c>""</c> when it has none.</summary>
   public string anchor { get; init; }

   /// <param name="page">The page's id, the key SignedOut caches under.</param>
   /// <param name="pageTitle">The page's own title, distinct from its displayed heading; <c>""</c> when it has none.</param>
   /// <param name="title">The hyphenated path the page is reached by.</param>
   /// <param name="anchor">The html <c>#id</c> the heading's own element carries; <c>""</c> when it has none.</param>
   public PublicHead(string page, string pageTitle, string title, string anchor)
   {
      // The page id is the cache key, so two headings sharing an id take each other's place in the
      // cache.
      this.page = page;
      this.pageTitle = pageTitle;
      // title holds the path, not display text, while pageTitle holds the page's own title;
      // swapping them breaks the link the heading builds.
      this.title = title;
      this.anchor = anchor;
   }

   /// <summary>Splits the heading into its four constructor values.</summary>
   public void Deconstruct(out string page, out string pageTitle, out string title, out string anchor)
   {
      // The output order matches the constructor, so deconstructing and rebuilding gives back an
      // equal heading.
      page = this.page;
      pageTitle = this.pageTitle;
      title = this.title;
      anchor = this.anchor;
   }
}
