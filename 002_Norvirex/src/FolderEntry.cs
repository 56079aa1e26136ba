namespace Norvirex;

/// <summary>
/// One file of the watched folder: its name, size in bytes and last write in Unix seconds. The key
/// holds all three, so a file written over under the same name counts as a new one.
/// </summary>
public sealed record FolderEntry(string name, long size, long mtime)
{
    public string key => $"{name}|{size}|{mtime}";
}
