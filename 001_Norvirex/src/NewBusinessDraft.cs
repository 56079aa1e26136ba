namespace Norvirex;

/// <summary>The new-business form's prefill, taken from a contact.</summary>
public sealed record NewBusinessDraft
{
    public string legal { get; set; } = "";
    public string trade { get; set; } = "";
    public string taxId { get; set; } = "";
    public bool taxLeft { get; set; }
    /// <summary>
    /// Defaults to "company" until the prefill or the step picks another entity.
    /// </summary>
    public string entity { get; set; } = "company";
}
