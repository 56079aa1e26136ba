using System;
using System.Threading.Tasks;

namespace Norvirex;

/// <summary>
/// The platform the core leans on, on the desktop: the system browser; a sign-in run in the browser
/// that comes back as a link on the app's scheme (Links hands it to deliver); and no passkeys.
/// </summary>
public sealed class WinPlatform : AppPlatform
{
    /// <summary>The sign-in waiting for its link, and the scheme it waits on.</summary>
    static TaskCompletionSource<Uri>? waiting;
    static string scheme = "";

    public bool open(Uri url) => Program.Open(url.AbsoluteUri);

    /// <summary>Opens the browser; completes with the link back, or null when the browser would not
    /// open or a newer sign-in took its place.</summary>
    public Task<Uri> webAuth(Uri url, string callbackScheme)
    {
        waiting?.TrySetResult(null!);
        var w = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting = w;
        scheme = callbackScheme;
        if (!open(url)) deliverTo(w, null!);
        return w.Task;
    }

    /// <summary>Gives a link to the sign-in waiting on its scheme; false when none waits for it.</summary>
    public static bool deliver(Uri u) =>
        waiting is { } w && u.Scheme.Equals(scheme, StringComparison.OrdinalIgnoreCase) && deliverTo(w, u);

    static bool deliverTo(TaskCompletionSource<Uri> w, Uri u)
    {
        if (waiting == w) waiting = null;
        return w.TrySetResult(u);
    }

    public Task<string> passkeyGet(string requestJson) => noPasskeys();

    public Task<string> passkeyCreate(string requestJson) => noPasskeys();

    static Task<string> noPasskeys() =>
        Task.FromException<string>(new PasskeyException(PasskeyError.failed, "מפתחות גישה לא זמינים במחשב הזה"));
}
