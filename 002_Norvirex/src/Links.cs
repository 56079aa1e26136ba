/*
 * Routes outside activation requests to the running instance. linkIn reduces the command line to
 * one line: an ixtelor link, a "files:" list, "activate" or null. handOver writes that line to a
 * per-user named pipe. listen reads from that pipe on a background thread and posts each non-empty
 * line to the UI thread. arrived then dispatches the line to file intake, folder notifications,
 * the waiting sign-in or the auth return. Pipes and registry work only on Windows.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;
using Microsoft.Win32;
namespace Norvirex;
public static class Links {
	[DllImport("user32.dll")]
	private static extern bool AllowSetForegroundWindow(int processId);
	/// <summary>
	/// The user name and the dev marker give each user and each build its own pipe, e.g.
	/// "Norvirex-dev-user1" for user1 against the dev server.
	/// </summary>
	private static string pipe => "Norvirex-" + (Program.DevServer ? "dev-" : "") + Environment.UserName;
	/// <summary>
	/// Returns null when there is no link and no "--files". Returns "activate" when "--files" is
	/// given but no listed path exists. Example: ["--files","a.pdf","gone.pdf"] with only a.pdf on
	/// disk gives "files:a.pdf".
	/// </summary>
	public static string? linkIn(string[] args) {
		// A ixtelor link wins over files when both are in the arguments.
		var link = args.FirstOrDefault(a => a.StartsWith("ixtelor:", StringComparison.OrdinalIgnoreCase));
		if (link != null) {
			return link;
		}
		var filesAt = Array.IndexOf(args, "--files");
		if (filesAt < 0) {
			return null;
		}
		// Only arguments after the first "--files" count as files, and paths that do not exist are
		// dropped.
		var files = args.Skip(filesAt + 1).Where(File.Exists).ToList();
		if (files.Count <= 0) {
			return "activate";
		}
		return "files:" + string.Join("|", files);
	}
	public static bool handOver(string? link) {
		// Checking for the pipe in the \\.\pipe\ namespace first lets the usual no-instance case
		// return false without waiting on Connect.
		if (!OperatingSystem.IsWindows() || !File.Exists("\\\\.\\pipe\\" + pipe)) {
			return false;
		}
		try {
			// -1 lets any process take the foreground, so the receiving instance can raise its
			// window.
			AllowSetForegroundWindow(-1);
			using var namedPipeClientStream = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
			// Waits at most 1000 ms; a timeout throws and ends in the catch, returning false.
			namedPipeClientStream.Connect(1000);
			using var streamWriter = new StreamWriter(namedPipeClientStream);
			streamWriter.AutoFlush = true;
			streamWriter.WriteLine(link ?? "activate");
			return true;
		}
		catch {
			return false;
		}
	}
	public static void listen(System.Action<string> got) {
		if (!OperatingSystem.IsWindows()) {
			return;
		}
		new Thread(delegate () {
			while (true) {
				try {
					// Allows one server instance, limited to the current user. Each pass serves a
					// single connection and reads one line, then the pipe is disposed and
					// recreated.
					using var namedPipeServerStream = new NamedPipeServerStream(pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
					namedPipeServerStream.WaitForConnection();
					using var streamReader = new StreamReader(namedPipeServerStream);
					var line = streamReader.ReadLine();
					if (line != null && line.Length > 0) {
						// Posting means got always runs on the UI thread, not on this reader
						// thread.
						Dispatcher.UIThread.Post(delegate {
							got(line);
						});
					}
				}
				catch {
					// The pause keeps a repeating failure from spinning the loop.
					Thread.Sleep(500);
				}
			}
		}) {
			// A background thread does not keep the process alive at exit.
			IsBackground = true,
			Name = "Norvirex links"
		}.Start();
	}
	public static void register() {
		if (!OperatingSystem.IsWindows()) {
			return;
		}
		var processPath = Environment.ProcessPath;
		if (processPath == null) {
			return;
		}
		try {
			// Registers ixtelor links for the current user only, quoting the exe path and the
			// link so spaces survive.
			using var registryKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\ixtelor");
			registryKey.SetValue("", "URL:Norvirex");
			// The empty "URL Protocol" value is what marks the key as a URL scheme for Windows.
			registryKey.SetValue("URL Protocol", "");
			using var command = registryKey.CreateSubKey("shell\\open\\command");
			// Windows puts the launched link in place of %1, so it reaches args, where linkIn
			// finds it.
			command.SetValue("", "\"" + processPath + "\" \"%1\"");
		}
		catch {
		}
	}
	/// <summary>
	/// Order of checks: file lists, then folder/open notifications, then WinPlatform.deliver, then
	/// the auth fallback.
	/// </summary>
	public static void arrived(string line) {
		log("arrived " + line);
		if (line.StartsWith("files:", StringComparison.Ordinal)) {
			WinBackground.openMain(null);
			// Substring(6) strips "files:"; empty entries from a stray '|' are dropped.
			WinIntake.drop(line.Substring(6).Split('|', StringSplitOptions.RemoveEmptyEntries));
			return;
		}
		// A line that is not an absolute URI, such as "activate", stops here.
		if (!Uri.TryCreate(line, UriKind.Absolute, out var u)) {
			return;
		}
		if (u.Scheme.Equals("ixtelor", StringComparison.OrdinalIgnoreCase) && (where(u) == "folder" || where(u) == "open")) {
			notification(u);
			return;
		}
		if (WinPlatform.deliver(u)) {
			log("given to the waiting sign-in");
		}
		else if (u.Scheme.Equals("ixtelor", StringComparison.OrdinalIgnoreCase) && u.Host == "auth") {
			var code = query(u, "code");
			if (code != null) {
				AppModel.instance.googleReturn(code, query(u, "error"));
			}
		}
	}
	public static bool quiet(string line) {
		if (!line.StartsWith("ixtelor:folder?do=add", StringComparison.OrdinalIgnoreCase)) {
			return line.StartsWith("ixtelor:folder?do=ignore", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}
	private static string where(Uri u) {
		if (u.Host.Length <= 0) {
			return u.AbsolutePath.Trim('/');
		}
		return u.Host;
	}
	private static void notification(Uri u) {
		var app = AppModel.instance;
		// Before the app is ready, a folder link waits. The handler stays subscribed while the
		// phase is starting, removes itself at the first other phase, and replays the link only if
		// that phase is ready.
		if (where(u) == "folder" && app.phase != Phase.ready) {
			System.Action? handler = null;
			handler = delegate {
				if (app.phase != Phase.starting) {
					app.changed -= handler;
					if (app.phase == Phase.ready) {
						notification(u);
					}
				}
			};
			app.changed += handler;
			return;
		}
		var shared = FolderWatch.shared;
		var name = query(u, "key");
		// w stays null when the key is missing or unknown, so add and ignore then do nothing.
		var w = (name != null) ? shared.find(name) : null;
		// Non-folder routes always act as "open".
		string? action = (where(u) == "folder") ? query(u, "do") : "open";
		switch (action) {
			case "add":
				if (w != null) {
					shared.add(w);
				}
				return;
			case "ignore":
				if (w != null) {
					shared.ignore(w);
				}
				return;
			case "open":
				// A folder link whose "do" is missing or unknown, and a plain "open" link, fall
				// through to openMain(null).
				if (where(u) == "folder") {
					WinBackground.openMain(delegate {
						MRouter.shared.go(MScreen.folder);
					});
					return;
				}
				break;
		}
		WinBackground.openMain(null);
	}
	/// <summary>
	/// Names and values are unescaped. A bare name returns "", an absent one returns null, and the
	/// first match wins. Example: "?code=a%20b&amp;x" gives "a b" for code and "" for x.
	/// </summary>
	private static string? query(Uri u, string name) {
		var pairs = u.Query.TrimStart('?').Split('&');
		foreach (var pair in pairs)
		{
			var eq = pair.IndexOf('=');
			if (Uri.UnescapeDataString((eq < 0) ? pair : pair.Substring(0, eq)) == name) {
				if (eq < 0) {
					return "";
				}
				return Uri.UnescapeDataString(pair.Substring(eq + 1));
			}
		}
		return null;
	}
	public static void log(string line) {
	}
}
