using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// The global-search dropdown. build() computes the rows on each redraw, recording one open-action per
// clickable row in matching order; `at` is the highlighted row's index, which Enter runs.
public sealed class MNavFound: Decorator
{
	string query;
	readonly Action close;
	readonly Action<string> setQuery;
	int hover = -1, at = -1;
	List<Action> opens = new();
	readonly AppModel app = AppModel.instance; readonly MRouter router = MRouter.shared; readonly Live live;
	VList<Client> clients; VList<Doc> docs;

	public MNavFound(string query, Action close, Action<string> setQuery)
	{
		this.query = query; this.close = close; this.setQuery = setQuery;
		clients = app.api.peek<VList<Client>>(a => a.clients()) ?? VList<Client>.Empty;
		docs = app.api.peek<VList<Doc>>(a => a.documents()) ?? VList<Doc>.Empty;
		live = new Live(build);
		Child = live;
		// The lists are peeked from cache first so the dropdown draws at once; a failed fetch
		// leaves the list empty and build still works from cached or stored values.
		if(clients.Count == 0 || docs.Count == 0) Job.launch(async () => {
			if(clients.Count == 0) try { clients = await app.api.clients(); } catch {}
			if(docs.Count == 0) try { docs = await app.api.documents(); } catch {}
			live.Redraw();
		});
	}
	// The business the recent searches are kept per; empty before the operator has one picked.
	string biz => app.business?.id ?? "";

	// Wraps a row's action so that opening it also records the entry and the query it was found with.
	Action keeping(RecentOpen o, Action run) { var q = query; return () => { RecentSearch.keep(app.store, biz, o, q); run(); }; }
	Control build()
	{
		var q = query.trim();
		var stack = new StackPanel { Spacing = 2 };
		// opens is rebuilt on every redraw in row order, so `at` indexes the rows just drawn.
		opens = new();
		if(q.Length == 0) buildRecent(stack);
		else
		{
			var pg = MSearch.pagesFor(q).Take(4).ToList();
			var cl = G.visibleClients(clients, q).Take(5).ToList();
			// Drafts are left out of typed search; they appear only through the recent list.
			var dc = docs.Where(d => d.status != "draft" && G.docSearchHit(d, q)).Take(5).ToList();
			var ad = MFoundAddon.matching(app, q).Take(5).ToList();
			if(pg.Count > 0)
			{
				stack.Children.Add(head("עמודים"));
				foreach(var h in pg)
					stack.Children.Add(hit(h.title, keeping(new RecentOpen("p", h.title, h.title, ""), () => router.go(h.screen))));
			}
			if(cl.Count > 0)
			{
				stack.Children.Add(head("לקוחות"));
				foreach(var c in cl)
					stack.Children.Add(hit(c.name, keeping(new RecentOpen("c", c.id, c.name, c.taxId), () => router.push(MScreen.client(c.id)))));
			}
			if(dc.Count > 0)
			{
				stack.Children.Add(head("מסמכים"));
				foreach(var d in dc)
					stack.Children.Add(hit(I18n.t(d.typeName) + " | " + d.shownNumber + " · " + d.clientName,
						keeping(new RecentOpen("d", d.id, I18n.t(d.typeName) + " | " + d.shownNumber, d.clientName),
								() => router.push(MScreen.doc(d.id)))));
			}
			if(ad.Count > 0)
			{
				stack.Children.Add(head("תוספים"));
				foreach(var ao in ad)
					stack.Children.Add(hit(ao.name, keeping(null, () => ao.open(router))));
			}
			if(pg.Count == 0 && cl.Count == 0 && dc.Count == 0 && ad.Count == 0)
				stack.Children.Add(Ext.Pad(Ui.T("לא נמצא דבר", 14.3, 400, W.c.inkMuted, 0, TextAlignment.Start), 12, 12));
		}
		// A redraw with fewer rows, for example after the lists load or an entry is removed, can
		// leave `at` past the end.
		if(at >= opens.Count) at = -1;   // the visible clickables ran out; nothing left highlighted
		var border = new Border { Child = SwiftShadow.both(stack.macLines(), (0.3, 1, 1), (0.15, 6, 2)), Padding = new Thickness(8), Width = 380,
			CornerRadius = new CornerRadius(14), Background = W.c.surface1,
			BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 2, Color = Color.FromArgb(0x4D, 0, 0, 0) },
				new[] { new BoxShadow { OffsetY = 2, Blur = 12, Color = Color.FromArgb(0x26, 0, 0, 0) } }), Margin = new Thickness(12) };
		TextElement.SetForeground(border, W.c.ink1);
		return border;
	}
	// A query change clears the highlighted row and redraws.
	public string Query { set { if(query == value) return; query = value; at = -1; live.Redraw(); } }

	// Steps the highlighted row, stopping at the last row and dropping the highlight above the first;
	// false when there's nothing to step through.
	public bool Move(int step)
	{
		if(opens.Count == 0 || step < 0 && at < 0) return false;
		// From no highlight a step down lands on row 0 (at -1 + 1); a step up from row 0 clears
		// the highlight, and a step up with none is refused above so focus can leave the dropdown.
		at = step > 0 ? Math.Min(at + 1, opens.Count - 1) : (at > 0 ? at - 1 : -1);
		live.Redraw();
		return true;
	}
	// Runs the highlighted row, closing the dropdown first unless the row is a past search, which only
	// refills the query. False when nothing is highlighted or there are no rows left.
	public bool OpenPicked()
	{
		if(at < 0 || at >= opens.Count) return false;
		var open = opens[at];
		// With an empty query the rows are recently opened entries followed by up to three past
		// searches; a past search only refills the query, so the dropdown stays open for it.
		if(query.trim().Length == 0 && pastSearch(at)) { open(); return true; }
		close(); open();
		return true;
	}

	// Whether row `at` came from the recent searches rather than the recently opened rows above them.
	bool pastSearch(int at) { var n = Math.Min(RecentSearch.load(app.store, biz).qs.Count, RecentSearch.show); return at >= opens.Count - n; }

	// Whether the empty-query dropdown has anything to show, so it isn't drawn empty.
	public static bool HasRecent(AppModel app)
	{ var r = RecentSearch.load(app.store, app.business?.id ?? ""); return r.opened.Count > 0 || r.qs.Count > 0; }

	// The three most recently opened that still exist, in order: a client or a document checked against
	// the loaded list (an inactive client is skipped), a page against MSearch.screens; then the last
	// three searches.
	void buildRecent(StackPanel v)
	{
		var r = RecentSearch.load(app.store, biz);
		var rows = new List<(RecentOpen o, IconDef i, string title, string sub, Action run)>();
		foreach(var o in r.opened)
		{
			// Three entries that still exist are shown, so stale entries further down the list
			// don't use up the slots.
			if(rows.Count >= 3) break;
			switch(o.k)
			{
				case "c":
				{
					var c = clients.FirstOrDefault(x => x.id == o.id);
					// Until the client list has loaded it is empty, and the stored name and
					// caption are shown instead of hiding the entry; once loaded, a missing or
					// inactive client drops out.
					if(clients.Count > 0 && (c == null || !c.isActive)) break;
					rows.Add((o, Icons.Client, c?.name ?? o.t, c?.taxId ?? o.d, () => router.push(MScreen.client(o.id))));
					break;
				}
				case "d": case "e":
				{
					var d = docs.FirstOrDefault(x => x.id == o.id);
					// Same rule as for clients: with no documents loaded yet the stored entry is
					// trusted, otherwise a deleted document is skipped.
					if(docs.Count > 0 && d == null) break;
					// The loaded status decides draft versus finished; without it, kind "e" stands
					// for an entry recorded as a draft, which opens in the editor.
					var draft = d != null ? d.status == "draft" : o.k == "e";
					var title = d != null ? (draft ? I18n.t(d.typeName) : I18n.t(d.typeName) + " | " + d.shownNumber) : o.t;
					rows.Add((o, draft ? Icons.Edit : Icons.Docs, title, d?.clientName ?? o.d,
						() => router.push(draft ? MScreen.editor(o.id) : MScreen.doc(o.id))));
					break;
				}
				case "p":
					var page = MSearch.screens.FirstOrDefault(x => x.id == o.id);
					if(page.screen != null) rows.Add((o, Icons.Docs, o.id, "", () => router.go(page.screen)));
					break;
			}
		}
		var recent = rows.Count; var searches = r.qs.Take(RecentSearch.show).ToList();
		if(recent > 0)
		{
			v.Children.Add(recentHead("נפתחו לאחרונה", searches.Count == 0));
			foreach(var (o, icon, title, sub, run) in rows)
				v.Children.Add(recentLine(icon, title, sub, o.k != "p",
					() => { RecentSearch.keep(app.store, biz, o, ""); run(); }, true,
					() => RecentSearch.removeOpened(app.store, biz, o)));
		}
		if(searches.Count > 0)
		{
			v.Children.Add(recentHead("חיפושים אחרונים", true));
			foreach(var q in searches)
				v.Children.Add(recentLine(Icons.Clock, q, "", true,
					() => setQuery(q), false, () => RecentSearch.removeQuery(app.store, biz, q)));
		}
	}
	// A small caption over each recent block; the last one carries the clear-all.
	Control recentHead(string t, bool clear)
	{
		var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		g.Children.Add(Ui.T(t, 12.7, 600, W.c.inkMuted));
		if(clear)
		{
			var x = Ui.T("ניקוי", 12.7, 500, W.c.series1); x.Cursor = Ui.Hand;
			// Clearing everything closes the dropdown when nothing would remain to show.
			Ui.OnClick(x, () => { RecentSearch.clear(app.store, biz); at = -1; live.Redraw(); if(!HasRecent(app)) close(); });
			Grid.SetColumn(x, 1); g.Children.Add(x);
		}
		return Ext.Pad(g, 10, 8, 10, 2);
	}
	// One row: icon, title with the caption under it, and an x shown on hover or highlight to drop just
	// this entry. The x handles its press first so the row's click that follows is ignored.
	Control recentLine(IconDef icon, string title, string sub, bool raw, Action run, bool close, Action remove)
	{
		var i = opens.Count; var on = at == i || hover == i;
		// The index i is taken before the add, so it equals this row's position in opens and the
		// highlight test above matches the Enter target.
		opens.Add(close ? run : () => { at = -1; run(); }); // a row that keeps the dropdown open drops the highlight
		var col = new StackPanel { Spacing = 1 };
		col.Children.Add(Ui.TV(raw ? title : I18n.t(title), 14.9, 400, null, 1).natural());
		if(sub.Length > 0) col.Children.Add(Ui.TV(sub, 12.7, 400, W.c.inkMuted, 1).natural());
		var xb = new Border { Width = 22, Height = 22, Background = Brushes.Transparent, Cursor = Ui.Hand, Opacity = on ? 1 : 0,
			Child = new IconView(DeskIcons.X, 10, W.c.inkMuted) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
		ToolTip.SetTip(xb, I18n.t("הסרה"));
		var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
		g.Children.Add(new IconView(icon, 16, W.c.inkMuted) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
		Grid.SetColumn(col, 1); g.Children.Add(col);
		Grid.SetColumn(xb, 2); g.Children.Add(xb);
		var row = new Border { Child = g, Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(7), Background = on ? W.c.wash : Brushes.Transparent, Cursor = Ui.Hand };
		row.PointerEntered += (_, _) => { if(hover != i) { hover = i; live.Redraw(); } };
		row.PointerExited += (_, _) => { if(hover == i) { hover = -1; live.Redraw(); } };
		var removing = false;
		// The x sets removing before the row's click arrives, so the same gesture doesn't also
		// open the entry; the dropdown closes once the last recent entry is gone.
		xb.PointerPressed += (_, e) => { removing = true; e.Handled = true; remove(); at = hover = -1; live.Redraw(); if(!HasRecent(app)) this.close(); };
		Ui.OnClick(row, () => { if(removing) { removing = false; return; } if(close) { this.close(); run(); } else { at = -1; run(); } });
		return Ui.Fill(row);
	}
	static Control head(string t) => Ext.Pad(Ui.T(t, 12.7, 600, W.c.inkMuted), 10, 8, 10, 2);
	Control hit(string t, Action action)
	{
		var i = opens.Count; var on = at == i;
		opens.Add(action);
		var l = new Border { Child = Ui.TV(I18n.t(t), 14.9, 400, null, 1).natural(), Padding = new Thickness(10, 7), Background = on ? W.c.wash : Brushes.Transparent, Cursor = Ui.Hand };
		Hover.HoverRow(l, 7, W.c.wash);  // the shared text-row hover
		Ui.OnClick(l, () => { action(); close(); });
		return Ui.Fill(l);
	}
}
