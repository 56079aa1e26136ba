namespace Norvirex;

/// <summary>
/// The desk shell's marks: the history arrows, new and close, the business switch and the
/// section disclosure. They are the shared icons where one fits.
/// </summary>
public static class DeskIcons
{
    public static readonly IconDef Back = ExpenseIcons.Back;
    public static readonly IconDef Forward = ExpenseIcons.Forward;
    public static readonly IconDef Plus = Icons.Plus;
    public static readonly IconDef X = Icons.Close;
    public static readonly IconDef UpDown = new(1.8, ["M8 9l4-4 4 4M8 15l4 4 4-4"]);
    public static readonly IconDef Down = Icons.Chevron;
    /// a folded section: the forward chevron
    public static readonly IconDef Closed = ExpenseIcons.Forward;
}
