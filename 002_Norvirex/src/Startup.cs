using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace Norvirex;

/// <summary>
/// What the core needs before AppModel is first touched: the settings, the session's secrets, the
/// platform object and the server to talk to; and the UI thread the models post to.
/// </summary>
public static class Startup
{
    /// <summary>The accounting server when neither -server nor the settings' "server" names one.</summary>
    const string defaultServer = "https://app.norvirex.example";

    /// <summary>The UI's own settings: the watched folder, the table columns.</summary>
    public static Prefs ui { get; private set; } = new(null);

    /// <summary>
    /// Headless (a snapshot, the flow, a test) keeps everything in memory; the desktop keeps it in
    /// files under AppPaths.dir. A null server falls back to the program's own -server.
    /// </summary>
    public static void configure(bool headless, string lang, string? server)
    {
        server ??= Program.Arg(Program.args, "-server");
        string? file(string name) => headless ? null : Path.Combine(AppPaths.dir, name);
        ui = new Prefs(file("ui.json"));
        SecretStore secrets = headless ? new MemorySecretStore() : new FileSecrets(file("session.json")!);
        LorvarexApp.configure(server ?? defaultServer, secrets, new Prefs(file("prefs.json")), new WinPlatform(),
            $"Norvirex/{G.appBuild} ({RuntimeInformation.OSDescription})", [lang]);
    }

    /// <summary>The models' MainThread is Avalonia's UI thread.</summary>
    public static void useDispatcher()
    {
        MainThread.post = a => Dispatcher.UIThread.InvokeAsync(a).GetTask();
        MainThread.isMain = Dispatcher.UIThread.CheckAccess;
    }

    /// <summary>The session's secrets in a file of their own.</summary>
    sealed class FileSecrets(string path) : SecretStore
    {
        readonly Prefs file = new(path);

        public string get(string key) => file.@string(key);

        // Setting null forgets the key.
        public void set(string key, string value) { if (value is null) file.remove(key); else file.set(key, value); }
    }
}
