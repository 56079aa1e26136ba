using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Velopack;
using static Norvirex.W;

namespace Norvirex;

/// <summary>Render a screen to a PNG with the real renderer, with no window showing.
/// Headless Avalonia walks the real visual tree, paints it with SkiaSharp and reads back
/// the bitmap. Run with --snapshot, or with --flow for the issuing check.</summary>
public static class Snapshot
{
    /// <summary>The windows opened for a snapshot, kept alive for the run.</summary>
    public static readonly List<Window> Windows = new();

    /// <summary>Spin the UI while the work runs, and give up at a deadline.</summary>
    static void spin(double seconds, Func<bool> done = null)
    {
        // The deadline is checked before done, so a zero or negative number of seconds runs no
        // jobs at all.
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline && (done == null || !done()))
        {
            // Jobs queued by the work run here, on the calling thread, since nothing else drains
            // the UI queue in a headless run.
            Dispatcher.UIThread.RunJobs();
            // Without a forced tick the headless renderer never paints, and a frame read later
            // would be stale.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            System.Threading.Thread.Sleep(30);
        }
    }

    /// <summary>
    /// Splits "head:arg" at the first colon only, so "client:a:b" gives the argument "a:b". A null
    /// result means nothing to open, and "x:first" always gives null so the caller can look the
    /// first one up.
    /// </summary>
    internal static MScreen parse(string s) {
        // With no colon the argument is null, not empty; the branches that need an id return null
        // for it.
        var idx = s.IndexOf(':'); var head = idx < 0 ? s : s[..idx]; var arg = idx < 0 ? null : s[(idx + 1)..];
        if (arg == "first") return null;
        return head switch {
            "doc" => arg == null ? null : MScreen.doc(arg),
            "new" or "editor" => MScreen.editor(arg),
            "wtype" => MScreen.wtype(arg),
            "client" => arg == null ? null : MScreen.client(arg),
            "search" => MScreen.search(arg ?? ""),
            "reports" => MScreen.reports(arg),
            "export" => MScreen.reports("export"),
            "market" => MScreen.market("all"),
            "import" => MScreen.importer,
            "payrollMonth" => MScreen.payrollMonth(arg ?? ""),
            "rentalbuilding" => arg == null ? null : MScreen.rentalBuilding(arg),
            "rentalform" => MScreen.rentalForm(arg ?? ""),
            "cases" => MScreen.cases,
            "caseform" => MScreen.caseForm(""),
            "casetrust" => MScreen.caseTrust,
            // the account-level connections share one page
            "api" or "cpa" or "zap" or "woo" or "wix" or "gdrive" or "shopify" or "ai" => MScreen.addon(head),
            "nameform" => MScreen.nameform(""),
            _ => new MScreen(head, null)
        };
    }

    /// <summary>Drive a real issue through the same model the screens use. Each step is read
    /// back from the server and checked, and a missing decimal comma on price is what this
    /// exists to find.</summary>
    public static int Flow()
    {
        // A nonzero return is the process exit code, so each failure stops the check at its first
        // broken step.
        int fail(string why) { Console.WriteLine("FAIL: " + why); return 1; }
        CheckPace.wait();
        Startup.configure(true, "he", null);
        // real drawing: a renderer that silently paints nothing would hide bad visuals
        AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();
        // The context is installed before the model is first touched, so its awaits resume on the
        // dispatcher that spin drains.
        AvaloniaSynchronizationContext.InstallIfNeeded(); Startup.useDispatcher();
        c = new Palette(false);
        var app = AppModel.instance;
        // Sign-in is started only once the app has left the starting phase; before that, signedOut
        // cannot be told apart.
        spin(15, () => app.phase != Phase.starting);
        if (app.phase == Phase.signedOut)
            Job.launch(async () => {
                try { await app.demoLogin("veteran"); }
                catch (Exception ex) { Console.Error.WriteLine("demo: " + ex.Message); }
            });
        spin(25, () => app.phase == Phase.ready);
        if (app.phase != Phase.ready) return fail($"sign-in: {app.phase}");
        Console.WriteLine("signed in: " + app.business?.name);

        var clients = new List<Client>();
        // A failed call leaves the list empty, so the wait below runs its full ten seconds and the
        // check fails as "no client".
        Job.launch(async () => { try { clients = (await app.api.clients()).ToList(); } catch { } });
        spin(10, () => clients.Count > 0);
        // Only an active ILS client is taken, so the subtotal below is in shekels with no
        // conversion.
        var client = clients.FirstOrDefault(x => x.isActive && x.currency == "ILS");
        if (client == null) return fail("no client");
        var tax = app.catalog?.type("tax_invoice");
        if (tax == null) return fail("no tax_invoice type");

        // The wizard's create step makes the draft, so the model's own path is what gets exercised.
        var wiz = new WizTypeModel(app, client.id);
        string id = null;
        wiz.create(tax, p => id = p);
        // The wait ends on either an id or an error, so a refused create fails at once instead of
        // at the timeout.
        spin(15, () => id != null || wiz.error != null);
        if (id == null) return fail("create draft: " + (wiz.error ?? "timeout"));
        Console.WriteLine($"draft {id} for {client.name}");

        var m = new EditorModel(app, id);
        m.start();
        spin(15, () => m.detail != null);
        if (m.detail == null) return fail("editor load: " + (m.loadError ?? "timeout"));

        // one line, priced "12,50": two of them must come to a subtotal of 25
        m.addLine();
        // Hebrew text in the description also puts right-to-left text through the save path.
        m.editLineBuf(m.lineBuf with { desc = "בדיקה מ-Windows",
            qty = G.amountText("2"), price = G.amountText("12,50"), incVat = false });
        m.commitLine();
        if (m.lineError is { } le) return fail("line: " + le);
        // the line goes to the server only on flush
        bool flushed = false;
        // flushed is set even when the flush throws, so a failure shows up as a wrong subtotal
        // below, not as a hang.
        Job.launch(async () => { try { await m.flush(); } catch { } flushed = true; });
        spin(15, () => flushed);
        // The flush can return before the reloaded detail is set, so this waits the full three
        // seconds on purpose.
        spin(3);                       // let the reloaded detail land
        var d = m.detail?.doc;
        if (d == null) return fail("no detail");
        Console.WriteLine($"subtotal {d.subtotal} vat {d.vatTotal} total {d.total} (expected subtotal 25)");
        if (d.subtotal != 25) return fail("decimal comma: subtotal " + d.subtotal);

        // issue exactly as the button does: flush, then issue
        m.sendEmail = false;
        m.updateIssueDate(G.today());
        bool f2 = false;
        // The issue date is only set locally until this flush sends it; issueBlocker reads the
        // flushed state.
        Job.launch(async () => { try { await m.flush(); } catch { } f2 = true; });
        spin(10, () => f2);
        var blocker = m.issueBlocker();
        if (blocker != null) return fail("blocker: " + blocker);
        // Counted before issuing, so the count after can show whether issuing ran twice.
        int before = countIssued(app, client.id);

        // pressed twice at once, the way a user double-clicks: the second press must be refused
        EditorModel.IssueOutcome outcome = null, second = null, third = null;
        // Both presses are launched before any spin, so neither has run before the other starts,
        // as in a double click.
        Job.launch(async () => { outcome = await m.issue(); });
        Job.launch(async () => { second = await m.issue(); });
        spin(40, () => outcome != null && second != null);
        Console.WriteLine($"issue: {outcome}");
        Console.WriteLine($"second press at once: {second}");
        if (outcome is not EditorModel.IssueOutcome.issued and not EditorModel.IssueOutcome.pending)
            return fail("issue: " + outcome);
        // Only "failed" counts as refused; a second "issued" or "pending" here would mean two
        // issues went through.
        if (second is not EditorModel.IssueOutcome.failed)
            return fail("the second press was not refused: " + second);

        // and pressed again after it took, as a user would when it seemed to do nothing
        Job.launch(async () => { third = await m.issue(); });
        spin(30, () => third != null);
        Console.WriteLine($"pressed again after: {third}");
        if (third is not EditorModel.IssueOutcome.issued and not EditorModel.IssueOutcome.pending)
            return fail("again: " + third);

        DocDetail after = null;
        Job.launch(async () => { try { after = await app.api.document(id); } catch { } });
        spin(10, () => after != null);
        Console.WriteLine("status now: " + (after?.doc.status ?? "?") + " number " + after?.doc.shownNumber);
        // "issuing" is accepted because the server may still be numbering the document when it is
        // read back.
        if (after?.doc.status is not ("issued" or "issuing")) return fail("not issued");
        int issued = countIssued(app, client.id);
        Console.WriteLine($"the client's issued documents: {before} before, {issued} after (expected one more)");
        // Exactly one more non-draft document: two would mean a repeated issue got through, none
        // that it never did.
        if (issued != before + 1) return fail("issued twice, or not at all");

        // a credit note made from the issued tax invoice above, and issued the same way
        string creditId = null; string crErr = null;
        Job.launch(async () => {
            // The credit draft is built from a fresh read of the issued invoice, so its number and
            // status are the server's.
            try { creditId = (await app.api.createDocument(G.creditDraft(await app.api.document(id), app.business))); }
            catch (ApiException e) { crErr = e.message; } catch (Exception e) { crErr = e.Message; }
        });
        spin(15, () => creditId != null || crErr != null);
        if (creditId == null) return fail("credit draft: " + (crErr ?? "timeout"));
        var cm = new EditorModel(app, creditId);
        cm.start();
        // The reason picker and issue check need the client list and items loaded too, not just
        // the detail.
        spin(15, () => cm.detail != null && cm.clients.Count > 0 && cm.items != null);
        // Gives the loaded lists a moment to settle into the model before the reason is picked.
        spin(2);
        cm.pickCreditReason("טעות בחשבונית");
        cm.updateIssueDate(G.today());
        cm.sendEmail = false;
        bool f3 = false; Job.launch(async () => { try { await cm.flush(); } catch { } f3 = true; });
        spin(10, () => f3);
        var blocked = cm.issueBlocker();
        if (blocked != null) return fail($"credit blocker: {blocked} (send {cm.sendEmail}, to '{cm.emailTo}')");
        EditorModel.IssueOutcome cOut = null;
        Job.launch(async () => { cOut = await cm.issue(); });
        spin(40, () => cOut != null);
        Console.WriteLine($"credit: {cOut} total {cm.detail?.doc.total}");
        // A failure or a timeout fails here; a pending credit note still passes.
        if (cOut == null) return fail("credit issue: timeout");
        if (cOut is EditorModel.IssueOutcome.failed f) return fail("credit issue: " + f.message);

        Console.WriteLine("OK");
        return 0;
    }

    /// <summary>The number of the client's documents that are not drafts, or -1 when the call fails.</summary>
    static int countIssued(AppModel app, string clientId)
    {
        int? n = null;
        // A failed call sets -1, which never equals before + 1, so a broken count fails the check.
        Job.launch(async () => { try { n = (await app.api.documents(clientId)).Count(d => d.status != "draft"); } catch { n = -1; } });
        spin(10, () => n.HasValue);
        return n ?? -1;
    }

    public static int Icon(string[] args)
    {
        int at = Array.IndexOf(args, "--icon");
        // With "--icon" missing, at is -1 and this needs only one argument, so args[0] becomes the
        // output path.
        if (args.Length < at + 2) return 2;
        Startup.configure(true, "he", null);
        AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();
        // The .ico holds every listed size; "dev" anywhere in the arguments switches to the dev
        // artwork.
        File.WriteAllBytes(args[at + 1], TrayArt.ico(new[] { 16, 20, 24, 32, 40, 48, 64, 256 }, args.Contains("dev")));
        // Writes one tray PNG per state number, named after the .ico path without its extension.
        foreach (var n in new[] { 0, 3, 12 })
            File.WriteAllBytes(Path.ChangeExtension(args[at + 1], null) + $"-tray{n}.png", TrayArt.png(TrayArt.icon(n, 64, args.Contains("dev"))));
        File.WriteAllBytes(Path.ChangeExtension(args[at + 1], null) + "-overlay.png", TrayArt.png(TrayArt.overlay(3, 64)));
        Console.WriteLine("wrote " + args[at + 1]);
        return 0;
    }

    public static int Run(string[] args)
    {
        int at = Array.IndexOf(args, "--snapshot");
        // Needs three arguments after "--snapshot": screen, theme and output file.
        if (args.Length < at + 4)
        {
            Console.Error.WriteLine("usage: Norvirex --snapshot <screen> <light|dark> <out.png>");
            return 2;
        }
        CheckPace.wait();
        string screen = args[at + 1];
        // Any theme word other than "dark" gives light.
        Program.Theme = args[at + 2] == "dark" ? ThemeVariant.Dark : ThemeVariant.Light;
        string file = args[at + 3];
        // An option that is absent or does not parse falls back to its default: 860 high, scale 1,
        // four seconds wait.
        double height = double.TryParse(Program.Arg(args, "-height"), out var hp) ? hp : 860;
        double scale = double.TryParse(Program.Arg(args, "-scale"), out var sp) ? sp : 1;
        double wait = double.TryParse(Program.Arg(args, "-wait"), out var wp) ? wp : 4;

        Startup.configure(true, Program.Arg(args, "-lang") ?? "he", Program.Arg(args, "-server"));
        AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();
        AvaloniaSynchronizationContext.InstallIfNeeded(); Startup.useDispatcher();
        // The palette is set before any window is built, since controls take their colours from it
        // as they are made.
        c = new Palette(Program.Theme == ThemeVariant.Dark);

        var app = AppModel.instance;
        var router = MRouter.shared;
        spin(15, () => app.phase != Phase.starting);

        // the sign-in screen needs a signed-out app; every other screen needs the demo account
        if (screen == "signin")
        {
            if (app.phase == Phase.ready)
            {
                // The sign-in screen must show a signed-out app, so a remembered session is ended
                // first.
                app.logout();
                spin(5, () => app.phase == Phase.signedOut);
            }
        }
        else
        {
            if (app.phase == Phase.signedOut)
                Job.launch(async () => { try { await app.demoLogin("veteran"); } catch (Exception ex) { Console.Error.WriteLine("demo: " + ex.Message); } });
            spin(25, () => app.phase == Phase.ready);
            if (app.phase != Phase.ready) { Console.Error.WriteLine($"not signed in: {app.phase}"); return 1; }
            // the passkey offer would cover the screen asked for
            if (app.passkeyOffer) app.passkeyOfferLater();
            var target = parse(screen);
            // a screen named with ":first" opens the first one of its kind the account has
            if (target == null && screen.EndsWith(":first"))
            {
                MScreen found = null;
                bool done = false;
                Job.launch(async () =>
                {
                    try
                    {
                        if (screen.StartsWith("doc"))
                        {
                            // "doc:first" opens the first document that is not a draft.
                            var d = (await app.api.documents()).FirstOrDefault(x => x.status != "draft");
                            if (d != null) found = MScreen.doc(d.id);
                        }
                        else if (screen.StartsWith("draft"))
                        {
                            var d = (await app.api.documents()).FirstOrDefault(x => x.status == "draft");
                            if (d != null) found = MScreen.editor(d.id);
                        }
                        else if (screen.StartsWith("receipt"))
                        {
                            // a new receipt for the first active client
                            var c = (await app.api.clients()).FirstOrDefault(x => x.isActive);
                            // Creates a real draft receipt on the server each run, so runs add
                            // receipts to the account.
                            if (c != null)
                                found = MScreen.editor(await app.api.createDocument(JsonText.obj(
                                    ("type", "receipt"), ("clientId", c.id), ("currency", "ILS"), ("lang", "he"))));
                        }
                        else if (screen.StartsWith("wtype"))
                        {
                            // any client will do, and the model checks the catalog itself
                            var c = (await app.api.clients()).FirstOrDefault();
                            if (c != null) found = MScreen.wtype(c.id);
                        }
                        else if (screen.StartsWith("case"))
                        {
                            // a case-<fee>:first run asks for that kind's active case; plain case takes any
                            string want = screen.StartsWith("case-") ? screen[5..].Split(':')[0] : "";
                            var c = (await app.api.cases()).cases.FirstOrDefault(x => x.active
                                && (want.Length == 0 || x.feeKind == want));
                            if (c != null) found = MScreen.lcase(c.id);
                        }
                        else if (screen.StartsWith("client"))
                        {
                            var c = (await app.api.clients()).FirstOrDefault();
                            if (c != null) found = MScreen.client(c.id);
                        }
                    }
                    catch (Exception ex) { Console.Error.WriteLine("first: " + ex.Message); }
                    // Set outside the try so a failed lookup ends the wait at once and the default
                    // screen is captured.
                    done = true;
                });
                spin(10, () => done);
                target = found;
            }
            // Alerts are a panel over the current screen, not a route, so they open by flag.
            if (screen == "alerts") router.alertsOpen = true;
            else if (target != null && target != MScreen.lobby) router.go(target);
        }

        var window = screen == "panel"
            ? new Window { Width = 320, Height = 420, Background = c.surface1, FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                Content = new MMenuPanel(() => { }) { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top } }
            : new MainWindow { Width = 1280, Height = height };
        Windows.Add(window);
        // The render scaling changes the PNG's pixel size: at 2 a 1280-wide window gives a
        // 2560-wide image.
        if (scale != 1) window.SetRenderScaling(scale);   // 2 is retina, 0.75 a small window
        window.Show();
        // The first frames and data loads need this wait before anything is driven or captured.
        spin(wait);

        // drive some state, to capture what that state looks like
        string act = Program.Arg(args, "-act");
        if (act != null)
        {
            if (act.StartsWith("fly:")) router.showFly = act[4..];
            else if (act == "topsearch") router.focusSearch += 1;
            else if (act == "rowbar")
            {
                // rest on the first row, then open its action bar
                RowActsHover.restOnFirst(); spin(1);
                if (RowActsBar.shared.acts.Count > 0) RowActsBar.shared.onBar(0);
            }
            else if (SnapshotActs.table.TryGetValue(act, out var run)) run();
            else Console.Error.WriteLine("no act " + act);
            spin(2);
        }
        // then drive real key input and report where the focus went after each key
        string keys = Program.Arg(args, "-keys");
        if (keys != null)
        {
            foreach (var k in keys.Split(','))
            {
                // "t:" sends text input, not key presses, so it types into the focused field.
                if (k.StartsWith("t:")) window.KeyTextInput(k[2..]);
                else
                {
                    var (key, phys) = k switch
                    {
                        "down" => (Key.Down, PhysicalKey.ArrowDown), "up" => (Key.Up, PhysicalKey.ArrowUp),
                        "return" => (Key.Enter, PhysicalKey.Enter), "esc" => (Key.Escape, PhysicalKey.Escape),
                        "tab" => (Key.Tab, PhysicalKey.Tab), "space" => (Key.Space, PhysicalKey.Space),
                        _ => (Key.None, PhysicalKey.None)
                    };
                    if (key == Key.None) { Console.Error.WriteLine("keys: no key " + k); continue; }
                    // Press and release are both sent, since some controls act on release.
                    window.KeyPress(key, RawInputModifiers.None, phys, null);
                    window.KeyRelease(key, RawInputModifiers.None, phys, null);
                }
                spin(0.6);
                var f = window.FocusManager?.GetFocusedElement();
                Console.WriteLine($"key {k}: focus {(f is TextBox t ? "field \"" + t.Text + "\"" : (f?.GetType().Name ?? "nothing"))}");
            }
            string after = Program.Arg(args, "-after");
            // An after-act runs only when -keys was given; an unknown name is skipped silently.
            if (after != null && SnapshotActs.table.TryGetValue(after, out var afterAct)) { afterAct(); spin(0.5); }
        }
        // let the moves above land before the frame is read
        spin(1);
        var fb = window.CaptureRenderedFrame();
        if (fb == null) { Console.Error.WriteLine("no frame"); return 1; }
        fb.Save(file, new PngBitmapEncoderOptions());
        Console.WriteLine("wrote " + file);
        return 0;
    }
}
