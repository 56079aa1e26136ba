/*
 * Lists the business's API keys and runs the dialogs that create, show and revoke them. The
 * constructor builds a fixed page with two redrawable regions: live redraws the keys table through
 * build, and sheets redraws whichever dialog window picks from the dlg string. Attaching to the
 * visual tree loads the list and subscribes to app.changed, so a new app.revision reloads it;
 * detaching unsubscribes. Create and revoke set busy, run their request through Job.launch, then
 * switch dlg, reload through loadAsync and redraw the sheet in a finally block. Fields such as
 * name, scopes, days, secret and revoking keep dialog state across redraws.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex
{
    // Developer keys for integrations.
    // Every row shows the permissions as little tag chips, so an admin sees at
    // a glance what each integration can do.
    public sealed class MApiKeys : Panel
    {
        // The scopes a key can be given, in the order and wording the admin sees
        // them: the id stored, the short label, and what it lets the caller do.
        private static readonly (string Id, string Label, string Desc)[] akScopes =
        {
            ("documents.view", "צפייה במסמכים", "רשימת המסמכים וצפייה בכל מסמך"),
            ("documents.draft", "יצירת טיוטות", "מסמך שעוד לא הופק, לבדיקה ב-Norvirex"),
            ("documents.issue", "הפקת מסמכים", "מסמך אמיתי, עם מספר, בשם העסק"),
            ("documents.send", "שליחה ללקוח והורדת PDF", "המסמך בדוא״ל ללקוח, והקובץ החתום"),
            ("expenses.view", "צפייה בהוצאות", "רשימת ההוצאות, כל הוצאה וסוגי ההוצאות"),
            ("expenses.edit", "רישום הוצאות", "הוצאה חדשה מחשבונית של ספק, והמסמך שלה"),
        };
        /// <summary>
        /// Short chip labels for the table rows, keyed by scope id; row falls back to the raw id
        /// for any scope missing here.
        /// </summary>
        private static readonly Dictionary<string, string> akTag = new()
        {
            ["documents.view"] = "צפייה",
            ["documents.draft"] = "טיוטות",
            ["documents.issue"] = "הפקה",
            ["documents.send"] = "שליחה ללקוח",
            ["expenses.view"] = "הוצאות",
            ["expenses.edit"] = "רישום הוצאות",
        };
        /// <summary>
        /// Validity choices in days; the Days number is both the menu value string and the days
        /// argument sent to createApiKey, and the default of 365 matches the first entry.
        /// </summary>
        private static readonly (int Days, string Label)[] akDays =
        {
            (365, "שנה"),
            (182, "6 חודשים"),
            (91, "3 חודשים"),
            (30, "חודש"),
        };
        private static readonly FontFamily mono = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace");
        private readonly AppModel app;
        /// <summary>
        /// Null until the first successful load; build treats null as the loading or error state.
        /// </summary>
        private VList<ApiKey>? keys;
        /// <summary>
        /// err replaces the table only while keys is null; dlgErr appears inside the open sheet and
        /// is cleared whenever a sheet opens.
        /// </summary>
        private string? err, dlgErr;
        /// <summary>
        /// The key the revoke sheet targets, set by the revoke button in its row.
        /// </summary>
        private ApiKey? revoking;
        /// <summary>
        /// True while a create or revoke request runs; passed to the sheet buttons and reset in
        /// each request's finally block.
        /// </summary>
        private bool busy;

        /// <summary>
        /// live is given build and a getter of (keys, err), and loadAsync calls its Redraw after
        /// changing them; sheets redraws window.
        /// </summary>
        private readonly Live live, sheets;
        /// <summary>
        /// Selects the sheet: "create", "shown", "revoke", or empty for no sheet.
        /// </summary>
        private string dlg = "";
        private string name = "";
        /// <summary>
        /// The scopes ticked in the create dialog; openCreate resets them to this same default
        /// pair.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> scopes = new() { "documents.view", "documents.draft" };
        private int days = 365;
        private string secret = "";
        /// <summary>
        /// Kept so the name field's handler and create can change Disabled and Busy on the live
        /// button without rebuilding the sheet.
        /// </summary>
        private MBtn? createBtn;
        /// <summary>
        /// The app revision seen at the last load, compared by revision() to skip reloads when
        /// nothing changed.
        /// </summary>
        private int lastRevision;

        public MApiKeys(Guid tab)
        {
            app = AppModel.instance;
            lastRevision = app.revision;
            live = new Live(build, () => (keys, err), app);
            var create = new MBtn("מפתח חדש", MBtnKind.blue, click: openCreate);
            // The onboarding hint, the section head, the keys table, the link to
            // the developer guide.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 0, 0, 12) };
            head.Children.Add(Ui.T("מפתחות", 16.5, 650, align: TextAlignment.Start));
            Grid.SetColumn(create, 1); head.Children.Add(create);
            var side = MCard.Make(22,
                Ui.T("למפתחים", 16.5, 650, align: TextAlignment.Start),
                Ui.T("איך שולחים מסמך, ניסיון חוזר בלי מסמך כפול, וכל הכתובות.", 13.8, brush: W.c.ink2, align: TextAlignment.Start).With(x => x.Margin = new Avalonia.Thickness(0, 4, 0, 0)),
                new MBtn("למדריך למפתחים ←", MBtnKind.link, click: () => app.app.platform.open(new Uri(app.store.serverUrl + "/developers"))) { Margin = new Avalonia.Thickness(0, 10, 0, 0) });
            side.Width = 360; side.HorizontalAlignment = HorizontalAlignment.Right; side.Margin = new Avalonia.Thickness(0, 14, 0, 0);
            Children.Add(MPage.Make("חיבור API", tab,
                Ui.VS(0, align: HorizontalAlignment.Left, children: new Control[]
                {
                    Addon.hint("תוכנה אחרת, כמו חנות אונליין, מערכת הזמנות או CRM, יכולה ליצור ולהפיק מסמכים ב-Norvirex בשם העסק. לכל תוכנה מפתח משלה, עם ההרשאות שבחרת, וכל מסמך שהיא מפיקה עובר דרך Norvirex כמו כל מסמך אחר.", 22),
                    Ui.Fill(head), Ui.Fill(live), side,
                })));
            // Added after the page, so an open sheet sits above it in the panel's child order.
            sheets = new Live(window);
            Children.Add(sheets);
            // Each new instance overwrites this "newkey" entry, so the latest MApiKeys handles
            // that action.
            SnapshotActs.table["newkey"] = openCreate;
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            // Loading on every attach refreshes the list each time the page is shown again.
            base.OnAttachedToVisualTree(e); load(); app.changed += revision;
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribing keeps a detached panel from reloading on app changes.
            base.OnDetachedFromVisualTree(e); app.changed -= revision;
        }

        /// <summary>
        /// Example: lastRevision 4 and app.changed fires with revision still 4, so nothing happens;
        /// if revision is 5, lastRevision becomes 5 and the list reloads.
        /// </summary>
        private void revision() { if (app.revision == lastRevision) return; lastRevision = app.revision; load(); }

        private void load() => Job.launch(loadAsync);

        /// <summary>
        /// On success keys is replaced and err cleared; an ApiException keeps the old keys and sets
        /// err, which shows only when no list was loaded yet; other exceptions leave both
        /// unchanged. The table is redrawn in every case.
        /// </summary>
        private async System.Threading.Tasks.Task loadAsync()
        {
            try
            {
                keys = await app.api.apiKeys();
                err = null;
            }
            catch (ApiException x) { err = x.message; }
            catch { }
            live.Redraw();
        }

        /// <summary>
        /// Resets every create-dialog field to its default, so an abandoned attempt does not carry
        /// into the next one; busy is left as is.
        /// </summary>
        private void openCreate()
        {
            name = "";
            scopes.Clear();
            scopes.Add("documents.view");
            scopes.Add("documents.draft");
            days = 365;
            dlgErr = null;
            dlg = "create";
            sheets.Redraw();
        }

        // The day out of an ISO timestamp.
        private static string date(string? iso)
        {
            // Null gives an empty string; a value longer than 10 characters is cut to its first
            // 10, the year-month-day part of an ISO timestamp, and a shorter one is passed whole
            // to G.heDate.
            if (iso == null) return "";
            return G.heDate(iso.Length > 10 ? iso.Substring(0, 10) : iso);
        }

        private Control build()
        {
            var col = new StackPanel();
            // Three states: keys null shows err or the loading text, an empty list shows the empty
            // message, otherwise one row per key.
            if (keys is { } list)
            {
                if (list.isEmpty)
                    col.Children.Add(Ui.T("עוד אין מפתחות. מפתח חדש מחבר תוכנה אחת.", 14.3, brush: W.c.ink2, align: TextAlignment.Start).With(x => x.Margin = new Avalonia.Thickness(24)));
                else
                    for (int i = 0; i < list.count; i++)
                    {
                        // Separators go only between rows, never before the first.
                        if (i > 0) col.Children.Add(MRowLine.Make());
                        col.Children.Add(row(list[i]));
                    }
            }
            else
                col.Children.Add(Ui.TV(err ?? I18n.t("טוענים את המפתחות…"), 14.3, brush: W.c.ink2, align: TextAlignment.Start).With(x => x.Margin = new Avalonia.Thickness(24)));
            return MCard.Make(0, Ui.Fill(col));
        }

        // One key: the name, the prefix, what it is allowed to do, who made it and
        // when, the last time it was used, and either the revoke action or, once
        // gone, why it no longer works.
        private Control row(ApiKey k)
        {
            var active = k.active;
            // A revocation date wins over active; a key that is neither revoked nor active is
            // shown as expired with its expiresAt date.
            var state = k.revokedAt != null ? I18n.t("בוטל {0}").Replace("{0}", date(k.revokedAt))
                : active ? I18n.t("בתוקף עד {0}").Replace("{0}", date(k.expiresAt))
                : I18n.t("פג {0}").Replace("{0}", date(k.expiresAt));
            var left = Ui.VS(3, align: HorizontalAlignment.Left, children: new Control[]
            {
                Ui.TV(k.name, 15.4, 600, null, 1, TextAlignment.Start),
                new TextBlock
                {
                    Text = k.prefix + "…",
                    FontFamily = mono,
                    FontSize = 13,
                    Foreground = W.c.ink2,
                    FlowDirection = FlowDirection.LeftToRight,
                },
            }).With(x => x.Width = 190);
            // The permissions, each one a little chip, so an admin reads what
            // a key can do at a glance.
            var tags = Ui.HS(6);
            // Chips follow the akScopes order, not the server's order, and a scope the server
            // returns that akScopes lacks gets no chip. Example: k.scopes [expenses.view,
            // documents.view] gives the documents.view chip first, then expenses.view.
            foreach (var s in akScopes.Select(x => x.Id).Where(k.scopes.Contains))
                tags.Children.Add(new Border
                {
                    Padding = new Avalonia.Thickness(8, 3),
                    CornerRadius = new CornerRadius(999),
                    Background = W.c.plane,
                    Child = Ui.T(akTag.GetValueOrDefault(s, s), 12, 600, s == "documents.issue" ? W.c.warning : W.c.ink2, 1, TextAlignment.Start),
                });
            tags.HorizontalAlignment = HorizontalAlignment.Left;
            static TextBlock line(string t) => Ui.T(t, 13, brush: W.c.ink2, align: TextAlignment.Start);
            // Built from two runs so only the creator's name is bold.
            var made = Ui.TV("", 13, align: TextAlignment.Start).With(x => x.Inlines = new InlineCollection
            {
                new Run(I18n.t("נוצר {0} ע״י").Replace("{0}", date(k.createdAt)) + " "),
                new Run(k.createdBy) { FontWeight = FontWeight.Bold },
            });
            var mid = Ui.VS(3, align: HorizontalAlignment.Left, children: new Control[] { made, Ui.TV(state, 13, brush: W.c.ink2, align: TextAlignment.Start) });
            // A key never used shows the "not yet" text instead of a date and time.
            var last = Ui.VS(3, align: HorizontalAlignment.Left, children: new Control[] { line("שימוש אחרון"), Ui.TV(k.lastUsedAt != null ? G.heDateTime(k.lastUsedAt) : I18n.t("עוד לא"), 13, 600, align: TextAlignment.Start) });
            last.Width = 130;
            // An active key gets a revoke button that opens the revoke sheet for it; an inactive
            // one gets a chip that reads revoked or expired.
            Control action = active
                ? new MBtn("ביטול המפתח", MBtnKind.danger, true, click: () => { revoking = k; dlgErr = null; dlg = "revoke"; sheets.Redraw(); })
                : Addon.chip(k.revokedAt != null ? "בוטל" : "פג", false);
            action.HorizontalAlignment = HorizontalAlignment.Right;
            // The fixed width keeps the last column aligned across rows whether it holds a button
            // or a chip.
            var actCell = new Border { Width = 120, Child = action };
            // Only the tags column stretches; inactive keys are drawn at 0.6 opacity.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), Margin = new Avalonia.Thickness(20, 14), Opacity = active ? 1 : 0.6 };
            Control[] cells = { left, tags, mid, last, actCell };
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i].VerticalAlignment = VerticalAlignment.Center;
                // An 18-unit gap before every cell except the first.
                if (i > 0) cells[i].Margin = new Avalonia.Thickness(18, 0, 0, 0);
                Grid.SetColumn(cells[i], i);
                g.Children.Add(cells[i]);
            }
            return Ui.Fill(g);
        }

        // Two controls side by side, for the sheet footers.
        private static Control pair(Control a, Control b)
        {
            // Two equal star columns with a 9-unit gap; a goes in column 0 and b in column 2.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,*") };
            g.Children.Add(a);
            Grid.SetColumn(b, 2);
            g.Children.Add(b);
            return g;
        }

        // A field that follows a label or a notice: the sheet gives its own top gap.
        private static Control top14(Control c) => new Border { Padding = new Avalonia.Thickness(0, 14, 0, 0), Child = c };

        /// <summary>
        /// revoking and dlgErr are left set; they are reset when the next sheet opens.
        /// </summary>
        private void close() { dlg = ""; sheets.Redraw(); }

        private Control window()
        {
            // Each sheets.Redraw rebuilds the whole sheet from the fields, so every toggle or menu
            // choice redraws it from scratch.
            switch (dlg)
            {
                case "create":
                    {
                        // Only scopes app.can allows are offered as toggles.
                        var available = akScopes.Where(s => app.can(s.Id)).ToList();
                        // Disabled while the trimmed name is empty or no scope is ticked.
                        createBtn = new MBtn("יצירת המפתח", default, false, null, busy, name.trim().isEmpty() || scopes.Count == 0, true, create, false);
                        var nameField = new MFloatField("שם, כדי לזהות את התוכנה", name, null, false, false, "ak.name", null);
                        nameField.box.MaxLength = 80;
                        // Updates name and the button's Disabled state without calling
                        // sheets.Redraw, so the field being typed into is not rebuilt.
                        nameField.changed += v => { name = v; createBtn.Disabled = name.trim().isEmpty() || scopes.Count == 0; };
                        var panel = Ui.VS(16, align: HorizontalAlignment.Left, children: new Control[]
                        {
                            Ui.T("מפתח לתוכנה אחת, עם מה שמותר לה לעשות בשם העסק", 14.3, brush: W.c.ink2, align: TextAlignment.Start),
                            Ui.Fill(nameField),
                            Ui.T("מה המפתח רשאי לעשות", 13.8, 600, align: TextAlignment.Start),
                        });
                        foreach (var s in available)
                        {
                            var on = scopes.Contains(s.Id);
                            var box = new Border
                            {
                                Width = 18,
                                Height = 18,
                                CornerRadius = new CornerRadius(4),
                                VerticalAlignment = VerticalAlignment.Top,
                                Background = on ? W.c.series1 : Brushes.Transparent,
                                BorderBrush = on ? Brushes.Transparent : W.c.border,
                                BorderThickness = new Avalonia.Thickness(on ? 0 : 1.5),
                                Child = on ? new IconView(Icons.Check, 13, W.c.onSeries) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null,
                            };
                            var body = Ui.VS(1, align: HorizontalAlignment.Left, children: new Control[] { Ui.T(s.Label, 14.9, 600, align: TextAlignment.Start), Ui.T(s.Desc, 13, brush: W.c.ink2, align: TextAlignment.Start) });
                            body.Margin = new Avalonia.Thickness(10, 0, 0, 0);
                            var toggle = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Background = Brushes.Transparent, Cursor = Ui.Hand };
                            toggle.Children.Add(box);
                            Grid.SetColumn(body, 1);
                            toggle.Children.Add(body);
                            var id = s.Id;
                            // Remove returns false when the id is absent, so one click either
                            // removes or adds it; the redraw then updates the checkbox and the
                            // issue notice.
                            Ui.OnClick(toggle, () => { if (!scopes.Remove(id)) scopes.Add(id); sheets.Redraw(); });
                            panel.Children.Add(Ui.Fill(toggle));
                        }
                        // The notice appears only while documents.issue is ticked.
                        if (scopes.Contains("documents.issue"))
                            panel.Children.Add(Ui.Fill(new Border
                            {
                                Padding = new Avalonia.Thickness(12),
                                CornerRadius = new CornerRadius(10),
                                Background = Addon.dyn(0xFFFDF0D2, 0xFF3A3220),
                                Child = Ui.T("הפקה אינה ניתנת לביטול, רק בזיכוי. מפתח עם הפקה מפיק מסמכים אמיתיים בשם העסק.", 13.8, align: TextAlignment.Start),
                            }));
                        // If days matched no entry, FirstOrDefault yields a default tuple whose
                        // Label is null, hence the empty fallback. A chosen value that does not
                        // parse as an int sets 365.
                        panel.Children.Add(new MFloatMenu("תקופת התוקף",
                            akDays.FirstOrDefault(d => d.Days == days).Label ?? "",
                            akDays.Select(d => ($"{d.Days}", d.Label)).ToList(),
                            x => { days = int.TryParse(x, out var v) ? v : 365; sheets.Redraw(); })
                        { Width = 200, HorizontalAlignment = HorizontalAlignment.Left });
                        if (dlgErr != null) panel.Children.Add(Ui.TV(dlgErr, 13.8, brush: W.c.critical, align: TextAlignment.Start));
                        return new MSheet("מפתח חדש", close, top14(panel), 520, foot: pair(
                            new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, close, false), createBtn));
                    }
                case "shown":
                    {
                        // The full secret, selectable and in a left-to-right monospace font so it
                        // reads and copies exactly.
                        var box = new SelectableTextBlock
                        {
                            Text = secret,
                            FontFamily = mono,
                            FontSize = 13,
                            Foreground = W.c.ink1,
                            FlowDirection = FlowDirection.LeftToRight,
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                        var show = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                        show.Children.Add(box);
                        var copyBtn = new MBtn("העתקה", MBtnKind.grey, small: true, click: () => { Addon.copy(secret); app.toast("הועתק"); }) { Margin = new Avalonia.Thickness(10, 0, 0, 0) };
                        Grid.SetColumn(copyBtn, 1);
                        show.Children.Add(copyBtn);
                        var col = Ui.VS(14, align: HorizontalAlignment.Left, children: new Control[]
                        {
                            Ui.T("העתיקו אותו עכשיו ושמרו אותו בתוכנה. הוא לא יוצג שוב, וגם אנחנו לא יכולים לשחזר אותו.", 14.3, brush: W.c.ink2, align: TextAlignment.Start),
                            Ui.Fill(new Border { Child = show, Padding = new Avalonia.Thickness(12), CornerRadius = new CornerRadius(10), Background = W.c.plane }),
                        });
                        // Closing clears dlg, leaving this sheet.
                        return new MSheet("המפתח נוצר", close, top14(col), 520,
                            foot: new MBtn("העתקתי, סגירה", MBtnKind.blue, false, null, false, false, true, close, false));
                    }
                case "revoke":
                    {
                        var k = revoking;
                        // With no target key the switch falls through to the empty panel below.
                        if (k == null) break;
                        var msg = Ui.VS(10, align: HorizontalAlignment.Left, children: new Control[]
                        {
                            Ui.T("התוכנה שמשתמשת בו תפסיק לעבוד מיד. המסמכים שכבר הופקו נשארים, והמפתח נשאר ברשימה כמבוטל.", 14.3, brush: W.c.ink2, align: TextAlignment.Start),
                            dlgErr != null ? Ui.TV(dlgErr, 13.8, brush: W.c.critical, align: TextAlignment.Start) : null,
                        });
                        return new MSheet(I18n.t("לבטל את המפתח \"{0}\"?").Replace("{0}", k.name), close, top14(msg), 440, foot: pair(
                            new MBtn("חזרה", MBtnKind.ghost, false, null, false, false, true, close, false),
                            new MBtn("ביטול המפתח", MBtnKind.danger, false, null, busy, false, true, () => revoke(k), false)));
                    }
            }
            // No sheet: an empty panel that ignores hit testing, so the page beneath stays
            // clickable.
            return new Panel { IsHitTestVisible = false };
        }

        private void create()
        {
            // Values are copied before the request starts, so edits made while it runs do not
            // change what is sent.
            var n = name.trim();
            // Sent in akScopes order and filtered again by app.can. Example: scopes
            // {documents.draft, documents.view} where only documents.view is allowed sends
            // ["documents.view"].
            var sc = akScopes.Select(s => s.Id).Where(id => scopes.Contains(id) && app.can(id)).ToList();
            var d = days;
            busy = true;
            // Set directly because the sheet is not redrawn before the request starts.
            if (createBtn != null) createBtn.Busy = true;
            Job.launch(createAsync);

            async System.Threading.Tasks.Task createAsync()
            {
                try
                {
                    // On success the secret is stored, the sheet switches to "shown" and the list
                    // reloads; an ApiException puts its message in dlgErr and keeps the create
                    // sheet; other exceptions are swallowed with the sheet unchanged.
                    secret = await app.grave(() => app.api.createApiKey(n, sc, d));
                    dlg = "shown";
                    await loadAsync();
                }
                catch (ApiException x) { dlgErr = x.message; }
                catch { }
                finally
                {
                    busy = false;
                    sheets.Redraw();
                }
            }
        }

        private void revoke(ApiKey k)
        {
            busy = true;
            // Redrawing at once lets the revoke button show its busy state while the request runs.
            sheets.Redraw();
            Job.launch(revokeAsync);

            async System.Threading.Tasks.Task revokeAsync()
            {
                try
                {
                    // On success the sheet closes, a toast names the revoked key and the list
                    // reloads; an ApiException shows its message in the still-open sheet.
                    await app.grave(() => app.api.revokeApiKey(k.id));
                    dlg = "";
                    app.toast(I18n.t("המפתח \"{0}\" בוטל").Replace("{0}", k.name));
                    await loadAsync();
                }
                catch (ApiException x) { dlgErr = x.message; }
                catch { }
                finally
                {
                    busy = false;
                    sheets.Redraw();
                }
            }
        }
    }
}
