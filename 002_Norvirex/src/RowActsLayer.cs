/*
 * Draws the shared row-actions bar as a row of round pills on a canvas, plus a label for the
 * hovered pill. The layer registers itself as the current layer when attached and redraws through
 * sync whenever the shared bar raises changed. sync works in order: it rebuilds the pills when the
 * action list instance changes, animates them open or shut when the open flag flips, then
 * refreshes hit-testing and tints, and finally replaces the label when the hovered index changes.
 */
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;

namespace Norvirex;

/// Renders RowActsBar: round pills that fan out from the bar's anchor, with a
/// label under the hovered one.
public sealed class RowActsLayer : Canvas
{
    /// <summary>
    /// The layer last attached to a visual tree; RowActsHover measures row frames against it.
    /// </summary>
    public static RowActsLayer? current;

    readonly RowActsBar bar = RowActsBar.shared;
    List<RowAct>? shownActs;
    bool shownOpen;
    readonly List<(Border pill, IconView icon)> buttons = [];
    Border? label;
    int? labelFor;

    /// <summary>
    /// The second control point's 1.2 pushes the curve above 1, so pills overshoot slightly before
    /// settling.
    /// </summary>
    static readonly SplineEasing fanOut = new(0.2, 0.9, 0.25, 1.2);

    /// <summary>
    /// ClipToBounds is off so pills and shadows can extend past the layer's bounds.
    /// </summary>
    public RowActsLayer() { FlowDirection = FlowDirection.LeftToRight; ClipToBounds = false; }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    { base.OnAttachedToVisualTree(e); current = this; bar.changed += sync; }
    /// <summary>
    /// Clears current only if it still points here, so a newer layer's registration survives this
    /// detach.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    { base.OnDetachedFromVisualTree(e); if (current == this) current = null; bar.changed -= sync; }

    void sync()
    {
        // Compared by reference: a new list rebuilds every pill, even if its contents are equal.
        if (!ReferenceEquals(bar.acts, shownActs))
        {
            // Resetting shownOpen makes the open branch below run for the fresh pills when the bar
            // is already open.
            shownActs = bar.acts; shownOpen = false;
            foreach (var (pill, _) in buttons) Children.Remove(pill);
            buttons.Clear();
            for (var i = 0; i < bar.acts.Count; i++)
            {
                var idx = i; var a = bar.acts[i];
                var icon = new IconView(a.icon, 20, a.danger ? W.c.critical : W.c.ink2) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // Each pill sits at its final slot, but starts shifted back to the anchor x at
                // half scale and invisible; setting the transform to zero later makes it slide
                // out.
                var pill = new Border
                {
                    Child = icon, Width = 2 * RowActsBar.radius, Height = 2 * RowActsBar.radius, CornerRadius = new CornerRadius(RowActsBar.radius),
                    Background = W.c.surface1, Cursor = Ui.Hand,
                    BoxShadow = BoxShadows.Parse("0 2 10 0 #33000000"),
                    Opacity = 0, IsHitTestVisible = false,
                    RenderTransformOrigin = RelativePoint.Center,
                    RenderTransform = TransformOperations.Parse($"translate({bar.x - bar.center(idx):0.##}px, 0px) scale(0.5)"),
                };
                // The entrance is staggered 40 ms per index, so pill 3 starts 120 ms after pill 0.
                pill.Transitions = new Transitions
                {
                    new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(300), Delay = TimeSpan.FromMilliseconds(idx * 40), Easing = fanOut },
                    new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(300), Delay = TimeSpan.FromMilliseconds(idx * 40), Easing = fanOut },
                };
                Canvas.SetLeft(pill, bar.center(idx) - RowActsBar.radius); Canvas.SetTop(pill, bar.y - RowActsBar.radius);
                pill.PointerEntered += (_, _) => bar.onBar(idx);
                pill.PointerExited += (_, _) => bar.offBar();
                Ui.OnClick(pill, () => { if (bar.ready) bar.tap(a); });
                buttons.Add((pill, icon)); Children.Add(pill);
            }
        }

        if (bar.open != shownOpen)
        {
            shownOpen = bar.open;
            for (var i = 0; i < buttons.Count; i++)
            {
                var pill = buttons[i].pill;
                // Closing swaps in shorter, undelayed transitions, so every pill retracts at once.
                if (!bar.open)
                    pill.Transitions = new Transitions
                    {
                        new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseOut() },
                        new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseOut() },
                    };
                pill.Opacity = bar.open ? 1 : 0;
                pill.RenderTransform = TransformOperations.Parse(bar.open
                    ? "translate(0px, 0px) scale(1)"
                    : $"translate({bar.x - bar.center(i):0.##}px, 0px) scale(0.5)");
            }
        }

        for (var i = 0; i < buttons.Count; i++)
        {
            var (pill, icon) = buttons[i];
            // Pills take pointer input only while the bar reports ready; the click handler checks
            // ready again.
            pill.IsHitTestVisible = bar.ready;
            icon.Tint = bar.acts[i].danger ? W.c.critical
                : bar.current == i ? W.c.icon : W.c.ink2;
        }

        if (labelFor != bar.current)
        {
            if (label != null) Children.Remove(label);
            label = null;
            // Recorded even when no label is built, so an unchanged index does not rebuild it on
            // every sync.
            labelFor = bar.current;
            // The bounds check guards against an index left over from a shorter action list.
            if (bar.current is { } cur && cur < bar.acts.Count)
            {
                var t = Ui.T(bar.acts[cur].label, 12.5, 500, bar.acts[cur].danger ? W.c.critical : W.c.ink1, 1, TextAlignment.Start);
                t.FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                label = new Border { Child = t, Height = 27, Padding = new Thickness(10, 0), Background = W.c.pop, CornerRadius = new CornerRadius(8), BoxShadow = BoxShadows.Parse("0 2 8 0 #33000000"), IsHitTestVisible = false };
                // Measured before it is added so its width can be used to centre it.
                label.Measure(Size.Infinity);
                var width = label.DesiredSize.Width;
                // Centres the label on the pill and keeps it 8 px inside both edges. In a 300-wide
                // layer, a 100-wide label centred at 290 would start at 240; it is capped at 192,
                // so it ends at 292.
                Canvas.SetLeft(label, Math.Min(Math.Max(bar.center(cur) - width / 2, 8), Math.Max(8, Bounds.Width - 8 - width)));
                Canvas.SetTop(label, bar.y + RowActsBar.radius + 6); // below the bar
                Children.Add(label);
            }
        }
    }
}
