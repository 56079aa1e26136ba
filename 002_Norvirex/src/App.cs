using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Norvirex;

/// <summary>
/// The Avalonia application: the Fluent theme in Program.Theme and the palette to match. On the
/// desktop it takes the settings' theme and starts what runs beside the window: the model's watch
/// loops, the watched folder, links from other copies, the notifications and the tray.
/// </summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Program.Theme;
        W.c = new Palette(ActualThemeVariant == ThemeVariant.Dark);
        // A theme switch (SettingsMac.ApplyTheme, or the system's while following it) builds the windows again in its palette.
        ActualThemeVariantChanged += (_, _) => { W.c = new Palette(ActualThemeVariant == ThemeVariant.Dark); Program.Rebuild(); };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A snapshot, the flow or a test sets the platform up with no lifetime and starts none of this.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desk)
        {
            Startup.useDispatcher();
            var app = AppModel.instance;
            SettingsMac.ApplyTheme(app.theme);
            Job.launch(app.watchNotices);
            Job.launch(app.watchChanges);
            watchFolder(app);
            Links.listen(got);
            WinNotify.setup();
            WinBackground.start();
            var link = Links.linkIn(Program.args);
            if (link == null) desk.MainWindow = new MainWindow();
            else Dispatcher.UIThread.Post(() => got(link));
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>A link or files from this start or from a later copy: all but a quiet one (a folder
    /// notification's add or ignore) bring the main window forward, "activate" too.</summary>
    static void got(string line)
    {
        if (!Links.quiet(line)) WinBackground.openMain(null);
        Links.arrived(line);
    }

    /// <summary>The watched folder runs once someone is signed in, and forgets its folder on a sign-out.</summary>
    static void watchFolder(AppModel app)
    {
        var was = app.phase;
        app.changed += () => _ = MainThread.run(() =>
        {
            if (app.phase == was) return;
            if (app.phase == Phase.ready) FolderWatch.shared.run();
            else if (was == Phase.ready && app.phase == Phase.signedOut) FolderWatch.shared.signedOut();
            was = app.phase;
        });
    }
}
