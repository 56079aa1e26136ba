namespace Norvirex;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Controls.Primitives;

using Avalonia.Layout;

using Avalonia.Media;

using Avalonia.Input;

using Avalonia.Styling;

/// inline text/secure field: transparent well, 7dp ring, 1dp hairline → 2dp accent on focus.

public sealed class MField : StackPanel {
	public readonly TextBox box;

	readonly Border ring;

	public MField(string? label = null, string text = "", string placeholder = "",
			bool secure = false, bool ltr = false, bool amount = false,
			Action? submit = null, bool mono = false, bool numeric = false) {
		// mono (codes) and numeric: entered left to right.
		ltr |= mono || numeric;
		Spacing = 5;
		if (label != null) Children.Add(Ui.T(label, 13.8, 400, W.c.ink2, 0));
		// 42pt input row, Rubik 15.4
		box = new TextBox {
			Text = text,
			PlaceholderText = I18n.t(placeholder),
			PlaceholderForeground = W.c.inkMuted,
			FontFamily = Fonts.Rubik,
			FontSize = Fonts.rubik(15.4),
			Foreground = W.c.ink1,
			CaretBrush = W.c.ink1,
			Background = Brushes.Transparent,
			BorderThickness = new Avalonia.Thickness(0),
			Padding = new Avalonia.Thickness(10, 0),
			MinHeight = 0,
			Height = 42,
			VerticalContentAlignment = VerticalAlignment.Center,
			SelectionBrush = W.c.deskSel,
			SelectionForegroundBrush = Brushes.White
		};
		if (secure) box.PasswordChar = '•';
		if (ltr) {
			box.FlowDirection = FlowDirection.LeftToRight;
			box.TextAlignment = Avalonia.Media.TextAlignment.Left;
		}

		Plain(box);
		ring = new Border {
			CornerRadius = new CornerRadius(7),
			BorderBrush = W.c.border,
			BorderThickness = new Avalonia.Thickness(1),
			IsHitTestVisible = false
		};
		box.GotFocus += (_, _) => {
			ring.BorderBrush = W.c.series1;
			ring.BorderThickness = new Avalonia.Thickness(2);
		};
		box.LostFocus += (_, _) => {
			ring.BorderBrush = W.c.border;
			ring.BorderThickness = new Avalonia.Thickness(1);
		};
		// This guard stops the TextChanged raised by the clean-up assignment below from running
		// the handler again.
		var editing = false;
		// Starts at the initial text, so the prefill itself never raises changed.
		var last = text;
		box.TextChanged += (_, _) => {
			if (editing) return;
			var cur = box.Text ?? "";
			if (amount) {
				// In amount mode the text is rewritten through G.amountText, and the caret moves
				// to the end because the rewrite can change its length.
				var fixedT = G.amountText(cur);
				if (fixedT != cur) {
					editing = true;
					box.Text = fixedT;
					box.CaretIndex = fixedT.Length;
					editing = false;
					cur = fixedT;
				}
			}

			// Subscribers see each distinct value only once; a rewrite back to the previous text
			// does not notify.
			if (cur == last) return;
			last = cur;
			changed?.Invoke(cur);
		};
		if (submit != null) {
			box.KeyDown += (_, e) => {
				if (e.Key == Key.Enter) {
					e.Handled = true;
					submit();
				}
			};
		}

		// The ring is stacked over the box and does not take hit tests, so clicks reach the text
		// box while the ring draws the border.
		Children.Add(new Panel { Children = { box, ring } });
		Ui.Fill(this);
	}

	public string Text {
		get => box.Text ?? "";
		set {
			// Assigning only when the value differs avoids a redundant TextChanged pass.
			if (box.Text != value) box.Text = value;
		}
	}

	public event Action<string>? changed;

	/// one-shot focus once laid out; the caret lands AFTER whatever was

	/// prefilled, nothing is selected.

	public void FocusField() => Avalonia.Threading.Dispatcher.UIThread.Post(() => {
		// Posted to the dispatcher so the focus call runs after the current layout pass, when the
		// box can accept focus.
		box.Focus();
		box.CaretIndex = (box.Text ?? "").Length;
	});

	/// strips the TextBox template's own well: the named template parts get a

	/// plain per-state style, so no pseudoclass can repaint the rect. The host

	/// draws the ring.
	public static void Plain(TextBox t) {
		t.BorderThickness = new Avalonia.Thickness(0);
		t.Background = Brushes.Transparent;
		// the border element: no border, no background, for every state
		foreach (var state in new[] { "", ":pointerover", ":focus", ":disabled",
				":focus-within" }) {
			// The selectors target the template part by name, so they depend on the TextBox
			// template exposing PART_BorderElement.
			System.Func<Avalonia.Styling.Selector, Avalonia.Styling.Selector> sel =
				state.Length == 0
					? x => x.OfType<TextBox>().Template().Name("PART_BorderElement")
					: x => x.OfType<TextBox>().Class(state).Template().Name("PART_BorderElement");
			// The styles are added to this box's own Styles, so they outrank theme styles and
			// affect no other text box.
			t.Styles.Add(new Avalonia.Styling.Style(sel) { Setters = {
				new Avalonia.Styling.Setter(Border.BackgroundProperty, Brushes.Transparent),
				new Avalonia.Styling.Setter(Border.BorderBrushProperty, Brushes.Transparent),
				new Avalonia.Styling.Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(0)) }});
		}
		// the placeholder keeps the themed muted ink per state
		foreach (var state in new[] { "", ":pointerover", ":focus" }) {
			System.Func<Avalonia.Styling.Selector, Avalonia.Styling.Selector> sel =
				state.Length == 0
					? x => x.OfType<TextBox>().Template().Name("PART_Placeholder")
					: x => x.OfType<TextBox>().Class(state).Template().Name("PART_Placeholder");
			t.Styles.Add(new Avalonia.Styling.Style(sel) { Setters = {
				new Avalonia.Styling.Setter(TextBlock.ForegroundProperty, W.c.inkMuted) }});
		}
		// the typed text keeps ink1 while hovered or focused
		foreach (var state in new[] { ":pointerover", ":focus" })
			t.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBox>().Class(state))
				{ Setters = { new Avalonia.Styling.Setter(
					TemplatedControl.ForegroundProperty, W.c.ink1) } });
	}
}

/// 42pt pop-up style well — the picked label with a chevron at the trailing

/// edge; a click opens the options as a menu.

public sealed class MSelect : StackPanel {
	readonly IReadOnlyList<(string value, string label)> options;

	readonly TextBlock shown;

	string value;

	public MSelect(string? label, string value,
			IReadOnlyList<(string value, string label)> options) {
		this.options = options;
		this.value = value;
		Spacing = 5;
		if (label != null) Children.Add(Ui.T(label, 13.8, 400, W.c.ink2, 0));
		shown = Ui.T(labelOf(value), 15.4, 400, W.c.ink1);
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		grid.Children.Add(shown);
		var chev = new IconView(Icons.Chevron, 19, W.c.icon2) { Margin = new Avalonia.Thickness(8, 0, 0, 0) };
		Grid.SetColumn(chev, 1);
		grid.Children.Add(chev);
		var b = new Border {
			Child = grid, Padding = new Avalonia.Thickness(10, 0), Height = 42,
			CornerRadius = new CornerRadius(7), BorderBrush = W.c.border,
			BorderThickness = new Avalonia.Thickness(1), Background = Brushes.Transparent,
			Cursor = Ui.Hand
		};
		Ui.OnClick(b, () => {
			// A new menu is built on each click, so it always reflects the current option labels
			// and translations.
			var menu = new MenuFlyout();
			foreach (var o in options) {
				var mi = new MenuItem { Header = I18n.t(o.label) };
				var v = o.value;
				mi.Click += (_, _) => {
					// Value is set before changed fires, so listeners that read Value see the new
					// choice.
					Value = v;
					changed?.Invoke(v);
				};
				menu.Items.Add(mi);
			}

			menu.ShowAt(b);
		});
		Children.Add(b);
		Ui.Fill(this);
	}

	public event Action<string>? changed;

	string labelOf(string v)
		=> options.FirstOrDefault(o => o.value == v).label ?? "";

	public string Value {
		get => value;
		set {
			this.value = value;
			shown.Text = I18n.t(labelOf(value));
		}
	}
}

/// section header: plain muted label text, no plate behind it.

public static class MTh {
	public static TextBlock Make(string text, bool list = false)
		=> Ui.T(text, list ? 13.2 : 13.8, list ? 400 : 500, W.c.inkMuted);
}

/// 1px full-width divider in the `rowline` separator colour.
public static class MRowLine {
	public static Border Make() {
		return Ui.Fill(new Border { Height = 1, Background = W.c.rowline });
	}
}
