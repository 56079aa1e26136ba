/*
 * Turns one expense JSON object into a mutable Expense record, along with its optional
 * ExpenseOriginal. Expense.of reads each key through the JObj helpers. Nested objects become null
 * when absent. Missing numbers fall back to defaults set in the code. A few computed properties
 * derive UI flags from the stored fields, so they change whenever those fields are set.
 */
namespace Norvirex;

/// Um gasto do restaurante. Emparelha o original (linha apagável, "Verificar no mail" enquanto
/// ninguém marca) com o registo que a Norvirex/AT lê de volta (isAsset, vatDeductible…).
/// pages > 1 → documento scaneado com várias faturas. needsAllocation+missingAllocation ligam
/// à alocação de despesas de investimento.
public sealed record Expense
{
    public string     id               { get; set; } = "";
    public string     date             { get; set; } = "";
    public string     supplierName     { get; set; } = "";
    public string     supplierTaxId    { get; set; } = "";
    public string     reference        { get; set; } = "";
    public string     description      { get; set; } = "";
    public string     categoryId       { get; set; } = "";
    public string     categoryName     { get; set; } = "";
    public decimal    total            { get; set; }
    public decimal    vat              { get; set; }
    public decimal    vatDeductible    { get; set; }
    public decimal    net              { get; set; }
    public bool       isAsset          { get; set; }
    public string     allocationNumber { get; set; } = "";
    public string     allocationStatus { get; set; } = "";
    public bool       needsAllocation  { get; set; }
    public decimal    vatClaimed       { get; set; }
    public ExpenseOriginal? original   { get; set; }
    public bool       mailCheck        { get; set; }
    public string     mailVia          { get; set; } = "";
    public string     mailFrom         { get; set; } = "";
    // itens da despesa
    public VList<ExpenseItem> items  { get; set; } = VList<ExpenseItem>.Empty;
    public bool       itemsSaved       { get; set; }
    public ExpenseDetails details      { get; set; } = new();
    public string     docKind          { get; set; } = "";
    public int        pages            { get; set; }
    public bool       readPending      { get; set; }
    public bool       missingDoc       { get; set; }
    public string     createdAt        { get; set; } = "";
    // revisão: match contra o catálogo de fornecedores — sugere correções
    public CatalogResult catalog       { get; set; } = null!;
    // conciliação: só o destino é gravado quando marcado (a leitura não se muda sem clicar);
    // inReports por omissão true (o JSON do servidor pode não o mandar)
    public bool       inReports        { get; set; } = true;
    public string     reportMonth      { get; set; } = "";
    public string     payrollMonth     { get; set; } = "";
    // derivados para a UI
    public bool viaWhatsApp   => mailVia == "whatsapp";
    /// <summary>
    /// True only when reportMonth is set and differs from the first seven characters of date. The
    /// length check keeps the slice from throwing on a short or empty date, which just yields
    /// false.
    /// </summary>
    public bool reportMoved   => reportMonth.isNotBlank() && date.Length >= 7 && reportMonth != date[..7];
    /// <summary>
    /// Flags an expense that requires an allocation but has no allocation number yet.
    /// allocationStatus plays no part in this.
    /// </summary>
    public bool missingAllocation => needsAllocation && allocationNumber.isBlank();

    public static Expense of(JObj j) => new()
    {
        id               = j.text("id"),
        date             = j.text("date"),
        supplierName     = j.text("supplierName"),
        supplierTaxId    = j.text("supplierTaxId"),
        reference        = j.text("reference"),
        description      = j.text("description"),
        categoryId       = j.text("categoryId"),
        categoryName     = j.text("categoryName"),
        total            = j.money("total"),
        vat              = j.money("vat"),
        vatDeductible    = j.money("vatDeductible"),
        net              = j.money("net"),
        isAsset          = j.@bool("isAsset"),
        allocationNumber = j.text("allocationNumber"),
        allocationStatus = j.text("allocationStatus"),
        needsAllocation  = j.@bool("needsAllocation"),
        vatClaimed       = j.money("vatClaimed"),
        original         = j.obj("original") is { } o ? ExpenseOriginal.of(o) : null,
        mailCheck        = j.@bool("mailCheck"),
        mailVia          = j.text("mailVia"),
        mailFrom         = j.text("mailFrom"),
        items            = ExpenseItem.list(j, "items", false),
        itemsSaved       = j.@bool("itemsSaved"),
        details          = ExpenseDetails.of(j.obj("details")),
        docKind          = j.text("docKind"),
        pages            = j.@int("pages") ?? 0,
        readPending      = j.@bool("readPending"),
        missingDoc       = j.@bool("missingDoc"),
        createdAt        = j.text("createdAt"),
        catalog          = j.obj("catalog") is { } c ? CatalogResult.of(c) : null!,
        inReports        = (j["inReports"] as JBool)?.value ?? true,
        reportMonth      = j.text("reportMonth"),
        payrollMonth     = j.text("payrollMonth")
    };
}

/// O ficheiro original do gasto — guardado como chegou; apagável até alguém marcar.
public sealed record ExpenseOriginal
{
    public string name  { get; set; } = "";
    public string type  { get; set; } = "";
    public int size     { get; set; }
    /// <summary>
    /// One page is assumed both when the record is built directly and when the JSON omits "pages".
    /// </summary>
    public int pages    { get; set; } = 1;
    public ReceiptCut? cut { get; set; }
    /// <summary>
    /// This is an exact string match, so a MIME type with a different case or extra parameters
    /// counts as not PDF.
    /// </summary>
    public bool pdf     => type == "application/pdf";

    public static ExpenseOriginal of(JObj j) => new()
    {
        name  = j.text("name"),
        type  = j.text("type"),
        size  = j.@int("size") ?? 0,
        pages = j.@int("pages") ?? 1,
        cut   = j.@int("sourcePages") is { } s
              ? new ReceiptCut(j.@int("pageFrom") ?? 1, j.@int("pageTo") ?? 1, s) : null
    };
}
