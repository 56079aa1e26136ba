/*
 * Builds import-review, import-state and auto-import item records from JSON objects through static
 * `of` factories, filling in defaults wherever a field is missing. `ImportState.of` reads the
 * nested "import" and "review" objects into a batch and a review. `ImportReview` adds derived
 * checks that compare the imported business with the current one. `AutoItem` can write part of its
 * fields back out with `toJson`.
 */
using System.Linq;

namespace Norvirex;

public sealed record ImportReview
{
    public VMap<string, long> counts { get; set; } = VMap<string, long>.Empty;
    public VList<ReviewDocs> documents { get; set; } = VList<ReviewDocs>.Empty;
    public long numberConflicts { get; set; }
    public long clientsExisting { get; set; }
    public VList<ReviewNumbering> numbering { get; set; } = VList<ReviewNumbering>.Empty;
    public ImportBusiness current { get; set; } = ImportBusiness.of(null);
    public ImportBusiness? imported { get; set; }
    public long originals { get; set; }
    public VList<ImportNote> warnings { get; set; } = VList<ImportNote>.Empty;
    public VList<ImportProblem> problems { get; set; } = VList<ImportProblem>.Empty;

    /// <summary>
    /// Offered only while the current business is pending and the imported one carries a non-blank
    /// legal name or tax ID.
    /// </summary>
    public bool offerBusinessDetails
    {
        get
        {
            ImportBusiness? i = imported;
            return current.pending && i is not null && (i.legalName.isNotBlank() || i.taxId.isNotBlank());
        }
    }

    /// <summary>
    /// Null unless both tax IDs are non-blank and differ; for example, imported "A1" against
    /// current "B2" gives ("A1", "B2").
    /// </summary>
    public (string imported, string current)? taxIdMismatch
    {
        get
        {
            string? i = imported?.taxId;
            if (i is not null && current.taxId.isNotBlank() && i.isNotBlank() && i != current.taxId)
            {
                return (i, current.taxId);
            }
            return null;
        }
    }

    // The name the review gives this document type. Raw type when there is no name to give.
    public string typeName(string type)
    {
        // When several documents share a type, the first match wins, and a blank name is treated
        // like a missing one.
        string? t = documents.FirstOrDefault(d => d.type == type)?.name;
        if (t is null || !t.isNotBlank())
        {
            return type;
        }
        return t;
    }

    public static ImportReview of(JObj? j)
    {
        if (j is null)
        {
            // A null input gives a review with empty lists and maps, zero counts, `current` from
            // `ImportBusiness.of(null)` and `imported` left null.
            return new ImportReview();
        }
        // Both businesses come from the nested "business" object, so if it is absent `imported`
        // stays null; missing numbers default to 0.
        JObj? d = j.obj("business");
        return new ImportReview
        {
            counts = G.countsOf(j.obj("counts")),
            documents = j.objs("documents").Select(ReviewDocs.of).toVList(),
            numberConflicts = j.@long("numberConflicts") ?? 0,
            clientsExisting = j.@long("clientsExisting") ?? 0,
            numbering = j.objs("numbering").Select(ReviewNumbering.of).toVList(),
            current = ImportBusiness.of(d?.obj("current")),
            imported = d?.obj("imported") is { } i ? ImportBusiness.of(i) : null,
            originals = j.@long("originals") ?? 0,
            warnings = j.objs("warnings").Select(ImportNote.of).toVList(),
            problems = j.objs("problems").Select(ImportProblem.of).toVList(),
        };
    }
}

public sealed record ImportState(ImportBatch batch, ImportReview review, string sourceName, bool background = false)
{
    /// <summary>
    /// Falls back to the name that `G.IMPORT_NAMES` holds for the batch source, or to an empty
    /// string when there is none.
    /// </summary>
    public string shownSource => sourceName.ifBlank(G.IMPORT_NAMES.TryGetValue(batch.source, out var n) ? n : "");

    /// <summary>
    /// A missing "import" object is replaced with an empty `JObj`, so `ImportBatch.of` always gets
    /// an object.
    /// </summary>
    public static ImportState of(JObj j) => new(ImportBatch.of(j.obj("import") ?? new JObj()),
        ImportReview.of(j.obj("review")), j.text("sourceName"), j.@bool("background"));
}

public sealed record AutoItem
{
    public string business { get; set; } = "";
    public string name { get; set; } = "";
    public string taxId { get; set; } = "";
    public bool created { get; set; }
    public string import { get; set; } = "";
    public string status { get; set; } = "reading";
    public VMap<string, long> counts { get; set; } = VMap<string, long>.Empty;
    public string error { get; set; } = "";
    public bool held { get; set; }
    public string note { get; set; } = "";
    public bool inReports { get; set; }
    public bool live => !held && G.IMPORT_OPEN.Contains(status);

    /// <summary>
    /// Leaves out counts, error, held and note, so a round trip through `of` resets those fields to
    /// their defaults.
    /// </summary>
    public JObj toJson() => JsonText.obj(("business", business), ("name", name), ("taxId", taxId), ("created", created),
        ("import", import), ("status", status), ("inReports", inReports));

    public static AutoItem of(JObj j) => new()
    {
        business = j.text("business"),
        name = j.text("name"),
        taxId = j.text("taxId"),
        created = j.@bool("created"),
        import = j.text("import"),
        status = j.str("status") ?? "reading",
        inReports = j.@bool("inReports"),
    };
}
