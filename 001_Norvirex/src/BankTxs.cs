using System.Linq;

namespace Norvirex;

/// A document linked to a statement line.
public sealed record BankTxDoc(string id, string type, string typeName, string numberText, string clientName)
{ public string label => string.Join(" ", new[] { typeName, numberText }.Where(x => !x.isBlank())); }

/// An expense linked to a statement line.
public sealed record BankTxExpense(string id, string supplierName, decimal total, string date);
