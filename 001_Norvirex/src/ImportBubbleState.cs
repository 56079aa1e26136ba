namespace Norvirex;

/// <summary>
/// A progress update from an import run: title, status line, optional
/// completed fraction and an error flag.
/// </summary>
public sealed record ImportBubbleState(string title, string line, double? frac, bool bad);
