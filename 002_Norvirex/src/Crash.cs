/*
 * Records crashes: watch() hooks the domain's unhandled exceptions and the scheduler's unobserved
 * task exceptions, and both go to write(), which appends a timestamped entry with a tag, the
 * assembly version and the process architecture to crash.log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Norvirex;

public static class Crash
{
    /// <summary>Writes unhandled and unobserved exceptions to the crash log.</summary>
    public static void watch()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => write("app", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // a task that failed only with NotRecalled is not logged
            if (!e.Exception.Flatten().InnerExceptions.All(x => x is NotRecalled)) write("task", e.Exception);
            // Marked observed even when skipped, so NotRecalled-only failures are handled
            // silently.
            e.SetObserved();
        };
    }

    public static void write(string where, Exception e)
    {
        // Any failure while logging is swallowed, so the handlers never throw from here.
        try
        {
            string path = Path.Combine(AppPaths.dir, "crash.log");
            // Past 200,000 bytes the log is deleted and starts over rather than growing.
            if (File.Exists(path) && new FileInfo(path).Length > 200_000) File.Delete(path);
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {where} {version} {RuntimeInformation.ProcessArchitecture}\r\n{e}\r\n\r\n");
        }
        catch { }
    }
}
