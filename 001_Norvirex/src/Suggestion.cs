namespace Norvirex;

/// <summary>One derived proposal — short title, one sentence.</summary>
public sealed record Suggestion(string title, string text);
