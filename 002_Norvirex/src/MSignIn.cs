/*
 * Runs a sign-in panel with three modes: password login, a code mailed to the typed address, and a
 * second-step email code while the app's phase is mfa. Handlers only change a few private fields
 * and then call draw, which recomputes every control's visibility and text from them. Network work
 * runs through Job.launch, and a reply is applied only if the address or the code in the boxes
 * still matches what was sent, so late replies are dropped. While attached, the panel listens to
 * app.changed to react to entering and leaving the mfa phase.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norvirex;

/// The new sign in screen: a login box, then 6 boxes for the code, which
/// slide apart into place. The 2-step check reuses the same boxes.
public sealed class MSignIn : Panel
{
    /// <summary>
    /// Shared app model; its phase is read afresh on every use through mfaShown.
    /// </summary>
    private readonly AppModel app = AppModel.instance;
    /// <summary>
    /// Trimmed, lowercased address a code was sent to; non-null outside MFA means code mode. Set by
    /// go, cleared by the password link, by emailChanged and by a failed send.
    /// </summary>
    private string? codeFor;
    /// <summary>
    /// Mirrored into boxes.State by setState; assign through setState so the two never drift apart.
    /// </summary>
    private MCodeState codeState = MCodeState.idle;
    private string? error;
    /// <summary>
    /// Stops go and check from starting a second request while one is out; each job clears it when
    /// done.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Password mode: go logs in with the password instead of mailing a code.
    /// </summary>
    private bool passOn;
    /// <summary>
    /// When set, draw puts the extra sign-in ways sheet into sheetLayer.
    /// </summary>
    private bool more;
    /// <summary>
    /// Last phase seen by phaseChanged, so it acts only on transitions into or out of mfa.
    /// </summary>
    private bool mfaWasShown;
    private bool resending;
    /// <summary>
    /// True while draw runs, so emailChanged ignores any change event raised during a redraw.
    /// </summary>
    private bool drawing;
    private readonly MField email;
    private readonly MField password;
    private readonly MBtn goBtn;
    private readonly MBtn codeBtn;
    private readonly Control passOffLink;
    private readonly Control google;
    private readonly Control moreBtn;
    private readonly Control outLink;
    private readonly Control passLink;
    private readonly Control tagline;
    private readonly TextBlock errorLine;
    private readonly TextBlock codeError;
    private readonly TextBlock hint;
    private readonly TextBlock resendText;
    private readonly IconView goodMark;
    private readonly StackPanel codePart;
    private readonly MCodeBoxes boxes;
    private readonly Canvas morphLayer;
    private readonly Panel sheetLayer;

    private bool mfaShown => this.app.phase == Phase.mfa;

    public MSignIn()
    {
        // Left-to-right flow keeps the Canvas.SetLeft offsets computed in morph from being
        // mirrored under a right-to-left page.
        this.morphLayer = new Canvas { IsHitTestVisible = false, FlowDirection = FlowDirection.LeftToRight };
        this.sheetLayer = new Panel();

        // Enter in the email field picks by mode: MFA check, first step (send code or log in), or
        // code check.
        this.email = new MField(null, "", "דוא״ל", false, true, false, () =>
        {
            if (this.mfaShown) this.verifyMfa();
            else if (this.codeFor is null) this.go();
            else this.verifyCode();
        });
        this.email.changed += this.emailChanged;
        this.password = new MField(null, "", "סיסמה", true, false, false, this.go);
        this.goBtn = new MBtn("המשך", MBtnKind.blue, action: this.go);
        this.passOffLink = new MBtn("כניסה בקוד לדוא״ל, בלי סיסמה", MBtnKind.link, action: () =>
        {
            this.passOn = false;
            this.error = null;
            this.draw();
        });
        this.tagline = Ext.Pad(Ui.T("מפיק החשבוניות המתקדם והפשוט ביותר", 15.4, 400, W.c.ink1, 0,
            TextAlignment.Start), 0, 0, 0, 6);
        this.goodMark = new IconView(Icons.Check, 16, W.c.good) { IsVisible = false, Margin = new(6, 0, 0, 0) };
        var codeLabel = Ui.HS(0, Ui.T("הקוד שנשלח לדוא״ל", 14, 600, W.c.ink1),
            this.goodMark);
        codeLabel.HorizontalAlignment = HorizontalAlignment.Left;
        codeLabel.Margin = new(0, 4, 0, 0);
        // The boxes' own submit routes the same way as the sign-in button below.
        this.boxes = new MCodeBoxes("הקוד מהדוא״ל", () =>
        {
            if (this.mfaShown) this.verifyMfa();
            else this.verifyCode();
        });
        // Every edit of the boxes goes through codeChanged, which can auto-submit.
        this.boxes.changed += v => this.codeChanged(v);
        this.codeError = errorText();
        // The hint drowns in the wide row: let the long one wrap.
        this.hint = Ui.TV("", 13.2, 400, W.c.inkMuted, 0, TextAlignment.Start);
        this.hint.TextWrapping = TextWrapping.Wrap;
        this.hint.HorizontalAlignment = HorizontalAlignment.Stretch;
        this.resendText = Ui.T("שליחת קוד חדש", 14, 600, W.c.seriesInk);
        // A transparent background, unlike none, makes the whole border clickable, not just the
        // glyphs.
        var resend = new Border { Child = this.resendText, Background = Brushes.Transparent, Cursor = Ui.Hand };
        Ui.OnClick(resend, () =>
        {
            if (this.mfaShown) this.resendMfa();
            else if (this.codeFor is { } to) this.resendCode(to);
        });
        this.passLink = new Border
        {
            Child = Ui.T("כניסה עם סיסמה במקום", 14, 600, W.c.seriesInk),
            Background = Brushes.Transparent,
            Cursor = Ui.Hand,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Leaves code mode: drops the sent address and typed code, then focuses the password
        // field.
        Ui.OnClick(this.passLink, () =>
        {
            this.codeFor = null;
            this.boxes.Code = "";
            this.setState(MCodeState.idle);
            this.error = null;
            this.passOn = true;
            this.draw();
            this.password.FocusField();
        });
        // The star middle column pushes the resend link to one edge and the password link to the
        // other.
        var under = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new(0, 0, 0, 4) };
        under.Children.Add(resend);
        Grid.SetColumn(this.passLink, 2);
        under.Children.Add(this.passLink);
        this.codePart = Ui.VS(10, HorizontalAlignment.Stretch, codeLabel, Ui.Fill(this.boxes), this.codeError,
            this.hint, Ui.Fill(under));
        this.codeBtn = new MBtn("כניסה", MBtnKind.blue, action: () =>
        {
            if (this.mfaShown) this.verifyMfa();
            else this.verifyCode();
        });
        this.google = this.googleButton();
        this.moreBtn = this.moreButton();
        this.outLink = new MBtn("יציאה", MBtnKind.link, action: () => this.app.logout());
        this.errorLine = errorText();
        this.errorLine.Margin = new(0, 12, 0, 0);
        var column = Ui.VS(14, HorizontalAlignment.Center, this.tagline, this.email, this.password,
            this.goBtn, this.passOffLink, Ui.Fill(this.codePart), this.codeBtn, this.google, this.moreBtn,
            this.outLink);
        var page = Ui.VS(0, HorizontalAlignment.Center, Ext.Pad(new MLogo(50,
            server: MRoot.isDevServer(this.app.store.serverUrl)), 0, 0, 0, 18), Ui.Fill(column), this.errorLine);
        page.Width = 380;
        // Page and morph canvas share one frame of equal width, so points translated into
        // morphLayer line up with the page; the canvas is not hit-testable and lets clicks
        // through.
        var boxFrame = new Panel
        {
            Width = 380,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { page, this.morphLayer }
        };

        this.Children.Add(boxFrame);
        // Added after the frame, so a sheet draws on top of it.
        this.Children.Add(this.sheetLayer);
        this.draw();
    }

    private static TextBlock errorText()
    {
        var v = Ui.TV("", 14.3, 400, W.c.critical, 0, TextAlignment.Center);
        v.IsVisible = false;
        return v;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        this.app.changed += this.phaseChanged;
        // Demo availability is checked in the background; moreSheet reads app.demoAvailable the
        // next time it is built.
        _ = Job.launch(async () => await this.app.checkDemo());
        // Run once now in case the phase is already mfa when the panel appears.
        this.phaseChanged();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Unsubscribe so a detached panel no longer redraws on app changes.
        this.app.changed -= this.phaseChanged;
    }

    /// once MFA is asked, empty the boxes and mail a code
    private void phaseChanged()
    {
        if (this.mfaShown && !this.mfaWasShown)
        {
            this.mfaWasShown = true;
            this.boxes.Code = "";
            this.setState(MCodeState.idle);
            _ = Job.launch(async () =>
            {
                // A failed send is ignored here; the resend link can ask again.
                try { await this.app.api.sendMfaEmail(); } catch { }
            });
            this.draw();
            this.boxes.FocusBoxes();
        }
        else if (!this.mfaShown && this.mfaWasShown)
        {
            this.mfaWasShown = false;
            this.draw();
        }
    }

    private void setState(MCodeState s)
    {
        this.codeState = s;
        this.boxes.State = s;
    }

    /// <summary>
    /// Single place that maps state to UI. Example: codeFor is an address, not mfa, passOn false,
    /// so code is true: password, continue and more-ways are hidden, while the code part, the
    /// sign-in button and the password link show.
    /// </summary>
    private void draw()
    {
        this.drawing = true;
        var mfa = this.mfaShown;
        var code = !mfa && this.codeFor is not null;
        // In mfa the email field stays only if it holds text, since editing it there logs out.
        this.email.IsVisible = !mfa || this.email.Text.Length > 0;
        this.password.IsVisible = this.passOn && !code && !mfa;
        this.passOffLink.IsVisible = this.passOn && !code && !mfa;
        this.goBtn.IsVisible = !code && !mfa;
        this.goBtn.Title = this.passOn ? "כניסה" : "המשך";
        this.goBtn.Busy = this.busy;
        this.codePart.IsVisible = code || mfa;
        this.codeBtn.IsVisible = code || mfa;
        // During a code check the button does not spin; that state is carried by boxes.State
        // instead.
        this.codeBtn.Busy = this.busy && this.codeState != MCodeState.checking;
        this.passLink.IsVisible = code;
        this.google.IsVisible = !mfa;
        this.moreBtn.IsVisible = !code && !mfa;
        this.outLink.IsVisible = mfa;
        this.goodMark.IsVisible = this.codeState == MCodeState.good;
        this.resendText.Text = I18n.t(this.resending ? "שולחים…" : "שליחת קוד חדש");
        // Hint precedence: success message, then the MFA step hint, then the sent-to text. U+2068
        // and U+2069 isolate the address so its left-to-right text does not reorder the sentence
        // around it.
        this.hint.Text = this.codeState == MCodeState.good ? I18n.t("הקוד נכון, נכנסים…") :
            mfa ? I18n.t(G.mfaStepHint("email", false, null)) :
            this.codeFor is string to
                ? I18n.t("שלחנו קוד ל-{0}. הקוד תקף לעשר דקות.").Replace("{0}", "\u2068" + to + "\u2069") + " " +
                I18n.t("חדשים כאן? הקוד פותח לכם חשבון.")
                : "";
        this.hint.Foreground = this.codeState == MCodeState.good ? W.c.good : W.c.inkMuted;
        // Hint and codeError take turns: an error replaces the hint under the boxes.
        this.hint.IsVisible = this.error is null;
        this.codeError.Text = this.error is null ? "" : I18n.t(this.error);
        this.codeError.IsVisible = this.error is not null;
        this.errorLine.Text = this.error is null ? "" : I18n.t(this.error);
        // The bottom error line is for the first step only; in code or mfa modes the error shows
        // under the boxes.
        this.errorLine.IsVisible = this.error is not null && !mfa && this.codeFor is null;
        // The sheet is rebuilt from scratch on every draw while more is set.
        this.sheetLayer.Children.Clear();
        if (this.more) this.sheetLayer.Children.Add(this.moreSheet());
        this.drawing = false;
    }

    private void emailChanged(string v)
    {
        if (this.drawing) return;
        if (this.mfaShown)
        {
            // Any edit of the address during the second step logs out.
            this.app.logout();
            return;
        }
        if (this.codeFor is not { } sent || StringExt.trim(v).ToLowerInvariant() == sent) return;
        // they're typing another address: go back to the box
        this.codeFor = null;
        this.boxes.Code = "";
        this.setState(MCodeState.idle);
        this.error = null;
        // Stops showing a running morph at once: pieces removed, boxes made visible.
        this.morphLayer.Children.Clear();
        this.boxes.Opacity = 1;
        this.draw();
    }

    private Control googleButton()
    {
        var t = Ui.HS(10, new GoogleG(20), Ui.T("המשך עם Google", 14, 600, W.c.ink1));
        t.HorizontalAlignment = HorizontalAlignment.Center;
        var b = new Border
        {
            Child = t,
            Height = 42,
            Background = W.c.surface1,
            CornerRadius = new(7),
            BorderBrush = W.c.border,
            BorderThickness = new(1),
            Cursor = Ui.Hand
        };
        Ui.OnClick(b, () => this.app.googleStart());
        return Ui.Fill(b);
    }

    private Control moreButton()
    {
        var more = new Border
        {
            Child = Ui.HS(6, Ui.T("דרכים נוספות להיכנס", 14.9, 600, W.c.seriesInk), new IconView(Icons.Chevron, 16, W.c.seriesInk)),
            Background = Brushes.Transparent,
            Cursor = Ui.Hand,
            Margin = new(0, 6, 0, 0)
        };
        Ui.OnClick(more, () =>
        {
            this.more = true;
            this.draw();
        });
        return more;
    }

    private Control moreSheet()
    {
        // The password choice focuses the email field first, since the address is still needed.
        var ways = Ui.VS(4, HorizontalAlignment.Left, way("כניסה עם סיסמה", Icons.Key, () =>
        {
            this.more = false;
            this.passOn = true;
            this.error = null;
            this.draw();
            this.email.FocusField();
        }));
        // The demo row is added only when the app reports a demo is available.
        if (this.app.demoAvailable) ways.Children.Add(Ui.Fill(way("כניסה להדגמה, בלי סיסמה", Icons.Play, () =>
        {
            this.more = false;
            this.draw();
            this.demo();
        })));
        ways.Margin = new(0, 10, 0, 0);
        // Closing the sheet clears more and redraws, which removes it.
        return new MSheet("דרכים נוספות להיכנס", () =>
        {
            this.more = false;
            this.draw();
        }, ways);
    }

    /// <summary>
    /// Builds one sheet row: icon, then label in the stretching column, wrapped with hover styling
    /// and the click action.
    /// </summary>
    private static Border way(string t, IconDef icon, Action action)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        g.Children.Add(new IconView(icon, 20, W.c.icon2));
        var tb = Ui.T(t, 15.4, 500, W.c.ink1);
        tb.Margin = new(12, 0, 0, 0);
        Grid.SetColumn(tb, 1);
        g.Children.Add(tb);
        var b = new Border { Child = g, Padding = new(12), Background = Brushes.Transparent, Cursor = Ui.Hand };
        var h = Hover.HoverRow(b);
        Ui.OnClick(h, action);
        return Ui.Fill(h);
    }

    private void go()
    {
        // The address is normalised before anything else, and this same form is stored in codeFor.
        var e = StringExt.trim(this.email.Text).ToLowerInvariant();
        if (this.busy) return;
        if (!G.mailOk(e))
        {
            // Empty input gets a prompt to type the address; anything else that fails G.mailOk
            // gets the invalid-address message.
            this.error = e.Length == 0 ? "כותבים את הדוא״ל בשדה למעלה, ואז ״המשך״" : "כתובת הדוא״ל אינה תקינה";
            this.draw();
            return;
        }
        this.error = null;
        if (!this.passOn)
        {
            // The continue button flies apart into the code boxes.
            var from = this.goBtn.TranslatePoint(new(0, 0), this.morphLayer) is { } p
                ? new Rect(p, this.goBtn.Bounds.Size)
                : (Rect?)null;
            this.boxes.Code = "";
            this.setState(MCodeState.idle);
            // Code mode starts at once, before the send returns; a failure reverts it only if
            // codeFor still equals e.
            this.codeFor = e;
            this.draw();
            this.boxes.FocusBoxes();
            if (from is { } r) this.morph(r);
            _ = Job.launch(async () =>
            {
                try
                {
                    await this.app.api.codeSend(e);
                }
                catch (ApiException ex)
                {
                    if (this.codeFor == e)
                    {
                        this.codeFor = null;
                        this.error = ex.message;
                        this.draw();
                    }
                }
                catch { /* they can ask again */ }
            });
            return;
        }
        this.busy = true;
        this.draw();
        // The password is read now, so later edits don't change what this request sends.
        var pw = this.password.Text;
        _ = Job.launch(async () =>
        {
            try
            {
                await this.app.login(e, pw);
            }
            catch (ApiException ex)
            {
                this.error = ex.message;
            }
            catch { }
            finally
            {
                this.busy = false;
                this.draw();
            }
        });
    }

    /// Six pieces run from the continue button to their place in the code
    /// boxes once the layout is done.
    private void morph(Rect from)
    {
        // Boxes stay hidden until the pieces land on them.
        this.boxes.Opacity = 0;
        // Posted at Render priority so layout has placed the now visible boxes; if they have no
        // position or width, the boxes are just shown.
        Dispatcher.UIThread.Post(() =>
        {
            if (this.boxes.TranslatePoint(new(0, 0), this.morphLayer) is not { } to || this.boxes.Bounds.Width <= 0)
            {
                this.boxes.Opacity = 1;
                return;
            }
            // Box width assuming five 8-pixel gaps: boxes 380 wide give (380 − 40) / 6 ≈ 56.7, and
            // box i starts at to.X + i × 64.7. A 380-wide button gives source slices of about
            // 63.3.
            var w = (this.boxes.Bounds.Width - 40) / 6;
            var slice = from.Width / 6;
            var parts = new Border[6];
            this.morphLayer.Children.Clear();
            for (var i = 0; i < 6; i++)
            {
                parts[i] = new Border { BorderBrush = W.c.border, BorderThickness = new(1), Background = Brushes.Transparent };
                this.morphLayer.Children.Add(parts[i]);
            }
            // Cubic Bézier ease: fast start, gentle landing.
            var ease = new SplineEasing(0.4, 0, 0.2, 1);
            var started = DateTime.UtcNow;
            // Interpolates each piece's position, size and corner radius (2 to 10) by the eased
            // progress.
            void frame(double t)
            {
                var e = ease.Ease(t);
                for (var i = 0; i < 6; i++)
                {
                    var fromx = from.X + i * slice;
                    var fromy = from.Y;
                    var fromw = slice;
                    var fromh = from.Height;
                    var tox = to.X + i * (w + 8);
                    var toy = to.Y;
                    var tow = w;
                    var toh = this.boxes.Bounds.Height;
                    var part = parts[i];
                    Canvas.SetLeft(part, fromx + (tox - fromx) * e);
                    Canvas.SetTop(part, fromy + (toy - fromy) * e);
                    part.Width = fromw + (tow - fromw) * e;
                    part.Height = fromh + (toh - fromh) * e;
                    part.CornerRadius = new(2 + 8 * e);
                }
            }
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += (_, _) =>
            {
                // Progress comes from elapsed wall time over 500 ms, clamped to 1, so a late tick
                // skips ahead instead of slowing the run; 250 ms elapsed gives t = 0.5.
                var t = Math.Min(1.0, (DateTime.UtcNow - started).TotalMilliseconds / 500);
                frame(t);
                if (t >= 1)
                {
                    timer.Stop();
                    this.morphLayer.Children.Clear();
                    this.boxes.Opacity = 1;
                }
            };
            // Places the pieces on the button before the first tick, so nothing shows at the
            // canvas origin.
            frame(0);
            timer.Start();
        }, DispatcherPriority.Render);
    }

    private void resendCode(string to)
    {
        // The resending flag blocks a second send and swaps the link text while one is out.
        if (this.resending) return;
        this.resending = true;
        this.draw();
        _ = Job.launch(async () =>
        {
            try
            {
                await this.app.api.codeSend(to);
                this.app.toast("נשלח קוד חדש");
            }
            catch (ApiException ex)
            {
                this.app.toast(ex.message);
            }
            catch { /* they can ask again */ }
            finally
            {
                this.resending = false;
                this.draw();
            }
        });
    }

    private void resendMfa()
    {
        // Same flow as resendCode, but mails the second-step code to the signed-in account.
        if (this.resending) return;
        this.resending = true;
        this.draw();
        _ = Job.launch(async () =>
        {
            try
            {
                await this.app.api.sendMfaEmail();
                this.app.toast("נשלח קוד חדש");
            }
            catch (ApiException ex)
            {
                this.app.toast(ex.message);
            }
            catch { /* they can ask again */ }
            finally
            {
                this.resending = false;
                this.draw();
            }
        });
    }

    private void codeChanged(string v)
    {
        // Any edit clears a previous good or bad mark and error; exactly six characters submits at
        // once.
        this.setState(MCodeState.idle);
        this.error = null;
        this.draw();
        if (v.Length != 6) return;
        if (this.mfaShown) this.verifyMfa();
        else this.verifyCode();
    }

    private void verifyCode()
    {
        // A manual submit needs at least four characters here, while verifyMfa accepts any
        // non-empty code.
        if (this.codeFor is not { } to || this.boxes.Code.Length < 4) return;
        this.check(c => this.app.codeVerify(to, c));
    }

    private void verifyMfa()
    {
        if (this.boxes.Code.Length == 0) return;
        this.check(c => this.app.verifyMfa(c, false, method: "email"));
    }

    /// <summary>
    /// Shared check runner: snapshots the code, marks checking, and applies the outcome only if the
    /// boxes still hold that snapshot. Non-API failures reset to idle with no message.
    /// </summary>
    private void check(Func<string, Task> send)
    {
        if (this.busy) return;
        this.busy = true;
        this.setState(MCodeState.checking);
        this.draw();
        var sent = this.boxes.Code;
        _ = Job.launch(async () =>
        {
            try
            {
                await send(sent);
                if (this.boxes.Code == sent) this.setState(MCodeState.good);
            }
            catch (ApiException ex)
            {
                if (this.boxes.Code == sent)
                {
                    this.error = ex.message;
                    this.setState(MCodeState.bad);
                }
            }
            catch
            {
                if (this.boxes.Code == sent) this.setState(MCodeState.idle);
            }
            // Cleared after the outcome is applied; every exception is caught above, so this
            // always runs.
            this.busy = false;
            this.draw();
            // all six arrived while the first check was out: check again
            if (this.boxes.Code != sent && this.boxes.Code.Length == 6)
            {
                if (this.mfaShown) this.verifyMfa();
                else this.verifyCode();
            }
        });
    }

    /// sign in as the demo user from the sign in screen
    private void demo()
    {
        // Reuses busy for the spinner and the error line, like the password login in go.
        this.busy = true;
        this.draw();
        _ = Job.launch(async () =>
        {
            try
            {
                await this.app.demoLogin("veteran");
            }
            catch (ApiException ex)
            {
                this.error = ex.message;
            }
            catch { }
            finally
            {
                this.busy = false;
                this.draw();
            }
        });
    }
}
