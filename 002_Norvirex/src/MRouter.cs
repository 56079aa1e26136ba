/*
 * Holds shared helpers for desktop windows. top finds the window that dialogs attach to: the
 * active window, else the main window, and null outside a classic desktop lifetime. save and
 * folder use that window's storage provider for the system save and folder pickers. WinAlert.ask
 * shows a modal yes/no window over it and completes a task with the answer when the window closes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Norvirex;

/// רכיבים משותפים למסכי חלון Windows.
public static class WinFiles
{
    public static TopLevel? top =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d
            ? d.Windows.FirstOrDefault(x => x.IsActive) ?? d.MainWindow
            : null;

    /// שמירה דרך דיאלוג מערכת.
    public static async System.Threading.Tasks.Task<bool> save(byte[] bytes, string name)
    {
        // Without a window or storage provider there is no picker to show, so the save reports
        // false without writing.
        var sp = top?.StorageProvider;
        if (sp is null) return false;
        // The extension drives the picker filter, e.g. "report.pdf" gives "pdf", a choice labeled
        // "PDF" and the pattern "*.pdf"; a name with no extension gives no filter list.
        var ext = System.IO.Path.GetExtension(name).TrimStart('.');
        var f = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = name,
            DefaultExtension = ext,
            FileTypeChoices = ext.Length > 0 ? new[] { new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } } } : null,
        });
        // A null file means the user cancelled the picker, which is reported as false like a
        // failure.
        if (f is null) return false;
        // A write error is shown as a toast and turned into false instead of being thrown to the
        // caller.
        try { await using var s = await f.OpenWriteAsync(); await s.WriteAsync(bytes); return true; }
        catch (Exception e) { AppModel.instance.toast(e.Message); return false; }
    }

    public static async System.Threading.Tasks.Task<string?> folder(string prompt)
    {
        var sp = top?.StorageProvider;
        if (sp is null) return null;
        var picked = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = I18n.t(prompt), AllowMultiple = false });
        // Only the first picked folder is used; TryGetLocalPath can give null for a location
        // without a local path.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }
}

/// חלון זהיר למחיקה וביטול
public static class WinAlert
{
    public static System.Threading.Tasks.Task<bool> ask(string text, string yes, string no, string? info = null)
    {
        var done = new System.Threading.Tasks.TaskCompletionSource<bool>();
        // With no owner window the dialog can't be shown modally, so the answer is an immediate
        // false.
        if (WinFiles.top is not Window owner) { done.SetResult(false); return done.Task; }
        var win = new Window
        {
            Width = 340, SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, Title = "Norvirex", WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = W.c.surface1, FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        // answer stays false unless the yes button sets it, so closing the window any other way
        // counts as no.
        bool answer = false;
        var bar = Ui.HS(8, new MBtn(no, kind: MBtnKind.grey, action: () => win.Close()),
            new MBtn(yes, kind: MBtnKind.danger, action: () => { answer = true; win.Close(); }));
        bar.HorizontalAlignment = HorizontalAlignment.Right;
        win.Content = Ui.VS(18, HorizontalAlignment.Left,
            Ui.VS(6, HorizontalAlignment.Left, Ui.T(text, 15.4, 600, W.c.ink1, 0, align: TextAlignment.Start),
                info == null ? null : Ui.T(info, 13.8, 400, W.c.ink2, 0, align: TextAlignment.Start)),
            Ui.Fill<StackPanel>(bar))
            .With(v => v.Margin = new(20));
        // The task is completed from Closed, not from the buttons, so every way of closing
        // resolves it exactly once.
        win.Closed += (_, _) => done.TrySetResult(answer);
        // ShowDialog is not awaited here; callers wait on the returned task instead.
        win.ShowDialog(owner);
        return done.Task;
    }
}
