/*
 * Builds the settings card for the lawyers add-on: a title row with a "new" badge while inactive,
 * a description, a status chip and, for users with the business-settings permission, an add or
 * remove button. Removing goes through a confirmation sheet; adding saves at once. save turns the
 * add-on on or off, closes the sheet, rebuilds, shows a toast and, when enabling, opens the cases
 * screen. While active, clicking the card opens cases.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
namespace Norvirex;
public static class MLawyers {
	public static Control addonCard(AppModel app, MRouter router, System.Action<Control> sheet) {
		// Read once, so the card shows the state at build time.
		var active = app.lawyersOn;
		// Closing, rebuilding and navigating happen only after the server call succeeds. On
		// failure the API message, or a fallback text, is toasted and the sheet stays open.
		async Task save(bool value) {
			try {
				await app.setLawyersOn(value);
				sheet(null);
				Program.Rebuild();
				if (value) {
					app.toast("תיקים נוסף לתפריט", null, false, null);
					router.push(MScreen.cases);
				} else {
					app.toast("תיקים הוסר מהתפריט", null, false, null);
				}
			}
			catch (Exception ex) {
				app.toast((ex as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.", null, false, null);
			}
		}
		Border? badge;
		if (!active) {
			badge = new Border {
				Padding = new Thickness(7.0, 2.0),
				CornerRadius = new CornerRadius(999.0),
				Background = Addon.C(4293417228u),
				Child = Ui.T("חדש", 12.0, 600, Brushes.White, 1, TextAlignment.Start)
			};
		} else {
			badge = null;
		}
		StackPanel stackPanel = Ui.HS(8.0, TitleTile.Make(Icons.TitleCases, (4283979478u, 4287532272u), 24.0, 7.0), Ui.T("עורכי דין", 16.0, 650, null, 1, TextAlignment.Start), badge);
		stackPanel.HorizontalAlignment = HorizontalAlignment.Left;
		TextBlock textBlock = Ext.With<TextBlock>(Ui.T("תיקי לקוחות, רישום שעות, אגרות בקבלה נפרדת מחוץ להכנסות, ריטיינר ואבני דרך, וכספי פיקדון ונאמנות", 13.8, 400, W.c.inkMuted, 0, TextAlignment.Start), delegate (TextBlock t) {
			t.VerticalAlignment = VerticalAlignment.Top;
			t.Margin = new Thickness(0.0, 7.0, 0.0, 7.0);
		});
		Grid grid = new Grid();
		// The chip sits in the first column, the button in the last, and the star column pushes
		// them apart.
		grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
		grid.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
		grid.Children.Add(Addon.chip(active ? "פעיל" : "לא פעיל", active, null));
		// Users without this permission see only the chip.
		if (app.can("settings.business")) {
			MBtn button = active ? new MBtn("הסרה", MBtnKind.ghost, true, null, false, false, false, delegate {
				sheet(new MSheet(I18n.t("הסרת עורכי דין"), delegate {
					sheet(null);
				}, Ext.With<TextBlock>(Ui.T("תיקים יוסר מהתפריט, מהבית ומההתראות. התיקים, השעות והפיקדונות נשמרים, וטיוטות הריטיינר נעצרות עד שמוסיפים שוב.", 15.4, 400, W.c.ink2, 0, TextAlignment.Start), delegate (TextBlock t) {
					t.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
				}), 440.0, null, Ui.VS(9.0, HorizontalAlignment.Stretch, new MBtn("הסרה", MBtnKind.danger, false, null, false, false, true, delegate {
					// Job.launch runs the async save from the button delegate.
					Job.launch(() => save(false));
				}, false), new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, delegate {
					sheet(null);
				}, false))));
			}, false) : new MBtn("הוספה", MBtnKind.blue, true, null, false, false, false, delegate {
				Job.launch(() => save(true));
			}, false);
			Grid.SetColumn(button, 2);
			grid.Children.Add(button);
		}
		Grid body = new Grid {
			RowDefinitions = new RowDefinitions("Auto,*,Auto")
		};
		body.Children.Add(stackPanel);
		Grid.SetRow(textBlock, 1);
		body.Children.Add(textBlock);
		Grid.SetRow(grid, 2);
		body.Children.Add(grid);
		Border card = new Border {
			Child = body,
			Padding = new Thickness(17.0, 16.0),
			MinHeight = 150.0,
			CornerRadius = new CornerRadius(12.0),
			Background = W.c.surface1
		};
		// Texts built with a null foreground inherit ink1 from the card.
		TextElement.SetForeground(card, W.c.ink1);
		// Only an active card is clickable.
		if (active) {
			card.Cursor = Ui.Hand;
			Ui.OnClick(card, delegate {
				router.push(MScreen.cases);
			});
		}
		return card;
	}
}
