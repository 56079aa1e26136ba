namespace Norvirex;

/// <summary>
/// What else an expense's invoice says beside its lines: the discount it gives, as text.
/// </summary>
public sealed record ExpenseDetails
{
    public string discount { get; set; } = "";

    public bool empty => discount.isBlank();

    /// <summary>
    /// Fills only what is still blank here from the other details, so what the user typed stays.
    /// </summary>
    public ExpenseDetails fillFrom(ExpenseDetails other) =>
        this with { discount = discount.isBlank() ? other.discount : discount };

    public JObj toJson() => JsonText.obj(("discount", discount));

    /// <summary>
    /// An absent object reads as empty details.
    /// </summary>
    public static ExpenseDetails of(JObj? j) => new() { discount = j?.text("discount") ?? "" };
}
