using System;
using System.Collections.Generic;

namespace Norvirex;

/// <summary>
/// The named acts a snapshot can drive with -act and -after: each page puts its own in as it is
/// built, and a later page of the same name replaces them.
/// </summary>
public static class SnapshotActs
{
    public static readonly Dictionary<string, Action> table = new();
}
