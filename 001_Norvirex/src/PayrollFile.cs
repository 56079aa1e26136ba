namespace Norvirex;

/// <summary>
/// One file of a payroll month, or one just uploaded for it: kind says which reading it is
/// ("summary" for the payroll software's monthly summary).
/// </summary>
public sealed record PayrollFile(string id, string name, string kind)
{
    /// <summary>
    /// A kind passed in wins; with null the kind comes from the JSON.
    /// </summary>
    public static PayrollFile of(JObj j, string? kind) => new(j.text("id"), j.text("name"), kind ?? j.text("kind"));
}
