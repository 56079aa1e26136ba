/*
 * Embeds a WebView2 browser as a native Avalonia child control on Windows. CreateNativeControlCore
 * makes a child window and starts start() without awaiting it. start builds an InPrivate
 * controller with its data under AppPaths.dir, adds handlers, can set one session cookie, then
 * navigates to url. After each navigation, finished gets the page address and its data-ita
 * attribute. The closed flag lets teardown and the pending startup agree, and Fit keeps the
 * controller sized and the window shaped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Norvirex;

/// <summary>
/// Hosts the ITA portal inside the app itself, in a private WebView2 controller whose data folder sits under the
/// app's own folder.
/// </summary>
internal sealed class ItaWebHost : NativeControlHost
{
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, uint style,
      int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr hwnd, IntPtr rgn, bool redraw);
    [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom,
      int widthEllipse, int heightEllipse);
    [DllImport("gdi32.dll")] static extern int CombineRgn(IntPtr dest, IntPtr src1, IntPtr src2, int mode);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
    /// <summary>
    /// Child of the Avalonia parent, shown at creation, and child windows are left out when it
    /// paints.
    /// </summary>
    const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;
    /// <summary>
    /// Combine mode that makes the destination region the union of the two sources.
    /// </summary>
    const int RGN_OR = 2;
    readonly string url, server, cookie;
    /// <summary>
    /// Receives the current page address and the data-ita value, or null when it is missing or
    /// unreadable.
    /// </summary>
    readonly Action<string, string> finished;
    IntPtr hwnd;
    CoreWebView2Controller ctl;
    /// <summary>
    /// Set on teardown so a controller that finishes creating afterwards is closed instead of kept.
    /// </summary>
    bool closed;

    public ItaWebHost(string url, string server, string cookie, Action<string, string> finished)
    { this.url = url; this.server = server; this.cookie = cookie; this.finished = finished; }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        if (!OperatingSystem.IsWindows()) return base.CreateNativeControlCore(parent);
        closed = false;
        // The controller gets its own child window of a stock window class.
        hwnd = CreateWindowEx(0, "STATIC", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN, 0, 0, 1, 1, parent.Handle, 0, 0, 0);
        // The task is discarded; start catches its own exceptions and reports them by log and
        // toast.
        _ = start();
        return new PlatformHandle(hwnd, "HWND");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        closed = true;
        if (!OperatingSystem.IsWindows()) { base.DestroyNativeControlCore(control); return; }
        // Close can throw; any error is ignored so the window is still destroyed.
        try { ctl?.Close(); } catch { }
        ctl = null;
        DestroyWindow(control.Handle);
        hwnd = 0;
    }

    async Task start()
    {
        try
        {
            CoreWebView2Environment env =
              await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.dir, "WebView2"));
            CoreWebView2ControllerOptions options = env.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            CoreWebView2Controller host = await env.CreateCoreWebView2ControllerAsync(hwnd, options);
            if (closed) { host.Close(); return; }
            ctl = host;
            // The control may already have its size before the controller exists, so it is fitted
            // once here.
            Fit();
            CoreWebView2 web = host.CoreWebView2;
            // The portal stays in its own window: every page that opens another one gets moved into this one.
            web.NewWindowRequested += delegate (object _, CoreWebView2NewWindowRequestedEventArgs e)
            { e.Handled = true; web.Navigate(e.Uri); };
            web.NavigationCompleted += async delegate (object _, CoreWebView2NavigationCompletedEventArgs _)
            {
                string ita = null;
                try
                {
                    // The result is JSON: a missing attribute gives the text null, otherwise a
                    // quoted string that Deserialize unquotes.
                    string raw = await web.ExecuteScriptAsync("document.documentElement.getAttribute('data-ita')");
                    if (raw != "null") ita = JsonSerializer.Deserialize<string>(raw);
                }
                catch { }
                // Called even when the script fails, with ita left null.
                finished(web.Source, ita);
            };
            // Set before the first Navigate so the first request already carries the cookie.
            CoreWebView2Cookie take = sessionCookie(web.CookieManager);
            if (take != null) web.CookieManager.AddOrUpdateCookie(take);
            web.Navigate(url);
        }
        catch (Exception ex)
        {
            Links.log("ita web: " + ex.Message);
            AppModel.instance.toast("אתר רשות המיסים לא נפתח. אפשר לנסות שוב.", null, false, null);
        }
    }

    /// <summary>Builds the session cookie, given as name=value, for the server's host.</summary>
    CoreWebView2Cookie sessionCookie(CoreWebView2CookieManager m)
    {
        if (cookie == null || !Uri.TryCreate(server, UriKind.Absolute, out Uri target)) return null;
        int split = cookie.IndexOf('=');
        if (split <= 0) return null;
        string name = cookie.Substring(0, split).Trim(), value = cookie.Substring(split + 1).Trim();
        return name.Length == 0 || target.Host.Length == 0 ? null : m.CreateCookie(name, value, target.Host, "/");
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    { base.OnSizeChanged(e); Fit(); }

    void Fit()
    {
        if (ctl == null || hwnd == 0 || !OperatingSystem.IsWindows()) return;
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Bounds are in device-independent units; at scale 1.25 a 400 by 300 control becomes 500
        // by 375 pixels.
        int width = (int)Math.Ceiling(Bounds.Width * scale), height = (int)Math.Ceiling(Bounds.Height * scale);
        if (width <= 0 || height <= 0) return;
        ctl.Bounds = new Rectangle(0, 0, width, height);
        // Round off the bottom corners of the window.
        int round = (int)Math.Round(16 * scale);
        IntPtr keep = CreateRectRgn(0, 0, width, Math.Max(0, height - round));
        IntPtr mask = CreateRoundRectRgn(0, 0, width + 1, height + 1, 2 * round, 2 * round);
        CombineRgn(keep, keep, mask, RGN_OR);
        DeleteObject(mask);
        // After SetWindowRgn the system owns the region, so keep is not deleted here.
        SetWindowRgn(hwnd, keep, true);
    }
}
