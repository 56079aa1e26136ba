/*
 * A named group of suggestions with a settable note, empty by default.
 */
namespace Norvirex;

public sealed record SuggestionGroup(string name, VList<Suggestion> items)
{
    public string note { get; set; } = "";
}
