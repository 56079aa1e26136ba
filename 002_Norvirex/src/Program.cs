using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Velopack;

namespace Norvirex;

/// <summary>
/// The entry: the check modes (--snapshot, --flow, --icon); else a link or files handed to the copy
/// already running; else the desktop app.
/// </summary>
public static class Program
{
    /// <summary>The program's own arguments; Startup reads -server from them.</summary>
    public static string[] args { get; private set; } = [];

    /// <summary>The theme the app starts in: a snapshot's choice; the desktop then takes the one the settings keep (App).</summary>
    public static ThemeVariant Theme { get; set; } = ThemeVariant.Default;

    /// <summary>Whether the client talks to a development server (MRoot.isDevServer).</summary>
    public static bool DevServer => MRoot.isDevServer(LorvarexApp.instance?.store.serverUrl ?? "");

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's install and update hooks end the process here; any other run goes on.
        VelopackApp.Build().Run();
        Program.args = args;
        if (args.Contains("--snapshot")) return Snapshot.Run(args);
        if (args.Contains("--flow")) return Snapshot.Flow();
        if (args.Contains("--icon")) return Snapshot.Icon(args);
        Crash.watch();
        Startup.configure(false, CultureInfo.CurrentUICulture.Name, null);
        // A copy already running takes the link, the files or just "activate", and this one ends.
        if (Links.handOver(Links.linkIn(args))) return 0;
        Links.register();
        return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>The value after flag ("-server URL" gives URL), or null when the flag or its value is missing.</summary>
    public static string? Arg(string[] args, string flag)
    {
        int i = Array.IndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>Opens an address in the system browser; false when it could not be opened.</summary>
    public static bool Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
        catch { return false; }
    }

    /// <summary>Builds every main window again, after the nav folds or an add-on or the language changes.</summary>
    public static void Rebuild()
    {
        IEnumerable<Window> windows = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d
            ? d.Windows : Snapshot.Windows;
        foreach (var w in windows.OfType<MainWindow>().ToList()) w.build();
    }
}
