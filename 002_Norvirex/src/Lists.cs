/*
 * Builds text pieces for list screens: single cells, large figures, label/figure rows, lead
 * paragraphs, spacers, and loading or error placeholders. Text is kept readable in a right-to-left
 * UI by switching direction-neutral text to left-to-right while keeping it on the same visual
 * side. ListsText and ListsKVLine size a row to its text layout height. ListsActs holds one action
 * until the screen reports it was drawn.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace Norvirex;
internal static class ListsBits {
	/// <summary>
	/// Tabular figures give every digit one width, so numbers line up in columns.
	/// </summary>
	private static readonly FontFeatureCollection tnum = FontFeatureCollection.Parse("tnum");

	/// <summary>
	/// ltr forces left-to-right; otherwise neutral decides the direction.
	/// </summary>
	public static TextBlock Text(string s, double size, int weight = 400, IBrush? fg = null, int lines = 1, bool num = false, bool ltr = false) {
		var t = DeskText.T(s, size, weight, fg, lines);
		if (num) {
			t.FontFeatures = tnum;
		}
		if (ltr) {
			t.FlowDirection = FlowDirection.LeftToRight;
		} else {
			neutral(t);
		}
		return t;
	}

	/// <summary>
	/// Acts only in an RTL UI and only on text with no strong RTL character. It swaps Start and End
	/// so the text stays on the same side: "1,200" aligned Start becomes LTR aligned End, still
	/// drawn on the right.
	/// </summary>
	private static void neutral(TextBlock t) {
		if (!I18n.rtl || Natural.firstStrongRtl(t.Text) != null) {
			return;
		}
		t.FlowDirection = FlowDirection.LeftToRight;
		t.TextAlignment = t.TextAlignment switch {
			TextAlignment.Start => TextAlignment.End,
			TextAlignment.End => TextAlignment.Start,
			_ => t.TextAlignment,
		};
	}

	public static TextBlock Big(string s) => Text(s, 22, 700, null, 1, true, true);

	// on is fg, mono is num, end (an amount at the column's end) is ltr; rtl keeps the text's own direction.
	public static TextBlock Cell(string s, IBrush? fg = null, bool num = false, bool ltr = false, IBrush? on = null, bool mono = false, bool end = false, bool rtl = false) => Text(s, 13, 400, fg ?? on, 1, num || mono, (ltr || end) && !rtl);

	public static Control KV(string k, string v) {
		var t = Ext.With<TextBlock>(DeskText.T(I18n.t(k), 12, weight: 400, fg: W.c.inkMuted, lines: 1), delegate (TextBlock t) {
			t.VerticalAlignment = VerticalAlignment.Top;
		});
		// 12 × 20 / 17 ≈ 14.12, so the figure is drawn larger than its 12-size label.
		var t2 = Ui.TV(v, 12.0 * 20.0 / 17.0, 400, W.c.ink1, 0, TextAlignment.End);
		t2.FontFeatures = tnum;
		t2.HorizontalAlignment = HorizontalAlignment.Right;
		t2.VerticalAlignment = VerticalAlignment.Top;
		neutral(t2);
		// The left margin keeps at least 28 units between the label and the figure.
		t2.Margin = new Thickness(28.0, 0.0, 0.0, 0.0);
		return Ui.Fill<ListsKVLine>(new ListsKVLine(t, t2));
	}

	public static Control Lead(string s) => new ListsText(DeskText.T(I18n.t(s), 13, 400, W.c.inkMuted, 0));

	public static Control Empty() => new Border {
		Height = 14.0
	};

	public static TextBlock BarLine(string s) => DeskText.T(I18n.t(s), 12, 400, W.c.inkMuted, 1);

	public static Control Waiting(string? error, System.Action? retry = null) {
		Control result;
		if (error == null) {
			result = MLoading.Make();
		} else {
			result = Ext.With<Control>(MError.Make(error, retry), delegate (Control c) {
				c.HorizontalAlignment = HorizontalAlignment.Center;
				c.VerticalAlignment = VerticalAlignment.Center;
			});
		}
		return result;
	}

	/// <summary>
	/// The "{0}" placeholder is filled after translation: "{0} items" with 3 gives "3 items".
	/// </summary>
	public static string Count(string he, int n) => I18n.t(he).Replace("{0}", $"{n}");
}

/// A row of text measured to the height its text takes
internal sealed class ListsText : Decorator {
	public ListsText(TextBlock t) {
		Child = t;
	}

	protected override Size MeasureOverride(Size availableSize) {
		// Width comes from the base measure; only the height is replaced.
		var result = base.MeasureOverride(availableSize);
		if (Child is not TextBlock textBlock) {
			return result;
		}
		return result.WithHeight(height(textBlock));
	}

	/// <summary>
	/// Example: layout height 17.4 with a top margin of 2 gives 17 + 2 = 19.
	/// </summary>
	public static double height(TextBlock t) => System.Math.Round(t.TextLayout.Height) + t.Margin.Top + t.Margin.Bottom + t.Padding.Top + t.Padding.Bottom;
}

/// A label and its figure on one line, measured to the one taller of them as plain text is
internal sealed class ListsKVLine : Grid {
	private readonly TextBlock key;
	private readonly TextBlock val;
	public ListsKVLine(TextBlock key, TextBlock val) {
		this.key = key;
		this.val = val;
		ColumnDefinitions = new ColumnDefinitions("Auto,*");
		base.Children.Add(key);
		Grid.SetColumn(val, 1);
		base.Children.Add(val);
	}

	/// <summary>
	/// The grid keeps its measured width, but the height is that of the taller of the two texts.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize) => base.MeasureOverride(availableSize).WithHeight(System.Math.Max(ListsText.height(key), ListsText.height(val)));
}

/// An action held until the screen is drawn
internal sealed class ListsActs {
	/// <summary>
	/// Holds only one pending action; a later not-ready call replaces an earlier one.
	/// </summary>
	private System.Action? waiting;

	/// <summary>
	/// Readiness is checked each time the returned delegate runs, not when When is called.
	/// </summary>
	public System.Action When(Func<bool> ready, System.Action act) => delegate {
		if (ready()) {
			act();
		} else {
			waiting = act;
		}
	};

	/// <summary>
	/// Clearing before posting keeps a second Drawn from running the action again; posting runs it
	/// later from the UI queue, not inside the caller.
	/// </summary>
	public void Drawn() {
		var action = waiting;
		if (action != null) {
			waiting = null;
			Avalonia.Threading.Dispatcher.UIThread.Post(action);
		}
	}
}
