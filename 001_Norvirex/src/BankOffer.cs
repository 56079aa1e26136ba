namespace Norvirex;

/// <summary>
/// The offer, after a payment names a bank account that is not the client's, to save it as the
/// client's account. saved is the client's account until now, null when it has none; done marks
/// an offer that was taken.
/// </summary>
public sealed record BankOffer
{
    public string clientName { get; set; } = "";
    public BankAccount entered { get; set; } = new();
    public BankAccount? saved { get; set; }
    public bool done { get; set; }
}
