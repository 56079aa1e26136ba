namespace Norvirex;

/// <summary>One Statement of Changes in Equity section row within a client/year.</summary>
/// <param name="code">Section display order.</param>
/// <param name="label">Section heading.</param>
/// <param name="amount">Math-module cell 514 (profit/loss for the year) in the statement itself; 0 for Drawings (519), which only draws down an accounts capital balance and gives nothing new.</param>
public sealed record YearEndSection
{
   /// <summary>Section display order.</summary>
   public int code { get; init; }

   /// <summary>Section heading.</summary>
   public string label { get; init; }

   /// <summary>Math-module cell 514 (profit/loss for the year) in the statement itself; 0 for Drawings (519), which only draws down an accounts capital balance and gives nothing new.</summary>
   public decimal amount { get; init; }

   /// <param name="code">Section display order.</param>
   /// <param name="label">Section heading.</param>
   /// <param name="amount">The section's own amount.</param>
   public YearEndSection(int code, string label, decimal amount)
   {
      // code sets the display order rather than an identity, so rows are sorted by it and two
      // sections may share it.
      this.code = code;
      this.label = label;
      // amount is a decimal, so section figures add up without binary rounding drift; a Drawings
      // row carries 0.
      this.amount = amount;
   }

   /// <summary>Splits the section into its three constructor values.</summary>
   public void Deconstruct(out int code, out string label, out decimal amount)
   {
      // The order matches the constructor, keeping positional patterns and reconstruction in step.
      code = this.code;
      label = this.label;
      amount = this.amount;
   }
}
