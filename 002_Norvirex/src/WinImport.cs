/*
 * Opens a file dialog on the top window and returns the chosen files' local paths; also holds a
 * shared import model.
 */
#pragma warning restore
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Norvirex;

public static class WinImport
{
    public static async Task<List<string>> pick(string[] patterns, bool many = false)
    {
        var sp = WinFiles.top?.StorageProvider;
        // With no window to host the dialog, callers get an empty list.
        if (sp == null)
            return new List<string>();
        var result = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = many,
            FileTypeFilter = [new FilePickerFileType("") { Patterns = patterns }],
        });
        // Picked files without a local path are dropped, so the list can be shorter than the
        // selection.
        return result.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public static readonly ImportModel model = new(AppModel.instance);
}
