using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Norvirex;

/// <summary>
/// Invoice files taken in from outside the window: dropped on the menu panel, handed over with
/// --files, or added from the watched folder. Each goes up to the server to be read.
/// </summary>
public static class WinIntake
{
    /// <summary>Sends each file, and says how it went as the watched folder does.</summary>
    public static void drop(IEnumerable<string> files)
    {
        foreach (var path in files.ToList())
            Job.launch(async () =>
            {
                try { await addFromFolder(path); WinBackground.tell("הקובץ נשלח לקריאה"); }
                catch (ApiException e) { WinBackground.tell(e.message); }
                catch { WinBackground.tell("לא הצלחנו לשלוח ל-Norvirex. בדקו את החיבור ושלחו שוב."); }
            });
    }

    /// <summary>Sends one file to be read, under its own name.</summary>
    public static async Task addFromFolder(string path) =>
        await AppModel.instance.api.readReceiptAll(await File.ReadAllBytesAsync(path), Path.GetFileName(path));
}
