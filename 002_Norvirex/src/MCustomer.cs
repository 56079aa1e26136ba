/*
 * Builds the client's top banners, the full-window update block, the sheet asking consent for
 * support viewing, and the notice card and alert row. All of them read state from
 * AppModel.instance and send clicks back to it: stopping or answering the viewing, closing a
 * notice, opening its link, marking an alert opened. The banners and the block are wrapped in Live
 * with a build function, a key tuple and the app. Each key tuple lists the model values and the
 * W.c.Dark flag that its build reads.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Norvirex;

/// The customer's banners, the block until an update, the support's request, and the notices.
public static class MCustomer {
  /// A color: the light one, or the dark one in dark mode.
  private static IBrush C(uint light, uint dark) => new ImmutableSolidColorBrush(Color.FromUInt32(W.c.Dark ? dark : light));

  // ---- The banners ----

  /// Opens the download page of the new version.
  public static void updateNow() {
    // Both the banner's button and the block's button call this, so the update goes through the
    // same openNoticeLink path that notice links use.
    AppModel.instance.openNoticeLink("https://downloads.example/windows");
  }

  /// The banners above the client's desk: the support's viewing, and the notice that there is a new version.
  public static Control Lines() {
    AppModel app = AppModel.instance;
    Func<Control> build = () => {
      StackPanel col = new();
      // A null supportActive means no viewing is running, so its banner is left out. Otherwise its
      // end time is shown through G.hhmm.
      SupportView? ask = app.supportActive;
      if (ask != null)
        col.Children.Add(line($"התמיכה של Norvirex צופה בחשבון · רק צפייה · עד {G.hhmm(ask.endsAt)}",
          C(0xFFFFE0BA, 0xFF5A3C18), C(0xFF4A2A00, 0xFFFFE2BD), C(0xFFFFFFFF, 0xFF7A5528),
          C(0xFF4A2A00, 0xFFFFFFFF), "הפסקה", () => app.stopSupportView()));
      if (app.updateNudge)
        col.Children.Add(line("יש גרסה חדשה של Norvirex", C(0xFFE3EEFB, 0xFF1E3550), C(0xFF0B3D7A, 0xFFD6E6FB), C(0xFFFFFFFF, 0xFF2E5078),
          C(0xFF0B3D7A, 0xFFD6E6FB), "עדכון", updateNow));
      // When neither banner applies, the column is returned with no children.
      return col;
    };
    // The key holds id and endsAt rather than the viewing object itself. W.c.Dark is in it because
    // C picks the light or dark value at build time.
    return new Live(build, () => (app.supportActive?.id, app.supportActive?.endsAt, app.updateNudge, W.c.Dark), app);
  }

  /// One banner: the text, and a button on the end.
  private static Control line(string text, IBrush bg, IBrush ink, IBrush btn, IBrush btnInk, string button, Action onClick) {
    // The text takes the remaining width in the star column. The button sits in the Auto column on
    // the end, sized to its label.
    Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Background = bg, Margin = new Thickness(0) };
    TextBlock t = Ui.T(text, 14.3, 600, ink, 0, TextAlignment.Start);
    t.Margin = new Thickness(22, 8, 14, 8);
    row.Children.Add(t);
    // A radius of 999 is far more than half the button's height, so the button is drawn as a pill
    // at any size.
    Border b = new() { Child = Ui.T(button, 14, 600, btnInk, 1, TextAlignment.Start), Background = btn,
      CornerRadius = new CornerRadius(999), Padding = new Thickness(16, 6), Cursor = Ui.Hand, Margin = new Thickness(0, 6, 22, 6),
      VerticalAlignment = VerticalAlignment.Center };
    Ui.OnClick(b, onClick);
    Grid.SetColumn(b, 1);
    row.Children.Add(b);
    return row;
  }

  /// A block on everything but updating: shown on the window, over the client itself.
  public static Control Block() {
    AppModel app = AppModel.instance;
    Func<Control> build = () => {
      // When no update is required, this returns an empty panel that ignores hit testing, so
      // clicks reach the client underneath.
      if (!app.updateBlock) return new Panel { IsHitTestVisible = false };
      Border mark = new() { Width = 72, Height = 72, CornerRadius = new CornerRadius(36), Background = W.c.series1,
        Child = new IconView(Icons.Download, 36, Brushes.White) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
      StackPanel card = Ui.VS(14, HorizontalAlignment.Center,
        mark, Ui.T("צריך לעדכן את Norvirex", 22, 700, W.c.ink1, 0, TextAlignment.Center),
        Ui.T("הגרסה הזו כבר לא נתמכת. העדכון לוקח דקה, וכל המסמכים שלך מחכים בדיוק איפה שהשארת.", 15.4, 400, W.c.ink2, 0, TextAlignment.Center),
        new MBtn("עדכון", MBtnKind.blue, false, null, false, false, true, updateNow, false),
        Ui.TV($"{I18n.t("הגרסה שלך")} {G.appBuild} · {I18n.t("נדרשת")} {app.minVersion?.min}", 13.2, 400, W.c.inkMuted, 0, TextAlignment.Center)
      );
      card.MaxWidth = 400; card.HorizontalAlignment = HorizontalAlignment.Center; card.VerticalAlignment = VerticalAlignment.Center;
      // The W.c.bg background fills the window behind the centered card and covers the client,
      // leaving the update button as the card's only action.
      return new Border { Background = W.c.bg, Child = card };
    };
    // A null minVersion gives empty text after the label in the version line, since a null
    // interpolates as empty.
    return new Live(build, () => (app.updateBlock, app.minVersion?.min, W.c.Dark), app);
  }

  /// The request for the support's viewing.
  public static Control AskSheet(SupportView ask) {
    AppModel app = AppModel.instance;
    // A blank name falls back to a generic label so the message still reads as a sentence.
    string who = ask.by.isBlank() ? "התמיכה" : ask.by;
    string message = who + " " + I18n.t("מהתמיכה של Norvirex רוצה לראות את החשבון שלך כדי לעזור לך. רק לראות, בלי לשנות ובלי לשלוח, למשך 30 דקות.");
    TextBlock body = Ext.Pad(Ui.TV(message, 14.3, 400, W.c.ink2, 0, TextAlignment.Start), 0, 10, 0, 10);
    StackPanel foot = Ui.HS(10,
      new MBtn("לא עכשיו", MBtnKind.grey, onClick: () => app.answerSupportView(ask.id, false)),
      new MBtn("אישור", MBtnKind.blue, onClick: () => app.answerSupportView(ask.id, true)));
    foot.HorizontalAlignment = HorizontalAlignment.Right;
    // The sheet's own close only clears app.supportAsk and sends no answer. The two buttons answer
    // with ask.id and false or true.
    return new MSheet("לאפשר לתמיכה לצפות?", () => app.supportAsk = null, body, 440, null, foot);
  }

  // ---- The notices ----

  /// The close of a notice.
  private static Control close(string id, double size) {
    // The radius is half the size, so the button is a circle; for size 32 the radius is 16 and the
    // icon is 17.6.
    Border x = new() { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Brushes.Transparent,
      Cursor = Ui.Hand, VerticalAlignment = VerticalAlignment.Top,
      Child = new IconView(Icons.Close, size * 0.55, W.c.ink2) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
    // The wash shows only while the pointer is over the button and is cleared on exit.
    x.PointerEntered += (_, _) => x.Background = W.c.wash;
    x.PointerExited += (_, _) => x.Background = Brushes.Transparent;
    Ui.OnClick(x, () => AppModel.instance.closeNorvirexNotice(id));
    ToolTip.SetTip(x, I18n.t("סגירה"));
    return x;
  }

  /// The link in the notice, when it has one.
  private static Control? button(NorvirexNotice n, Action? before = null) {
    // A notice with no label gets null, and the callers pass that null straight into Ui.VS.
    if (n.buttonLabel.isBlank()) return null;
    Border b = new() { Child = Ui.TV(n.buttonLabel, 14, 600, W.c.ink1, 1, TextAlignment.Start), Background = W.c.plane,
      CornerRadius = new CornerRadius(999), Padding = new Thickness(14, 6), Cursor = Ui.Hand, HorizontalAlignment = HorizontalAlignment.Left };
    // before runs first, so in a row the alert is marked opened before the link opens.
    Ui.OnClick(b, () => { before?.Invoke(); AppModel.instance.openNoticeLink(n.buttonUrl); });
    return b;
  }

  /// A notice as a card.
  public static Control NoticeCard(NorvirexNotice n) {
    Border mark = new() { Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
      Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2A78D6)),
      Child = Ext.With(Ui.TV("S", 15, 700, Brushes.White, 0, TextAlignment.Start), t => t.HorizontalAlignment = HorizontalAlignment.Center) };
    // Three columns: the mark, the title filling the middle, and the close on the end.
    Grid head = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    head.Children.Add(mark);
    TextBlock from = Ui.T("הודעה מ-Norvirex", 15.4, 700, W.c.ink1, 1, TextAlignment.Start);
    from.Margin = new Thickness(10, 0, 0, 0);
    Grid.SetColumn(from, 1);
    head.Children.Add(from);
    Control x = close(n.id, 32);
    Grid.SetColumn(x, 2);
    head.Children.Add(x);
    StackPanel stack = Ui.VS(10, HorizontalAlignment.Left, Ui.Fill(head), Ui.Fill(Ui.TV(n.body, 15.4, 400, W.c.ink1, 0, TextAlignment.Start)), button(n));
    Border card = new() { Background = W.c.surface1, CornerRadius = new CornerRadius(16),
      Padding = new Thickness(20, 14, 14, 18), Child = stack, Margin = new Thickness(0, 0, 0, 20) };
    return card;
  }

  /// A notice as a row among the alerts: tinted while unopened, and the close on the end.
  public static Control NoticeRow(NorvirexNotice n) {
    AppModel app = AppModel.instance;
    // The same prefixed key is used to test the unopened state and to mark the alert opened, so
    // both places must build it identically.
    string key = "sn:" + n.id;
    // A blank time becomes null before it goes to alertUnopened and openAlerts.
    string? at = n.at.isBlank() ? null : n.at;
    // un is read once at build time. The tint and the title weight keep that state until the row
    // is built again.
    bool un = app.alertUnopened(key, at);
    Border dot = new() { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = W.c.plane, VerticalAlignment = VerticalAlignment.Top,
      Child = new IconView(Icons.Bell, 18, W.c.seriesInk) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
    StackPanel stack = Ui.VS(6, HorizontalAlignment.Left,
      Ui.T("הודעה מ-Norvirex", 15.4, un ? 600 : 400, W.c.ink1, 0, TextAlignment.Start),
      Ui.Fill(Ui.TV(n.body, 13.2, 400, W.c.ink2, 0, TextAlignment.Start)),
      button(n, () => app.openAlerts(new[] { (key, at) })));
    stack.Margin = new Thickness(12, 0);
    Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    grid.Children.Add(dot);
    Grid.SetColumn(stack, 1);
    grid.Children.Add(stack);
    Control x = close(n.id, 30);
    Grid.SetColumn(x, 2);
    grid.Children.Add(x);
    // The alpha byte sets the tint's strength: 0x1A is 26 of 255 (about 10%) white in dark mode,
    // and 0x13 is 19 of 255 (about 7%) of a dark color in light mode.
    Border b = new() { Child = grid, Padding = new Thickness(22, 12),
      Background = un ? (W.c.Dark ? new ImmutableSolidColorBrush(Color.FromUInt32(0x1AFFFFFF)) : new ImmutableSolidColorBrush(Color.FromUInt32(0x13041E49))) : Brushes.Transparent };
    // A click on an already-opened row does nothing. Only an unopened row is marked opened.
    Ui.OnClick(b, () => { if (un) app.openAlerts(new[] { (key, at) }); });
    return b;
  }
}
