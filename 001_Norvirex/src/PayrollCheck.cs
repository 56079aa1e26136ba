using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// <summary>
/// One finding of the server's check of a month's amounts: key names the amount (one of
/// <see cref="PayrollFields.KEYS"/>), message says what is wrong with it.
/// </summary>
public sealed record PayrollCheck(string key, string message)
{
    /// <summary>
    /// Entries of the array at key that are not objects are skipped.
    /// </summary>
    public static List<PayrollCheck> list(JObj j, string key) =>
        j.objs(key).Select(c => new PayrollCheck(c.text("key"), c.text("message"))).ToList();
}
