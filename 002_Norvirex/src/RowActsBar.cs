/*
 * Keeps the state of the floating action bar shown over a hovered row and notifies observers when
 * it changes. Pointer events call moved, left, movedRow, onBar and offBar. Showing waits 90 ms and
 * hiding waits 140 ms, each as a cancellable job, so brief passes over rows do not flicker the
 * bar. After show, open turns true in a separate job, and ready turns true after a delay that
 * grows with the number of actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace Norvirex;

/// סרגל כפתורים שמופיע מעל שורה.
public sealed class RowActsBar : Observable
{
    public List<RowAct> acts { get; private set; } = new();
    private string? rowId;
    /// <summary>
    /// pendingId is the row whose delayed show is waiting; rowId is the row the bar currently
    /// belongs to.
    /// </summary>
    private string? pendingId;
    public double x { get; private set; }
    private double x0;
    public double y { get; private set; }
    public bool open { get; private set; }
    public bool ready { get; private set; }
    public int? current { get; private set; }
    public double dir { get; private set; } = -1;  // 1 מימין, -1 משמאל
    public const double step = 44d;
    public const double radius = 19d;
    public const double gap = 18d;
    private Job? showTask, hideTask, readyTask;

    /// <summary>
    /// Offsets grow from the pointer in direction dir: action 0 sits 37 units out (18 + 19), and
    /// each next one 44 further.
    /// </summary>
    public double off(int i) => dir * (gap + radius + i * step);
    public double center(int i) => x + off(i);

    public void moved(string id, Rect frame, Point p, Func<List<RowAct>> make)
    {
        x0 = p.X;
        closeNamesIfOutside(p);
        // Moving within the row that already owns the bar only cancels a pending hide.
        if (rowId == id) { hideTask?.cancel(); return; }
        if (pendingId == id) return;
        // Moving to a different row first hides the old bar, then starts the delayed show for the
        // new one.
        if (rowId != null) hide();
        showTask?.cancel();
        pendingId = id;
        showTask = Job.start(async () =>
        {
            try { await Coroutines.delay(90); } catch { return; }
            show(id, frame, make());
        });
    }

    public void left(string id)
    {
        if (pendingId == id) { showTask?.cancel(); pendingId = null; }
        if (rowId == id) scheduleHide();
    }

    public void movedRow(string id)
    {
        if (rowId == id || pendingId == id) hide();
    }

    public void onBar(int i)
    {
        hideTask?.cancel();
        if (current != i) { current = i; notify(); }
    }

    public void offBar() => scheduleHide();

    public void hide()
    {
        showTask?.cancel();
        hideTask?.cancel();
        readyTask?.cancel();
        pendingId = null;
        rowId = null;
        // notify is skipped when nothing visible was set, so repeated hides don't signal
        // observers.
        if (!open && !ready && current == null) return;
        open = false; ready = false; current = null;
        notify();
    }

    /// <summary>
    /// The bar is hidden before the action runs.
    /// </summary>
    public void tap(RowAct a) { hide(); a.run(); }

    private void scheduleHide()
    {
        hideTask?.cancel();
        hideTask = Job.start(async () =>
        {
            try { await Coroutines.delay(140); } catch { return; }
            hide();
        });
    }

    /// מחוץ לטווח הכפתורים, או רחוק מגובה השורה, הכפתור המסומן מתבטל.
    private void closeNamesIfOutside(Point p)
    {
        if (current == null || acts.Count == 0) return;
        var xs = Enumerable.Range(0, acts.Count).Select(center).ToList();
        var lo = xs.Min() - radius; var hi = xs.Max() + radius;
        // The selection clears once the pointer is outside the span of the button centers plus one
        // radius, or more than one radius above or below the bar line.
        if (p.X < lo || p.X > hi || Math.Abs(p.Y - y) > radius) { current = null; notify(); }
    }

    private void show(string id, Rect frame, List<RowAct> list)
    {
        pendingId = null;
        if (list.Count == 0) return;
        acts = list;
        rowId = id;
        x = x0;
        y = frame.Center.Y;
        current = null;
        int n = list.Count;
        // last is the bar's full length. E.g. three actions: 18 + 19 + 2*44 + 19 = 144, so the bar
        // extends left if x - 144 is still inside the row, and right otherwise.
        double last = gap + radius + (n - 1) * step + radius;
        dir = x - last >= frame.Left ? -1 : 1;
        open = false; ready = false;
        notify();
        // open is first notified as false and turned true in a later job, so observers see the
        // closed state before the open one.
        Job.launch(() => { open = true; notify(); });
        readyTask?.cancel();
        readyTask = Job.start(async () =>
        {
            // The ready delay is 300 ms plus 40 ms per action after the first, e.g. 380 ms for
            // three actions.
            try { await Coroutines.delay((int)(((n - 1) * 0.04 + 0.3) * 1000)); } catch { return; }
            ready = true; notify();
        });
    }

    public static readonly RowActsBar shared = new();
}
