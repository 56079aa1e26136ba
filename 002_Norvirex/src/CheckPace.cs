using System;
using System.IO;
using System.Runtime;
using System.Threading;

namespace Norvirex;

/// <summary>One check at a time on a Mac: a lock file held for the life of the process.
/// A check waits up to three minutes for it and then goes on anyway.</summary>
static class CheckPace
{
    static FileStream held;

    public static void wait()
    {
        // the lock is taken on a Mac only
        if (!OperatingSystem.IsMacOS()) return;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "Norvirex");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "check.lock");
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (true)
        {
            try
            {
                // FileShare.None makes a second process fail to open the file while this one holds
                // it, which is the lock. The stream is never closed, so the lock lasts until the
                // process exits.
                held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException)
            {
                // After three minutes the check runs without the lock, so two checks can then
                // overlap.
                if (DateTime.UtcNow > deadline)
                {
                    Console.Error.WriteLine("check lock: waited 3 minutes, going on");
                    return;
                }
                Thread.Sleep(250);
            }
        }
        // Gives the check that just released the lock time to finish exiting before this one
        // starts.
        Thread.Sleep(3000);
    }
}
