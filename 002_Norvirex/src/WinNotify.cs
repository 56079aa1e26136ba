/*
 * Turns queued folder files and plain messages into Windows toast notifications, and withdraws
 * folder toasts again. setup registers the app's AppUserModelID under the current user, so an
 * unpackaged process can raise toasts. folderFile and say build toast XML whose clicks come back
 * as protocol links, and show hands that XML to Toast with a hash of the key as tag and "folder"
 * as group. Toast drives the WinRT notification classes through raw COM interop: HSTRINGs,
 * activation factories and hand-declared interfaces, with every returned pointer released in
 * nested finally blocks. remove uses the same tag and group to withdraw one folder toast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Norvirex;

public static class WinNotify
{
    /// <summary>
    /// Dev and release builds use different IDs, so each has its own registration and toast
    /// history.
    /// </summary>
    static string aumid => Program.DevServer ? "co.norvirex.windows.dev" : "co.norvirex.windows";

    // An unpackaged app needs its AppUserModelID registered, with a display name
    // and an icon.
    public static void setup()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // The icon file is rewritten on every call, and the registry value points at it.
            var icon = Path.Combine(AppPaths.dir, "notify-icon.png");
            File.WriteAllBytes(icon, TrayArt.png(TrayArt.icon(0)));
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{aumid}");
            key.SetValue("DisplayName", Program.DevServer ? "Norvirex dev" : "Norvirex");
            key.SetValue("IconUri", icon);
            key.SetValue("IconBackgroundColor", "FF0E2240");
        }
        catch { }
    }

    // A new file in the watched folder. Add and Ignore are buttons on the
    // notification, arriving as ixtelor:folder?do= links.
    public static void folderFile(FolderWatch.Waiting w, string folder)
    {
        // The hashed tag, not the raw key, goes into the links and onto the toast, and
        // FolderWatch.find accepts it back. Inside XML attributes the & separator must be written
        // as &amp;.
        var key = tag(w.key);
        // Text is translated before {0} is filled in, so translations keep the placeholder. Every
        // inserted value passes through esc.
        show($"""
        <toast launch="ixtelor:folder?do=open&amp;key={key}" activationType="protocol">
          <visual><binding template="ToastGeneric">
            <text>{esc(I18n.t("קובץ חדש ב{0}").Replace("{0}", folder))}</text>
            <text>{esc(w.name)}</text>
          </binding></visual>
          <actions>
            <action content="{esc(I18n.t("הוספה"))}" arguments="ixtelor:folder?do=add&amp;key={key}" activationType="protocol"/>
            <action content="{esc(I18n.t("התעלמות"))}" arguments="ixtelor:folder?do=ignore&amp;key={key}" activationType="protocol"/>
          </actions>
        </toast>
        """, key);
    }

    /// <summary>
    /// A general message with no tag or group, so remove cannot withdraw it. Clicking it opens the
    /// app's link.
    /// </summary>
    public static void say(string text) =>
        show($"""
        <toast launch="ixtelor:open" activationType="protocol">
          <visual><binding template="ToastGeneric"><text>Norvirex</text><text>{esc(I18n.t(text))}</text></binding></visual>
        </toast>
        """, null);

    /// <summary>
    /// Each key is hashed the same way folderFile tagged it, so the same toast is matched.
    /// </summary>
    public static void remove(IEnumerable<string> keys)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var key in keys) Toast.remove(tag(key), "folder", aumid);
    }

    /// <summary>
    /// Takes the first 10 bytes of the SHA-256 of the key's UTF-8 bytes, as 20 lowercase hex
    /// characters. The result has a fixed length however long the file path is, and it needs no
    /// escaping in the link or the XML.
    /// </summary>
    public static string tag(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 10).ToLowerInvariant();

    /// <summary>
    /// Escapes the XML-special characters; a null result becomes an empty string.
    /// </summary>
    static string esc(string s) => SecurityElement.Escape(s) ?? "";

    static void show(string xml, string? tag)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Failures are logged and swallowed, so a toast can never break its caller. A group is set
        // only when there is a tag.
        try { Toast.show(xml, tag, tag is null ? null : "folder", aumid); }
        catch (Exception e) { Links.log("notify failed: " + e.Message); }
    }
}

// A toast with a tag and group, shown and removed through the WinRT activation
// factories and the interfaces declared here.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
static class Toast
{
    static readonly Guid IID_IXmlDocument = new("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");
    static readonly Guid IID_IToastNotification = new("997E2675-059E-4E60-8B06-1760917C8B80");

    /// <summary>
    /// Order: activate an XmlDocument and load the XML, query its IXmlDocument pointer, create the
    /// toast from it, set tag and group through IToastNotification2, query IToastNotification, get
    /// a notifier for appId, then show. Each out pointer holds a reference that is released in its
    /// own finally, innermost first.
    /// </summary>
    public static void show(string xml, string? tag, string? group, string appId)
    {
        using var xmlH = new HString(xml);
        using var docH = new HString("Windows.Data.Xml.Dom.XmlDocument");
        Check(RoActivateInstance(docH.h, out var doc));
        try
        {
            ((IXmlDocumentIO)Marshal.GetObjectForIUnknown(doc)).LoadXml(xmlH.h);
            var iid = IID_IXmlDocument;
            // The activated pointer is the generic instance; the factory needs the specific
            // document interface pointer.
            Check(Marshal.QueryInterface(doc, in iid, out var docPtr));
            try
            {
                factoryOf<IToastNotificationFactory>("Windows.UI.Notifications.ToastNotification")
                    .CreateToastNotification(docPtr, out var toast);
                try
                {
                    if (tag is not null)
                    {
                        var t = (IToastNotification2)Marshal.GetObjectForIUnknown(toast);
                        using var tagH = new HString(tag);
                        t.put_Tag(tagH.h);
                        if (group is not null) { using var g = new HString(group); t.put_Group(g.h); }
                    }
                    var toastIid = IID_IToastNotification;
                    Check(Marshal.QueryInterface(toast, in toastIid, out var toastPtr));
                    try
                    {
                        var mgr = factoryOf<IToastNotificationManagerStatics>("Windows.UI.Notifications.ToastNotificationManager");
                        using var idH = new HString(appId);
                        // Passing the ID attributes the toast to the AUMID that WinNotify.setup
                        // registered.
                        mgr.CreateToastNotifierWithId(idH.h, out var notifier);
                        try { ((IToastNotifier)Marshal.GetObjectForIUnknown(notifier)).Show(toastPtr); }
                        finally { Marshal.Release(notifier); }
                    }
                    finally { Marshal.Release(toastPtr); }
                }
                finally { Marshal.Release(toast); }
            }
            finally { Marshal.Release(docPtr); }
        }
        finally { Marshal.Release(doc); }
    }

    /// <summary>
    /// Gets the notification history and removes the toast that matches tag, group and app ID. Any
    /// failure is ignored, so removal is best effort.
    /// </summary>
    public static void remove(string tag, string group, string appId)
    {
        try
        {
            factoryOf<IToastNotificationManagerStatics2>("Windows.UI.Notifications.ToastNotificationManager").get_History(out var ptr);
            try
            {
                using var t = new HString(tag);
                using var g = new HString(group);
                using var a = new HString(appId);
                ((IToastNotificationHistory)Marshal.GetObjectForIUnknown(ptr)).RemoveGroupedTagWithId(t.h, g.h, a.h);
            }
            finally { Marshal.Release(ptr); }
        }
        catch { }
    }

    /// <summary>
    /// Requests the factory as T's own interface, using the GUID from its Guid attribute. The
    /// managed wrapper holds its own reference, so the raw pointer is released at once.
    /// </summary>
    static T factoryOf<T>(string cls)
    {
        using var name = new HString(cls);
        var iid = typeof(T).GUID;
        Check(RoGetActivationFactory(name.h, ref iid, out var ptr));
        try { return (T)Marshal.GetObjectForIUnknown(ptr); }
        finally { Marshal.Release(ptr); }
    }

    /// <summary>
    /// Negative HRESULTs are failures and become exceptions; zero and positive success codes pass
    /// through.
    /// </summary>
    static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }

    /// <summary>
    /// Owns one HSTRING for the length of a using block. The length passed is in UTF-16 code units,
    /// which is what string.Length counts.
    /// </summary>
    sealed class HString : IDisposable
    {
        public readonly IntPtr h;
        public HString(string s) => Check(WindowsCreateString(s, s.Length, out h));
        public void Dispose() => WindowsDeleteString(h);
    }

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string s, int length, out IntPtr h);
    [DllImport("combase.dll")] static extern int WindowsDeleteString(IntPtr h);
    [DllImport("combase.dll")] static extern int RoActivateInstance(IntPtr cls, out IntPtr instance);
    [DllImport("combase.dll")] static extern int RoGetActivationFactory(IntPtr cls, ref Guid iid, out IntPtr factory);

    /// <summary>
    /// Every interface lists IInspectable's three methods before its own, matching the WinRT layout
    /// after IUnknown. Methods are declared in slot order, including unused ones, and as void, so
    /// the marshaller turns failing HRESULTs into exceptions.
    /// </summary>
    [ComImport, Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IXmlDocumentIO { void GetIids(out int c, out IntPtr p); void GetRuntimeClassName(out IntPtr s); void GetTrustLevel(out int t); void LoadXml(IntPtr xml); }

    [ComImport, Guid("04124B20-82C6-4229-B109-FD9ED4662B53"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationFactory
    { void GetIids(out int c, out IntPtr p); void GetRuntimeClassName(out IntPtr s); void GetTrustLevel(out int t); void CreateToastNotification(IntPtr content, out IntPtr toast); }

    [ComImport, Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationManagerStatics
    {
        void GetIids(out int c, out IntPtr p); void GetRuntimeClassName(out IntPtr s); void GetTrustLevel(out int t);
        /// <summary>
        /// Unused, but declared so that CreateToastNotifierWithId falls in the next slot.
        /// </summary>
        void CreateToastNotifier(out IntPtr notifier);
        void CreateToastNotifierWithId(IntPtr appId, out IntPtr notifier);
    }

    [ComImport, Guid("75927B93-03F3-41EC-91D3-6E5BAC1B38E7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotifier { void GetIids(out int c, out IntPtr p); void GetRuntimeClassName(out IntPtr s); void GetTrustLevel(out int t); void Show(IntPtr toast); }

    [ComImport, Guid("9DFB9FD1-143A-490E-90BF-B9FBA7132DE7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotification2
    {
        void GetIids(out int c, out IntPtr p); void GetRuntimeClassName(out IntPtr s); void GetTrustLevel(out int t);
        void put_Tag(IntPtr tag); void get_Tag(out IntPtr tag); void put_Group(IntPtr group); void get_Group(out IntPtr group);
    }

    [ComImport, Guid("7AB93C52-0E48-4750-BA9D-1A4113981847"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationManagerStatics2 { void GetIids(out int c, out IntPtr p); void GetRuntimeClassName(out IntPtr s); void GetTrustLevel(out int t); void get_History(out IntPtr history); }

    [ComImport, Guid("5CADDC63-01D3-4C97-986F-0533483FEE14"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationHistory
    {
        void GetIids(out int c, out IntPtr p); void GetRuntimeClassName(out IntPtr s); void GetTrustLevel(out int t);
        /// <summary>
        /// All history methods are listed in slot order so that RemoveGroupedTagWithId reaches the
        /// right entry.
        /// </summary>
        void RemoveGroup(IntPtr group); void RemoveGroupWithId(IntPtr group, IntPtr appId);
        void RemoveGroupedTagWithId(IntPtr tag, IntPtr group, IntPtr appId);
        void RemoveGroupedTag(IntPtr tag, IntPtr group);
        void Remove(IntPtr tag);
        void Clear(); void ClearWithId(IntPtr appId);
    }
}
