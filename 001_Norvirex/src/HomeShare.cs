namespace Norvirex;

/// One named segment of a dashboard share breakdown.
public sealed record HomeShare(string id, string name, decimal value);
