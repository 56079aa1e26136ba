/*
 * Watches one folder for files that arrive after watching is switched on, queues each as a Waiting
 * entry and raises a toast so the user can add it to Norvirex or ignore it. The singleton keeps
 * the path, the on/off flag, the keys already seen and the waiting list in Prefs, and the
 * constructor reloads them. run attaches a FileSystemWatcher and a 30-second timer, and both lead
 * to scan on the UI thread, which passes a fresh listing and seen to FolderScan.fresh. Switching
 * on or choosing a folder calls baseline before run, so files already present are marked seen and
 * never offered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Norvirex;

public sealed class FolderWatch : Observable
{
    public static readonly FolderWatch shared = new();

    FolderWatch()
    {
        // A stored path wins; without one the user's Downloads folder is the default.
        path = store.@string("folder.path") ?? WinFolders.downloads;
        isOn = store.@bool("folder.on");
        seen = (store.stringArray("folder.seen") ?? [.. new List<string>()]).ToHashSet();
        waiting = [];
        // A stored waiting list that cannot be read or parsed is discarded, leaving the queue
        // empty rather than throwing from the constructor.
        try
        {
            var json = store.@string("folder.waiting");
            if (json is not null)
                waiting = JsonSerializer.Deserialize<List<Waiting>>(json) ?? [];
        }
        catch { }
    }

    static Prefs store => Startup.ui;

    /// <summary>
    /// Caps the queue. Once it is full, new files are still marked seen but not queued, so they are
    /// never offered.
    /// </summary>
    const int maxWaiting = 50;
    /// <summary>
    /// Only the first five fresh entries of one scan get a toast. Eight files arriving together
    /// give eight queued entries (room permitting) and five toasts.
    /// </summary>
    const int maxAtOnce = 5;

    public string path { get; private set; }
    public bool isOn { get; private set; }
    public List<Waiting> waiting { get; private set; }
    public bool problem { get; private set; }

    public string folderName => WinFolders.displayName(path);

    HashSet<string> seen;
    FileSystemWatcher? watcher;
    DispatcherTimer? timer;
    DispatcherTimer? again;

    /// <summary>
    /// Switching on takes a new baseline so the current contents are ignored. Switching off
    /// discards the queue and its toasts, and run then only stops watching.
    /// </summary>
    public void setOn(bool on)
    {
        isOn = on;
        store.set("folder.on", on);
        if (on) baseline();
        else clearWaiting();
        run();
        notify();
    }

    public void choose()
    {
        // The picker is async, so it runs as a launched job. Nothing changes if there is no
        // top-level window, if the picker is cancelled, or if the chosen folder has no local path.
        Job.launch(async () =>
        {
            var storage = WinFiles.top?.StorageProvider;
            if (storage is null) return;
            var suggested = await storage.TryGetFolderFromPathAsync(path);
            var picked = (await storage.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { AllowMultiple = false, SuggestedStartLocation = suggested }))
                .FirstOrDefault();
            if (picked is null || picked.TryGetLocalPath() is not { } chosen) return;
            path = chosen;
            store.set("folder.path", chosen);
            clearWaiting();
            baseline();
            run();
            notify();
        });
    }

    // MARK: Watching

    static AppModel app => AppModel.instance;

    /// <summary>
    /// Always tears down the watcher and timers first, so repeated calls never stack handlers.
    /// Watching starts only when switched on, when the app is ready and when the user may edit
    /// expenses.
    /// </summary>
    public void run()
    {
        stop();
        if (!isOn || app.phase != Phase.ready || !app.can("expenses.edit")) return;
        try
        {
            // ReadDirectoryChangesW — no polling — but not every volume supplies the
            // notifications, so the timer backs it up.
            var w = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            // Watcher events fire off the UI thread; posting them keeps scan and all state changes
            // on the dispatcher.
            FileSystemEventHandler any = (_, _) => Dispatcher.UIThread.Post(scan);
            w.Created += any;
            w.Changed += any;
            w.Deleted += any;
            w.Renamed += (_, _) => Dispatcher.UIThread.Post(scan);
            w.EnableRaisingEvents = true;
            watcher = w;
        }
        catch { }
        // If the watcher could not be created, for example because the folder is missing, it stays
        // null and this timer is the only trigger.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) => scan();
        timer.Start();
        scan();
    }

    public void stop()
    {
        watcher?.Dispose();
        watcher = null;
        timer?.Stop();
        timer = null;
        again?.Stop();
        again = null;
    }

    // Signing out is not accepting the folder's contents.
    public void signedOut()
    {
        stop();
        isOn = false;
        store.set("folder.on", false);
        store.remove("folder.path");
        path = WinFolders.downloads;
        seen = new HashSet<string>();
        store.remove("folder.seen");
        clearWaiting();
        notify();
    }

    // MARK: Acting on a waiting file

    public void add(Waiting w)
    {
        // The entry and its toast are removed before sending starts. The result is reported only
        // through WinBackground.tell, and a failed send does not queue the entry again.
        drop(w);
        Job.launch(async () =>
        {
            try { await WinIntake.addFromFolder(w.path); WinBackground.tell("הקובץ נשלח לקריאה"); }
            catch (ApiException e) { WinBackground.tell(e.message); }
            catch { WinBackground.tell("לא הצלחנו לשלוח ל-Norvirex. בדקו את החיבור ושלחו שוב."); }
        });
    }

    public void ignore(Waiting w) => drop(w);

    /// <summary>
    /// Toast links carry WinNotify.tag of the key rather than the key itself, so either form
    /// matches.
    /// </summary>
    public Waiting? find(string key) => waiting.FirstOrDefault(x => x.key == key || WinNotify.tag(x.key) == key);

    void drop(Waiting w)
    {
        waiting.RemoveAll(x => x.key == w.key);
        saveWaiting();
        WinNotify.remove([w.key]);
        notify();
    }

    /// <summary>
    /// Does not call notify; each caller does that after its own changes.
    /// </summary>
    void clearWaiting()
    {
        WinNotify.remove(waiting.Select(x => x.key));
        waiting = [];
        saveWaiting();
    }

    void saveWaiting() => store.set("folder.waiting", JsonSerializer.Serialize(waiting));

    void saveSeen() => store.set("folder.seen", seen);

    // The files in the folder — ignoring hidden ones and the thumbnails Windows keeps.
    List<FolderEntry>? listing()
    {
        try
        {
            // Hidden and system files are left out. Any exception yields null, which callers treat
            // as a problem, distinct from an empty folder.
            return new DirectoryInfo(path).EnumerateFiles()
                .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .Select(f => new FolderEntry(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeSeconds()))
                .ToList();
        }
        catch { return null; }
    }

    // Nothing already in the folder is taken — only what arrives after it is turned on.
    void baseline()
    {
        // When listing fails, seen becomes empty and problem is set.
        var files = listing();
        problem = files is null;
        seen = (files ?? []).Select(e => e.key).ToHashSet();
        saveSeen();
    }

    void scan()
    {
        if (!isOn || app.phase != Phase.ready) return;
        var files = listing();
        if (files is null)
        {
            // notify fires only on the transition into the problem state, not on every failed
            // poll.
            if (!problem) { problem = true; notify(); }
            return;
        }
        var wasProblem = problem;
        problem = false;
        // FolderScan.fresh decides which entries count as new given the current time; stillWriting asks
        // for a follow-up scan.
        var (fresh, stillWriting) = FolderScan.fresh(files, seen, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        for (var i = 0; i < fresh.Count; i++)
        {
            var e = fresh[i];
            // Marked seen even when the queue is full, so a file that does not fit is not retried
            // on the next scan.
            seen.Add(e.key);
            if (waiting.Count >= maxWaiting) continue;
            var w = new Waiting(e.key, Path.Combine(path, e.name));
            waiting.Add(w);
            if (i < maxAtOnce) WinNotify.folderFile(w, folderName);
        }
        // Only files still there are remembered.
        var keys = files.Select(e => e.key).ToHashSet();
        // Keys of files that are gone are pruned. With seen {a,b,c} plus the fresh d, and the
        // folder now holding {a,c,d}, kept is {a,c,d}.
        var kept = seen.Where(keys.Contains).ToHashSet();
        if (kept.Count != seen.Count || fresh.Count > 0)
        {
            seen = kept;
            saveSeen();
            saveWaiting();
        }
        // Listeners hear about new files and about recovery from a problem.
        if (fresh.Count > 0 || wasProblem) notify();
        if (stillWriting)
        {
            // Replaces any pending follow-up. The tick stops its own timer before scanning, so
            // each request gives a single rescan 2 seconds later.
            again?.Stop();
            again = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            again.Tick += (_, _) => { again?.Stop(); scan(); };
            again.Start();
        }
    }

    public sealed record Waiting(string key, string path)
    {
        public string name => Path.GetFileName(path);
    }
}

// The folder's own shell shortcut — Downloads, somebody's network folder — so it is
// known by the name Windows gives it.
static class WinFolders
{
    /// <summary>
    /// Asks the shell for the known folder and frees the returned buffer with FreeCoTaskMem. On a
    /// failure, or on another OS, it falls back to Downloads under the user profile.
    /// </summary>
    public static string downloads
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                    if (SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out var p) == 0)
                    {
                        var path = Marshal.PtrToStringUni(p);
                        Marshal.FreeCoTaskMem(p);
                        if (!string.IsNullOrEmpty(path)) return path;
                    }
                }
                catch { }
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    /// <summary>
    /// Uses the shell's display name from SHGetFileInfo. On another OS or on failure it uses the
    /// last path segment.
    /// </summary>
    public static string displayName(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var info = new SHFILEINFO();
                if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), 0x200 /* DISPLAYNAME */) != IntPtr.Zero
                    && !string.IsNullOrEmpty(info.szDisplayName))
                    return info.szDisplayName;
            }
            catch { }
        }
        // Trailing separators are trimmed so that a path ending in one still gives its last
        // segment. For "/" nothing is left, and the path itself is returned.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Length > 0 ? name : path;
    }

    public static string shown(string path) => path;

    /// <summary>
    /// The sequential Unicode layout with fixed 260- and 80-character buffers mirrors the native
    /// structure, so Marshal.SizeOf gives the size the call expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
    static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SHGetFileInfo(string path, uint attrs, ref SHFILEINFO info, uint size, uint flags);
}
