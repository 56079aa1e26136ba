using System.Text;

namespace Norvirex;

/// <summary>Endpoints of the Lorvarex server, one method each.</summary>
public sealed partial class LorvarexApi
{
    /// <summary>
    /// Shown in place of issuing while the stage view is on; issue throws it with status 409 and
    /// code "dev_empty" before any request goes out.
    /// </summary>
    public const string DEV_EMPTY_NO_ISSUE = "מצב בדיקה ״משתמש בלי לקוחות״: כאן לא מפיקים מסמך אמיתי. כדי להפיק, מכבים את המצב בהגדרות.";

    /// <summary>
    /// Every call in every part of this class goes through this one instance; it owns the stored
    /// answers that forget and the cached lookups read.
    /// </summary>
    readonly Http http;

    /// <summary>
    /// Runs on the main thread after forget has cleared the stored answers, so screens can blank
    /// themselves.
    /// </summary>
    public Action? onForget;
    /// <summary>
    /// Gets the full document list whenever documents() runs without a client and outside a peek,
    /// and an empty list on forget.
    /// </summary>
    public Action<VList<Doc>>? onDocuments;
    /// <summary>
    /// Paging state for the full list: documents() sets both, and olderDocuments() reads docsNext
    /// and moves both forward.
    /// </summary>
    public bool docsMore;
    public string docsNext = "";
    /// <summary>
    /// Per client id, whether that client's list stopped short; written on every
    /// documents(clientId) call and never cleared here.
    /// </summary>
    public Dictionary<string, bool> clientMore = new();

    /// <summary>Told which mail items were dealt with, so the mail list can drop them.</summary>
    public static Action<IReadOnlyList<string>> mailHandled = _ => { };

    /// <summary>
    /// Keeps no state of its own at start; the session, the stored answers and sign-in all live in
    /// the Http it is given.
    /// </summary>
    public LorvarexApi(Http http)
    {
        this.http = http;
    }

    /// <summary>Reads that feed a block's own body answer from this instead of waiting — back online, the real call returns and the block fills in place.</summary>
    public T? peek<T>(Func<LorvarexApi, Task<T>> block) where T : class
    {
        // Peek.active is saved and restored rather than simply set to false, so one peek nested
        // inside another keeps the outer one in force.
        var was = Peek.active; Peek.active = true;
        try
        {
            // A synchronous throw from the block is caught below and reads as null, the same as a
            // failed or pending task.
            var t = block(this);
            // Grab the outcome on the pool, so an answer that still fails reads as nothing
            // instead of leaping to the shell's unhandled-error handler.
            if (!t.IsCompleted) { t.ContinueWith(static x => x.Exception, TaskScheduler.Default); return default; }
            // A faulted or cancelled task that has already finished reads as null; its exception
            // was already observed by the Status check.
            return t.Status == TaskStatus.RanToCompletion ? t.Result : default;
        }
        catch { return default; } finally { Peek.active = was; }
    }

    /// <summary>For a value-type answer.</summary>
    public T? peekV<T>(Func<LorvarexApi, Task<T>> block) where T : struct
    {
        // Mirrors peek for value types, with the same save-and-restore of Peek.active.
        var was = Peek.active; Peek.active = true;
        try
        {
            var t = block(this);
            // The continuation only observes the exception, so a later failure is never left
            // unobserved.
            if (!t.IsCompleted) { t.ContinueWith(static x => x.Exception, TaskScheduler.Default); return null; }
            // An explicit cast is needed because the conditional mixes T and null.
            return t.Status == TaskStatus.RanToCompletion ? t.Result : (T?)null;
        }
        catch { return null; } finally { Peek.active = was; }
    }

    /// <summary>Clears every stored answer kept for this phone, and tells listeners to show nothing until the server speaks — so the next person does not meet the last one's numbers.</summary>
    public void forget()
    {
        // Stored answers are cleared before the listeners are told, so a listener that reads again
        // at once cannot be served the old answers.
        http.forgetAll();
        // The empty list goes out on the main thread because listeners update the screen.
        if (onDocuments is { } cb) MainThread.run(() => cb(VList<Doc>.Empty));
        if (onForget is { } f) MainThread.run(f);
    }

    /// <summary>A client the way the phone knows it, without a trip. Null while that list is not at hand, or the id is gone.</summary>
    public Client? cachedClient(string id) =>
        peek(a => a.clients())?.FirstOrDefault(c => c.id == id);

    /// <summary>The summary of one issued document the phone already holds, from the last list it fetched.</summary>
    public Doc? cachedDocSummary(string id)
    {
        // Walks every stored answer whose path starts with /api/documents, including per-client
        // and paged lists; the first match wins.
        foreach (var list in http.recalledUnder("/api/documents"))
        foreach (var d in list.objs("documents"))
            if (d.text("id") == id) return Doc.of(d);
        // Null means no stored list holds this id; it does not mean the document is gone.
        return null;
    }

    /// <summary>An expense the phone already holds, so that page shows something
    /// until its own fetch lands rather than leaving the card blank.</summary>
    public Expense? cachedExpense(string id)
    {
        // The same walk as cachedDocSummary, over the stored expense lists of any range.
        foreach (var list in http.recalledUnder("/api/expenses"))
        foreach (var e in list.objs("expenses"))
            if (e.text("id") == id) return Expense.of(e);
        // Null when no stored list has the id; callers then wait for their own fetch.
        return null;
    }

    // MARK: Sign in

    public sealed record Login(bool mfaRequired, string businessId)
    {
        /// <summary>
        /// Empty unless the server lists methods; filled only when mfaRequired is set.
        /// </summary>
        public VList<string> mfaMethods { get; set; } = VList<string>.Empty;
        /// <summary>
        /// Only googleExchange and appleSignIn set this; every other sign-in leaves it false.
        /// </summary>
        public bool created { get; set; }  // a fresh account made by this sign-in
    }
    /// <summary>
    /// Shared by every sign-in path, so each one reads the same three fields; created is layered on
    /// top with "with" where it applies.
    /// </summary>
    static Login loginOf(JObj j) => new(j.@bool("mfaRequired"), j.str("businessId"))
    {
        mfaMethods = j.strings("mfaMethods").toVList(),
    };

    /// <summary>
    /// Answers with mfaRequired set when a second step is needed; the session then waits on
    /// verifyMfa or mfaLink.
    /// </summary>
    public async Task<Login> login(string email, string password)
    {
        var j = await http.post("/api/auth/login",
            JsonText.obj(("email", email), ("password", password)));
        return loginOf(j);
    }
    /// <summary>
    /// With no kind the request carries no body at all rather than an empty object.
    /// </summary>
    public async Task<Login> demoLogin(string? kind = null)
    {
        // Kind is sent only when given.
        var j = await http.post("/api/auth/demo", kind is null ? null : JsonText.obj(("kind", kind)));
        return loginOf(j);
    }

    /// <summary>Whether the server will hand out a demo sign-in. Anything that does not answer yes reads as no.</summary>
    public async Task<bool> demoAvailable()
    {
        // A failed request, a missing field and a false value all come back as false, so this
        // never throws.
        try { return (await http.get("/api/version")).@bool("demo"); } catch { return false; }
    }

    /// <summary>Swaps Google's one-time code for a sign-in.</summary>
    public async Task<Login> googleExchange(string code, string verifier)
    {
        // The verifier must be the one whose challenge went out with the Google request that
        // produced this code.
        var j = await http.post("/api/auth/google/exchange",
            JsonText.obj(("code", code), ("verifier", verifier)));
        // created is read only on this path and the Apple one; "with" copies the record and keeps
        // mfaMethods.
        return loginOf(j) with { created = j.@bool("created") };
    }

    /// <summary>
    /// Fetch this before starting Apple's sheet; an empty string comes back when the server sends
    /// no nonce.
    /// </summary>
    public async Task<string> appleNonce()
    {
        // Sent with a null body, as a plain POST.
        var j = await http.post("/api/auth/apple/nonce", null);
        return j.str("nonce") ?? "";
    }

    /// <summary>Exchanges the token Apple handed us for a session. Apple sends <paramref name="name"/> only on a person's very first sign-in.</summary>
    public async Task<Login> appleSignIn(string token, string? name)
    {
        // A null name is still sent as a field; Apple supplies the name only on a person's first
        // sign-in.
        var j = await http.post("/api/auth/apple/idtoken",
            JsonText.obj(("idToken", token), ("name", name)));
        return loginOf(j) with { created = j.@bool("created") };
    }

    /// <summary>Finishes a sign-in that <see cref="login"/> or <see cref="demoLogin"/> paused at the step-up.</summary>
    public async Task mfaLink(string token)
    {
        // Nothing comes back; success means the paused session is now complete.
        await http.post("/api/auth/mfa/link", JsonText.obj(("token", token)));
    }

    // MARK: Passkeys — at sign-in, and the list under Security

    /// <summary>Asks the server for a fresh challenge. The body comes back as raw JSON rather than a model.</summary>
    public async Task<string> passkeyLoginBegin()
    {
        // The publicKey object is handed on as JSON text for the platform prompt.
        var j = await http.post("/api/auth/passkey/begin", null);
        // When the server sends no publicKey, the literal text "null" comes back rather than an
        // empty string, so it still parses as JSON.
        return j.obj("publicKey")?.toString() ?? "null";
    }

    /// <summary>
    /// Takes the platform's credential JSON and flattens the fields the server needs into one body.
    /// </summary>
    public async Task<Login> passkeyLoginFinish(string responseJson)
    {
        // Throws JsonParseException when the text is not a JSON object.
        var r = objectOf(responseJson);
        // A missing response object yields empty strings for every field below rather than a
        // throw.
        var resp = r.obj("response") ?? new JObj();
        // rawId is preferred and id is used only when rawId is blank.
        var j = await http.post("/api/auth/passkey/finish", JsonText.obj(
            ("id", r.text("rawId").ifBlank(() => r.text("id"))),
            ("clientDataJSON", resp.text("clientDataJSON")),
            ("authenticatorData", resp.text("authenticatorData")),
            ("signature", resp.text("signature")),
            ("userHandle", resp.text("userHandle"))));
        return loginOf(j);
    }

    /// <summary>
    /// The enrolment twin of passkeyLoginBegin, for adding a key to an account already signed in.
    /// </summary>
    public async Task<string> passkeyBegin()
    {
        // Needs a live session, unlike the sign-in challenge.
        var j = await http.post("/api/passkeys/begin", null);
        // Gives back "null" as text when there is no publicKey, the same as passkeyLoginBegin.
        return j.obj("publicKey")?.toString() ?? "null";
    }

    /// <summary>
    /// Only the attestation pair goes up; the key's id is not sent on enrolment.
    /// </summary>
    public async Task passkeyFinish(string responseJson)
    {
        // A missing response object sends empty strings.
        var resp = objectOf(responseJson).obj("response") ?? new JObj();
        await http.post("/api/passkeys/finish", JsonText.obj(
            ("clientDataJSON", resp.text("clientDataJSON")),
            ("attestationObject", resp.text("attestationObject"))));
    }

    /// <summary>
    /// Lists the passkeys under Security.
    /// </summary>
    public async Task<VList<Passkey>> passkeys()
    {
        // An absent "passkeys" array gives an empty list.
        var j = await http.get("/api/passkeys");
        return j.objs("passkeys").Select(Passkey.of).toVList();
    }

    /// <summary>
    /// The id is percent-encoded because it is placed in the path.
    /// </summary>
    public async Task deletePasskey(string id) => await http.delete($"/api/passkeys/{enc(id)}");

    /// <summary>Sends a fresh code to the account's address, and says where it went.</summary>
    public async Task<string> sendMfaEmail()
    {
        // sentTo is the address as the server reports it, not one supplied by the caller.
        var j = await http.post("/api/auth/mfa/email", null);
        // An empty string comes back when the field is missing.
        return j.text("sentTo");
    }

    /// <summary>Another way to receive the same code.</summary>
    public async Task<PhoneSent> sendMfaPhone(string via)
    {
        // Any value other than "call" or "whatsapp", including an empty one, falls through to SMS.
        var path = via == "call" ? "/api/auth/mfa/call"
                 : via == "whatsapp" ? "/api/auth/mfa/whatsapp" : "/api/auth/mfa/sms";
        // The body is null; the server uses the number already on the account.
        return PhoneSent.of(await http.post(path, null));
    }

    /// <summary>Asks the server to remember this device.</summary>
    public async Task trust()
    {
        // Acts on the current session's device; there is no id to pass.
        await http.post("/api/auth/trust", null);
    }

    /// <summary>Every device currently remembering this account.</summary>
    public async Task<VList<TrustedDevice>> trustedDevices()
    {
        // Lists every device remembered for this account, this one included.
        var j = await http.get("/api/auth/trusted");
        // An absent "devices" array gives an empty list.
        return j.objs("devices").Select(TrustedDevice.of).toVList();
    }

    /// <summary>
    /// The id goes into the path without enc, unlike deletePasskey.
    /// </summary>
    public async Task forgetDevice(string id) => await http.post($"/api/auth/trusted/{id}/forget", null);

    /// <summary>Resets the dev business on this account and returns its name.</summary>
    public async Task<string> devReset()
    {
        // Acts on the dev business only; the name returned is the business now in place.
        var j = await http.post("/api/dev/reset", null);
        // An empty string comes back when the server names no business.
        return j.text("business");
    }

    /// <summary>
    /// A read of the same path deleteAccount posts to, so the person sees what will go before
    /// confirming.
    /// </summary>
    public async Task<DeletePlan> accountDeletePlan() =>
        DeletePlan.of(await http.get("/api/account/delete"));

    /// <summary>Erases everything on this person's account. <paramref name="password"/> has to carry the person's own password; the session alone is not proof enough.</summary>
    public async Task deleteAccount(string password)
    {
        // confirm is always true; the server also checks the password.
        await http.post("/api/account/delete",
            JsonText.obj(("confirm", true), ("password", password)));
    }

    /// <summary>Sign-in email. Proves ownership of <paramref name="email"/> first;
    /// returns the address the code was sent to.</summary>
    public async Task<string> changeEmail(string email)
    {
        // The change is not made here; it waits for confirmEmailChange with the code sent.
        var j = await http.post("/api/account/email", JsonText.obj(("email", email)));
        // The address the code was sent to.
        return j.text("sentTo");
    }

    /// <summary>
    /// Finishes a change begun by changeEmail.
    /// </summary>
    public async Task<EmailChanged> confirmEmailChange(string code)
    {
        // Every non-digit is stripped, so a code pasted with spaces or dashes still passes.
        var j = await http.post("/api/account/email/confirm", JsonText.obj(
            ("code", code.filterChars(c => c.isDigit()))));
        // Present only when the new address forced a linked Google account off.
        var g = j.obj("googleUnlinked");
        // googleUnlinked stays null unless the server reports an unlink.
        return new EmailChanged { email = j.text("email"), googleUnlinked = g is null ? null
            : new GoogleUnlinked { email = g.text("email"), needsPassword = g.@bool("needsPassword") } };
    }

    /// <summary>Unlinks the connected Google account.</summary>
    public async Task googleRemove()
    {
        // Takes no body; the server knows which account is linked.
        await http.post("/api/account/google/remove", null);
    }

    /// <summary>Links a Google account from a one-time code; returns the linked address.</summary>
    public async Task<string> googleLinkExchange(string code, string verifier)
    {
        // The code and verifier follow the same pairing as googleExchange, but link rather than
        // sign in.
        var j = await http.post("/api/account/google/exchange",
            JsonText.obj(("code", code), ("verifier", verifier)));
        // An empty string comes back when the server returns no linked account.
        return j.obj("google")?.text("email") ?? "";
    }

    // MARK: Phone codes — turn it on, prove it, then a code comes by SMS or call

    /// <summary>Until <see cref="smsConfirm"/> is called the number is not part of the account.</summary>
    public async Task<PhoneSent> smsEnroll(string phone, string via) =>
        PhoneSent.of(await http.post("/api/mfa/sms", JsonText.obj(("phone", phone), ("via", via))));

    /// <summary>The number that came back as confirmed is the sign-in number.</summary>
    public async Task<string> smsConfirm(string code)
    {
        // Digits only, the same as confirmEmailChange.
        var j = await http.post("/api/mfa/sms/confirm", JsonText.obj(
            ("code", code.filterChars(c => c.isDigit()))));
        // An empty string comes back when no phone is echoed back.
        return j.text("phone");
    }

    /// <summary>
    /// Turns phone codes off for this account.
    /// </summary>
    public async Task smsRemove() => await http.post("/api/mfa/sms/remove", null);

    // MARK: Password

    /// <summary>Every other signed-in session ends; this one stays. Number back is how many;
    /// absent reads as zero.</summary>
    public async Task<int> changePassword(string current, string @new)
    {
        // Needs the current password; changePasswordByCode and setFirstPassword use the same path
        // with other fields.
        var j = await http.post("/api/auth/password", JsonText.obj(("current", current), ("new", @new)));
        // A missing count reads as 0.
        return j.@int("revoked") ?? 0;
    }

    /// <summary>Sends a one-use code to the account's own address for changing the password. The address comes back masked.</summary>
    public async Task<string> sendPasswordCode()
    {
        // Goes to the account's own address.
        var j = await http.post("/api/auth/password/code", null);
        // The address comes back masked.
        return j.text("sentTo");
    }

    /// <summary>Checks a code without using it, so the screen can move on to the new password instead of erroring there.</summary>
    public async Task checkPasswordCode(string code) =>
        await http.post("/api/auth/password/code/check", JsonText.obj(("code", code)));

    /// <summary>
    /// The code path of changePassword: a code from sendPasswordCode stands in for the current
    /// password.
    /// </summary>
    public async Task<int> changePasswordByCode(string code, string @new)
    {
        // The same endpoint as changePassword, with code in place of current.
        var j = await http.post("/api/auth/password",
            JsonText.obj(("code", code), ("new", @new)));
        // A missing count reads as 0.
        return j.@int("revoked") ?? 0;
    }

    // MARK: Forgot password — before signing in

    /// <summary>A code for whoever is NOT signed in.</summary>
    public async Task forgotCode(string email) =>
        await http.post("/api/auth/forgot/code", JsonText.obj(("email", email.trim())));

    /// <summary>Checks the code without using it, so the next screen only appears for a code that actually works.</summary>
    public async Task forgotCheck(string email, string code) =>
        await http.post("/api/auth/forgot/check", JsonText.obj(("email", email.trim()), ("code", code)));

    /// <summary>Sets a new password and signs this device in.</summary>
    public async Task<Login> forgotReset(string email, string code, string password)
    {
        // Only the email is trimmed; the code and password are sent as typed.
        var j = await http.post("/api/auth/forgot/reset", JsonText.obj(("email", email.trim()), ("code", code), ("password", password)));
        // Signs the device in, with the same shape as login.
        return loginOf(j);
    }

    /// <summary>Emails a code to this address.</summary>
    public async Task codeSend(string email) =>
        await http.post("/api/auth/code", JsonText.obj(("email", email.trim().lowercased())));

    /// <summary>Signs this device in with an emailed code, or finishes creating an account whose address has just been proven.</summary>
    public async Task<(Login login, bool created)> codeVerify(string email, string code)
    {
        // The email is trimmed and lowercased, the same as codeSend, so both calls name the same
        // address.
        var j = await http.post("/api/auth/code/verify", JsonText.obj(("email", email.trim().lowercased()), ("code", code)));
        // created is also copied out as its own tuple item; the Login's own created stays false.
        return (loginOf(j), j.@bool("created"));
    }

    /// <summary>Re-asks for the password before a sensitive change. Returns whether a password is set at all.</summary>
    public async Task<bool> stepUp(string password)
    {
        // A person with no password set gets false back rather than an error.
        var j = await http.post("/api/auth/step-up", JsonText.obj(("password", password)));
        // Whether a password is set at all.
        return j.@bool("passwordSet");
    }

    /// <summary>Public, no session — checks a password being chosen before anyone is signed in.</summary>
    public async Task<PasswordCheck> passwordCheck(string password, string email)
    {
        // Goes through the public path, so it works with no session.
        var j = await http.postPublic("/api/auth/password-check",
            JsonText.obj(("password", password), ("email", email.trim().lowercased())));
        // checked says whether the server could judge the password at all; ok and message only
        // count when it is true.
        return new PasswordCheck(j.@bool("checked"), j.@bool("ok"), j.text("message"));
    }

    /// <summary>
    /// Finishes the register flow with the emailed code and signs the device in.
    /// </summary>
    public async Task<Login> registerConfirm(string email, string code)
    {
        // The email is trimmed only, not lowercased.
        var j = await http.post("/api/auth/register/confirm",
            JsonText.obj(("email", email.trim()), ("code", code)));
        // Signs the device in.
        return loginOf(j);
    }

    /// <summary>
    /// The body comes from G.signUpBody rather than being built here.
    /// </summary>
    public async Task register(string email, string password)
    {
        // Sends the body that G.signUpBody builds.
        await http.post("/api/auth/register", G.signUpBody(email, password));
    }

    /// <summary>
    /// Local stored answers are not cleared here; forget does that.
    /// </summary>
    public async Task logout()
    {
        // Ends the session on the server.
        await http.post("/api/auth/logout", null);
    }

    /// <summary>
    /// codeFirst is always sent as true.
    /// </summary>
    public async Task morningCode(string email, string fullName)
    {
        // The name and email are sent as given, without trimming.
        await http.post("/api/auth/morning", JsonText.obj(
            ("email", email), ("fullName", fullName), ("codeFirst", true)));
    }

    /// <summary>
    /// Sends only "new"; the server takes it as the account's first password.
    /// </summary>
    public async Task setFirstPassword(string @new)
    {
        // The same endpoint as changePassword, with neither current nor code.
        await http.post("/api/auth/password", JsonText.obj(("new", @new)));
    }

    /// <summary>
    /// Every call refreshes sealBiz, so sealed bank rows open under the business this session is
    /// now in.
    /// </summary>
    public async Task<Me> me()
    {
        // Reads the signed-in person's own record.
        var me = Me.of(await http.get("/api/me"));
        // Kept for sealed reads of bank rows.
        sealBiz = me.businessId;
        return me;
    }

    /// <summary>
    /// Public: system notices can be shown before sign-in.
    /// </summary>
    public async Task<List<SystemNotice>> notices() =>
        SystemNotice.list(await http.getPublic("/api/notices"));

    /// <summary>The oldest version the server still agrees to serve — anything below shows the update screen instead of the app.</summary>
    public async Task<MinVersion> minVersion() =>
        MinVersion.of(await http.getPublic("/api/app/min-version?platform=windows"));

    /// <summary>Whether support is asking to view, and whether a view is active.</summary>
    public async Task<(SupportView? ask, SupportView? active)> supportView()
    {
        // Either part may be absent; each comes back null when it is.
        var j = await http.get("/api/support-view");
        // A pending request from support.
        var ask = j.obj("ask");
        // A view already in progress.
        var active = j.obj("active");
        // Each part is null when the server sends none.
        return (ask is null ? null : SupportView.of(ask), active is null ? null : SupportView.of(active));
    }

    /// <summary>
    /// The id goes into the path without enc.
    /// </summary>
    public async Task supportViewAnswer(string id, bool yes) =>
        await http.post($"/api/support-view/{id}/answer", JsonText.obj(("yes", yes)));

    /// <summary>
    /// An empty object body is sent rather than no body.
    /// </summary>
    public async Task supportViewStop(string id) =>
        await http.post($"/api/support-view/{id}/stop", JsonText.obj());

    /// <summary>Our own announcements.</summary>
    public async Task<List<NorvirexNotice>> norvirexNotices()
    {
        // Announcements for this app.
        var j = await http.get("/api/norvirex-notices");
        // An absent array gives an empty list.
        return j.objs("notices").Select(NorvirexNotice.of).ToList();
    }

    /// <summary>Closing is recorded, so the same one does not come back tomorrow.</summary>
    public async Task norvirexNoticeClose(string id) =>
        await http.post($"/api/norvirex-notices/{id}/close", JsonText.obj());

    /// <summary>
    /// Every whitespace character is dropped, so a code typed as "123 456" is sent as 123456.
    /// </summary>
    public async Task verifyMfa(string code, string method = "totp")
    {
        // Sends the trimmed code and the method, which is "totp" unless another is given.
        await http.post("/api/auth/mfa", JsonText.obj(
            ("code", new string(code.Where(c => !char.IsWhiteSpace(c)).ToArray())),
            ("method", method)));
    }

    /// <summary>
    /// Uses up one recovery code; the number returned is how many are left, or 0 when the server
    /// gives none.
    /// </summary>
    public async Task<int> recoverMfa(string code)
    {
        // The code is only trimmed; inner dashes are kept.
        var j = await http.post("/api/auth/mfa/recovery",
            JsonText.obj(("code", code.trim())));
        // A missing count reads as 0.
        return j.@int("recoveryRemaining") ?? 0;
    }

    // MARK: Business switcher

    public async Task<VList<BusinessRef>> businesses()
    {
        // The active businesses only; inactive ones are in the same response under another key.
        var j = await http.get("/api/businesses");
        // An absent list gives an empty result.
        return j.objs("businesses").Select(BusinessRef.of).toVList();
    }

    /// <summary>This person's inactive businesses — in the same response as the active ones.</summary>
    public async Task<VList<InactiveBusiness>> inactiveBusinesses()
    {
        // The same request as businesses(); two calls fetch it twice.
        var j = await http.get("/api/businesses");
        // Reads the inactive list from that response.
        return j.objs("inactive").Select(InactiveBusiness.of).toVList();
    }

    /// <summary>Takes this person's own business out of service.</summary>
    public async Task deactivateBusiness() => await http.post("/api/business/deactivate");

    /// <summary>Leaves the business this person is in without closing it.</summary>
    public async Task leaveBusiness() => await http.post("/api/members/leave");

    /// <summary>Sets an invitation aside without taking it.</summary>
    public async Task declineInvitation(string id) =>
        await http.post($"/api/invitations/mine/{enc(id)}/decline");

    /// <summary>Puts an inactive business back into service.</summary>
    public async Task activateBusiness(string id) =>
        await http.post($"/api/businesses/{id}/activate");

    /// <summary>
    /// Later calls act on the business chosen here.
    /// </summary>
    public async Task selectBusiness(string id)
    {
        // Nothing here changes sealBiz; it follows only on the next me().
        await http.post("/api/session/business", JsonText.obj(("businessId", id)));
    }

    /// <summary>
    /// Returns the new business's id.
    /// </summary>
    public async Task<string> createBusiness(string legalName, string tradeName, string taxId, string entityType)
    {
        // All four identity fields are sent as given.
        var j = await http.post("/api/businesses", JsonText.obj(
            ("legalName", legalName), ("tradeName", tradeName), ("taxId", taxId), ("entityType", entityType)));
        // The new business's id, or an empty string when none comes back.
        return j.text("id");
    }

    /// <summary>Creates a starter business and returns its id.</summary>
    public async Task<string> starterBusiness()
    {
        // The body is null.
        var j = await http.post("/api/businesses/starter", null);
        // The new business's id.
        return j.text("id");
    }

    /// <summary>Fills in the business's identity. Returns whether the email is already verified.</summary>
    public async Task<bool> setupBusiness(string legalName, string tradeName, string entityType, string taxId,
        string email, string activity = "", bool? acceptTerms = null)
    {
        // A blank activity is sent as null, and acceptTerms is sent as null unless given.
        var j = await http.put("/api/business/setup", JsonText.obj(
            ("legalName", legalName), ("tradeName", tradeName), ("entityType", entityType),
            ("taxId", taxId), ("email", email),
            ("activity", activity.isBlank() ? null : activity),
            ("acceptTerms", acceptTerms)));
        // Whether the email is already verified.
        return j.@bool("emailVerified");
    }

    /// <summary>
    /// Sets identity fields on the dev business, VAT rate included.
    /// </summary>
    public async Task devBusinessIdentity(string taxId, string entityType, decimal vatRate)
    {
        // vatRate goes as a decimal, not as text.
        await http.put("/api/dev/business/identity", JsonText.obj(
            ("taxId", taxId), ("entityType", entityType), ("vatRate", vatRate)));
    }

    // MARK: Brand names — a business can have more than one, and a document shows one of them

    static JObj brandBody(string name, string nameEn, string address, string phone, string email,
        BankParts bankParts) =>
        JsonText.obj(
            ("name", name),
            ("nameEn", nameEn),
            ("address", JsonText.obj(("street", address), ("city", ""), ("zip", ""), ("country", ""))),
            ("phone", phone),
            ("email", email),
            ("bankParts", bankParts.toJson()));

    /// <summary>
    /// Returns the new brand's id.
    /// </summary>
    public async Task<string> createBrand(string name, string nameEn, string address,
        string phone, string email, BankParts bankParts)
    {
        // Uses the same body builder as updateBrand, so both send the same shape.
        var j = await http.post("/api/business/names", brandBody(name, nameEn, address, phone, email, bankParts));
        return j.text("id");
    }

    /// <summary>
    /// Sends the same fields as createBrand to the brand's own path.
    /// </summary>
    public async Task updateBrand(string id, string name, string nameEn, string address,
        string phone, string email, BankParts bankParts)
    {
        // The id goes into the path without enc.
        await http.put($"/api/business/names/{id}", brandBody(name, nameEn, address, phone, email, bankParts));
    }

    /// <summary>Removes a brand name; <paramref name="keep"/> asks the server to keep it for documents that still use it.</summary>
    public async Task deleteBrand(string id, bool keep = false) =>
        await http.delete($"/api/business/names/{id}{(keep ? "?keep=1" : "")}");

    /// <summary>The documents issued under a brand, read before asking to delete it.</summary>
    public async Task<List<JObj>> brandUses(string id) =>
        (await http.get($"/api/business/name-uses/{id}")).objs("uses");

    /// <summary>
    /// Brings back a deleted brand name.
    /// </summary>
    public async Task restoreBrand(string id) => await http.post($"/api/business/names/{id}/restore");

    /// <summary>Sent as raw bytes rather than base64.</summary>
    public async Task putBrandLogo(string id, byte[] png) =>
        await http.putBytes($"/api/business/names/{id}/logo", "image/png", png);

    /// <summary>`logoId` rather than the brand's id, because two brands can share one logo.</summary>
    public async Task<byte[]> brandLogo(string logoId) => await http.getBytes($"/api/business/logos/{logoId}");

    /// <summary>Which brand this client's own documents have been going out under.</summary>
    public async Task<string> brandForClient(string clientId)
    {
        // Asks which brand this client's documents have used.
        var j = await http.get($"/api/business/names/for-client/{clientId}");
        // An empty string comes back when the server names no brand.
        return j.text("brandId");
    }

    /// <summary>One month's income, split by the name it was charged to.</summary>
    public async Task<JObj> incomeByName(string month) =>
        await http.get($"/api/reports/income-by-name?from={month}&to={month}");

    /// <summary>
    /// Throws with code bad_response when the reply has no business object.
    /// </summary>
    public async Task<Business> business()
    {
        // Reads the business record.
        var j = await http.get("/api/business");
        // need throws when the business object is missing.
        return Business.of(need(j.obj("business")));
    }

    /// <summary>A marker for whatever the server says has changed. Null when the server does not have it (404).</summary>
    public async Task<string?> changes()
    {
        // Only a 404 is turned into null; every other failure still throws.
        try { return (await http.get("/api/changes")).str("mark"); }
        catch (ApiException e) when (e.status == 404) { return null; }
    }

    /// <summary>
    /// Each business setter returns the whole business the server now holds, so callers replace
    /// their copy.
    /// </summary>
    public async Task<Business> setPricesIncludeVat(bool on)
    {
        // Changes whether prices include VAT.
        var j = await http.put("/api/business/prices-include-vat",
            JsonText.obj(("pricesIncludeVat", on)));
        // need throws when the business object is missing.
        return Business.of(need(j.obj("business")));
    }

    /// <summary>One call, everything the Reminders screen shows.</summary>
    public async Task<Reminders> reminders()
    {
        // One request covers everything the screen shows.
        var j = await http.get("/api/reports/reminders");
        // Built straight from the whole reply.
        return Reminders.of(j);
    }

    /// <summary>Mints the widget's own read-only token and says which business it is for.</summary>
    public async Task<(string token, string businessId)> widgetToken(string device)
    {
        // Both values are required; a missing one throws the same "no connection" error as a
        // network failure.
        var j = await http.post("/api/widget/token", JsonText.obj(("device", device)));
        // The same message and code, 0 and "network", are used for a missing token and a missing
        // business id.
        return (j.str("token") ?? throw new ApiException(0, "network", "אין חיבור לשרת. בדקו את חיבור האינטרנט ונסו שוב."),
                j.str("businessId") ?? throw new ApiException(0, "network", "אין חיבור לשרת. בדקו את חיבור האינטרנט ונסו שוב."));
    }

    /// <summary>Lets the server send a push while the app is closed — <paramref name="kind"/> says which service the token belongs to.</summary>
    public async Task registerPushDevice(string token, string kind = "apns") =>
        await http.post("/api/push/devices", JsonText.obj(
            ("kind", kind), ("endpoint", token), ("actions", true)));

    /// <summary>Takes this device off, when the user turns notifications off.</summary>
    public async Task unregisterPushDevice(string token) =>
        await http.delete("/api/push/devices", JsonText.obj(("endpoint", token)));

    /// <summary>The server's own digest of the business.</summary>
    public async Task<JObj> widget() => await http.get("/api/widget");

    // MARK: Business settings

    public async Task<Business> setLicensedFrom(string from)
    {
        // from goes to the server as given.
        var j = await http.put("/api/business/licensed", JsonText.obj(("from", from)));
        // need throws when the business object is missing.
        return Business.of(need(j.obj("business")));
    }

    /// <summary>
    /// Changes the roundAgorot setting; the whole business comes back.
    /// </summary>
    public async Task<Business> setRoundAgorot(bool on)
    {
        // Sent under the key roundAgorot.
        var j = await http.put("/api/business/round-agorot",
            JsonText.obj(("roundAgorot", on)));
        // need throws when the business object is missing.
        return Business.of(need(j.obj("business")));
    }

    /// <summary>
    /// Changes the sample setting.
    /// </summary>
    public async Task<Business> setSampleOff(bool off)
    {
        // Sent under the key off.
        var j = await http.put("/api/business/sample", JsonText.obj(("off", off)));
        // need throws when the business object is missing.
        return Business.of(need(j.obj("business")));
    }

    /// <summary>
    /// Changes the due-reset setting.
    /// </summary>
    public async Task<Business> setDueReset(bool reset)
    {
        // Sent under the key reset.
        var j = await http.put("/api/business/due-reset",
            JsonText.obj(("reset", reset)));
        // need throws when the business object is missing.
        return Business.of(need(j.obj("business")));
    }

    /// <summary>
    /// The optional fields left as null are sent as null; whether the server then keeps or clears
    /// them is up to the server.
    /// </summary>
    public async Task<Business> updateBusiness(string tradeName, Address address,
        string phone, string email, string? activity = null, string? nameEn = null,
        string? legalName = null, string? entityType = null,
        string? taxId = null)
    {
        // Writes the address through address.toJson().
        var j = await http.put("/api/business", JsonText.obj(
            ("tradeName", tradeName),
            ("address", address.toJson()),
            ("phone", phone), ("email", email),
            ("activity", activity),
            ("nameEn", nameEn),
            ("legalName", legalName), ("entityType", entityType),
            ("taxId", taxId)));
        // need throws when the business object is missing.
        return Business.of(need(j.obj("business")));
    }

    /// <summary>
    /// Reads suggestions for this business.
    /// </summary>
    public async Task<Suggestions> suggestions()
    {
        // Built straight from the whole reply.
        return Suggestions.of(await http.get("/api/business/suggestions"));
    }

    /// <summary>The reference lists behind the business and client forms.</summary>
    public async Task<Catalog> catalog()
    {
        // Built straight from the whole reply.
        return Catalog.of(await http.get("/api/catalog"));
    }

    /// <summary>One unit of the currency against the reference rate for today.</summary>
    public async Task<(string rate, string date)> exchangeRate(string currency)
    {
        // The currency code is encoded into the query string.
        var j = await http.get("/api/exchange-rate?currency=" + enc(currency));
        // The rate and date come back as text, exactly as sent, without parsing.
        return (j.text("rate"), j.text("date"));
    }

    // MARK: People with access

    public sealed record Members(VList<Member> members, VList<Invitation> invitations);

    /// <summary>
    /// Members and pending invitations come back in one reply.
    /// </summary>
    public async Task<Members> members()
    {
        // Reads members and invitations together.
        var j = await http.get("/api/members");
        // Each absent list becomes empty.
        return new Members(
            j.objs("members").Select(Member.of).toVList(),
            j.objs("invitations").Select(Invitation.of).toVList());
    }

    /// <summary>Returns whether an unfinished invitation was resent rather than a new one being sent.</summary>
    public async Task<bool> invite(string email, string roleKey, bool isExternal)
    {
        // isExternal marks someone outside the business.
        var j = await http.post("/api/members/invite", JsonText.obj(
            ("email", email), ("roleKey", roleKey), ("isExternal", isExternal)));
        // True when an unfinished invitation was resent.
        return j.@bool("resent");
    }

    /// <summary>
    /// The id is encoded for the path.
    /// </summary>
    public async Task cancelInvitation(string id) => await http.delete($"/api/invitations/{enc(id)}");

    /// <summary>
    /// The user id is encoded for the path.
    /// </summary>
    public async Task removeMember(string userId) => await http.delete($"/api/members/{enc(userId)}");

    /// <summary>Reads the invitation behind a token without using it.</summary>
    public async Task<InvitePeek> peekInvitation(string token) =>
        InvitePeek.of(await http.post("/api/invitations/peek", JsonText.obj(("token", token))));

    /// <summary>
    /// Returns the id of the business the invitation was for.
    /// </summary>
    public async Task<string> acceptInvitation(string token)
    {
        // Uses up the token.
        var j = await http.post("/api/invitations/accept", JsonText.obj(("token", token)));
        // An empty string comes back when no business id is returned.
        return j.text("businessId");
    }

    /// <summary>Invitations sent to this login's address, across businesses.</summary>
    public async Task<VList<MyInvitation>> myInvitations()
    {
        // Invitations addressed to this login, across businesses.
        var j = await http.get("/api/invitations/mine");
        return j.objs("invitations").Select(MyInvitation.of).toVList();
    }

    /// <summary>
    /// Accepts by invitation id rather than by token, unlike acceptInvitation.
    /// </summary>
    public async Task<string> acceptMyInvitation(string id)
    {
        // Accepts one invitation from myInvitations.
        var j = await http.post($"/api/invitations/mine/{enc(id)}/accept");
        // An empty string comes back when no business id is returned.
        return j.text("businessId");
    }

    // MARK: Design

    public async Task<Design> design()
    {
        // A missing design object is read as an empty one.
        var j = await http.get("/api/design");
        // Built from an empty object when the reply has none.
        return Design.of(j.obj("design") ?? new JObj());
    }

    /// <summary>Saving can change the documents' background image, so the stored mark is made stale.</summary>
    public async Task<Design> updateDesign(Design d)
    {
        // The stored mark is marked stale only after the save succeeds; a throw here leaves it as
        // it was.
        var j = await http.put("/api/design", d.toJson());
        // A missing design object is read as an empty one.
        var design = Design.of(j.obj("design") ?? new JObj());
        // Comes after the save, so a failed save leaves the mark alone.
        BlurDocMark.shared.stale();
        return design;
    }

    /// <summary>
    /// date is non-null here, so the query is always added.
    /// </summary>
    public async Task<DocPdf> previewPdf(string docId, string date)
    {
        // An empty object body is sent.
        var f = await http.postFile("/api/documents/" + enc(docId) + "/preview-pdf" + previewDate(date),
                                    JsonText.obj());
        // The file name comes from G.previewPdfName.
        return new DocPdf(G.previewPdfName(f.name), f.bytes);
    }

    /// <summary>The exact PDF a practice run would save as — records nothing. <paramref name="body"/> is the same shape
    /// sent to /api/documents/practice.</summary>
    public async Task<DocPdf> practicePdf(JObj body, string date)
    {
        // Records nothing; the body has the same shape as a practice save.
        var f = await http.postFile("/api/documents/practice/pdf" + previewDate(date), body);
        // The file name comes from G.previewPdfName.
        return new DocPdf(G.previewPdfName(f.name), f.bytes);
    }

    /// <summary>
    /// With date "2024-05-01" this gives "?date=2024-05-01"; a null date adds nothing.
    /// </summary>
    static string previewDate(string? date) => date is null ? "" : "?date=" + date;

    /// <summary>The PDF the client is shown, re-made from the same data.</summary>
    public async Task<byte[]?> viewPdf(string docId)
    {
        // POST with an empty body rather than a GET.
        var f = await http.postFile("/api/documents/" + enc(docId) + "/view-pdf", JsonText.obj());
        // Only the bytes are returned, without a name.
        return f.bytes;
    }

    /// <summary>Makes (and keeps) the PDF for a document that already has a number, the moment its preview shows — so the
    /// same bytes are what Share and Print then send.</summary>
    public async Task warmIssuedPdf(string docId)
    {
        // The bytes are dropped here; warm=1 asks the server to keep them.
        await http.postFile("/api/documents/" + enc(docId) + "/pdf?warm=1", JsonText.obj());
    }

    /// <summary>
    /// copy=1 asks for the copy version of the PDF.
    /// </summary>
    public async Task<DocPdf> documentPdf(Doc doc, bool copy = false)
    {
        // An empty object body is sent.
        var f = await http.postFile("/api/documents/" + enc(doc.id) + "/pdf" + (copy ? "?copy=1" : ""),
                                    JsonText.obj());
        // The name is built from the server's name, the type and the shown number.
        return new DocPdf(G.copyPdfName(f.name, doc.typeName, doc.shownNumber), f.bytes);
    }

    /// <summary>Renders a throwaway sample with the given settings — nothing is saved.</summary>
    public async Task<byte[]> designSample(Design d) => await http.postBytes("/api/design/sample", d.toJson());

    /// <summary>Bundled site pictures for designs that pick from the catalogue.</summary>
    public async Task<byte[]?> sitePicture(string name) => await http.getBytes($"/site/{name}");

    /// <summary>
    /// slot names the path piece under /api/design/ and is not encoded.
    /// </summary>
    public async Task<byte[]?> designImage(string slot) => await http.getBytes("/api/design/" + slot);

    /// <summary>
    /// Uploads one design image for a slot.
    /// </summary>
    public async Task putDesignImage(string slot, byte[] png)
    {
        // The stored mark goes stale only after the upload succeeds.
        await http.putBytes("/api/design/" + slot, "image/png", png);
        // Comes after the upload, so a failed upload leaves it alone.
        BlurDocMark.shared.stale();
    }

    /// <summary>
    /// Removes one design image.
    /// </summary>
    public async Task deleteDesignImage(string slot)
    {
        // The stored mark goes stale only after the delete succeeds.
        await http.delete("/api/design/" + slot);
        // Comes after the delete.
        BlurDocMark.shared.stale();
    }

    /// <summary>
    /// Saves one document type's paragraphs and returns the whole design the server now holds.
    /// </summary>
    public async Task<Design> putDocText(string scope, DocText t)
    {
        // Both the Hebrew and the English text fields go in one request.
        var j = await http.put("/api/design/texts/" + enc(scope), JsonText.obj(
            ("body", t.body), ("footer", t.footer),
            ("bodyEn", t.bodyEn), ("footerEn", t.footerEn)));
        // Read as an empty design when the server sends none.
        return Design.of(j.obj("design") ?? new JObj());
    }

    // MARK: Customer cards

    /// <summary>Stage view: client, item and document lists read as empty, and nothing is issued.</summary>
    public bool devEmpty
    {
        // The value is also copied into the static Http.asNew.
        get => _devEmpty;
        // Setting this flips Http.asNew for every Http, not just this instance's.
        set { _devEmpty = value; Http.asNew = value; }
    }
    /// <summary>
    /// The backing field for devEmpty.
    /// </summary>
    private bool _devEmpty;

    /// <summary>
    /// An empty method key is turned into null.
    /// </summary>
    public async Task<string?> clientLastPayment(string id)
    {
        // The id goes into the path without enc.
        var t = (await http.get("/api/clients/" + id + "/last-payment")).text("methodKey");
        // Null when the server sends no method key.
        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// rev makes the URL change when the logo changes, so a new logo is not taken from any store of
    /// the old one.
    /// </summary>
    public async Task<byte[]?> clientLogo(string id, long rev) =>
        await http.getBytes($"/api/clients/{id}/logo?v={rev}");

    /// <summary>
    /// Uploads the client's logo as PNG.
    /// </summary>
    public async Task putClientLogo(string id, byte[] png) =>
        await http.putBytes($"/api/clients/{id}/logo", "image/png", png);

    /// <summary>
    /// Removes the client's logo.
    /// </summary>
    public async Task deleteClientLogo(string id) => await http.delete($"/api/clients/{id}/logo");

    /// <summary>
    /// Asks with status=all, so archived clients come back too; cachedClient looks up ids in this
    /// list.
    /// </summary>
    public async Task<VList<Client>> clients()
    {
        // In the stage view no request goes out and the list is empty.
        if (devEmpty) return VList<Client>.Empty;
        // Includes archived clients as well.
        var j = await http.get("/api/clients?status=all");
        // An absent list gives an empty result.
        return j.objs("clients").Select(Client.of).toVList();
    }

    /// <summary>
    /// Returns the new client's id.
    /// </summary>
    public async Task<string> createClient(Client c)
    {
        // Sends the client's own toJson body.
        var j = await http.post("/api/clients", c.toJson());
        // An empty string comes back when no id is returned.
        return j.text("id");
    }

    /// <summary>Null when the client is gone — a document for someone no longer on the books must
    /// still open, just without a card or a statement.</summary>
    public async Task<Client?> clientOrNull(string id)
    {
        // Every failure, not only a 404, reads as null, and so does a reply with no client object.
        try { var c = (await http.get("/api/clients/" + enc(id))).obj("client"); return c is null ? null : Client.of(c); }
        catch { return null; }
    }

    /// <summary>
    /// Replaces the client's record.
    /// </summary>
    public async Task updateClient(string id, Client c)
    {
        // Sends the client's own toJson body.
        await http.put("/api/clients/" + enc(id), c.toJson());
    }

    /// <summary>Internal notes; an empty string clears them.</summary>
    public async Task saveClientNotes(string id, string notes) =>
        await http.put("/api/clients/" + enc(id) + "/notes", JsonText.obj(("notes", notes)));

    /// <summary>One-off client. Returns the client's id, and the existing one's id when that turned out to be
    /// someone already on the books.</summary>
    public async Task<(string id, string? existing)> createOccasional(
        string name, string taxId, string email, string phone)
    {
        // occasional is always true on this path.
        var j = await http.post("/api/clients", JsonText.obj(
            ("occasional", true), ("name", name), ("taxId", taxId),
            ("email", email), ("phone", phone)));
        // existing is null unless the server matched someone already on the books.
        return (j.text("id"), j.str("existing"));
    }

    /// <summary>
    /// Saves the client's bank account.
    /// </summary>
    public async Task saveClientBank(string id, BankAccount b) =>
        await http.put("/api/clients/" + enc(id) + "/bank", b.toJson());

    /// <summary>
    /// Archived clients still come back from clients(), which asks for every status.
    /// </summary>
    public async Task archiveClient(string id) => await http.post($"/api/clients/{enc(id)}/archive");
    /// <summary>
    /// Puts an archived client back in service.
    /// </summary>
    public async Task activateClient(string id) => await http.post($"/api/clients/{enc(id)}/activate");

    /// <summary>The headings of the public help pages, for searching them.</summary>
    public async Task<VList<PublicHead>> publicSearch()
    {
        // Public, so help search works before sign-in.
        var j = await http.getPublic("/api/public/search");
        // Each heading carries its page, the page title, its own title and an anchor.
        return j.objs("headings").Select(h => new PublicHead(
            h.text("page"), h.text("pageTitle"), h.text("title"), h.text("anchor"))).toVList();
    }

    /// <summary>The item catalog — standard line items, sorted as they will appear.</summary>
    public async Task<VList<Item>> items()
    {
        // In the stage view no request goes out and the list is empty.
        if (devEmpty) return VList<Item>.Empty;
        // Reads the item catalog.
        var j = await http.get("/api/items");
        // Kept in the order the server sends.
        return j.objs("items").Select(Item.of).toVList();
    }

    /// <summary>Adds the lines of a supplier invoice to the catalog.</summary>
    public async Task<CatalogResult> itemsFromInvoice(string expenseId, string supplier, string date,
        string kind, string reference, IReadOnlyList<ExpenseItem> items) =>
        CatalogResult.of(await http.post("/api/items/from-invoice", JsonText.obj(
            ("expenseId", expenseId), ("supplierName", supplier), ("date", date), ("docKind", kind),
            ("reference", reference),
            ("items", items.Select(i => i.toJson(true)).ToList()))));

    /// <summary>One answer back for each pair asked for, in the same order.</summary>
    public async Task<List<ItemMatch>> matchItems(IReadOnlyList<(string code, string name)> rows)
    {
        // Each pair is sent as its own object.
        var j = await http.post("/api/items/match", JsonText.obj(
            ("items", rows.Select(r => (object)JsonText.obj(("code", r.code), ("name", r.name))).ToList())));
        // Any answer that is not an object becomes null at its place, so the positions still match
        // the rows asked for.
        return (j.arr("items")).Select(x => x is JObj o ? ItemMatch.of(o) : null).ToList();
    }

    /// <summary>
    /// Returns the new item's id.
    /// </summary>
    public async Task<string> createItem(Item i) => (await http.post("/api/items", i.toJson())).text("id");

    /// <summary>
    /// Replaces the item.
    /// </summary>
    public async Task updateItem(string id, Item i) => await http.put($"/api/items/{enc(id)}", i.toJson());

    /// <summary>
    /// Removes the item.
    /// </summary>
    public async Task deleteItem(string id) => await http.delete($"/api/items/{enc(id)}");

    /// <summary>The business's kind of work, then suggested items to start from.</summary>
    public async Task<(string activity, List<string> items)> suggestItems()
    {
        // The body is null.
        var j = await http.post("/api/items/suggest", null);
        // The kind of work and the suggested names.
        return (j.text("activity"), j.strings("items"));
    }

    /// <summary>Suggested slogans; ones that came back blank are left out.</summary>
    public async Task<List<SloganIdea>> suggestSlogans() =>
        (await http.post("/api/design/slogans", null))
        .objs("slogans").Select(s => new SloganIdea(s.text("he"), s.text("en"))).Where(s => s.he.isNotBlank()).ToList();

    /// <summary>Adds one or many names at once. Returns how many were added.</summary>
    public async Task<int> addItems(IReadOnlyList<string> names) =>
        (await http.post("/api/items/bulk", JsonText.obj(("names", names.ToList())))).@int("added") ?? 0;

    // MARK: Costs and receipts

    public async Task<(VList<Expense> items, ExpenseTotals totals)> expenses(string? from = null, string? to = null, int? limit = null)
    {
        // Nulls are dropped, so from="2024-01-01", to=null, limit=50 gives
        // "from=2024-01-01&limit=50".
        var q = string.Join("&", new[] { from is null ? null : "from=" + from,
                                         to is null ? null : "to=" + to,
                                         limit is null ? null : $"limit={limit}" }.OfType<string>());
        // With no filters the bare path is used; cachedExpense later finds this answer under it.
        var j = await http.get("/api/expenses" + (q.Length == 0 ? "" : "?" + q));
        // The list and its totals come from the same reply.
        return (j.objs("expenses").Select(Expense.of).toVList(),
                ExpenseTotals.of(j.obj("totals")));
    }

    /// <summary>
    /// Returns the expense the server stored.
    /// </summary>
    public async Task<Expense> createExpense(ExpenseInput e)
    {
        // Sends the input's own toJson body.
        var j = await http.post("/api/expenses", e.toJson());
        // need throws when the expense object is missing.
        var expense = Expense.of(need(j.obj("expense")));
        // The mail list is told only after the expense is saved, so a failed save leaves the item
        // in the box.
        if (!e.mailItem.isBlank()) mailHandled(new[] { e.mailItem });
        // Returned after the mail list has been told.
        return expense;
    }

    /// <summary>
    /// Replaces the expense and returns the stored one.
    /// </summary>
    public async Task<Expense> updateExpense(string id, ExpenseInput e)
    {
        // Sends the input's own toJson body.
        var j = await http.put($"/api/expenses/{enc(id)}", e.toJson());
        // need throws when the expense object is missing.
        return Expense.of(need(j.obj("expense")));
    }

    /// <summary>
    /// Removes the expense.
    /// </summary>
    public async Task deleteExpense(string id) => await http.delete($"/api/expenses/{enc(id)}");

    /// <summary>Flags a receipt as checked. Nothing else about the record changes.</summary>
    public async Task<Expense> verifyExpense(string id) =>
        Expense.of(need((await http.post($"/api/expenses/{enc(id)}/verify")).obj("expense")));

    /// <summary>
    /// The list, its total and the most used method come from one reply.
    /// </summary>
    public async Task<PaymentsList> payments()
    {
        // Reads the payments list.
        var j = await http.get("/api/payments");
        // total is read as money and topMethod as text.
        return new PaymentsList(
            j.objs("payments").Select(PaymentRow.of).toVList(),
            j.money("total"),
            j.text("topMethod"));
    }

    /// <summary>
    /// Reads the suppliers list.
    /// </summary>
    public async Task<VList<Supplier>> suppliers()
    {
        // Fetches the suppliers.
        var j = await http.get("/api/suppliers");
        // An absent list gives an empty result.
        return j.objs("suppliers").Select(Supplier.of).toVList();
    }

    /// <summary>Whether the server can read PDFs and photos of receipts — asked once, then kept.</summary>
    public static (bool pdf, bool photo)? receiptCapsCache;
    /// <summary>
    /// The cache is static, so it is shared across instances and kept for the life of the process,
    /// through forget and a business switch.
    /// </summary>
    public async Task<(bool pdf, bool photo)> receiptCaps()
    {
        // A cached answer is returned without a request.
        if (receiptCapsCache is { } c) return c;
        // The GET on the read path only reports capabilities.
        var j = await http.get("/api/expenses/read");
        // Each missing flag reads as false.
        var caps = (pdf: j.@bool("pdf"), photo: j.@bool("photo"));
        // Stored before returning, so later calls skip the request.
        receiptCapsCache = caps;
        // Returned after caching.
        return caps;
    }

    /// <summary>
    /// Static hand-off slots, shared across every instance; nothing here sets or clears them.
    /// </summary>
    public static byte[]? pendingReceipt;
    /// <summary>
    /// The name that goes with pendingReceipt.
    /// </summary>
    public static string pendingReceiptName = "";
    /// <summary>
    /// Another static hand-off slot, like pendingReceipt.
    /// </summary>
    public static PendingCameraRead? pendingCameraRead;

    /// <summary>
    /// The whole file goes up as base64 inside JSON, so the body grows by about a third.
    /// </summary>
    public async Task<ReceiptRead> readReceipt(byte[] file) => ReceiptRead.of(
        await http.post("/api/expenses/read", JsonText.obj(
            ("file", Convert.ToBase64String(file)))));

    /// <summary>Reads the whole receipt and keeps the upload open, doc by doc.</summary>
    public async Task<ReceiptFile> readReceiptAll(byte[] file, string name = "", bool scanned = false)
    {
        // all=true keeps the upload open, so readMore can go on from it.
        var j = await http.post("/api/expenses/read", JsonText.obj(
            ("file", Convert.ToBase64String(file)), ("all", true),
            ("name", name), ("scanned", scanned)));
        // The upload id comes from the reply.
        return receiptFile(j.text("upload"), j);
    }

    /// <summary>One more doc of the upload already on screen, after a "more pages left" stop.</summary>
    public async Task<ReceiptFile> readMore(string upload)
    {
        // The caller's id is kept because this reply does not carry the upload id.
        // Reads the next doc of the same upload.
        var j = await http.post("/api/expense-uploads/" + enc(upload) + "/read");
        // Built with the id passed in.
        return receiptFile(upload, j);
    }

    /// <summary>Several uploads joined and read as one.</summary>
    public async Task<ReceiptFile> joinUploads(IReadOnlyList<string> uploads)
    {
        // Each id is wrapped as a JSON string by hand.
        var j = await http.post("/api/expense-uploads/join", JsonText.obj(
            ("uploads", new JArr(uploads.Select(u => (Json)new JStr(u)).ToList()))));
        // The joined upload gets a new id, taken from the reply.
        return receiptFile(j.text("upload"), j);
    }

    /// <summary>
    /// Adds one page to an open upload.
    /// </summary>
    public async Task<AddPageResult> addPage(string upload, byte[] file,
        string name, bool scanned, string where)
    {
        // The page goes up as base64.
        var j = await http.post("/api/expense-uploads/" + enc(upload) + "/add-page", JsonText.obj(
            ("file", Convert.ToBase64String(file)),
            ("name", name), ("scanned", scanned), ("where", where)));
        // A missing page count reads as 1 and a missing shift as 0; a missing document is read as
        // an empty one.
        return new AddPageResult(
            j.@int("pages") ?? 1,
            j.text("where"),
            j.@int("shift") ?? 0,
            ExpenseItem.list(j, "items", true),
            ReceiptRead.of(j.obj("document") ?? JsonText.obj()),
            MissingPage.of(j.obj("missingPage")));
    }

    /// <summary>
    /// A missing page count reads as 1 and a missing pending count as 0; entries in documents that
    /// are not objects are skipped.
    /// </summary>
    static ReceiptFile receiptFile(string upload, JObj j) => new(upload,
        j.@int("pages") ?? 1,
        j.arr("documents").OfType<JObj>().Select(ReceiptDoc.of).toVList())
    {
        pending = j.@int("pending") ?? 0,
        more = j.@bool("more"),
    };

    // MARK: Mail receipt box

    /// <summary>The receipt mailbox; <paramref name="open"/> marks it as opened.</summary>
    public async Task<Mailbox> mailbox(bool open = false) =>
        Mailbox.of(await http.get("/api/expenses/mailbox" + (open ? "?open=1" : "")));

    /// <summary>Gives the mailbox a freshly made address.</summary>
    public async Task<Mailbox> replaceMailbox() => Mailbox.of(await http.post("/api/expenses/mailbox/replace"));

    /// <summary>
    /// Reads the mail box.
    /// </summary>
    public async Task<VList<MailGroup>> mailList()
    {
        // Fetches the mail list.
        var j = await http.get("/api/expenses/mail");
        // An absent list gives an empty result.
        return j.objs("mails").Select(MailGroup.of).toVList();
    }

    /// <summary>Turns the picked mail into one receipt share. Returns the share's id.</summary>
    public async Task<string> joinMailItems(IReadOnlyList<string> items)
    {
        // The picked ids are wrapped as JSON strings.
        var share = (await http.post("/api/expenses/mail/join", JsonText.obj(
            ("items", new JArr(items.Select(i => (Json)new JStr(i)).ToList()))))).text("share");
        // The mail list is told only after the join succeeds.
        mailHandled(items);
        // The share's id, or an empty string when none comes back.
        return share;
    }

    /// <summary>Whether a put-together receipt's reading has finished.</summary>
    public async Task<bool> shareDone(string id, int wait) =>
        (await http.get($"/api/expense-shares/{enc(id)}?wait={wait}")).@bool("done");

    /// <summary>
    /// The mail list is told only after the server deletes the item.
    /// </summary>
    public async Task deleteMailItem(string id)
    {
        // Removes the mail item.
        await http.delete("/api/expenses/mail/" + enc(id));
        // Told after the delete.
        mailHandled(new[] { id });
    }

    /// <summary>
    /// wait is 0, so the call does not hold on until the reading ends; shareDone polls for that.
    /// </summary>
    public async Task shareExpense(string id, string name, byte[] file)
    {
        // The file goes up as base64.
        await http.post("/api/expenses/share", JsonText.obj(
            ("id", id), ("name", name), ("file", Convert.ToBase64String(file)), ("wait", 0)));
    }

    /// <summary>
    /// An empty object body is sent.
    /// </summary>
    public async Task saveMailItem(string id) =>
        await http.post($"/api/expenses/mail/{enc(id)}/save", JsonText.obj());

    // MARK: Support and WhatsApp receipts

    public async Task<string> supportWaLink() =>
        (await http.get("/api/support/whatsapp")).text("link");

    /// <summary>
    /// open=1 marks the box as opened, as it does for the mailbox.
    /// </summary>
    public async Task<WaBox> waBox(bool open = false) =>
        WaBox.of(await http.get("/api/expenses/whatsapp" + (open ? "?open=1" : "")));

    /// <summary>
    /// Gives the box a fresh address.
    /// </summary>
    public async Task<WaBox> replaceWaBox() => WaBox.of(await http.post("/api/expenses/whatsapp/replace"));

    /// <summary>
    /// The phone number is encoded for the path.
    /// </summary>
    public async Task unlinkWa(string phone) =>
        await http.delete($"/api/expenses/whatsapp/links/{enc(phone)}");

    // MARK: Invoice attachments

    public async Task<byte[]?> invoiceThumb(string path) => await http.getBytes(path);

    /// <summary>The attached invoice or scan as it came in.</summary>
    public async Task<HttpFile?> originalFile(string path, bool cut = false) =>
        await http.getFile(cut ? path + (path.Contains('?') ? "&" : "?") + "cut=1" : path);

    // MARK: Expense categories

    public async Task<VList<ExpenseCategory>> expenseCategories()
    {
        // Reads the expense categories.
        var j = await http.get("/api/expense-categories");
        // An absent list gives an empty result.
        return j.objs("categories").Select(ExpenseCategory.of).toVList();
    }

    /// <summary>
    /// Null shares are sent as null.
    /// </summary>
    public async Task<string> createExpenseCategory(string name, int? taxCode,
        string? taxShare = null, string? vatShare = null)
    {
        // A null taxCode is sent as null.
        var j = await http.post("/api/expense-categories",
            JsonText.obj(("name", name), ("taxCode", taxCode),
                ("taxShare", taxShare), ("vatShare", vatShare)));
        // The new category's id.
        return j.text("id");
    }

    /// <summary>
    /// Sends the same fields as create, to the category's own path.
    /// </summary>
    public async Task updateExpenseCategory(string id, string name, int? taxCode,
        string? taxShare = null, string? vatShare = null)
    {
        // Null shares are sent as null.
        await http.put($"/api/expense-categories/{enc(id)}",
            JsonText.obj(("name", name), ("taxCode", taxCode),
                ("taxShare", taxShare), ("vatShare", vatShare)));
    }

    /// <summary>The server's own codebook of tax sections.</summary>
    public async Task<VList<TaxSection>> taxSections()
    {
        // Reads the tax codes.
        var j = await http.get("/api/expense-categories/tax-codes");
        // An absent list gives an empty result.
        return j.objs("sections").Select(TaxSection.of).toVList();
    }

    /// <summary>
    /// Removes the category.
    /// </summary>
    public async Task deleteExpenseCategory(string id) => await http.delete($"/api/expense-categories/{enc(id)}");

    // MARK: API keys

    public async Task<VList<ApiKey>> apiKeys()
    {
        // The list holds no full keys; a full key is shown only once, by createApiKey.
        var j = await http.get("/api/api-keys");
        // An absent list gives an empty result.
        return j.objs("apiKeys").Select(ApiKey.of).toVList();
    }

    /// <summary>Returns the full key, shown once.</summary>
    public async Task<string> createApiKey(string name, IReadOnlyList<string> scopes, int days)
    {
        // days is sent as given.
        var j = await http.post("/api/api-keys", JsonText.obj(
            ("name", name), ("scopes", scopes.ToList()), ("days", days)));
        // The full key is not kept here; the caller must show it now.
        return j.text("key");
    }

    /// <summary>
    /// Revokes the key.
    /// </summary>
    public async Task revokeApiKey(string id) => await http.delete($"/api/api-keys/{enc(id)}");

    // MARK: AI clients

    /// <summary>The AI connections on this business, its connection URL, and whether they may issue documents.</summary>
    public async Task<AIConnections> aiConnections()
    {
        // Reads the AI connections.
        var j = await http.get("/api/ai/connections");
        // url and canIssue are read from the top of the reply.
        return new AIConnections(j.objs("connections").Select(AIConnection.of).toVList(),
            j.text("url"), j.@bool("canIssue"));
    }

    /// <summary>
    /// Turns issuing on or off for one connection.
    /// </summary>
    public async Task aiSetIssue(string id, bool on) =>
        await http.put($"/api/ai/connections/{enc(id)}", JsonText.obj(("canIssue", on)));

    /// <summary>
    /// Removes the connection.
    /// </summary>
    public async Task aiDisconnect(string id) => await http.delete($"/api/ai/connections/{enc(id)}");

    // MARK: Zapier — events out, actions in, through the business's own API key

    public async Task<ZapConnections> zapConnections()
    {
        // Reads the Zapier and Make connections.
        var j = await http.get("/api/zap/connections");
        // A missing on flag reads as false.
        return new ZapConnections
        {
            list = j.objs("connections").Select(ZapConnection.of).toVList(),
            on = j.@bool("on"),
            zapierUrl = j.text("zapierUrl"),
            makeUrl = j.text("makeUrl"),
        };
    }

    // MARK: Shopify stores

    public async Task<ShopifyState> shopify() => ShopifyState.of(await http.get("/api/shopify"));

    /// <summary>Only the fields actually passed are changed on the server.</summary>
    public async Task shopifySettings(string shop, bool? sendEmail = null, bool? creditRefunds = null,
        string? brandId = null) =>
        await http.put($"/api/shopify/shops/{enc(shop)}",
            JsonText.obj(("sendEmail", sendEmail), ("creditRefunds", creditRefunds), ("brandId", brandId)));

    /// <summary>
    /// Unlinks the store.
    /// </summary>
    public async Task shopifyUnlink(string shop) => await http.delete($"/api/shopify/shops/{enc(shop)}");

    /// <summary>Makes a draft for a store order, opened for review rather than sent. <paramref name="src"/> is the store's kind.
    /// Returns the draft's id.</summary>
    public async Task<string?> storeOrderDraft(string src, string id) =>
        (await http.post($"/api/{src}/orders/{enc(id)}/draft", JsonText.obj())).text("id");

    /// <summary>
    /// src goes into the path as is and is not encoded.
    /// </summary>
    public async Task storeOrderHandled(string src, string id) =>
        await http.post($"/api/{src}/orders/{enc(id)}/handled", JsonText.obj());

    /// <summary>
    /// Null when the server returns no order.
    /// </summary>
    public async Task<ShopifyOrder?> shopifyRetry(string id)
    {
        // Retries the store order.
        var j = (await http.post($"/api/shopify/orders/{enc(id)}/retry")).obj("order");
        // Null when there is no order in the reply.
        return j is null ? null : ShopifyOrder.of(j);
    }

    // MARK: Accountant

    public async Task<AccountantMine> accountantMine() => AccountantMine.of(await http.get("/api/accountant/mine"));

    /// <summary>
    /// The same endpoint as invite, with the role fixed to "accountant"; whether one was resent is
    /// not returned.
    /// </summary>
    public async Task inviteAccountant(string email, string fullName) =>
        await http.post("/api/members/invite", JsonText.obj(
            ("email", email), ("fullName", fullName), ("roleKey", "accountant")));

    /// <summary>
    /// Sends the invitation again.
    /// </summary>
    public async Task resendInvitation(string id) => await http.post($"/api/invitations/{enc(id)}/resend");

    /// <summary>One client's email settings for the accountant; only the fields passed are changed.</summary>
    public async Task accountantSettings(string userId, bool? monthlyMail = null,
        bool? missingNotice = null) =>
        await http.put("/api/accountant/mine/" + enc(userId),
            JsonText.obj(("monthlyMail", monthlyMail), ("missingNotice", missingNotice)));

    /// <summary>
    /// The month is encoded into the query.
    /// </summary>
    public async Task<VList<CpaFile>> cpaFiles(string month)
    {
        // Lists the accountant's files for one month.
        var j = await http.get("/api/accountant/files?month=" + enc(month));
        // An absent list gives an empty result.
        return j.objs("files").Select(CpaFile.of).toVList();
    }

    /// <summary>
    /// Null when there is no file object in the reply.
    /// </summary>
    public async Task<CpaFile?> cpaFile(string id, string month)
    {
        // Reads one file for one month.
        var j = (await http.get("/api/accountant/files/" + enc(id) + "?month=" + enc(month))).obj("file");
        // Null when the reply has no file.
        return j is null ? null : CpaFile.of(j);
    }

    /// <summary>
    /// The month goes in the body rather than the query.
    /// </summary>
    public async Task<HttpFile?> cpaDownload(string id, string kind, string month) =>
        await http.postFile("/api/accountant/files/" + enc(id) + "/file/" + enc(kind),
                            JsonText.obj(("month", month)));

    /// <summary>
    /// part starts at 1 and picks one part of a zip that comes in parts.
    /// </summary>
    public async Task<HttpFile?> cpaZip(string month, int part = 1) =>
        await http.postFile("/api/accountant/zip", JsonText.obj(("month", month), ("part", part)));

    /// <summary>Sends one client a reminder about the given month.</summary>
    public async Task cpaRemind(string id, string month) =>
        await http.post("/api/accountant/files/" + enc(id) + "/remind", JsonText.obj(("month", month)));

    /// <summary>
    /// Invites a client of the accountant.
    /// </summary>
    public async Task cpaInviteClient(string name, string email) =>
        await http.post("/api/accountant/clients/invite", JsonText.obj(("name", name), ("email", email)));

    // MARK: Wix sites

    public async Task<WixState> wix() => WixState.of(await http.get("/api/wix"));

    /// <summary>Only the fields actually passed are changed on the server.</summary>
    public async Task wixSettings(string id, bool? sendEmail = null, bool? creditRefunds = null, string? brandId = null) =>
        await http.put($"/api/wix/sites/{enc(id)}",
            JsonText.obj(("sendEmail", sendEmail), ("creditRefunds", creditRefunds), ("brandId", brandId)));

    /// <summary>
    /// Unlinks the site.
    /// </summary>
    public async Task wixUnlink(string id) => await http.delete($"/api/wix/sites/{enc(id)}");

    /// <summary>
    /// The retried order uses the Shopify order shape.
    /// </summary>
    public async Task<ShopifyOrder?> wixRetry(string id)
    {
        // Retries the site order.
        var j = (await http.post($"/api/wix/orders/{enc(id)}/retry")).obj("order");
        // Null when there is no order in the reply.
        return j is null ? null : ShopifyOrder.of(j);
    }

    // MARK: WooCommerce stores

    public async Task<WooState> woo() => WooState.of(await http.get("/api/woo"));

    /// <summary>Returns the URL to open in the system browser.</summary>
    public async Task<string?> wooConnect(string url)
    {
        // The reply's authorizeUrl is what gets returned.
        var j = await http.post("/api/woo/connect", JsonText.obj(("url", url)));
        return j.text("authorizeUrl");
    }

    /// <summary>
    /// Null fields are sent as null.
    /// </summary>
    public async Task wooSettings(string id, bool? sendEmail = null, bool? creditRefunds = null,
        string? brandId = null) =>
        await http.put($"/api/woo/stores/{enc(id)}",
            JsonText.obj(("sendEmail", sendEmail), ("creditRefunds", creditRefunds), ("brandId", brandId)));

    /// <summary>
    /// Unlinks the store.
    /// </summary>
    public async Task wooUnlink(string id) => await http.delete($"/api/woo/stores/{enc(id)}");

    /// <summary>
    /// The retried order uses the Shopify order shape.
    /// </summary>
    public async Task<ShopifyOrder?> wooRetry(string id)
    {
        // Retries the store order.
        var j = (await http.post($"/api/woo/orders/{enc(id)}/retry")).obj("order");
        // Null when there is no order in the reply.
        return j is null ? null : ShopifyOrder.of(j);
    }

    // MARK: Google Drive

    public async Task<DriveStatus> driveStatus() =>
        DriveStatus.of((await http.get("/api/drive")).obj("drive") ?? new JObj());

    /// <summary>Returns the URL to open in the system browser.</summary>
    public async Task<string?> driveConnect() => (await http.post("/api/drive/connect")).text("url");

    /// <summary>
    /// Returns the server's message, or an empty string when there is none.
    /// </summary>
    public async Task<string?> driveDisconnect() => (await http.post("/api/drive/disconnect")).text("message");

    /// <summary>Returns a URL to open in the system browser — Google's own folder picker.</summary>
    public async Task<string?> drivePickStart() => (await http.post("/api/drive/pick/start")).text("url");

    /// <summary>Empties the chosen folder, so the next save opens the picker again.</summary>
    public async Task<string?> driveFolderReset() => (await http.delete("/api/drive/folder")).text("message");

    /// <summary>Where one issued document stands in Drive.</summary>
    public async Task<DocDrive> documentDrive(string id) =>
        DocDrive.of((await http.get("/api/documents/" + enc(id) + "/drive")).obj("drive") ?? new JObj());

    /// <summary>
    /// A missing drive object is read as an empty status.
    /// </summary>
    public async Task<DriveStatus> driveSync() =>
        DriveStatus.of((await http.post("/api/drive/sync")).obj("drive") ?? new JObj());

    /// <summary>Files reports for a period into Drive.</summary>
    public async Task<VList<DriveFile>> driveReport(string kind, string period, int months)
    {
        // Files reports for the period.
        var j = await http.post("/api/drive/reports", JsonText.obj(
            ("kind", kind), ("period", period), ("months", months)));
        // An absent list gives an empty result.
        return j.objs("files").Select(DriveFile.of).toVList();
    }

    // MARK: Reports

    public async Task<VatReport> vatReport(string period, int months)
    {
        // period goes into the query as given, not encoded.
        var j = await http.get($"/api/reports/vat?period={period}&months={months}");
        // Built straight from the whole reply.
        return VatReport.of(j);
    }

    /// <summary>
    /// The dates go into the query as given, not encoded.
    /// </summary>
    public async Task<AdvanceReport> advanceReport(string from, string to)
    {
        // Reads the advance report for the range.
        var j = await http.get($"/api/reports/advance?from={from}&to={to}");
        // Built straight from the whole reply.
        return AdvanceReport.of(j);
    }

    /// <summary>
    /// Only the supplier is encoded; a null supplier leaves the filter out.
    /// </summary>
    public async Task<ExpenseReport> expenseReport(string from, string to, string? supplier)
    {
        // The dates are not encoded.
        var j = await http.get($"/api/reports/expenses?from={from}&to={to}"
            + (supplier != null ? "&supplier=" + enc(supplier) : ""));
        // Built straight from the whole reply.
        return ExpenseReport.of(j);
    }

    /// <summary>
    /// No part of the query is encoded.
    /// </summary>
    public async Task<PnlReport> pnlReport(string from, string to, string share, string by)
    {
        // share and by go in as given.
        var j = await http.get($"/api/reports/pnl?from={from}&to={to}&share={share}&by={by}");
        // Built straight from the whole reply.
        return PnlReport.of(j);
    }

    // MARK: The printable file behind a report

    public async Task<HttpFile?> reportFile(string kind, JObj body) =>
        await http.postFile("/api/reports/file/" + enc(kind), body);

    // MARK: Recurring

    /// <summary>The recurring documents, and how many were created on this read.</summary>
    public async Task<(VList<Recurring> list, int created)> recurring()
    {
        // Reading the list can make new documents; created counts them, or 0 when the server gives
        // none.
        var j = await http.get("/api/recurring");
        // A missing created count reads as 0.
        return (j.objs("recurring").Select(Recurring.of).toVList(), j.@int("created") ?? 0);
    }

    /// <summary>
    /// need throws when the recurring object is missing.
    /// </summary>
    public async Task<Recurring> createRecurring(RecurringInput r) =>
        Recurring.of(need((await http.post("/api/recurring", r.toJson())).obj("recurring")));

    /// <summary>
    /// need throws when the recurring object is missing.
    /// </summary>
    public async Task<Recurring> updateRecurring(string id, RecurringInput r) =>
        Recurring.of(need((await http.put($"/api/recurring/{enc(id)}", r.toJson())).obj("recurring")));

    /// <summary>
    /// Removes the recurring document.
    /// </summary>
    public async Task deleteRecurring(string id) => await http.delete($"/api/recurring/{enc(id)}");

    // MARK: Time worked

    public async Task<TimeList> time()
    {
        // Reads the time entries and their totals.
        var j = await http.get("/api/time");
        // A missing totals object gives 0, 0 and an empty top client.
        var t = j.obj("totals");
        // Each total is read with a default.
        return new TimeList(j.objs("entries").Select(TimeEntry.of).toVList(),
            t?.money("hours") ?? 0, t?.money("unbilledValue") ?? 0, t?.text("topClient") ?? "");
    }

    /// <summary>
    /// An empty id creates a new entry; any other id replaces that one.
    /// </summary>
    public async Task saveTime(string id, string clientId, string date,
        string hours, string? rate, string description, string retainerId)
    {
        // A blank rate is sent as null.
        var body = JsonText.obj(
            ("clientId", clientId), ("date", date), ("hours", hours),
            ("rate", rate.isBlank() ? null : rate),
            ("description", description), ("retainerId", retainerId));
        // Creates or replaces, depending on id.
        if (id.Length == 0) await http.post("/api/time", body);
        else await http.put($"/api/time/{enc(id)}", body);
    }

    /// <summary>
    /// Removes the entry.
    /// </summary>
    public async Task deleteTime(string id) => await http.delete($"/api/time/{enc(id)}");

    /// <summary>Becomes a normal document to issue; the server only bills entries for the client it is given.</summary>
    public async Task<string> billTime(string clientId, IReadOnlyList<string> ids) =>
        (await http.post("/api/time/bill", JsonText.obj(
            ("clientId", clientId), ("entryIds", ids.ToList())))).text("documentId");

    // MARK: Retainers

    public async Task<VList<Retainer>> retainers()
    {
        // Reads the retainers.
        var j = await http.get("/api/retainers");
        // An absent list gives an empty result.
        return j.objs("retainers").Select(Retainer.of).toVList();
    }

    /// <summary>
    /// An empty id creates a new retainer, the same rule as saveTime.
    /// </summary>
    public async Task saveRetainer(string id, string clientId, string hours,
        string? fee, string from, string until, string notes)
    {
        // A blank fee is sent as null.
        var body = JsonText.obj(
            ("clientId", clientId), ("hoursBank", hours),
            ("monthlyFee", fee.isBlank() ? null : fee),
            ("validFrom", from), ("validUntil", until), ("notes", notes));
        // Creates or replaces, depending on id.
        if (id.Length == 0) await http.post("/api/retainers", body);
        else await http.put($"/api/retainers/{enc(id)}", body);
    }

    /// <summary>
    /// Removes the retainer.
    /// </summary>
    public async Task deleteRetainer(string id) => await http.delete($"/api/retainers/{enc(id)}");

    // MARK: Leads

    public async Task<VList<Lead>> leads()
    {
        // Reads the leads.
        var j = await http.get("/api/leads");
        // An absent list gives an empty result.
        return j.objs("leads").Select(Lead.of).toVList();
    }

    /// <summary>
    /// An empty id creates a new lead.
    /// </summary>
    public async Task saveLead(string id, Lead l)
    {
        // Creates or replaces, depending on id.
        if (id.Length == 0) await http.post("/api/leads", l.toJson());
        else await http.put($"/api/leads/{enc(id)}", l.toJson());
    }

    /// <summary>
    /// Removes the lead.
    /// </summary>
    public async Task deleteLead(string id) => await http.delete($"/api/leads/{enc(id)}");

    /// <summary>
    /// Returns the id of the client made from the lead.
    /// </summary>
    public async Task<string> convertLead(string id) =>
        (await http.post($"/api/leads/{enc(id)}/convert")).text("clientId");

    /// <summary>A quote's outcome, with the name of who decided it.</summary>
    public async Task quoteDecision(string id, string decision, string name, string note) =>
        await http.post($"/api/documents/{enc(id)}/quote-decision",
            JsonText.obj(("decision", decision), ("name", name), ("note", note)));

    // MARK: Report settings

    public async Task<ReportSettings> reportSettings()
    {
        // Reads the report settings.
        var j = await http.get("/api/report-settings");
        // The settings object may be null when handed to ReportSettings.of.
        return ReportSettings.of(j.obj("settings"));
    }

    /// <summary>
    /// Returns the settings the server now holds.
    /// </summary>
    public async Task<ReportSettings> updateReportSettings(ReportSettings r)
    {
        // Sends the settings' own toJson body.
        var j = await http.put("/api/report-settings", r.toJson());
        // Read from the reply.
        return ReportSettings.of(j.obj("settings"));
    }

    // MARK: Year-end / record lock

    public async Task<string> lockVatPeriod(string period, int months)
    {
        // Locks the books through the given VAT period.
        var j = await http.post("/api/reports/vat/lock",
            JsonText.obj(("period", period), ("months", months)));
        // The date the books are now locked until.
        return j.text("booksLockedUntil");
    }

    /// <summary>
    /// Removes the lock.
    /// </summary>
    public async Task unlockBooks() => await http.delete("/api/reports/vat/lock");

    /// <summary>Returns the address it went to and the authority's word for it (empty when it accepted without one).</summary>
    public async Task<(string sentTo, string message)> sendOpenFormat(string from, string to)
    {
        // The reply's ita object carries the authority's message.
        var j = await http.post("/api/export/openformat/send",
            JsonText.obj(("from", from), ("to", to)));
        // An empty message comes back when the authority gave none.
        return (j.text("sentTo"), j.obj("ita")?.text("message") ?? "");
    }

    /// <summary>
    /// Reads the micro-business report.
    /// </summary>
    public async Task<Microbiz> microbiz() =>
        Microbiz.of(await http.get("/api/reports/microbiz"));

    /// <summary>Compensation for the selected period.</summary>
    public async Task<Compensation> compensation(string period, string @base, int months) =>
        Compensation.of(await http.get($"/api/reports/compensation?period={period}&base={@base}&months={months}"));

    /// <summary>
    /// Builds the open-format export for the range.
    /// </summary>
    public async Task<OpenFormatExport> exportOpenFormat(string from, string to) =>
        OpenFormatExport.of(await http.post("/api/export/openformat",
            JsonText.obj(("from", from), ("to", to))));

    // MARK: Documents

    /// <summary>Invoices waiting on an allocation number only.</summary>
    public async Task<VList<Doc>> allocationInvoices()
    {
        // In the stage view no request goes out and the list is empty.
        if (devEmpty) return VList<Doc>.Empty;
        // Each item is mapped with G.allocDoc.
        return (await http.get("/api/allocation-only?invoices=1")).objs("items").Select(G.allocDoc).toVList();
    }

    /// <summary>Every document, or one customer's — a client page wants that
    /// customer's whole account, not just the recent window.</summary>
    public async Task<VList<Doc>> documents(string? clientId = null)
    {
        // The stage view returns empty before touching any paging state.
        if (devEmpty) return VList<Doc>.Empty;
        // With no client the bare path is used, the same path cachedDocSummary searches.
        var path = clientId != null ? "?clientId=" + enc(clientId) : "";
        // Reads the documents.
        var j = await http.get("/api/documents" + path);
        // A client's list writes only clientMore, so the full list's paging cursor is left alone.
        if (clientId is not null) clientMore[clientId] = j.@bool("more");
        else { docsMore = j.@bool("more"); docsNext = j.text("next"); }
        // Built after the paging state is stored.
        var list = j.objs("documents").Select(Doc.of).toVList();
        // An offline look does not take the place of the whole ledger — the real one returns later and those stand.
        if (clientId is null && !Peek.active) { var cb = onDocuments; if (cb != null) await MainThread.run(() => cb(list)); }
        // Returned after any listener has been told.
        return list;
    }

    /// <summary>
    /// The empty list comes back when there is no cursor, so nothing is fetched.
    /// </summary>
    public async Task<VList<Doc>> olderDocuments()
    {
        // Nothing to fetch without a cursor.
        if (docsNext.isBlank()) return VList<Doc>.Empty;
        // The cursor is advanced in place, so a second call goes on from where this one stopped.
        var j = await http.get("/api/documents?limit=2000&before=" + enc(docsNext));
        // Both the flag and the cursor move forward.
        docsMore = j.@bool("more"); docsNext = j.text("next");
        // Listeners are not told; only documents() calls onDocuments.
        return j.objs("documents").Select(Doc.of).toVList();
    }

    /// <summary>The whole ledger, by phrase.</summary>
    public async Task<VList<Doc>> searchDocuments(string q) =>
        (await http.get("/api/documents?q=" + enc(q))).objs("documents").Select(Doc.of).toVList();

    /// <summary>
    /// Sent in batches of at most 1000; 2500 ids take three posts, and a failure stops the ones
    /// after it.
    /// </summary>
    public async Task alertsSeen(IReadOnlyList<string> ids, IReadOnlyList<ShipMark>? delivery = null)
    {
        // ids go first, then delivery marks.
        foreach (var c in ids.chunked(1000))
            await http.post("/api/alerts/seen", JsonText.obj(("ids", c.ToList())));
        // A null delivery is read as an empty list.
        foreach (var d in (delivery ?? Array.Empty<ShipMark>()).chunked(1000))
            await http.post("/api/alerts/seen", JsonText.obj(("delivery",
                d.Select(m => (object)JsonText.obj(("id", m.id), ("kind", m.kind), ("at", m.at))).ToList())));
    }
    /// <summary>
    /// Reads which alerts were opened.
    /// </summary>
    public async Task<AlertsOpened> alertsOpened() => AlertsOpened.of(await http.get("/api/alerts/opened"));
    /// <summary>Empty items only mean "all opened" when <paramref name="all"/> says so.</summary>
    public async Task openAlerts(IReadOnlyList<(string key, string at)> items, bool all = false)
    {
        // An empty list sends nothing unless all is set, and then only the all flag.
        if (items.Count == 0) { if (all) await http.post("/api/alerts/opened", JsonText.obj(("all", true))); return; }
        // Counts the batches, so all is sent only once.
        int i = 0;
        // Batches of at most 1000 items.
        foreach (var c in items.chunked(1000))
        {
            // all rides only on the first batch; later batches send null.
            await http.post("/api/alerts/opened", JsonText.obj(
                ("items", c.Select(x => (object)JsonText.obj(("key", x.key), ("at", x.at))).ToList()),
                ("all", all && i == 0 ? true : null)));
            // Moves on to the next batch.
            i++;
        }
    }
    /// <summary>
    /// Marks mail alerts as seen up to this time.
    /// </summary>
    public async Task mailAlertSeen(string at) => await http.post("/api/alerts/seen", JsonText.obj(("mail", at)));

    /// <summary>
    /// Reads the full document.
    /// </summary>
    public async Task<DocDetail> document(string id)
    {
        // The id is encoded for the path.
        var j = await http.get("/api/documents/" + enc(id));
        // Built straight from the whole reply.
        return DocDetail.of(j);
    }

    /// <summary>
    /// Open notes for the client that have no invoice yet.
    /// </summary>
    public async Task<VList<OpenNote>> uninvoiced(string clientId)
    {
        // The client id is encoded into the query.
        var j = await http.get("/api/documents/uninvoiced?client=" + enc(clientId));
        // An absent list gives an empty result.
        return j.objs("documents").Select(OpenNote.of).toVList();
    }

    /// <summary>Returns the new document's id.</summary>
    public async Task<string> createDocument(JObj body)
    {
        // The new document's id.
        var id = (await http.post("/api/documents", body)).text("id");
        // A follow-up read of the new document; its result and any API error are ignored, so the
        // id is still returned.
        try { await document(id); } catch (ApiException) { }
        // Returned whether or not the follow-up read worked.
        return id;
    }

    /// <summary>
    /// Replaces the document's body.
    /// </summary>
    public async Task replaceDocument(string id, JObj body) =>
        await http.put("/api/documents/" + enc(id), body);

    /// <summary>Whether this business is offered the practice tile.</summary>
    public async Task<bool> practiceOffer()
    {
        // The stage view always offers the tile, with no request.
        if (devEmpty) return true;
        // Whether the server offers the practice tile.
        return (await http.get("/api/documents/practice")).@bool("offer");
    }

    /// <summary>Saves one practice document with the same body a normal one uses.</summary>
    public async Task<DocDetail> practiceDocument(JObj body) =>
        DocDetail.of(await http.post("/api/documents/practice", body));

    /// <summary>
    /// Removes the document.
    /// </summary>
    public async Task deleteDocument(string id) =>
        await http.delete("/api/documents/" + enc(id));

    /// <summary>A credit draft for the given documents. Returns the new document's id.</summary>
    public async Task<string> creditDraft(IReadOnlyList<string> ids)
    {
        // The new credit draft's id.
        var id = (await http.post("/api/documents/credit", JsonText.obj(("ids", ids.ToList())))).text("id");
        // The follow-up read is ignored on an API error, the same as createDocument.
        try { await document(id); } catch (ApiException) { }
        // Returned either way.
        return id;
    }

    /// <summary>
    /// dryRun=true asks for the plan without linking; a missing plan reads as an empty one.
    /// </summary>
    public async Task<LinkPlan> linkPlan(IReadOnlyList<string> ids) =>
        LinkPlan.of((await http.post("/api/documents/link", JsonText.obj(
            ("ids", ids.ToList()), ("dryRun", true)))).obj("plan")
            ?? JsonText.obj());

    /// <summary>Puts documents on one chain.</summary>
    public async Task<string> linkDocuments(IReadOnlyList<string> ids, string? token) =>
        (await http.post("/api/documents/link", JsonText.obj(
            ("ids", ids.ToList()), ("token", token)))).text("toast");

    /// <summary>
    /// Returns the server's toast text.
    /// </summary>
    public async Task<string> unlinkDocuments(string id, string other) =>
        (await http.delete($"/api/documents/{enc(id)}/links/{enc(other)}")).text("toast");

    /// <summary>Saves a draft's own state without issuing it — `state` is opaque
    /// to the server, which keeps it for the draft's owner and never prints or sends it.
    /// </summary>
    public async Task saveDraftState(string id, JObj state) =>
        await http.put("/api/documents/" + enc(id) + "/draft-state", state);

    /// <summary>
    /// The ids of recent clients.
    /// </summary>
    public async Task<List<string>> recentClients() =>
        (await http.get("/api/clients/recent")).strings("ids");

    /// <summary>
    /// Reads the suggested clients.
    /// </summary>
    public async Task<VList<ClientSuggestion>> suggestedClients()
    {
        // Fetches the suggestions.
        var j = await http.get("/api/clients/suggested");
        // Each suggestion is built as it is read.
        return j.objs("suggestions").Select(s =>
        {
            // Kept only when not empty.
            var draftId = s.str("draftId");
            // An empty draftId is turned into null.
            return new ClientSuggestion(s.text("clientId"), s.text("kind"), s.text("why"),
                draftId is { Length: > 0 } ? draftId : null)
            {
                // A missing monthly flag reads as false.
                monthly = s.@bool("monthly"),
            };
        }).toVList();
    }

    /// <summary>
    /// Marks the client as recently used.
    /// </summary>
    public async Task useClient(string id) => await http.post("/api/clients/" + enc(id) + "/recent");

    /// <summary>
    /// Sets the theme.
    /// </summary>
    public async Task setTheme(string mode) =>
        await http.put("/api/me/theme", JsonText.obj(("theme", mode)));

    /// <summary>
    /// Returns the on flag and the types the server now holds.
    /// </summary>
    public async Task<(bool ownerCopy, VList<OwnerCopyType> types)> setOwnerCopy(bool on, IReadOnlyList<string> types)
    {
        // The types go as a list.
        var j = await http.put("/api/me/owner-copy", JsonText.obj(("on", on), ("types", types.ToList())));
        // Read from the reply.
        return (j.@bool("ownerCopy"), OwnerCopyType.list(j));
    }

    /// <summary>
    /// Sets the language.
    /// </summary>
    public async Task setLang(string lang) =>
        await http.put("/api/me/lang", JsonText.obj(("lang", lang)));

    /// <summary>
    /// Turns the passkey offer off or on.
    /// </summary>
    public async Task setPasskeyOffer(bool off) =>
        await http.put("/api/me/passkey-offer", JsonText.obj(("off", off)));

    // MARK: Issue, review, share

    public sealed record Issued(Doc doc, EmailResult email) { public BaseCancel? original { get; set; } }

    /// <param name="noAllocation">Issue without asking for an allocation number.</param>
    public async Task<Issued> issue(string id, string issueDate, bool allocateLater, bool sendEmail,
        string emailTo, bool attachPdf, bool cancelOriginal = false,
        bool earlierDate = false, bool noAllocation = false)
    {
        // The stage view refuses before any request, so nothing real is ever issued from it.
        if (devEmpty) throw new ApiException(409, "dev_empty", DEV_EMPTY_NO_ISSUE);
        // The email address is trimmed.
        var j = await http.post("/api/documents/" + enc(id) + "/issue", JsonText.obj(
            ("issueDate", issueDate),
            ("allocateLater", allocateLater),
            ("sendEmail", sendEmail),
            ("emailTo", emailTo.trim()),
            ("attachPdf", attachPdf),
            ("cancelOriginal", cancelOriginal),
            ("earlierDate", earlierDate),
            ("noAllocation", noAllocation ? true : null)));
        // need throws when the document object is missing; original is read from the same reply.
        return new Issued(Doc.of(need(j.obj("document"))),
                          EmailResult.of(j.obj("email")))
        { original = BaseCancel.of(j.obj("original")) };
    }

    /// <summary>Asks for an allocation number for a document.</summary>
    public async Task<Doc> allocate(string id) =>
        Doc.of(need((await http.post("/api/documents/" + enc(id) + "/allocate", JsonText.obj())).obj("document")));

    /// <summary>Another look at a document still waiting on the clearing office.</summary>
    public async Task<Doc> reconcile(string id) =>
        Doc.of(need((await http.post("/api/documents/" + enc(id) + "/reconcile", JsonText.obj())).obj("document")));

    /// <summary>
    /// void needs the @ prefix because it is a C# keyword; the reason is sent untrimmed, unlike
    /// voidReceipt.
    /// </summary>
    public async Task @void(string id, string reason) =>
        await http.post("/api/documents/" + enc(id) + "/void", JsonText.obj(("reason", reason)));

    /// <summary>Cancels by a credit document.</summary>
    public async Task cancel(string id, string? creditDocumentId) =>
        await http.post("/api/documents/" + enc(id) + "/cancel",
            JsonText.obj(("creditDocumentId", creditDocumentId)));

    /// <summary>
    /// The raw reply comes back without a model.
    /// </summary>
    public async Task<JObj> decide(string id, string choice) =>
        await http.post("/api/documents/" + enc(id) + "/decision",
            JsonText.obj(("choice", choice)));

    /// <summary>
    /// shareText, shareUrl and shareLink all post to the same path; calling two of them makes two
    /// requests.
    /// </summary>
    public async Task<string> shareText(string id) =>
        (await http.post("/api/documents/" + enc(id) + "/share", JsonText.obj())).text("text");

    /// <summary>
    /// The same request as shareText, with a different field read.
    /// </summary>
    public async Task<string> shareUrl(string id) =>
        (await http.post("/api/documents/" + enc(id) + "/share", JsonText.obj())).text("url");

    /// <summary>The message and the link together, so the message always points at the link beside it.</summary>
    public async Task<DocShare> shareLink(string id)
    {
        // One request, so the text and the link come from the same reply.
        var j = await http.post("/api/documents/" + enc(id) + "/share", JsonText.obj());
        // Both fields are read from that reply.
        return new DocShare(j.text("text"), j.text("url"));
    }

    /// <summary>Records that the document was shared, and how.</summary>
    public async Task shared(string id, string how, string url)
    {
        // Records how the document was shared.
        await http.post("/api/documents/" + enc(id) + "/shared",
            JsonText.obj(("how", how), ("url", url)));
    }

    /// <summary>A link the holder can fill in themselves.</summary>
    public async Task<string> draftFillLink(string id) =>
        (await http.post("/api/documents/" + enc(id) + "/fill-link", JsonText.obj())).text("text");

    /// <summary>
    /// A null client is sent as an empty string, but an empty brandId is sent as null.
    /// </summary>
    public async Task<string> createFillLink(string type, string? clientId, string brandId = "") =>
        (await http.post("/api/fill-links", JsonText.obj(
            ("type", type), ("clientId", clientId ?? ""), ("brandId", brandId.Length == 0 ? null : brandId)))).text("text");

    /// <summary>This business's filled-in forms and quote answers since <paramref name="after"/>.</summary>
    public async Task<(VList<FillSent> items, string now)> fillSent(string? after)
    {
        // quotes=1 is always sent; after is added only when given.
        var j = await http.get("/api/fill-links/sent?quotes=1" + (after != null ? "&after=" + enc(after) : ""));
        // The list and the new time come from one reply.
        return (j.objs("items").Select(x => new FillSent(x.text("documentId"), x.text("clientName"),
                    x.text("typeName"), x.text("message")) { kind = x.text("kind"),
                    decision = x.text("decision"), decidedName = x.text("decidedName"),
                    number = x.text("number") }).toVList(),
                j.text("now"));
    }

    // MARK: Registry

    public async Task<VList<RegistryHit>> registry(string q) =>
        (await http.get("/api/registry?q=" + enc(q))).objs("results").Select(RegistryHit.of).toVList();

    // MARK: Statement

    public async Task<ClientStatement> clientStatement(string id)
    {
        // Reads the client's statement.
        var j = await http.get("/api/clients/" + enc(id) + "/statement");
        // Built straight from the whole reply.
        return ClientStatement.of(j);
    }

    /// <summary>Sends the customer statement over the given channel.</summary>
    public async Task<JObj> sendClientStatement(string id, string channel, string to = "", string message = "") =>
        await http.post("/api/clients/" + enc(id) + "/statement",
            JsonText.obj(("channel", channel), ("to", to.Trim()), ("message", message.Trim())));

    // MARK: Donation

    public async Task<Doc> donationReport(string id, bool anonymous) =>
        Doc.of(need((await http.post("/api/documents/" + enc(id) + "/donation-report",
            JsonText.obj(("anonymous", anonymous)))).obj("document")));

    /// <summary>
    /// The reason is trimmed.
    /// </summary>
    public async Task<Doc> donationCancel(string id, string reason) =>
        Doc.of(need((await http.post("/api/documents/" + enc(id) + "/donation-cancel",
            JsonText.obj(("reason", reason.Trim())))).obj("document")));

    /// <summary>
    /// Reads the refund-receipt preview.
    /// </summary>
    public async Task<MinusPreview> minusReceiptPreview(string id) =>
        MinusPreview.of(await http.get("/api/documents/" + enc(id) + "/minus-receipt"));

    /// <returns>The refund receipt, and the send result when it was sent.</returns>
    public async Task<(Doc doc, JObj? email)> minusReceipt(string id, string reason, bool send)
    {
        // The reason is trimmed.
        var j = await http.post("/api/documents/" + enc(id) + "/minus-receipt", JsonText.obj(
            ("reason", reason.Trim()), ("send", send)));
        // email is null unless the server sent a result.
        return (Doc.of(need(j.obj("document"))), j.obj("email"));
    }

    /// <summary>
    /// Here the reason is trimmed.
    /// </summary>
    public async Task voidReceipt(string id, string reason) =>
        await http.post("/api/documents/" + enc(id) + "/void-receipt",
            JsonText.obj(("reason", reason.Trim())));

    /// <summary>
    /// An empty object body is sent.
    /// </summary>
    public async Task keepClient(string id) =>
        await http.post("/api/clients/" + enc(id) + "/keep", JsonText.obj());

    // MARK: Email

    public async Task<EmailResult> send(string id, string to, bool attachPdf,
        bool reminder = false, string? message = null, bool allocation = false) =>
        EmailResult.of((await http.post("/api/documents/" + enc(id) + "/send", JsonText.obj(
            ("to", to.trim()),
            ("attachPdf", attachPdf),
            // Only when asked, so every normal send is exactly the request it always was
            ("reminder", reminder ? true : null),
            ("message", reminder ? message : null),
            ("allocation", allocation ? true : null)))).obj("email"));

    // MARK: Bank ledger

    readonly object sealLock = new();
    /// <summary>
    /// Written by me() and read from any thread, so every access goes through sealLock.
    /// </summary>
    string _sealBiz = "";
    /// <summary>The business every sealed read of this account's data is opened under.</summary>
    public string sealBiz
    {
        // Read under the lock.
        get { lock (sealLock) return _sealBiz; }
        // Written under the lock.
        set { lock (sealLock) _sealBiz = value; }
    }

    /// <summary>Opens sealed bank rows with the business's key. Null where the server's plain path runs.</summary>
    public BankOpener? bankOpener { get; set; }

    /// <summary>
    /// With no opener set the row is passed through as it came.
    /// </summary>
    JObj openAccount(JObj j) => this.bankOpener?.account(j, this.sealBiz) ?? j;
    /// <summary>
    /// With no opener set the row is passed through as it came.
    /// </summary>
    JObj openTx(JObj j) => this.bankOpener?.tx(j, this.sealBiz) ?? j;

    /// <summary>
    /// Each account is opened with sealBiz.
    /// </summary>
    public async Task<VList<CashAccount>> bankAccounts()
    {
        // Reads the bank accounts.
        var j = await http.get("/api/bank/accounts");
        // Each one is opened before it is built.
        return j.objs("accounts").Select(a => CashAccount.of(openAccount(a))).toVList();
    }

    /// <summary>A fetched set of rows, keyed by the exact filter it was fetched for, kept for a minute.</summary>
    private (string key, DateTimeOffset at, VList<BankTx> rows)? sealedSearch
    {
        // Read under its own lock, apart from sealLock.
        get { lock (sealedLock) return _sealedSearch; }
        // Written under the same lock.
        set { lock (sealedLock) _sealedSearch = value; }
    }
    /// <summary>
    /// Guards the cached search rows.
    /// </summary>
    readonly object sealedLock = new();
    (string key, DateTimeOffset at, VList<BankTx> rows)? _sealedSearch;

    /// <summary>For a sealed business, whose search text the server cannot match: every transaction in the
    /// range is fetched and opened, and the search runs here. Paging within one filter reuses the fetched rows.</summary>
    async Task<BankTxPage> sealedPage(CashFilter filter, int offset, int limit, BankOpener opener)
    {
        // The cache key ignores the search text, so new text within the same filter reuses the
        // fetched rows.
        var unsearched = filter with { q = "" };
        // The key is built against today's date, so a key made on another day does not match.
        var key = unsearched.query(G.today());
        // Every row in the range, before the search.
        List<BankTx> all;
        // The cache is used only when paging past the first page, or for a limit of 1 or less, and
        // only within 60 seconds; a fresh first page always fetches again.
        if ((offset != 0 || limit <= 1) && sealedSearch is { } hit && hit.key == key
            && (DateTimeOffset.UtcNow - hit.at).TotalSeconds < 60)
            all = hit.rows.ToList();
        else
        {
            // A fresh fetch, starting empty.
            all = new List<BankTx>();
            // Pages of 1000 until the reported total is reached.
            for (int off = 0; ; off += 1000)
            {
                // The same query joins as in bankTxPage: an empty key leaves no stray "&".
                var j = await http.get($"/api/bank/transactions?{(key.Length == 0 ? "" : key + "&")}offset={off}&limit=1000");
                // Each row is opened before the local search.
                var rows = j.objs("transactions").Select(t => BankTx.of(this.openTx(t))).ToList();
                // Added to the full set.
                all.AddRange(rows);
                // An empty page also stops the loop, so a wrong or missing total cannot make it
                // loop forever.
                if (rows.Count == 0 || all.Count >= (j.@int("total") ?? 0)) break;
            }
            // Stored with the current time for the 60-second reuse.
            sealedSearch = (key, DateTimeOffset.UtcNow, all.toVList());
        }
        // The rows that match the search.
        List<BankTx> found;
        {
            // Only the search text is checked here; the other filters were already applied by the
            // server.
            var q = filter.q;
            // The opener decides what counts as a match.
            found = all.Where(t => opener.matches(t, q)).ToList();
        }
        // Paged from the matched rows.
        var page = found.Skip(offset).Take(limit).ToList();
        // Written on the main thread, the same as bankTxPage.
        await MainThread.run(() => { foreach (var t in page) bankTxSeen[t.id] = t; });
        // Counts matches per day across every match, not just this page.
        var perDay = new Dictionary<string, int>();
        // Counts by date.
        foreach (var t in found) perDay[t.date] = perDay.GetValueOrDefault(t.date) + 1;
        // Holds only the dates on this page, each with its full count.
        var inPage = new Dictionary<string, int>();
        // A day with 5 matches, 2 of them on this page, shows 5.
        foreach (var t in page) inPage[t.date] = perDay.GetValueOrDefault(t.date);
        // Sums are over every match, by credit or debit.
        decimal Sum(bool credit) => found.Where(t => t.credit == credit).Aggregate(0m, (a, t) => a + t.amount);
        // The total is the count of every match.
        return new BankTxPage(page.toVList(), found.Count, Sum(true), Sum(false), new VMap<string, int>(inPage));
    }

    /// <summary>
    /// The server does the search unless the rows are sealed.
    /// </summary>
    public async Task<BankTxPage> bankTxPage(CashFilter filter, int offset, int limit)
    {
        // A search on a business whose rows are sealed right now is matched here, not on the server.
        if (!filter.q.isBlank() && bankOpener is { } o && o.locked(sealBiz))
            return await sealedPage(filter, offset, limit, o);
        // Built against today's date.
        var q = filter.query(G.today());
        // An empty query leaves no stray "&".
        var j = await http.get($"/api/bank/transactions?{(q.Length == 0 ? "" : q + "&")}offset={offset}&limit={limit}");
        // Each row is opened before it is built.
        var rows = j.objs("transactions").Select(t => BankTx.of(this.openTx(t))).toVList();
        // Remembered as it arrives, so a row's detail can be shown without another fetch
        await MainThread.run(() => {
            // A later fetch of the same id replaces the earlier row.
            foreach (var t in rows) bankTxSeen[t.id] = t;
        });
        // Per-day counts from the server.
        var days = new Dictionary<string, int>();
        // A missing count for a day reads as 0.
        if (j.obj("days") is { } d) foreach (var k in d.map.Keys) days[k] = d.@int(k) ?? 0;
        // The total and the sums come from the server.
        return new BankTxPage(rows, j.@int("total") ?? 0, j.money("credit"),
            j.money("debit"), new VMap<string, int>(days));
    }

    /// <summary>Each row this screen has fetched, by id.</summary>
    public static readonly Dictionary<string, BankTx> bankTxSeen = new();

    /// <summary>
    /// Posts the change and returns the stored row.
    /// </summary>
    public async Task<BankTx> updateBankTx(string id, JObj body)
    {
        // A POST, not a PUT.
        var j = await http.post("/api/bank/transactions/" + enc(id), body);
        // A missing transaction is read as an empty object.
        var t = BankTx.of(this.openTx(j.obj("transaction") ?? new JObj()));
        // Written on the main thread.
        await MainThread.run(() => bankTxSeen[t.id] = t);
        // Returned after it has been remembered.
        return t;
    }

    /// <summary>Sets one setting on many transactions at once. Returns how many rows actually changed.</summary>
    public async Task<int> bankTxBulk(IReadOnlySet<string> ids, bool? handled = null,
        string? classification = null) =>
        (await http.post("/api/bank/transactions/bulk", JsonText.obj(
            ("ids", ids.OrderBy(x => x, StringComparer.Ordinal).ToList()),
            ("handled", handled), ("classification", classification)))).@int("updated") ?? 0;

    // MARK: ITA

    public async Task<Consent> consent()
    {
        // Reads the consent.
        var j = await http.get("/api/ita/consent");
        // A missing object is read as an empty one.
        return Consent.of(j.obj("consent") ?? new JObj());
    }

    /// <summary>
    /// Returns the URL to open.
    /// </summary>
    public async Task<string?> itaConnect() => (await http.post("/api/ita/connect")).text("url");

    /// <summary>
    /// Returns the server's message.
    /// </summary>
    public async Task<string?> itaDisconnect() => (await http.post("/api/ita/disconnect")).text("message");

    /// <summary>How long one check against the clearing office took, in milliseconds.</summary>
    public async Task<long> itaCheck() => (await http.post("/api/ita/check")).@long("ms") is long t ? t : 0;

    /// <summary>
    /// Checks a supplier's allocation number.
    /// </summary>
    public async Task<ItaVerify> itaVerify(string supplierTaxId, string allocationNumber) =>
        ItaVerify.of(await http.post("/api/ita/verify", JsonText.obj(
            ("supplierTaxId", supplierTaxId),
            ("allocationNumber", allocationNumber))));

    /// <summary>
    /// Documents that need attention.
    /// </summary>
    public async Task<VList<Attention>> attention()
    {
        // Fetches them.
        var j = await http.get("/api/ita/attention");
        // An absent list gives an empty result.
        return j.objs("documents").Select(Attention.of).toVList();
    }

    // MARK: Numbering

    public async Task<VList<Series>> numbering()
    {
        // Reads the numbering series.
        var j = await http.get("/api/numbering");
        // An absent list gives an empty result.
        return j.objs("series").Select(Series.of).toVList();
    }

    /// <summary>
    /// The real next number is still fetched in the stage view, then overwritten.
    /// </summary>
    public async Task<NextNumber> nextNumber(string type, string? draft = null)
    {
        // draft is added only when given.
        var n = NextNumber.of(await http.get("/api/numbering/next?type=" + enc(type)
            + (draft != null ? "&draft=" + enc(draft) : "")));
        // Stage view: shown as the very first number.
        if (devEmpty) n = n with { text = G.firstNumText(n.text), number = 1 };
        // Returned after any stage-view change.
        return n;
    }

    /// <summary>
    /// Sets only the next number.
    /// </summary>
    public async Task setFirstNumber(string type, long next) =>
        await http.put("/api/numbering/" + enc(type), JsonText.obj(("nextNumber", next)));

    /// <summary>
    /// A null next leaves the next number to the server.
    /// </summary>
    public async Task<Series> setNumbering(string type, string prefix, int digits,
        bool resetYearly, long? next)
    {
        // All four settings go in one request.
        var j = await http.put("/api/numbering/" + enc(type), JsonText.obj(
            ("prefix", prefix),
            ("digits", digits),
            ("resetYearly", resetYearly),
            ("nextNumber", next)));
        // need throws when the series object is missing.
        return Series.of(need(j.obj("series")));
    }

    // MARK: Security

    public async Task<MfaStatus> mfaStatus()
    {
        // Built straight from the whole reply.
        return MfaStatus.of(await http.get("/api/mfa"));
    }

    /// <summary>
    /// Reads the signed-in devices.
    /// </summary>
    public async Task<VList<Device>> devices()
    {
        // Fetches them.
        var j = await http.get("/api/session/devices");
        // An absent list gives an empty result.
        return j.objs("devices").Select(Device.of).toVList();
    }

    /// <summary>
    /// Ends every other session; returns how many, or 0.
    /// </summary>
    public async Task<int> revokeOthers()
    {
        // Posts with no body.
        var j = await http.post("/api/session/devices/revoke");
        // A missing count reads as 0.
        return j.@int("revoked") ?? 0;
    }

    /// <summary>
    /// Form-style percent-encoding of the UTF-8 bytes: a space becomes "+" and letters, digits and
    /// .-*_ stay as they are.
    /// </summary>
    public static string enc(string s)
    {
        // Built one byte at a time.
        var sb = new StringBuilder();
        // Works on UTF-8 bytes, so a character outside ASCII takes several escapes; "é" becomes
        // "%C3%A9".
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            // Only ASCII letters, digits and . - * _ are kept.
            if (b is (>= (byte)'a' and <= (byte)'z') or (>= (byte)'A' and <= (byte)'Z')
                         or (>= (byte)'0' and <= (byte)'9') or (byte)'.' or (byte)'-' or (byte)'*' or (byte)'_')
                sb.Append((char)b);
            else if (b == (byte)' ')
                sb.Append('+');
            else
                sb.Append('%').Append("0123456789ABCDEF"[b >> 4]).Append("0123456789ABCDEF"[b & 0xF]);
        }
        // "a b/c" becomes "a+b%2Fc".
        return sb.ToString();
    }

    /// <summary>
    /// Status 0 and "bad_response" mark a reply that arrived but lacked the object.
    /// </summary>
    static JObj need(JObj? o) => o ?? throw new ApiException(0, "bad_response", "התשובה מהשרת חסרה. נסו שוב.");

    /// <summary>
    /// Throws when the text parses to anything other than an object.
    /// </summary>
    static JObj objectOf(string json) =>
        JsonParser.parse(json) as JObj ?? throw new JsonParseException("not an object");
}
