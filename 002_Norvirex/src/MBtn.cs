namespace Norvirex;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Layout;

using Avalonia.Media;

using Avalonia.Input;

/// filled blue / grey, pill-shaped button; link and danger variants.

public sealed class MBtn : Border {
	readonly MBtnKind kind;
	readonly bool small;

	readonly Action action;

	readonly StackPanel row;

	readonly TextBlock label;

	readonly IBrush rest;

	MSpinner spinner;

	bool busy;

	bool disabled;

	/// tall: taller + larger label, and on light themes a white fill + drop

	/// shadow; dark keeps the standard fill

	public MBtn(string title, MBtnKind kind = MBtnKind.grey, bool small = false,
			IconDef? icon = null, bool busy = false, bool disabled = false, bool wide = false,
			Action? action = null, bool tall = false,
			Action? onClick = null, Action? click = null, Action? onTap = null, Action? send = null,
			bool full = false, bool block = false, bool fill = false, bool stretch = false, bool total = false,
			bool act = false, bool compact = false, bool loading = false, bool chev = false, bool enter = false) {
		// The other names callers use: the action, full width (wide), compact (small) and loading (busy).
		action ??= onClick ?? click ?? onTap ?? send;
		wide |= full || block || fill || stretch || total || act;
		small |= compact;
		busy |= loading;
		// Any action left null becomes a no-op, so the click and key handlers can call it without
		// a null check.
		this.kind = kind;
		this.small = small;
		this.action = action ?? (() => { });
		// The white fill and shadow apply only to tall grey buttons on light themes; every other
		// combination keeps its palette fill.
		var whiteFill = tall && kind == MBtnKind.grey && !W.c.Dark;
		row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		row.HorizontalAlignment = HorizontalAlignment.Center;
		row.VerticalAlignment = VerticalAlignment.Center;
		if (icon != null)
			row.Children.Add(new IconView(icon, small ? 15 : 17, fg));
		label = Ui.T(title, small ? 13 : tall ? 14.9 : 14, 600, fg);
		row.Children.Add(label);
		if (chev) row.Children.Add(new IconView(Icons.Chevron, small ? 13 : 15, fg));
		Child = row;
		// The resting fill is captured once, so hover and exit always return to this brush even if
		// the palette changes later.
		rest = whiteFill ? Brushes.White
				: kind switch { MBtnKind.blue => W.c.series1,
			MBtnKind.grey => W.c.plane,
			_ => Brushes.Transparent };
		Background = rest;
		// A radius of 999 is far above any height used here, so the ends stay fully round; danger
		// buttons get a 7 radius to match the field rings.
		CornerRadius = new CornerRadius(kind == MBtnKind.danger ? 7 : 999);
		if (kind == MBtnKind.danger) {
			BorderBrush = W.c.border;
			BorderThickness = new Avalonia.Thickness(1);
		}

		if (whiteFill)
			BoxShadow = Avalonia.Media.BoxShadows.Parse("0 1 2 0 #1A000000, 0 2 6 0 #14000000");
		// Link buttons have no horizontal padding and no fixed height, so they sit inline with
		// surrounding text.
		Padding = new Avalonia.Thickness(kind == MBtnKind.link ? 0 : small ? 13 : tall ? 24 : 16, 0);
		if (kind != MBtnKind.link)
			Height = small ? 30 : tall ? 42 : 36;
		if (tall) MinWidth = 140;
		if (wide)
			Ui.Fill(this);
		Cursor = Ui.Hand;
		Focusable = true;
		// No hover lift while disabled or busy, so an inert button gives no sign that it can be
		// pressed.
		PointerEntered += (_, _) => {
			if (!this.disabled && !this.busy) Background = Ui.Lift(rest, hoverLift);
		};
		PointerExited += (_, _) => Background = rest;
		Ui.OnClick(this, () => { if (!this.disabled && !this.busy) this.action(); });
		KeyDown += (_, e) => {
			// Enter and Space are marked handled only when the action runs; an inert button lets
			// them bubble up.
			if ((e.Key == Key.Enter || e.Key == Key.Space) && !this.disabled && !this.busy) {
				e.Handled = true;
				this.action();
			}
		};
		// enter: Enter anywhere in the window presses the button, as a dialog's default button.
		if (enter) {
			EventHandler<KeyEventArgs> onEnter = (_, e) => {
				if (e.Key == Key.Enter && !e.Handled && !this.disabled && !this.busy) { e.Handled = true; this.action(); }
			};
			AttachedToVisualTree += (_, e) => (e.Root as InputElement)?.AddHandler(KeyDownEvent, onEnter);
			DetachedFromVisualTree += (_, e) => (e.Root as InputElement)?.RemoveHandler(KeyDownEvent, onEnter);
		}
		// Routing the constructor flags through the setters means the spinner, opacity and cursor
		// are set in one place.
		Busy = busy;
		Disabled = disabled;
	}

	/// <summary>
	/// Link and danger buttons get a lift of 0, so hovering leaves them at their resting fill.
	/// </summary>
	double hoverLift => kind switch { MBtnKind.blue => 0.03, MBtnKind.grey => 0.05, _ => 0 };

	IBrush fg => kind switch {
		MBtnKind.blue => W.c.onSeries,
		MBtnKind.grey => W.c.ink1,
		MBtnKind.link => W.c.seriesInk,
		MBtnKind.danger => W.c.critical,
		_ => W.c.ink2
	};

	public string Title { set => label.Text = I18n.t(value); }

	public bool Busy {
		get => busy;
		set {
			busy = value;
			// At most one spinner is ever inserted; setting Busy to true twice adds nothing more.
			if (busy && spinner == null) {
				spinner = new MSpinner(true, fg);
				// Inserted at index 0, so the spinner sits ahead of any icon and the label.
				row.Children.Insert(0, spinner);
			} else if (!busy && spinner != null) {
				row.Children.Remove(spinner);
				spinner = null;
			}
			// The cursor depends on both flags, so it is recomputed here and in Disabled.
			Cursor = busy || disabled ? Cursor.Default : Ui.Hand;
		}
	}

	public bool Disabled {
		get => disabled;
		set {
			disabled = value;
			Opacity = disabled ? 0.45 : 1;
			Cursor = busy || disabled ? Cursor.Default : Ui.Hand;
		}
	}
}

/// inline action link: link ink, underline on hover, pointing-hand cursor.

public static class MLink {
	public static Control Make(string title, Action action, double size = 13.8) {
		var l = Ui.T(title, size, 400, W.c.alink);
		var b = new Border { Child = l, Background = Brushes.Transparent, Cursor = Ui.Hand};
		b.PointerEntered += (_, _) => l.TextDecorations = TextDecorations.Underline;
		b.PointerExited += (_, _) => l.TextDecorations = null;
		Ui.OnClick(b, action);
		return b;
	}
}

/// any title-less row whose whole body is a selectable/togglable choice:

/// fill only while hovered, the resting fill restored on exit.

public static class Hover {
	/// <summary>
	/// Whatever background the border already has becomes the resting fill; a null background
	/// becomes transparent so hit-testing still covers the whole row.
	/// </summary>
	public static T HoverRow<T>(this T b, double radius = 0,
			IBrush? color = null) where T : Border {
		var rest = b.Background ?? Brushes.Transparent;
		b.Background = rest;
		b.CornerRadius = new CornerRadius(radius);
		b.PointerEntered += (_, _) => b.Background = color ?? W.c.rowhover;
		b.PointerExited += (_, _) => b.Background = rest;
		return b;
	}

	/// a clickable choice row: the hover fill plus the label re-rendered in its

	/// highlighted form while hovered; a picked row keeps the fill at rest.

	public static Border RowButton(Func<bool, Control> label, Action action,
			double radius = 0, IBrush? fill = null, bool picked = false) {
		// A picked row rests with the hover fill, so hovering it changes only the label.
		var rest = picked ? fill ?? W.c.rowhover : Brushes.Transparent;
		var b = new Border { Background = rest, CornerRadius = new CornerRadius(radius),
			Cursor = Ui.Hand, Child = label(picked) };
		b.PointerEntered += (_, _) => {
			b.Background = fill ?? W.c.rowhover;
			// The child is rebuilt on every enter and exit, so the label factory must give back a
			// fresh control each time.
			b.Child = label(true);
		};
		b.PointerExited += (_, _) => {
			b.Background = rest;
			b.Child = label(picked);
		};
		Ui.OnClick(b, action);
		return Ui.Fill(b);
	}
}

/// pill badge: 10×4 content padding inside a 1dp hairline border.

/// tone: ink2 / good / warning / destructive / seriesInk.

public static class MPill {
	public static Border Make(string text, Tone tone = Tone.plain) {
		var fg = tone switch { Tone.good => W.c.good, Tone.warn => W.c.warning,
			Tone.crit => W.c.critical,
			Tone.info => W.c.seriesInk, _ => W.c.ink2 };
		var t = Ui.T(text, 13.2, 400, fg);
		// 20pt line — the track stays 20pt whatever the script metrics
		t.Height = t.LineHeight = 20;
		return new Border {
			Child = t, Padding = new Avalonia.Thickness(10, 4),
			BorderBrush = W.c.border,
			BorderThickness = new Avalonia.Thickness(1),
			CornerRadius = new CornerRadius(999),
			HorizontalAlignment = HorizontalAlignment.Left
		};
	}
}
