using System.Collections.Generic;

namespace Norvirex;

/// <summary>
/// The amounts of a payroll month, as the payroll summary gives them: how many employees, gross
/// pay, what was withheld for income tax, national insurance (employee and employer shares) and
/// health tax, pension contributions (employee and employer) and net pay.
/// </summary>
public static class PayrollFields
{
    public static readonly IReadOnlyList<string> KEYS =
    [
        "employees", "gross", "incomeTax", "niEmployee", "niEmployer", "healthTax",
        "pensionEmployee", "pensionEmployer", "net",
    ];

    /// <summary>
    /// Each amount of <see cref="KEYS"/> that j holds, as text; a number keeps its exact digits.
    /// Keys that are absent or hold anything else are left out.
    /// </summary>
    public static Dictionary<string, string> amountsOf(JObj j)
    {
        var amounts = new Dictionary<string, string>();
        foreach (var key in KEYS)
        {
            var v = j[key] switch { JStr s => s.value, JNum n => n.literal, _ => null };
            if (v != null) amounts[key] = v;
        }
        return amounts;
    }
}
