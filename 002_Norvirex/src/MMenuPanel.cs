/*
 * Builds a compact menu panel: a header with the logo and, once the app is ready, the business
 * name; an action area; and a bottom rail with a link that opens the main window and a logout
 * button. The layout is produced by body and handed to Live together with a tuple of every value
 * body reads to choose its shape, plus the two models. Every navigation goes through open, which
 * first runs the close callback and then asks WinBackground to bring the main window forward with
 * an optional follow-up action. The constructor starts loading documents and the mail alert after
 * wiring the content.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Norvirex;

public sealed class MMenuPanel : Border
{
  private MRouter router => MRouter.shared;
  private readonly AppModel app = AppModel.instance;
  /// <summary>
  /// A separate DocsModel for each panel, built over the shared app model.
  /// </summary>
  private readonly DocsModel docs = new(AppModel.instance);
  private readonly Action close;
  /// <summary>
  /// True while the drop zone shows its highlighted state, so repeated drag events don't rebuild
  /// its content.
  /// </summary>
  private bool dropping;
  public MMenuPanel(Action close)
  {
    this.close = close;
    Padding = new Thickness(14);
    // The tuple covers phase, business name, expense permission, document count and waiting mail,
    // which are the inputs that change what body shows.
    Child = new Live(body,
      () => (app.phase, app.business?.name, app.can("expenses.edit"), docs.docs?.Count, app.mailAlert?.waiting),
      app, docs);
    docs.load();
    app.loadMailAlert();
  }

  private Control body()
  {
    var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    header.Children.Add(new MLogo(22, null, Program.DevServer) { VerticalAlignment = VerticalAlignment.Center });
    // The name goes in the third Auto column, so the star column between pushes it to the far side
    // from the logo.
    if (app.business?.name is { } name && app.phase == Phase.ready)
    {
      var label = Ui.TV(name, 13.2, 400, W.c.ink2, 1, TextAlignment.Start);
      Grid.SetColumn(label, 2);
      header.Children.Add(label);
    }
    var rail = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    // open with no follow-up only brings the main window forward.
    rail.Children.Add(MLink.Make("פתיחת Norvirex", () => open(), 15.4)
      .With(x => x.VerticalAlignment = VerticalAlignment.Center));
    if (app.phase == Phase.ready)
    {
      // The panel closes before logging out.
      var logout = new MBtn("התנתקות", MBtnKind.ghost, true, null, false, false, false, () => { close(); app.logout(); });
      Grid.SetColumn(logout, 2);
      rail.Children.Add(logout);
    }
    return Ui.Fill(Ui.VS(12, HorizontalAlignment.Left, Ui.Fill(header),
      app.phase == Phase.ready ? ready() : null, MRowLine.Make(), Ui.Fill(rail)));
  }

  private Control ready()
  {
    var inner = Ui.VS(12, HorizontalAlignment.Left);
    // With expense permission the row is two equal columns with an 8-pixel gap, and the expense
    // button goes in column 2; otherwise a single column holds the document button.
    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(app.can("expenses.edit") ? "*,8,*" : "*") };
    grid.Children.Add(new MBtn("+ מסמך חדש", MBtnKind.blue, true, null, false, false, true, () => open(() => router.go(MScreen.wclient))));
    if (app.can("expenses.edit"))
    {
      // The expense flag is set after switching to the expenses screen, and both run only once the
      // main window has opened.
      var expense = new MBtn("+ הוצאה חדשה", MBtnKind.grey, true, null, false, false, true, () => open(() => { router.go(MScreen.expenses); router.newExpense = true; }));
      Grid.SetColumn(expense, 2);
      grid.Children.Add(expense);
    }
    inner.Children.Add(Ui.Fill(grid));
    if (app.can("expenses.edit")) inner.Children.Add(Ui.Fill(dropZone()));
    // A null document list becomes empty, so shipAlerts gets no documents and only the mail alert
    // can appear.
    var docList = (docs.docs?.ToList() ?? []);
    // At most three shipping alerts are shown.
    var ship = G.shipAlerts(docList).Take(3).ToList();
    // The heading is added only when there is at least one alert of either kind.
    if (ship.Count > 0 || app.mailAlert is not null)
    {
      inner.Children.Add(Ui.T("התראות", 13.2, 600, W.c.ink2));
      if (app.mailAlert is { } inbox)
        inner.Children.Add(Ui.Fill(alertRow(Icons.Share, (0xFFEE8420, 0xFFFFC04D), G.mailTitle(0, inbox.waiting), "מחכות להשלמה",
          () => open(() => router.go(MScreen.received)))));
      foreach (var a in ship)
      {
        // Declined can be true only for a decided alert; any kind other than opened, decided or
        // bounced gets the last fallback heading.
        var declined = a.kind == "decided" && a.decision == "declined";
        var head = a.kind == "opened" ? "המסמך נפתח" : a.kind == "decided" ? declined ? "ההצעה נדחתה" : "ההצעה אושרה"
          : a.kind == "bounced" ? "המייל חזר" : "נמסר ועוד לא נפתח";
        // The id is copied to a local so the click handler keeps the id, not the loop variable.
        var id = a.doc.id;
        inner.Children.Add(Ui.Fill(alertRow(Icons.Check, (0xFF12A37F, 0xFF4FDCAE), head,
          $"{I18n.t(a.doc.typeName)} | {a.doc.shownNumber} · {a.doc.clientName}",
          () => open(() => router.push(MScreen.doc(id))))));
      }
    }
    return Ui.Fill(inner);
  }

  // The zone grows and changes colour while a file drag is over it.
  private Control dropZone()
  {
    var zone = new Border { CornerRadius = new CornerRadius(12) };
    void Set(bool on)
    {
      dropping = on;
      var content = on ? Ui.VS(8, HorizontalAlignment.Center, new IconView(Icons.Upload, 26, Brushes.White), Ui.T("משחררים כאן להוספת הוצאה", 14.3, 600, Brushes.White, 0, TextAlignment.Start))
        : Ui.HS(8, new IconView(Icons.Upload, 16, W.c.ink2), Ui.T("גוררים לכאן חשבונית", 13.8, 500, W.c.ink2));
      // The content ignores hit testing, so drag events land on the zone itself.
      content.HorizontalAlignment = HorizontalAlignment.Center; content.VerticalAlignment = VerticalAlignment.Center; content.IsHitTestVisible = false;
      zone.Child = content;
      zone.Height = on ? 118 : 64;
      zone.Background = on ? W.c.series1 : W.c.plane;
    }
    // Shared by drag-enter and drag-over: it offers Copy only when the payload has files, and it
    // switches to the highlight only on the first such event.
    void Enter(object sender, DragEventArgs e)
    {
      var has = e.DataTransfer.Contains(DataFormat.File);
      e.DragEffects = has ? DragDropEffects.Copy : DragDropEffects.None;
      if (has && !dropping) Set(true);
      e.Handled = true;
    }
    Set(false);
    DragDrop.SetAllowDrop(zone, true);
    zone.AddHandler(DragDrop.DragEnterEvent, Enter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    zone.AddHandler(DragDrop.DragOverEvent, Enter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    zone.AddHandler(DragDrop.DragLeaveEvent, (_, e) =>
    {
      var p = e.GetPosition(zone);
      // Drag-leave can fire while the pointer is still inside, so the highlight stays unless the
      // point is outside the bounds. On a 300×64 zone, (150, 30) keeps it and (0, 30) clears it.
      if (p is { X: > 0, Y: > 0 } && p.X < zone.Bounds.Width && p.Y < zone.Bounds.Height) return;
      Set(false);
    }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    zone.AddHandler(DragDrop.DropEvent, (_, e) =>
    {
      Set(false);
      // Files without a local path give null and are dropped by OfType; if no file list is
      // available, an empty list is still passed to WinIntake.drop.
      var files = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList() ?? [];
      e.Handled = true;
      WinIntake.drop(files);
    }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    return zone;
  }

  // An alert is a full-width row that jumps into the main window.
  private static Control alertRow(IconDef icon, (uint svg, uint bubble) colors, string title, string sub, Action action)
  {
    var text = Ui.VS(1, HorizontalAlignment.Left, Ui.T(title, 13.8, 600, null, 1),
      Ui.T(sub, 12.7, 400, W.c.ink2, 1));
    var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,*") };
    inner.Children.Add(TitleTile.Make(icon, colors, 32, 9));
    Grid.SetColumn(text, 2);
    text.VerticalAlignment = VerticalAlignment.Center;
    inner.Children.Add(text);
    // The transparent background makes the whole row, gaps included, respond to clicks.
    var btn = new Border { Child = inner, Background = Brushes.Transparent, Cursor = Ui.Hand };
    Ui.OnClick(btn, action);
    return btn;
  }

  // Full navigation closes the panel and brings the main window forward.
  private void open(Action then = null) { close(); WinBackground.openMain(then); }
}
