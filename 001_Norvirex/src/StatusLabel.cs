/*
 * Plain records that pair display text with a tone.
 */
namespace Norvirex;

public sealed record StatusLabel(string text, Tone tone);

public sealed record AllocInfo(Tone tone, string title, string text);
