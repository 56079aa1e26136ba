/*
 * Shows one rental out of a client's list of rentals and keeps it in step with the server. The
 * constructor picks which rental to show from MRentalStore and the list, then load() fetches a
 * fresh copy, using a sequence number to drop replies that arrive after the user has switched
 * rentals. The view has two layers. body re-runs build() to show a checks view, a contract view or
 * an account view. sheetHost holds overlay sheets, which sheets() rebuilds from scratch out of the
 * flag fields. Button handlers and the public Open methods set a flag and call sheets(). Sheet
 * callbacks that return an updated rental store it in r and MRentalStore.shared.one and then
 * redraw, so both layers show the same rental.
 */
namespace Norvirex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input.Platform;

/// <summary>צפייה בשכירות: חשבון, מסמכים, קבלות, צ'קים</summary>
public sealed class MRentalPane : Decorator
{
	readonly AppModel app = AppModel.instance;
	readonly MRouter router = MRouter.shared;
	/// <summary>
	/// Overlay panel supplied by the caller; sheets() clears all of its children on every rebuild.
	/// </summary>
	readonly Panel sheetHost;
	/// <summary>
	/// Built with build as its content; Redraw is called whenever a field that build reads changes.
	/// </summary>
	readonly Live body;
	/// <summary>כל השכירויות של הלקוח</summary>
	List<Rental> rents;
	/// <summary>
	/// The lease and checks flags choose the view in build(); checks is tested first, so it wins
	/// when both are set.
	/// </summary>
	bool lease;
	bool checks;
	/// <summary>
	/// Passed to the checks pane; its callback sets it to true and nothing here sets it back.
	/// </summary>
	bool ckAll;
	bool ckAdding;
	bool charging;
	/// <summary>
	/// ckEdit, ckIssued and ckOpen are tried in that order in sheets(), so at most one check sheet
	/// shows at a time.
	/// </summary>
	RentalCheck ckOpen;
	RentalCheck ckEdit;
	(RentalCheck k, string doc)? ckIssued;
	RentalCharge chargeOpen;
	string curId;
	/// <summary>
	/// The rental on screen; null while loading, in which case build() shows the error or a loading
	/// indicator instead.
	/// </summary>
	Rental r;
	string error;
	bool ending;
	bool busy;
	bool making;
	bool renewing;
	bool stepping;
	/// <summary>
	/// Bumped by every load(); a reply whose captured value no longer matches belongs to an older
	/// request.
	/// </summary>
	int seq;

	/// <summary>rents: כל השכירויות של הלקוח</summary>
	public MRentalPane(List<Rental> rents, bool lease, Panel sheetHost)
	{
		this.rents = rents;
		this.lease = lease;
		this.sheetHost = sheetHost;
		var cur = MRentalStore.shared.cur;
		// Keeps the store's current id if it is in the list, else takes the first active rental,
		// else the first one. For example, with [A ended, B active] and a stored id that is not in
		// the list, B is chosen.
		curId = rents.FirstOrDefault(x => x.id == cur) is { } keep ? keep.id : rents.FirstOrDefault(x => x.active)?.id ?? rents[0].id;
		var one = MRentalStore.shared.one;
		// Reuses the cached copy only when it is the chosen rental, so the pane draws at once
		// while load() still fetches a fresh one.
		if (one != null && one.id == curId)
		{
			r = one;
		}
		body = new(build);
		Child = body;
		load();
	}

	/// <summary>רשימת השכירויות התעדכנה ברקע</summary>
	public void Set(List<Rental> list, bool lease, bool checks = false)
	{
		rents = list;
		// Picks a new rental only when the current id has left a non-empty list; an empty list
		// leaves the current rental as it is.
		if (rents.Count > 0 && rents.All(x => x.id != curId))
		{
			curId = (rents.FirstOrDefault(x => x.active) ?? rents[0]).id;
			r = null;
			load();
		}
		// Redraws only when the view mode changes; a new id is redrawn by load() instead.
		if (this.lease != lease || this.checks != checks)
		{
			this.lease = lease;
			this.checks = checks;
			body.Redraw();
		}
	}

	/// <summary>שכירות שהשתנתה במסך אחר: העמוד עליה מוצג מיד</summary>
	void took(Rental nr)
	{
		r = nr;
		MRentalStore.shared.one = nr;
		redraw();
	}

	void load()
	{
		// Captures the id and a new sequence number together, so the async reply can be matched to
		// this request.
		var q = (id: curId, my: ++seq);
		MRentalStore.shared.cur = q.id;
		Job.launch(async () =>
		{
			try
			{
				var fresh = await app.api.rental(q.id);
				// A newer load has started (for example the user picked another rental), so this
				// result is dropped before it can overwrite r.
				if (q.my != seq) return;
				r = fresh;
				MRentalStore.shared.one = fresh;
				// renewNext is a one-shot request: it is cleared here so that renewal opens only
				// after this single load.
				if (MRentalStore.shared.renewNext == q.id && fresh.active && app.can("documents.draft"))
				{
					// חוזה חדש שנקלט: מיד אחרי הטעינה נפתח חידוש החוזה
					MRentalStore.shared.renewNext = "";
					renewing = true;
				}
				// Open sheets were built against the old rental, so they are rebuilt around the
				// fresh one.
				if (renewing || stepping || ckAdding || charging)
				{
					sheets();
				}
			}
			catch (Exception e)
			{
				// Stale failures are ignored the same way as stale successes.
				if (q.my != seq) return;
				// מציגים שגיאה רק אם אין מה להראות בכלל
				if (r == null)
				{
					error = (e as ApiException)?.message ?? e.Message;
				}
			}
			// Reached after both success and a non-stale failure, so loading gives way to the
			// rental or the error.
			body.Redraw();
		});
	}

	/// <summary>
	/// Every path that changes r goes through here, so the body and the sheets are both rebuilt
	/// from the same state.
	/// </summary>
	void redraw()
	{
		body.Redraw();
		sheets();
	}

	void sheets()
	{
		// Rebuilds from nothing. Each open flag adds its sheet in a fixed order, so several sheets
		// can be stacked. A close callback clears its own flag and calls back into this method.
		sheetHost.Children.Clear();
		// The building sheet needs a loaded rental; while r is null the flag stays set but nothing
		// shows.
		if (making && r is { } mf)
		{
			sheetHost.Children.Add(MTenants.makeBuildingSheet(app, mf, () =>
			{
				making = false;
				sheets();
			}, bid =>
			{
				making = false;
				// After a change, app.rentals is cleared here and in every other mutation in this
				// class.
				app.rentals = null;
				sheets();
				router.push(MScreen.rentalBuilding(bid));
			}));
		}
		if (ending && r is { } x)
		{
			sheetHost.Children.Add(new MSheet(I18n.t("סיום השכירות"), () =>
			{
				ending = false;
				sheets();
			}, Ui.T("מהיום אין חודשים חדשים והטיוטה החודשית נעצרת. המסמכים נשארים בכרטיס הלקוח.", 15.4, 400, W.c.ink2).With(t =>
			{
				t.Margin = new(0, 10, 0, 0);
			}), 440, null, Ui.VS(9, children:
			[
				new MBtn("סיום השכירות", MBtnKind.danger, false, null, busy, false, true, () => Job.launch(() => end(x, false))),
				new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, () =>
				{
					ending = false;
					sheets();
				}),
			])));
		}
		if (renewing && r is { } reR)
		{
			sheetHost.Children.Add(MTenants.renewSheet(app, reR, () =>
			{
				renewing = false;
				sheets();
			}, nr =>
			{
				renewing = false;
				r = nr;
				MRentalStore.shared.one = nr;
				app.rentals = null;
				redraw();
			}));
		}
		if (stepping && r is { } reS)
		{
			sheetHost.Children.Add(MTenants.rentStepSheet(app, reS, () =>
			{
				stepping = false;
				sheets();
			}, nr =>
			{
				stepping = false;
				r = nr;
				MRentalStore.shared.one = nr;
				app.rentals = null;
				redraw();
			}));
		}
		if (r is { } c)
		{
			if (ckAdding)
			{
				sheetHost.Children.Add(RtChecks.checksAddSheet(app, c, () =>
				{
					ckAdding = false;
					sheets();
				}, nr =>
				{
					ckAdding = false;
					took(nr);
				}));
			}
			// An open edit sheet hides the issued and detail sheets, and an issued sheet hides the
			// detail sheet.
			if (ckEdit is { } ce)
			{
				sheetHost.Children.Add(RtChecks.checkEditSheet(app, ce, () =>
				{
					ckEdit = null;
					sheets();
				}, nr =>
				{
					ckEdit = null;
					took(nr);
				}));
			}
			else if (ckIssued is (var ik, var idoc))
			{
				sheetHost.Children.Add(RtChecks.issuedSheet(app, router, c, ik, idoc, () =>
				{
					ckIssued = null;
					sheets();
				}));
			}
			else if (ckOpen is { } ok)
			{
				sheetHost.Children.Add(RtChecks.checkSheet(app, router, c, ok, () =>
				{
					ckOpen = null;
					sheets();
				}, nr =>
				{
					ckOpen = null;
					took(nr);
				}, () =>
				{
					// Moving from the check detail to editing swaps the flags, so the else-if
					// chain then shows only the edit sheet.
					ckEdit = ok;
					ckOpen = null;
					sheets();
				}, doc =>
				{
					// Keeps the check together with the document id the detail sheet reported, for
					// the issued sheet.
					ckIssued = (ok, doc);
					ckOpen = null;
					sheets();
				}));
			}
			if (charging)
			{
				sheetHost.Children.Add(RtChecks.chargeAddSheet(app, router, c, () =>
				{
					charging = false;
					sheets();
				}, (nr, doc) =>
				{
					charging = false;
					took(nr);
					// An empty document id means nothing was created to open.
					if (doc.Length > 0)
					{
						router.push(MScreen.doc(doc));
					}
				}));
			}
			if (chargeOpen is { } ch)
			{
				sheetHost.Children.Add(RtChecks.chargeSheet(app, router, ch, () =>
				{
					chargeOpen = null;
					sheets();
				}, nr =>
				{
					chargeOpen = null;
					took(nr);
				}));
			}
		}
	}

	/// <summary>פתיחת הוספת צ'קים מחוץ למסך</summary>
	public void OpenChecksAdd()
	{
		// These public entry points set the same flags as the in-pane buttons, so the sheets
		// behave the same whichever way they were opened.
		ckAdding = true;
		sheets();
	}

	/// <summary>פתיחת חיוב נוסף</summary>
	public void OpenCharge()
	{
		charging = true;
		sheets();
	}

	/// <summary>פתיחת חידוש החוזה</summary>
	public void OpenRenew()
	{
		renewing = true;
		sheets();
	}

	/// <summary>פתיחת שינוי שכר הדירה</summary>
	public void OpenRentStep()
	{
		stepping = true;
		sheets();
	}

	/// <summary>
	/// Rebuilds the whole body on each Redraw: an optional rental picker, then one of the three
	/// views, or the error, or a loading indicator.
	/// </summary>
	Control build()
	{
		var list = new StackPanel();
		// אם יש כמה שכירויות, בוחרים ביניהן בתוך הכרטיס עצמו
		if (rents.Count > 1)
		{
			var pick = Ui.HS(8);
			foreach (var item in rents)
			{
				var xid = item.id;
				// The label falls back to the address when what is empty; the current rental gets
				// the grey kind.
				pick.Children.Add(new MBtn(item.what.Length == 0 ? item.address : item.what, xid == curId ? MBtnKind.grey : MBtnKind.ghost, true, null, false, false, false, () =>
				{
					// Clicking the rental already shown does nothing, so it does not start a
					// needless reload.
					if (xid == curId) return;
					curId = xid;
					// Clearing r and error makes build() show the loading indicator until load()
					// finishes.
					r = null;
					error = null;
					body.Redraw();
					load();
				}));
			}
			pick.Margin = new(46, 24, 46, 0);
			list.Children.Add(pick);
		}
		if (r is { } x)
		{
			if (checks)
			{
				list.Children.Add(RtChecks.pane(app, x, app.can("documents.draft"), ckAll, () =>
				{
					ckAll = true;
					body.Redraw();
				}, k =>
				{
					ckOpen = k;
					sheets();
				}, () =>
				{
					ckAdding = true;
					sheets();
				}));
			}
			else if (lease)
			{
				var col = new StackPanel { Spacing = 16, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(44, 36, 44, 42) };
				// contract() returns a null entry when the user may not edit, so null entries are
				// filtered out here.
				foreach (var cm in contract(x, app.can("documents.draft")))
				{
					if (cm != null)
					{
						col.Children.Add(cm);
					}
				}
				list.Children.Add(col);
			}
			else
			{
				foreach (var rm in rent(x))
				{
					list.Children.Add(rm);
				}
			}
		}
		else if (error != null)
		{
			list.Children.Add(MError.Make(error).With(e => e.Margin = new(44)));
		}
		else
		{
			list.Children.Add(MLoading.Make().With(l => l.Margin = new(44)));
		}
		return list;
	}

	/// <summary>אזור החשבון בכרטיס: דמי שכירות, תשלום הבא, ופעולה חודשית</summary>
	List<Control> rent(Rental x)
	{
		var canEdit = app.can("documents.draft");
		// Only an active rental has a current month to act on.
		var act = x.active ? Rt.actMonth(x) : null;
		// המסמך של החודש המוצג
		var md = Rt.monthDoc(x, act);
		var col = new List<Control>();
		// הנתונים העיקריים בראש: דמי שכירות בחודש, ותאריך התשלום הבא
		var nd = MTenants.nextDue(x);
		var head = Ui.HS(56, children:
		[
			fig("שכר דירה בחודש", x.monthAmount),
			fig("יתרה פתוחה", x.open),
			Ui.VS(8, HorizontalAlignment.Left, children:
			[
				Ui.TV(nd != null ? G.heDate(nd) : "—", 31, 400).With(t => t.Height = 34),
				Ui.T("התשלום הבא", 15.4, 400, W.c.ink2),
			]),
		]);
		head.Margin = new(46, 44, 46, 30);
		col.Add(head);
		// הפעולה לחודש הנוכחי
		var acts = Ui.HS(8);
		// הצ'ק של החודש לפי ה-id
		var monthCheck = act?.check is { } cr ? x.checks.FirstOrDefault(k => k.id == cr.id) : null;
		// Actions for the current month are checked in order: a check waiting to be deposited,
		// then a deposited check whose document is still a draft, then the general document
		// action.
		if (act != null && canEdit && monthCheck != null && monthCheck.status == "wait")
		{
			// הצ'ק של החודש ממתין להפקדה
			acts.Children.Add(new MBtn(I18n.t("הצ׳ק של {0} הופקד").Replace("{0}", I18n.t(RentalWords.monthOnly(act.period))), MBtnKind.blue, true, null, false, false, false, () => Job.launch(async () =>
			{
				try
				{
					// The server returns the updated rental and a document id; an empty id means
					// there is no document to open.
					var (nr, doc2) = await app.api.depositCheck(monthCheck.id);
					app.rentals = null;
					took(nr);
					app.toast("הקבלה מוכנה. בודקים ומפיקים.");
					if (doc2.Length > 0)
					{
						router.push(MScreen.doc(doc2));
					}
				}
				catch (Exception e)
				{
					app.toast((e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.");
				}
			})));
		}
		else if (act != null && canEdit && monthCheck != null && monthCheck.status == "deposited" && monthCheck.doc is { } ckd && ckd.status == "draft")
		{
			// הצ'ק הופקד: הקבלה מוכנה, מפיקים אותה בלחיצה
			acts.Children.Add(new MBtn(I18n.t("הפקת {0} ל{1}").Replace("{0}", I18n.t(ckd.typeName)).Replace("{1}", I18n.t(RentalWords.monthOnly(act.period))), MBtnKind.blue, true, null, false, false, false, () => router.push(MScreen.doc(ckd.id))));
		}
		else if (act != null && canEdit)
		{
			var per = I18n.t(RentalWords.monthOnly(act.period));
			// The label is chosen like this. A draft document offers to issue it. An issued
			// document that is not a tax_receipt offers a receipt. Otherwise the label follows the
			// rental's own type. For example, with no month document and type "receipt", a receipt
			// is offered; with an issued tax_invoice for the month, a receipt is offered too.
			var actLabel = md is { status: "draft" }
				? I18n.t("הפקת {0} ל{1}").Replace("{0}", I18n.t(md.typeName)).Replace("{1}", per)
				: md is { status: "issued" } && md.type != "tax_receipt"
					? I18n.t("קבלה על {0}").Replace("{0}", per)
					: x.type == "tax_receipt"
						? I18n.t("חשבונית מס קבלה על {0}").Replace("{0}", per)
						: x.type == "receipt" ? I18n.t("קבלה על {0}").Replace("{0}", per) : I18n.t("חשבונית על {0}").Replace("{0}", per);
			acts.Children.Add(new MBtn(actLabel, MBtnKind.blue, true, null, false, false, false, () =>
			{
				// Opens the month's document when there is one, otherwise opens document creation
				// for the client.
				if (md != null)
				{
					router.push(MScreen.doc(md.id));
				}
				else
				{
					router.push(MScreen.wtype(x.clientId));
				}
			}));
		}
		// Reminders are offered only for a month marked late, and only to users who may send
		// documents.
		if (act != null && act.status == "late" && app.can("documents.send"))
		{
			acts.Children.Add(new MBtn("תזכורת", MBtnKind.grey, true, null, false, false, false, () => Job.launch(async () =>
			{
				if (md != null && md.status == "issued")
				{
					// מסמך שהונפק: עוברים אליו
					router.push(MScreen.doc(md.id));
					return;
				}
				// נוסח התזכורת מועתק ללוח
				var due = Math.Max(0, act.amount - act.paid);
				var text = $"שלום {x.clientName.Trim()}, תזכורת: שכר הדירה ל{RentalWords.monthOnly(act.period)} ({Rt.money(due)}) עוד לא התקבל. תודה!";
				// The text is copied only when a top window with a clipboard exists, but the toast
				// is shown in either case.
				if (WinFiles.top?.Clipboard is { } clip)
				{
					await clip.SetTextAsync(text);
				}
				app.toast("נוסח התזכורת הועתק. מדביקים בוואטסאפ או במייל לשוכר.");
			})));
		}
		// הקישור לבניין המשויך, או הגדרת השכירות כבניין
		if (x.buildingId.Length > 0)
		{
			var bid = x.buildingId;
			acts.Children.Add(new MBtn(x.buildingName, MBtnKind.grey, true, Icons.Building, false, false, false, () => router.push(MScreen.rentalBuilding(bid))));
		}
		else if (x.active && canEdit)
		{
			acts.Children.Add(new MBtn("הגדרה כבניין", MBtnKind.grey, true, Icons.Building, false, false, false, () =>
			{
				making = true;
				sheets();
			}));
		}
		// בצד אחד הפעולות, ובצד השני כתובת הדירה
		var actLine = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new(46, 0, 46, 22) };
		actLine.Children.Add(acts);
		var addr = Ui.TV(x.what, 14, 400, W.c.ink2, 1);
		addr.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(addr, 2);
		actLine.Children.Add(addr);
		col.Add(actLine);
		// השכירות הסתיימה: מסמנים את זה
		if (!x.active)
		{
			col.Add(new Border
			{
				Child = Ui.TV(I18n.t("השכירות הסתיימה ב-{0}").Replace("{0}", G.heDate(x.endedOn.Length == 0 ? x.endsOn : x.endedOn)), 13.8, 600, W.c.Dark ? Addon.C(0xFFF0C66A) : Addon.C(0xFF7A5300), 1),
				Padding = new(12, 6),
				CornerRadius = new(999),
				Background = W.c.Dark ? Addon.C(0xFF3A2F12) : Addon.C(0xFFFDF1D3),
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new(46, 0, 46, 16),
			});
		}
		// החוזה הסתיים אבל שוכרים עדיין: מציינים את זה ומציעים חידוש או סיום בהודעה אחת
		if (x.pastEnd)
		{
			var ended = new Border
			{
				Child = Ui.TV(I18n.t("החוזה הסתיים ב-{0}. השכירות ממשיכה מחודש לחודש.").Replace("{0}", G.heDate(x.endsOn)), 13.8, 600, W.c.Dark ? Addon.C(0xFFF5B301) : Addon.C(0xFF8A5A00), 0),
				Padding = new(12, 8),
				CornerRadius = new(12),
				Background = W.c.Dark ? Addon.C(0xFF3D3214) : Addon.C(0xFFFDF0CC),
			};
			var after = Ui.VS(10, children:
			[
				ended
			]);
			if (canEdit)
			{
				after.Children.Add(Ui.HS(8, children:
				[
					new MBtn("חידוש החוזה", MBtnKind.blue, true, null, false, false, false, () =>
					{
						renewing = true;
						sheets();
					}),
					new MBtn("סיום השכירות", MBtnKind.grey, true, null, false, false, false, () =>
					{
						ending = true;
						sheets();
					}),
				]));
			}
			after.Margin = new(46, 0, 46, 16);
			col.Add(after);
		}
		// חיוב חד פעמי נוסף
		if (canEdit && x.active)
		{
			col.Add(Ui.Button(Ui.TV("+ " + I18n.t("חיוב נוסף"), 14.4, 600, W.c.seriesInk, 1), () =>
			{
				charging = true;
				sheets();
			}).With(b => { b.HorizontalAlignment = HorizontalAlignment.Left; b.Margin = new(46, 0, 46, 16); }));
		}
		// A one-pixel divider above the months table.
		col.Add(new Border { Height = 1, Background = W.c.border });
		col.Add(months(x));
		return col;
	}

	/// <summary>טבלת החודשים בכרטיס השכירות</summary>
	Control months(Rental x)
	{
		// With no months yet, shows when counting begins: countFrom if set, otherwise startsOn.
		if (x.months.Count == 0)
		{
			return Ui.TV(I18n.t("החודש הראשון: {0}").Replace("{0}", G.heDate(x.countFrom.Length > 0 ? x.countFrom : x.startsOn)), 15.4, 400, W.c.inkMuted, 0).With(t => t.Margin = new(46, 18));
		}
		Control br = tableRow(Ui.T("חודש", 13, 400, W.c.inkMuted), Ui.T("שכר דירה", 13, 400, W.c.inkMuted), Ui.T("מסמך", 13, 400, W.c.inkMuted), Ui.T("מצב", 13, 400, W.c.inkMuted)).With(g => g.Height = 40);
		var col = new StackPanel();
		col.Children.Add(br);
		for (var i = 0; i < x.months.Count; i++)
		{
			var mo = x.months[i];
			if (i > 0)
			{
				col.Children.Add(MRowLine.Make().With(l => l.Margin = new(20, 0)));
			}
			// כל מסמך של החודש כקישור נפרד
			var r = Ui.HS(6);
			if (mo.docs.Count == 0)
			{
				r.Children.Add(Ui.T("אין מסמך", 13.4, 400, W.c.inkMuted, 1));
			}
			// Documents with the same id are shown once, keeping the first one.
			foreach (var d in mo.docs.GroupBy(d => d.id).Select(g => g.First()))
			{
				var did = d.id;
				// A document with an empty number is shown with a draft marker instead of a
				// number.
				r.Children.Add(Ui.Button(Ui.TV(I18n.t(d.typeName) + (d.number.Length == 0 ? " · " + I18n.t("טיוטה") : " | " + d.number), 13.4, 400, W.c.seriesInk, 1), () => router.push(MScreen.doc(did))));
			}
			var rStack = Ui.VS(3, HorizontalAlignment.Left, children:
			[
				Rt.chip(mo),
				mo.paid > 0 && mo.paid < mo.amount ? Ui.TV(I18n.t("התקבלו {0}").Replace("{0}", Rt.money(mo.paid)), 12.4, 400, W.c.inkMuted, 0) : null,
			]);
			// A debt row shows Rt.debtLine for the rental. Any other row shows the month name
			// followed by the first four characters of period, or fewer if period is shorter.
			var row = tableRow(Ui.TV(mo.debt ? Rt.debtLine(x) : I18n.t(RentalWords.monthOnly(mo.period)) + " " + mo.period[..Math.Min(4, mo.period.Length)], 14.9, 600, null, 1), MAmount.Make(Rt.money(mo.amount), 14.9, 400), r, rStack).With(g => g.MinHeight = 54);
			col.Children.Add(row);
			// Extra charges for the month come as their own row when chargeRows returns one;
			// clicking a charge opens its sheet.
			if (RtChecks.chargeRows(x, mo, g =>
			{
				chargeOpen = g;
				sheets();
			}) is { } add)
			{
				col.Children.Add(add);
			}
		}
		// שכירות שנספרת מאמצע התקופה
		if (x.countFrom.Length > 0)
		{
			col.Children.Add(Ui.TV(I18n.t("נספר מ-{0}").Replace("{0}", G.heDate(x.countFrom)), 13, 400, W.c.inkMuted, 0).With(t =>
			{
				t.HorizontalAlignment = HorizontalAlignment.Center;
				t.Margin = new(0, 14);
			}));
		}
		return col;
	}

	/// <summary>נתון עם ₪ זעיר ומספר גדול, כמו בכרטיס</summary>
	static Control fig(string label, decimal v)
	{
		// Drops the shekel sign and splits once at the first dot, so that the whole part can be
		// drawn large. For example, if G.money gave "₪1,250.50", the parts would be "1,250" and
		// "50", and "." is added back before the fraction.
		var p = G.money(v).Replace("₪", "").Split('.', 2);
		var b = new TextBlock { FlowDirection = FlowDirection.LeftToRight, Height = 34, FontFamily = Fonts.Rubik, Foreground = W.c.ink1 };
		b.Inlines = new() { new Run("₪ ") { FontSize = Fonts.rubik(17.36) }, new Run(p[0]) { FontSize = Fonts.rubik(31) }, new Run(p.Length > 1 ? "." + p[1] : "") { FontSize = Fonts.rubik(17.36) } };
		return Ui.VS(8, HorizontalAlignment.Left, children:
		[
			b,
			Ui.T(label, 15.4, 400, W.c.ink2),
		]);
	}

	/// <summary>שורת טבלה בארבעה טורים</summary>
	internal static Grid tableRow(params Control[] cells)
	{
		// Fixed widths for the month, amount and status columns, with the documents column taking
		// the rest. A null cell is skipped but the cells after it keep their column index. The
		// last cell gets no right margin.
		var g = new Grid { ColumnDefinitions = new("170,110,*,150"), Margin = new(46, 0) };
		for (var i = 0; i < cells.Length; i++)
		{
			if (cells[i] is { } cell)
			{
				cell.VerticalAlignment = VerticalAlignment.Center;
				cell.HorizontalAlignment = HorizontalAlignment.Left;
				if (i < cells.Length - 1)
				{
					cell.Margin = new(0, 0, 14, 0);
				}
				Grid.SetColumn(cell, i);
				g.Children.Add(cell);
			}
		}
		return g;
	}

	Control[] contract(Rental x, bool canEdit)
	{
		// המע״מ נקבע לפי סוג המסמך
		var hasVat = x.type is "tax_invoice" or "proforma" or "tax_receipt";
		// עוסק פטור לא נותן מע״מ: הסימון "לא כולל מע״מ" לא רלוונטי אליו
		var exempt = app.business?.entityType == "osek_patur";
		var col = new List<Control>
		{
			MCardHead.Make(I18n.t("החוזה")),
			Rt.kv("תקופה", x.endsOn.Length == 0 ? I18n.t("מ-{0}").Replace("{0}", G.heDate(x.termStartsOn.Length > 0 ? x.termStartsOn : x.startsOn)) : I18n.t("{0} עד {1}").Replace("{0}", G.heDate(x.termStartsOn.Length > 0 ? x.termStartsOn : x.startsOn)).Replace("{1}", G.heDate(x.endsOn))),
		};
		// The marker is added only when the type carries VAT, the rent is entered without VAT, and
		// the business is not exempt.
		var tail = (hasVat && !x.rentIncludesVat && !exempt ? " " + I18n.t("+ מע״מ") : "");
		// שכר דירה אחיד או משתנה, הטבלה מביאה את כל התקופות
		var steps = x.rents.OrderBy(s => s.from, StringComparer.Ordinal).ToList();
		if (steps.Count == 0)
		{
			col.Add(Rt.kv("שכר דירה", Rt.money(x.rent) + tail));
		}
		else
		{
			// שכר הדירה הבסיסי עד שהשינוי הראשון נכנס לתוקף
			var first = x.firstMonth.Length > 0 ? x.firstMonth : ((x.countFrom.Length > 0 ? x.countFrom : x.startsOn) is { Length: >= 7 } f ? f[..7] : "");
			// The base rent gets its own row, ending the day before the first step, only when the
			// first step starts after the first month. If they are the same month, that row is
			// left out.
			if (string.CompareOrdinal(steps[0].from, first) > 0)
			{
				col.Add(Rt.kv("שכר דירה", Rt.money(x.rent) + tail, I18n.t("עד {0}").Replace("{0}", G.heDate(Rt.dayBefore(steps[0].from)))));
			}
			foreach (var s in steps)
			{
				// Each step is shown from the first day of its month.
				col.Add(Rt.kv("שכר דירה", Rt.money(s.rent) + tail, I18n.t("מ-{0}").Replace("{0}", G.heDate(s.from + "-01"))));
			}
		}
		col.Add(Rt.kv("מועד תשלום", I18n.t("ב-{0} בכל חודש").Replace("{0}", $"{x.payDay}")));
		col.Add(Rt.kv("אמצעי תשלום", I18n.t(RentalWords.method(x.payMethod))));
		col.Add(Rt.kv("המסמך של כל חודש", I18n.t(x.typeName)));
		if (canEdit && x.active)
		{
			col.Add(new MBtn("שינוי שכר דירה", MBtnKind.grey, true, Icons.Plus, false, false, false, () =>
			{
				stepping = true;
				sheets();
			}).With(b => b.Margin = new(0, 4)));
		}
		if (x.guaranteeKind.Length > 0 || x.guaranteeAmount > 0)
		{
			// Amount and end date are joined with a separator, and empty parts are dropped.
			var t = new[] { x.guaranteeAmount > 0 ? Rt.money(x.guaranteeAmount.GetValueOrDefault()) : "", x.guaranteeUntil.Length == 0 ? "" : I18n.t("עד {0}").Replace("{0}", G.heDate(x.guaranteeUntil)) };
			col.Add(Rt.kv(x.guaranteeKind.Length == 0 ? "ערבות או פיקדון" : x.guaranteeKind, string.Join(" · ", t.Where(s => s.Length > 0))));
		}
		var cards = new List<Control>
		{
			MCardHead.Make(I18n.t("כל חודש")),
		};
		// A receipt-type rental has no monthly draft, so an explanation is shown instead of the
		// auto-draft switch.
		if (x.type == "receipt")
		{
			cards.Add(Ui.T("הקבלה נעשית כשהכסף מגיע: מכאן, מכרטיס הלקוח או מתנועות הבנק.", 13.8, 400, W.c.ink2));
		}
		else
		{
			cards.Add(Rt.switchRow(I18n.t("טיוטת {0} ב-{1} לחודש").Replace("{0}", I18n.t(x.typeName)).Replace("{1}", $"{x.payDay}"), x.autoDraft, canEdit, v => Job.launch(() => setFlag(x, remind: null, autoDraft: v))));
		}
		if (x.type is "tax_invoice" or "proforma")
		{
			// The tenant reminder applies only to invoice-style types, and changing it also needs
			// the client edit permission.
			cards.Add(Rt.switchRow(I18n.t("תזכורת לשוכר כשהתשלום מאחר"), x.remind, canEdit && app.can("clients.edit"), v => Job.launch(() => setFlag(x, remind: v))));
		}
		var fileRows = new List<Control>
		{
			MCardHead.Make(I18n.t("קבצים")),
		};
		// The empty-list text shows only for users who cannot edit; editors see the attach button
		// instead.
		if (x.files.Count == 0 && !canEdit)
		{
			fileRows.Add(Ui.T("אין קבצים", 13.8, 400, W.c.inkMuted));
		}
		foreach (var f in x.files)
		{
			var fx = f;
			var t = Ui.TV(f.name, 14.3, 400, null, 1);
			t.TextDecorations = TextDecorations.Underline;
			Control rm = new Panel();
			if (canEdit)
			{
				rm = Ui.Button(new Border { Width = 26, Height = 26, CornerRadius = new(13), Background = W.c.plane, Child = Ui.Frame(Ui.Icon(Icons.Close, 12, W.c.critical)) }, () => Job.launch(() => removeFile(fx)));
				ToolTip.SetTip(rm, I18n.t("הסרת הקובץ"));
			}
			fileRows.Add(Ui.Fill(
				Ui.Row(8, children:
				[
					Ui.Icon(Icons.Docs, 17, Addon.C(0xFFE2557F)),
					Ui.Button(t, () => Job.launch(() => download(fx))),
					Ui.Spring(),
					rm,
				]).With(r => r.MinHeight = 36)));
		}
		if (canEdit)
		{
			fileRows.Add(new MBtn("צירוף קובץ", MBtnKind.grey, true, Icons.Plus, false, false, false, () => Job.launch(() => addFile(x))).With(b => b.Margin = new(0, 6, 0, 0)));
		}
		Control actions = null;
		if (canEdit)
		{
			actions = Ui.HS(10, children:
			[
				new MBtn("עריכת השכירות", MBtnKind.grey, false, null, false, false, false, () =>
				{
					// The rental is stored in MRentalStore before navigating, so the form can open
					// with it.
					MRentalStore.shared.edit = x;
					router.push(MScreen.rentalForm(x.id));
				}),
				x.active
					? new MBtn("סיום השכירות", MBtnKind.danger, false, null, false, false, false, () =>
					{
						ending = true;
						sheets();
					})
					: new MBtn("החזרת השכירות", MBtnKind.grey, false, null, busy, false, false, () => Job.launch(() => end(x, true))),
			]);
		}
		// actions is null without edit rights; the lease view skips null entries.
		return new Control[] { MCard.Make(22, col.ToArray()), MCard.Make(22, cards.ToArray()), MCard.Make(22, fileRows.ToArray()), actions };
	}

	/// <summary>מחיקת קובץ מהשכירות</summary>
	async Task removeFile(RentalFile f)
	{
		try
		{
			// The local list is changed only after the server deletes the file. The pane is
			// redrawn whether or not the delete succeeds.
			await app.api.rentalFileDelete(f.id);
			r?.files.RemoveAll(x => x.id == f.id);
		}
		catch (Exception e)
		{
			app.toast((e as ApiException)?.message ?? "לא נמחק. אפשר לנסות שוב.");
		}
		redraw();
	}

	/// <summary>הורדת קובץ שצורף לשכירות</summary>
	async Task download(RentalFile f)
	{
		try
		{
			var b = await app.api.rentalFile(f.id);
			// A null result is treated as a file that was not found rather than as an error.
			if (b == null)
			{
				app.toast("הקובץ לא נמצא");
				return;
			}
			await WinFiles.save(b, f.name);
		}
		catch (Exception e)
		{
			app.toast((e as ApiException)?.message ?? "ההורדה נכשלה");
		}
	}

	/// <summary>בחירת קובץ מהמחשב וצירופו לשכירות</summary>
	async Task addFile(Rental x)
	{
		// A single file is picked; cancelling returns no path, and the method stops quietly.
		var picked = await WinImport.pick(["*.pdf", "*.png", "*.jpg", "*.jpeg"], false);
		var path = picked.FirstOrDefault();
		if (path == null)
		{
			return;
		}
		byte[] data;
		try
		{
			// A read failure ends the method without a message.
			data = await File.ReadAllBytesAsync(path);
		}
		catch
		{
			return;
		}
		// 20 << 20 is 20,971,520 bytes, the size cap checked before upload.
		if (data.Length > 20 << 20)
		{
			app.toast("הקובץ גדול מ-20MB");
			return;
		}
		var ext = Path.GetExtension(path).ToLowerInvariant();
		// Only pdf and png are matched by name; any other extension, such as jpg or jpeg from the
		// picker, is sent as image/jpeg.
		var mime = ext == ".pdf" ? "application/pdf" : ext == ".png" ? "image/png" : "image/jpeg";
		try
		{
			var f = await app.api.rentalFileAdd(x.id, Path.GetFileName(path), mime, data);
			r?.files.Add(f);
			app.toast("הקובץ צורף");
		}
		catch (Exception e)
		{
			app.toast((e as ApiException)?.message ?? "ההעלאה נכשלה. אפשר לנסות שוב.");
		}
		redraw();
	}

	/// <summary>הפעלת טיוטה אוטומטית ותזכורות</summary>
	async Task setFlag(Rental x, bool? autoDraft = null, bool? remind = null)
	{
		try
		{
			// Starts from the rental's current values and overrides only the flag that was passed,
			// so the other settings are sent back unchanged.
			var i = RentalInput.of(x);
			if (autoDraft.HasValue)
			{
				i.autoDraft = autoDraft.Value;
			}
			if (remind.HasValue)
			{
				i.remind = remind.Value;
			}
			r = await app.api.updateRental(x.id, i);
			app.rentals = null;
			// The toast reports the new value of whichever flag was given.
			app.toast((autoDraft ?? remind) == true ? "הופעל" : "כובה");
		}
		catch (Exception e)
		{
			app.toast((e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.");
		}
		redraw();
	}

	/// <summary>סיום השכירות בשרת (הלקוח נשאר וכל המסמכים)</summary>
	async Task end(Rental x, bool undo)
	{
		// Sets busy and rebuilds the sheets first, so the confirm button shows the busy state
		// during the call.
		busy = true;
		sheets();
		try
		{
			r = await app.api.endRental(x.id, undo);
			// ending is cleared only on success, so after a failure the confirm sheet stays open
			// for another try.
			ending = false;
			app.rentals = null;
			app.toast(undo ? "השכירות הוחזרה" : "השכירות הסתיימה");
		}
		catch (Exception e)
		{
			app.toast((e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.");
		}
		busy = false;
		redraw();
	}
}
