namespace Norvirex;

// What the rental screens hand each other: the rental on show (cur, one), the one the form
// edits, the list last loaded, the rental whose renewal opens next, and an offer to fill a new
// rental from.
public sealed class MRentalStore
{
    public static readonly MRentalStore shared = new MRentalStore();
    public Rental? edit, one;
    public System.Collections.Generic.IReadOnlyList<Rental>? known;
    public RentalOffer? prefill;
    public string cur = "", renewNext = "";
}
