using System.Text.Json;

namespace Norvirex;

/// <summary>
/// One milestone billing row: stable identity (<see cref="uid"/>, a new GUID per row), the plan id,
/// its title, its share of the fee schedule, and the suggested amount as money text.
/// </summary>
public sealed record MilestoneInput
{
    /// <summary>
    /// A fresh GUID is assigned on construction, so two rows with the same plan id and text stay
    /// distinct.
    /// </summary>
    public Guid uid { get; set; } = Guid.NewGuid();
    public string id { get; set; } = "";
    public string title { get; set; } = "";
    /// <summary>
    /// Percent and amount stay as entered text and are not parsed here.
    /// </summary>
    public string pct { get; set; } = "";
    public string amount { get; set; } = "";
}
