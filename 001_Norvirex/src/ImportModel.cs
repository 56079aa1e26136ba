using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Norvirex.G;

namespace Norvirex;

/// <summary>The import screen's model: picking or connecting a source, following the batch through the
/// server's passes, and the undo.</summary>
///
/// <remarks>Applying has two passes, read and write. The server does the work and this follows its state,
/// so what the screen shows is what the server last reported. An error stops the loop but not the pass.
/// When a pass is already under way, <see cref="resume()"/> carries on with it rather than starting a
/// second one.</remarks>
public sealed class ImportModel : Observable
{
    private readonly AppModel app;

    // ----- observable, screen-shaped state -----
    private VList<ImportSource>? _sources;
    public VList<ImportSource>? sources { get => _sources; private set => set(ref _sources, value); }

    private string? _loadError;
    public string? loadError { get => _loadError; private set => set(ref _loadError, value); }

    private ImportState? _state;
    public ImportState? state { get => _state; private set => set(ref _state, value); }

    private VList<ImportBatch> _history = VList<ImportBatch>.Empty;
    public VList<ImportBatch> history { get => _history; private set => set(ref _history, value); }

    private VList<KeptBackup> _backups = VList<KeptBackup>.Empty;
    public VList<KeptBackup> backups { get => _backups; private set => set(ref _backups, value); }

    private string? _err;
    public string? err { get => _err; set => set(ref _err, value); }

    private bool _busy;
    public bool busy { get => _busy; private set => set(ref _busy, value); }

    private bool _stopped;
    public bool stopped { get => _stopped; private set => set(ref _stopped, value); }

    private AutoPlan? _auto;
    public AutoPlan? auto { get => _auto; private set => set(ref _auto, value); }

    /// <summary>How far the backup being uploaded has got, from 0 to 1; <c>null</c> while none is.</summary>
    private double? _sending;
    public double? sending { get => _sending; private set => set(ref _sending, value); }

    /// <summary>A temporary backup whose upload failed, kept so it can be sent again; <c>null</c> once
    /// another upload starts.</summary>
    private string? _unsent;
    public string? unsent { get => _unsent; private set => set(ref _unsent, value); }

    /// <summary>What the user has typed into a source's connection fields, keyed by source and field.</summary>
    public Dictionary<string, string> values { get; } = new Dictionary<string, string>();

    private Job? autoLoop;
    private Job? loop;
    private int loopId;
    private bool starting;
    private int taskSeq;
    private bool closed;
    private double since;
    private readonly Dictionary<int, Job> tasks = new Dictionary<int, Job>();

    /// <summary>Files above this size go through the bucket rather than straight to the planner.</summary>
    private const long DIRECT_LIMIT = 24L * 1024 * 1024;

    private string biz => app.business?.id ?? "";
    private string account => "account:" + app.me?.userId;

    public bool onScreen { get; set; }

    private bool _openAsk;

    /// <summary>The ask to open the import screen that came with a toast, so the shell can show
    /// the screen.</summary>
    public bool openAsk { get => _openAsk; set => set(ref _openAsk, value); }

    public ImportModel(AppModel app)
    {
        this.app = app;
        // whatever is cached is shown straight away
        _sources = app.api.peek(a => a.importSources());
    }

    /// <summary>Writes only when something changed, so observers are not told about a value they
    /// already have.</summary>
    private void set<T>(ref T field, T value)
    {
        // EqualityComparer keeps reference types to their own Equals, so records compare by value
        // and a new but equal record does not notify.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        notify();
    }

    // ----- task lifecycle -----

    private bool loopActive => loop is { isCancelled: false };

    /// <summary>Runs the body as a job and keeps its handle until it ends, so <see cref="close"/> can
    /// cancel it. A cancelled body ends quietly. Nothing is started once the model is closed.</summary>
    private Job? launch(Func<Task> body)
    {
        if (closed) return null;
        taskSeq++;
        var id = taskSeq;
        var job = Job.start(async () =>
        {
            try { await body(); }
            catch (OperationCanceledException) { } // quiet on purpose
            finally { tasks.Remove(id); }
        });
        tasks[id] = job;
        return job;
    }

    /// <summary>What the bubble is to show for the import under way. Derived rather than stored, so
    /// it always matches the rest of the state.</summary>
    public ImportBubbleState? bubble
    {
        get
        {
            // The bar is drawn at least 4% wide, so an upload at 0 is still visible, and never
            // past full. For example, 0.5 shows "50%" with a half bar.
            if (sending is { } progress) return new ImportBubbleState("הקובץ עולה ל-Norvirex", $"{(int)(progress * 100)}%", Math.Min(1, Math.Max(0.04, progress)), false);
            if (unsent != null) return new ImportBubbleState("ההעלאה נעצרה", "להמשך, לחיצה כאן", 1, true);
            if (auto is { finished: false, items: var autoItems } && !autoItems.isEmpty)
            {
                if (autoItems.Any(x => x.held || x.status == "failed"))
                    return new ImportBubbleState("הייבוא " + auto.fromHe + " נעצר", "לפרטים ולהמשך, לחיצה כאן", 1, true);
                if (auto.live)
                {
                    // Each item counts for its UP_STEP weight, and a status missing from the table
                    // counts 0.3. The mean is over all items. For example, two items weighing 1
                    // and 0.3 give 0.65.
                    var p = autoItems.Sum(x => UP_STEP.TryGetValue(x.status, out var v) ? v : 0.3) / autoItems.count;
                    // The first item not done is the one named in the subtitle, with its position
                    // counted from 1.
                    var i = autoItems.ToList().FindIndex(x => x.status != "done");
                    string sub;
                    if (i >= 0)
                    {
                        var it = autoItems[i];
                        sub = it.name.ifBlank("העסק") + " · " + (AUTO_STATE.TryGetValue(it.status, out var label) ? label : "") + (autoItems.count > 1 ? $" · {i + 1} מתוך {autoItems.count}" : "");
                    }
                    else sub = "כמעט סיימנו…";
                    return new ImportBubbleState("מייבאים " + auto.fromHe, sub, Math.Max(0.04, p), false);
                }
            }
            var s = state;
            if (s == null) return null;
            var shown = s.shownSource;
            return s.batch.status switch
            {
                "reading" => stopped
                    ? new ImportBubbleState("הייבוא נעצר", "לפרטים ולהמשך, לחיצה כאן", 1, true)
                    : new ImportBubbleState("קוראים מ-" + shown, "לחיצה לצפייה בהתקדמות", null, false),
                "ready" => new ImportBubbleState("הייבוא מוכן לבדיקה", "מ" + shown + " · לבדיקה ולאישור, לחיצה כאן", 1, false),
                "committing" => stopped
                    ? new ImportBubbleState("הייבוא נעצר", "לפרטים ולהמשך, לחיצה כאן", 1, true)
                    : new ImportBubbleState("הנתונים נכנסים ל-Norvirex", "מ" + shown + " · לחיצה לצפייה בהתקדמות", null, false),
                _ => null,
            };
        }
    }


    /// <summary>Cancels every job in flight and waits for none of them. Past the call the model
    /// starts no work of its own.</summary>
    public void close()
    {
        closed = true;
        // The list is copied first because each cancelled job's finally removes itself from tasks.
        foreach (var t in tasks.Values.ToList()) t.cancel();
        tasks.Clear();
        loop = null;
        autoLoop = null;
    }

    public bool isClosed => closed;

    // ----- lifecycle -----

    /// <summary>Starts again when the account has an unfinished plan for a new business kept, or the
    /// business has an open import kept.</summary>
    public void resumeQuiet()
    {
        if (!app.can("data.import")) return;
        var a = AutoPlan.parse(app.store.importAuto(account));
        // && binds tighter than ||. Either an unfinished kept plan, or a kept open import on its
        // own, is enough to start.
        if (a != null && !a.finished || app.store.importId(biz) != null) start();
    }

    /// <summary>A different business is a different history and a different pass. Only the loop that
    /// follows the open batch is stopped; the screen's state is cleared with it.</summary>
    public void businessChanged()
    {
        // Only the batch loop is stopped. A plan being followed is kept, since it is held under
        // the account, not the business.
        loop?.cancel();
        loop = null;
        update(() =>
        {
            state = null;
            history = VList<ImportBatch>.Empty;
            backups = VList<KeptBackup>.Empty;
            err = null;
            stopped = false;
        });
    }

    /// <summary>Loads the sources if none are cached, the kept plan and the business's open import if
    /// there is one, then carries on with whatever pass that is. Calls while one is starting or a pass
    /// is being followed are ignored.</summary>
    public void start()
    {
        // starting covers the time between the call and the point where a pass loop exists.
        // Without it, two quick calls would each load state and start a pass.
        if (starting || loopActive) return;
        starting = true;
        launch(async () =>
        {
            try
            {
                if (sources == null)
                    sources = await app.api.importSources();
                auto ??= AutoPlan.parse(app.store.importAuto(account));
                var id = app.store.importId(biz);
                if (state == null && id != null)
                    try { set(await app.api.importState(id)); }
                    catch (ApiException e) when (!e.isNetwork) { set(null); }
                loadError = null;
            }
            catch (ApiException e) { loadError = e.message; starting = false; return; }
            catch { starting = false; return; }
            starting = false;
            takeMorning();
            if (auto?.live == true) followAuto();
            resume();
        });
    }

    private void resume()
    {
        switch (state?.batch.status)
        {
            case "reading": read(); break;
            case "committing": write(); break;
            case null: loadHistory(); break;
        }
    }

    /// <summary>Clears the error and carries on with the open pass.</summary>
    public void retry()
    {
        err = null;
        resume();
    }

    private void set(ImportState? s)
    {
        state = s;
        var b = s?.batch;
        // The id is kept only while the batch is in one of the IMPORT_OPEN statuses. A finished or
        // cleared batch removes it, so resumeQuiet does not restart for it.
        app.store.setImportId(biz, b != null && IMPORT_OPEN.Contains(b.status) ? b.id : null);
    }

    private void loadHistory()
    {
        launch(async () =>
        {
            try { history = await app.api.imports(); } catch { }
            try { backups = await app.api.importBackups(); } catch { }
        });
    }

    /// <summary>Seconds since the epoch, to the millisecond.</summary>
    private static double nowS => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
    /// <summary>Moves the pass on by one round. A pass the server runs in the background is only polled,
    /// every two seconds, and stepped from here once it has shown no change for 45 seconds.</summary>
    private async Task advance(Func<Task<ImportState>> step)
    {
        var s = state;
        if (s == null) return;
        if (!s.background) { set(await app.grave(step)); return; }
        // since holds 0 while no stall is being timed. It is shared by the read and write passes.
        if (since == 0) since = nowS;
        await Coroutines.delay(2000, Cancel.token);
        // The batch has shown no change for 45 seconds since the first poll, so it is stepped from
        // here. since goes back to 0 so the next wait is measured afresh.
        if (nowS - since > 45) { since = 0; set(await app.grave(step)); return; }
        var got = await app.api.importState(s.batch.id);
        set(got);
        // Any change in status, counts or review restarts the 45-second clock. An unchanged answer
        // leaves the clock running.
        if (got.batch.status != s.batch.status || !Equals(got.batch.counts, s.batch.counts) || got.review != s.review) since = 0;
    }

    /// <summary>The read pass: steps the batch while it is reading, until the loop is cancelled or the
    /// status changes. A failed step is retried after the delay <c>importRetryDelay</c> gives for it;
    /// when it gives none, the loop stops and is marked stopped.</summary>
    private void read()
    {
        if (loopActive) return;
        stopped = false;
        // Each loop gets its own id, and its finally clears loop only if the id still matches. A
        // loop that was cancelled and then replaced cannot wipe out the handle of the newer loop
        // when it ends late.
        var id = ++loopId;
        loop = launch(async () =>
        {
            try
            {
                var fails = 0;
                while (!Cancel.isCancelled)
                {
                    var b = state?.batch;
                    if (b == null || b.status != "reading") break;
                    try { await advance(() => app.api.importStep(b.id)); err = null; fails = 0; }
                    catch (ApiException e)
                    {
                        if (Cancel.isCancelled) break;
                        // A cancelled call neither shows an error nor counts as a failure.
                        // delayFor stays null, so the loop stops.
                        if (e.code != "cancelled") err = e.message;
                        int? delayFor = null;
                        if (e.code != "cancelled") { fails++; delayFor = importRetryDelay(e.code, fails, e.status); }
                        // importRetryDelay gave no delay, or the step was cancelled, so the loop
                        // ends. stopped makes the bubble show the import as halted.
                        if (delayFor is not int d) { stopped = true; return; }
                        await Coroutines.delay(d, Cancel.token);
                    }
                }
            }
            finally { if (loopId == id) loop = null; }
        });
    }

    /// <summary>The write pass, over the same loop: steps the batch while it is committing. A failure
    /// with no retry delay is toasted and stops the loop. Once the batch is done, the business is
    /// reloaded.</summary>
    private void write()
    {
        if (loopActive) return;
        stopped = false;
        // As in read: the id ties this loop's finally to its own handle, so a newer loop keeps its
        // handle.
        var id = ++loopId;
        loop = launch(async () =>
        {
            try
            {
                var fails = 0;
                while (true)
                {
                    if (Cancel.isCancelled) return;
                    var b = state?.batch;
                    // With no batch left, the loop returns without the reload, because nothing was
                    // committed by it.
                    if (b == null) return;
                    if (b.status != "committing") break;
                    try
                    {
                        await advance(() => app.api.importCommitStep(b.id));
                        fails = 0;
                    }
                    catch (ApiException e)
                    {
                        if (Cancel.isCancelled) return;
                        int? delayFor = null;
                        if (e.code != "cancelled") { fails++; delayFor = importRetryDelay(e.code, fails, e.status); }
                        // fails starts again from 0 after a good step, so the delay
                        // importRetryDelay gives is based on the current run of failures.
                        if (delayFor is int dd) { await Coroutines.delay(dd, Cancel.token); continue; }
                        if (e.code != "cancelled") app.toast(e.message);
                        stopped = true; return;
                    }
                }
                // Committed: the business is reloaded so the rest of the app sees the new data.
                if (state?.batch.status == "done") await app.reloadBusiness();
            }
            finally { if (loopId == id) loop = null; }
        });
    }


    // ----- the actions -----

    /// <summary>Sends picked files to the import planner and follows its answer. A single large ZIP
    /// from the openformat source is copied aside and sent as a backup instead; everything else is
    /// read off the UI thread and uploaded in one go.</summary>
    public void upload(string source, string kind, IReadOnlyList<(string uri, string name)> files)
    {
        if (busy || files.Count == 0) return;
        busy = true;
        err = null;
        launch(async () =>
        {
            var handed = false;
            try
            {
                // Only a single ZIP from openformat above the direct limit takes this path. Any
                // other pick, large or not, is read whole into memory below.
                if (source == "openformat" && files.Count == 1 && files[0].name.ToLowerInvariant().EndsWith(".zip") && fileSize(files[0].uri) > DIRECT_LIMIT)
                {
                    var tmp = Path.Combine(Path.GetTempPath(), $"upload-{Guid.NewGuid()}.zip");
                    // The copy is what sendBackup later deletes and what it keeps in unsent if the
                    // upload fails. The picked file itself is never deleted.
                    await Task.Run(() => File.Copy(files[0].uri, tmp));
                    // sendBackup returns at once while busy is set, so busy is cleared before
                    // handing the copy over. handed then stops the last line of this job from
                    // clearing the busy flag that sendBackup has just set for its own upload.
                    handed = true; // sendBackup refuses while busy
                    busy = false;
                    sendBackup(tmp, files[0].name, true);
                    return;
                }
                var parts = await Task.Run(() => files.Select(f => (f.name, readPicked(f.uri))).ToList());
                take(await app.grave(() => app.api.importUploadAny(source, kind, parts, "")));
            }
            catch (ApiException e) { if (e.code != "cancelled") err = e.message; }
            catch (OperationCanceledException) { }
            catch { err = "לא הצלחנו לקרוא את הקובץ מהמכשיר. בחרו אותו שוב."; }
            if (!handed) busy = false;
        });
    }

    /// <summary>Sends the backup the app has waiting, once: it is taken off the app before it is sent.</summary>
    public void takeMorning()
    {
        var f = app.morningZip;
        // A backup waiting while another upload runs is left for a later call.
        if (f == null || busy) return;
        // The backup is taken off the app before sending, so a second call sends nothing. If busy,
        // it stays waiting for a later call.
        app.morningZip = null;
        sendBackup(f, backupZipName(f), true);
    }

    /// <summary>Follows what the planner answered with: a plan for a new business, or an import state.</summary>
    private void take(ImportUploadOut o)
    {
        if (o.auto is { } p)
        {
            set(null); // the old import, if there was one, goes away with the new answer
            keepAuto(p);
            followAuto();
            // the plan brings a new business in, so the list of businesses is refreshed
            launch(async () => { await app.refreshBusinesses(); });
        }
        else { set(o.state); resume(); }
    }


    /// <summary>Connects a source by the credentials typed into its fields. Nothing is sent while any
    /// field is blank; the typed values are dropped once the connection is made.</summary>
    public void connect(ImportSource src)
    {
        if (busy) return;
        var creds = new Dictionary<string, string>();
        foreach (var f in src.fields)
            creds[f.key] = (values.GetValueOrDefault(src.source + ":" + f.key) ?? "").trim();
        // A field left blank, or made of spaces only, blocks the connection. The typed values are
        // kept for another try.
        if (creds.Values.Any(v => v.isEmpty())) return;
        busy = true;
        err = null;
        launch(async () =>
        {
            try
            {
                set(await app.grave(() => app.api.importConnect(src.source, creds)));
                // The values are removed only after the server accepted the connection. A failure
                // leaves them typed in.
                foreach (var f in src.fields) values.Remove(src.source + ":" + f.key);
                resume();
            }
            catch (ApiException e) { if (e.code != "cancelled") err = e.message; }
            busy = false;
        });
    }

    /// <summary>Asks the server to write the reviewed batch, saying whether it goes into the reports and
    /// whether the business's own details are used, then follows the write pass.</summary>
    public void commit(bool inReports, bool useBusinessDetails)
    {
        var b = state?.batch;
        if (b == null || busy) return;
        busy = true;
        launch(async () =>
        {
            try { set(await app.grave(() => app.api.importCommit(b.id, inReports, useBusinessDetails))); }
            catch (ApiException e) { if (e.code != "cancelled") app.toast(e.message); busy = false; return; }
            catch { busy = false; return; }
            busy = false;
            write();
        });
    }

    /// <summary>Stops following the open batch, asks the server to cancel it and goes back to the form.</summary>
    public void cancel()
    {
        var b = state?.batch;
        if (b == null) return;
        // The loop is stopped before the server is asked, so no further step runs on a batch being
        // cancelled.
        loop?.cancel();
        loop = null;
        launch(async () =>
        {
            try { await app.grave(() => app.api.importCancel(b.id)); }
            catch (ApiException e) { if (e.code != "cancelled") app.toast(e.message); }
            catch { return; }
            reset();
        });
    }

    public void undo(string id)
    {
        if (busy) return;
        busy = true;
        launch(async () =>
        {
            try { await app.grave(() => app.api.importUndo(id)); app.toast("הייבוא בוטל"); await app.reloadBusiness(); }
            catch (ApiException e) { if (e.code != "cancelled") app.toast(e.message); }
            catch { busy = false; return; }
            busy = false;
            loadHistory();
        });
    }

    /// <summary>Imports a kept backup again from the copy the server holds, and follows the answer
    /// through <see cref="take"/>, as an upload does.</summary>
    public void importAgain(string id)
    {
        if (busy) return;
        busy = true;
        err = null;
        launch(async () =>
        {
            try
            {
                var o = await app.grave(() => app.api.importBackupAgain(id));
                // busy is cleared before take, so that any action it leads to is not refused.
                busy = false;
                take(o);
            }
            catch (ApiException e) { busy = false; if (e.code != "cancelled") app.toast(e.message); loadHistory(); }
            catch { busy = false; }
        });
    }

    /// <summary>Deletes a kept backup and reloads the lists.</summary>
    public void dropBackup(string id)
    {
        launch(async () =>
        {
            try { await app.grave(() => app.api.deleteImportBackup(id)); app.toast("הגיבוי נמחק"); }
            catch (ApiException e) { if (e.code != "cancelled") app.toast(e.message); }
            catch { return; }
            loadHistory();
        });
    }

    /// <summary>Reads the batch's state afresh rather than using the one the history listing was drawn
    /// from, and carries on with its pass.</summary>
    public void open(string id) => launch(async () =>
    {
        try { set(await app.api.importState(id)); resume(); }
        catch (ApiException e) { app.toast(e.message); }
    });

    /// <summary>Stops following the batch and goes back to the form and the history.</summary>
    public void reset()
    {
        loop?.cancel();
        loop = null;
        set(null);
        err = null;
        stopped = false;
        loadHistory();
    }


    /// <summary>Uploads a backup file as it is: straight to the planner up to the direct limit, through
    /// the bucket above it, with the progress in <see cref="sending"/>. A temporary file is deleted once
    /// it is sent, and kept in <see cref="unsent"/> when the server refuses it.</summary>
    public void sendBackup(string file, string name, bool temp)
    {
        if (busy) return;
        // Starting any upload forgets an earlier failed one, as the unsent contract says.
        unsent = null;
        busy = true;
        err = null;
        sending = 0;
        launch(async () =>
        {
            try
            {
                ImportUploadOut o;
                if (fileSize(file) > DIRECT_LIMIT) o = await bucketUpload(file, name);
                else
                {
                    var bytes = await Task.Run(() => File.ReadAllBytes(file));
                    o = await app.grave(() => app.api.importUploadAny("openformat", "", [(name, bytes)], ""));
                }
                if (temp)
                {
                    // A file that cannot be deleted does not fail an upload that was already
                    // accepted.
                    try { File.Delete(file); } catch { }
                }
                busy = false;
                sending = null;
                take(o);
                return;
            }
            catch (ApiException e)
            {
                if (e.code != "cancelled") err = e.message;
                // Only a temporary copy is kept for sending again. A file the user owns is left
                // where it is.
                if (temp) unsent = file;
            }
            catch (OperationCanceledException) { }
            catch { err = "לא הצלחנו לקרוא את קובץ הגיבוי מהמכשיר. מתחילים שוב."; }
            busy = false;
            sending = null;
        });
    }

    /// <summary>Puts the file in the bucket at the address the server hands out, picking up where the
    /// server says it got to after a dropped connection, for up to eight tries, then tells the server
    /// the upload is done. Progress is posted onto the context of the calling thread.</summary>
    private async Task<ImportUploadOut> bucketUpload(string file, string name)
    {
        var ctx = SynchronizationContext.Current;
        var size = fileSize(file);
        var (id, firstUrl) = await app.grave(() => app.api.importUploadStart(name, size));
        var url = firstUrl;
        long from = 0;
        var attempt = 0;
        // Math.Max keeps an empty file from dividing by zero. It then shows 0 until sending is set
        // to 1.
        void show(long sent) => sending = (double)sent / Math.Max(1L, size);
        Action<long> progress = sent =>
        {
            // The put reports from wherever it runs. Posting puts the change to sending on the
            // caller's context, and with no context it is set directly.
            if (ctx != null) ctx.Post(_ => show(sent), null);
            else show(sent);
        };
        while (true)
        {
            try
            {
                await BucketPut.put(url, file, from, progress);
                break;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                attempt++;
                // The ninth failure gives up, so there are at most eight retries.
                if (attempt > 8) throw new ApiException(0, "network", "החיבור נקטע בזמן ההעלאה. בודקים את האינטרנט ומנסים שוב.");
                // The waits grow by 2 seconds a try and are capped at 15: 2, 4, 6 up to 14, then
                // 15 seconds.
                await Coroutines.delay(Math.Min(2000 * attempt, 15000), Cancel.token);
                UploadResume r;
                try { r = await app.grave(() => app.api.importUploadResume(id)); }
                catch { continue; }
                // The server already holds the whole file, so no further put is made.
                if (r.complete) break;
                // The next put starts at the byte the server reports, at the fresh address it
                // hands out.
                from = r.have;
                url = r.uploadUrl;
            }
        }
        sending = 1;
        return await app.grave(() => app.api.importUploadDone(id));
    }


    // ----- a new business being set up from a backup: the answer is a plan, not a state -----

    /// <summary>Keeps the plan on screen and in the store under the account, so a later launch can
    /// follow it; <c>null</c> drops it.</summary>
    private void keepAuto(AutoPlan? p)
    {
        auto = p;
        app.store.setImportAuto(account, p?.toJson().description);
    }

    /// <summary>Follows the plan while it is live. The server is asked every two seconds, and asked to
    /// step it itself when it is not running it or has shown no change for 45 seconds. Once the plan
    /// ends, it is marked finished, a toast with a way in is shown when the screen is not, and the
    /// businesses are reloaded.</summary>
    private void followAuto()
    {
        if (autoLoop is { isCancelled: false }) return;
        autoLoop = launch(async () =>
        {
            try
            {
                var stepping = false;
                var fails = 0;
                var lastPrint = "";
                // The stall clock starts with the loop, so a plan unchanged for 45 seconds is
                // stepped even on the first rounds.
                var stallFrom = nowS;
                while (!Cancel.isCancelled)
                {
                    var a = auto;
                    if (a == null) return;
                    if (!a.live) break;
                    try
                    {
                        var (next, running) = await app.grave(() => app.api.importAuto(a, stepping, null));
                        // The plan was replaced or dropped while the server was answering, by an
                        // upload, finishAuto or retryAuto. This answer belongs to the old plan, so
                        // it is not kept, and this loop goes on with the new plan or ends if none.
                        if (auto != a) continue;
                        keepAuto(next);
                        // When the server says it is not running the plan itself, the next round
                        // asks it to step the plan. The round after a step is also taken without
                        // the two-second wait.
                        stepping = !running;
                        // A fingerprint of every item's status, counts and held flag. Any change
                        // in it restarts the 45-second stall clock. For example, "reading"
                        // becoming "committing", or a count going from 10 to 12, both count as a
                        // change.
                        var print = string.Join("|", next.items.Select(x => $"{x.status}{string.Join(",", x.counts.Select(c => $"{c.Key}:{c.Value}"))}{x.held}"));
                        if (print != lastPrint) { lastPrint = print; stallFrom = nowS; }
                        else if (nowS - stallFrom > 45) { stepping = true; stallFrom = nowS; }
                        fails = 0;
                    }
                    catch (ApiException e)
                    {
                        fails++;
                        // Up to eight failures in a row are retried two seconds apart. A cancelled
                        // call ends the loop at once.
                        if (e.code == "cancelled" || fails > 8) return;
                        await Coroutines.delay(2000, Cancel.token);
                        continue;
                    }
                    // No wait after a round that asked for a step. The next step or poll follows
                    // at once.
                    if (!stepping) await Coroutines.delay(2000, Cancel.token);
                }
                var done = auto;
                // A plan dropped or already finished gets no toast and no reload.
                if (done == null || done.finished) return;
                // The plan is kept as finished, so this end is handled only once, including by
                // later launches.
                keepAuto(done with { finished = true });
                if (!onScreen) app.toast("הגיבוי " + done.fromHe + " יובא", "הצגה", false, () => openAsk = true);
                await app.reloadBusiness();
                await app.refreshBusinesses();
                app.askPassword();
            }
            finally { autoLoop = null; }
        });
    }


    // ----- the businesses of the plan -----

    /// <summary>Asks the server to retry one import of the plan, then follows the plan again.</summary>
    public void retryAuto(string importId)
    {
        if (auto is not { } a) return;
        launch(async () =>
        {
            try { keepAuto((await app.grave(() => app.api.importAuto(a, false, importId))).Item1); followAuto(); }
            catch (ApiException e) { if (e.code != "cancelled") app.toast(e.message); return; }
        });
    }

    /// <summary>Puts one business's imported documents into the VAT reports or takes them out, and
    /// says what happened.</summary>
    public void setAutoReports(AutoItem r, bool inReports)
    {
        if (busy) return;
        busy = true;
        launch(async () =>
        {
            try
            {
                var (inReportsNow, locked) = await app.api.importSetReports(r.import, inReports, r.business);
                // Only the item with this import changes. It takes the value the server reports,
                // which can differ from the one asked for.
                if (auto is { } a) keepAuto(a with { items = a.items.Select(it => it.import == r.import ? it with { inReports = inReportsNow } : it).toVList() });
                app.toast(reportsToast(inReportsNow, locked));
            }
            catch (ApiException e) { if (e.code != "cancelled") app.toast(e.message); }
            busy = false;
        });
    }

    /// <summary>The same choice for an import in the history list.</summary>
    public void setReports(ImportBatch h, bool inReports)
    {
        if (busy) return;
        busy = true;
        launch(async () =>
        {
            try
            {
                var (inReportsNow, locked) = await app.api.importSetReports(h.id, inReports);
                // The history row takes the server's value, in the same way.
                history = history.Select(it => it.id == h.id ? it with { inReports = inReportsNow } : it).toVList();
                app.toast(reportsToast(inReportsNow, locked));
            }
            catch (ApiException e) { if (e.code != "cancelled") app.toast(e.message); }
            busy = false;
        });
    }

    /// <summary>What to tell the user: in or out of the reports, and whether a reported, locked period
    /// was left as it was.</summary>
    private static string reportsToast(bool inReports, bool locked) =>
        inReports && locked ? "המסמכים וההוצאות שיובאו נכנסו לדוחות המע״מ, חוץ ממה שבתקופה שדווחה ונעולה"
        : locked ? "המסמכים וההוצאות שיובאו יצאו מדוחות המע״מ, חוץ ממה שבתקופה שדווחה ונעולה"
        : !inReports ? "המסמכים וההוצאות שיובאו יצאו מדוחות המע״מ"
        : "המסמכים וההוצאות שיובאו נכנסו לדוחות המע״מ";

    /// <summary>Stops following the plan, forgets it and reloads the history.</summary>
    public void finishAuto()
    {
        autoLoop?.cancel();
        autoLoop = null;
        keepAuto(null);
        loadHistory();
    }
}
