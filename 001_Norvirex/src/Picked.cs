namespace Norvirex;

/// <summary>
/// A picked source item, identified by its URI and display name.
/// </summary>
public sealed record Picked(string uri, string name);
