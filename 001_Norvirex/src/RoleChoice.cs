namespace Norvirex;

/// <summary>
/// One member role as a choice, each state carrying its whole sentence so no
/// screen assembles one from pieces.
/// </summary>
public sealed class RoleChoice
{
    /// <summary>role key — the state's identity and the share chip's value.</summary>
    public string key { get; }
    /// <summary>card headline.</summary>
    public string title { get; }
    /// <summary>short name on a chip.</summary>
    public string @short { get; }
    /// <summary>invitation sentence.</summary>
    public string inv { get; }
    /// <summary>grant sentence.</summary>
    public string yes { get; }
    /// <summary>revoke sentence.</summary>
    public string no { get; }

    /// <summary>
    /// Each sentence is stored whole, so a language with different word order needs no assembly
    /// rules on screens.
    /// </summary>
    public RoleChoice(string key, string title, string @short, string inv, string yes, string no)
    { this.key = key; this.title = title; this.@short = @short; this.inv = inv; this.yes = yes; this.no = no; }
}
