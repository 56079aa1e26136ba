namespace Norvirex;

/// <summary>Everything the app remembers between launches, in one object: plain preferences live in Prefs,
/// the cookies and tokens in SecretStore. The session and device-trust cookies are cached behind a single
/// lock. One owner per preference: the UI asks this class, it never touches Prefs directly.</summary>
public sealed class SessionStore
{
    /// <summary>
    /// Used by serverUrl whenever the stored address is missing, blank or retired.
    /// </summary>
    private readonly string defaultServer;
    private readonly SecretStore secrets;
    private readonly Prefs prefs;
    /// <summary>
    /// Guards the four cache fields below. Both cookie properties and wipe/forgetAccount take it,
    /// so a read never sees a half-updated cache.
    /// </summary>
    private readonly object gate = new();
    private string? cookieCache;
    /// <summary>
    /// Separates "not read yet" from "read and found null", so a missing cookie is not fetched from
    /// secure storage on every access.
    /// </summary>
    private bool cookieLoaded;
    private string? trustCache;
    private bool trustLoaded;

    public SessionStore(string defaultServer, SecretStore secrets, Prefs prefs)
    {
        this.defaultServer = defaultServer;
        this.secrets = secrets;
        this.prefs = prefs;
        // On the first launch after install, start with no stored secrets.
        if (!prefs.has(KEY_INSTALLED))
        {
            // Every key this class keeps in secure storage is listed here, so none of them carries
            // into the first launch of a fresh install.
            foreach (var name in new[] { KEY_COOKIE, KEY_TRUST, KEY_GOOGLE_VERIFIER, KEY_INVITE })
                secrets.@set(name, null);
            // Set only after the secrets are cleared, so the clear runs once per install and not
            // on every launch.
            prefs.@set(KEY_INSTALLED, true);
        }
    }

    // ---- Server address ------------------------------------------------------------------------
    public string serverUrl
    {
        get
        {
            var s = prefs.@string(KEY_SERVER);
            // A blank or retired stored address falls back to the default. For example, "   "
            // gives defaultServer.
            return s is null || s.isBlank() || RETIRED_SERVERS.Contains(s) ? defaultServer : s;
        }
        set => prefs.@set(KEY_SERVER, value.trim().TrimEnd('/'));
    }

    public string? cookie
    {
        // Secure storage is read once, on first access. Later reads come from the cache until wipe
        // resets the loaded flag.
        get { lock (gate) { if (!cookieLoaded) { cookieCache = secrets.@get(KEY_COOKIE); cookieLoaded = true; } return cookieCache; } }
        // Cache and storage change under the same lock, so no reader sees a value older than the
        // last set.
        set { lock (gate) { cookieCache = value; cookieLoaded = true; secrets.@set(KEY_COOKIE, value); } }
    }

    // The remember-this-device cookie, separate from the session cookie.
    public string? trustCookie
    {
        // Same load-once caching as the session cookie, with its own flag.
        get { lock (gate) { if (!trustLoaded) { trustCache = secrets.@get(KEY_TRUST); trustLoaded = true; } return trustCache; } }
        set { lock (gate) { trustCache = value; trustLoaded = true; secrets.@set(KEY_TRUST, value); } }
    }

    // "Remember this device" pref for the MFA step — default on.
    public bool rememberDevice   { get => !prefs.has(KEY_REMEMBER) || prefs.@bool(KEY_REMEMBER); set => prefs.@set(KEY_REMEMBER, value); }
    // Which channel the MFA step uses — "email" (the default) or another channel.
    public string mfaVia         { get => prefs.@string(KEY_MFA_VIA) ?? KEY_EMAIL; set => prefs.@set(KEY_MFA_VIA, value); }

    // The Google sign-in verifier — secure storage, like the session cookie.
    public string? googleVerifier { get => secrets.@get(KEY_GOOGLE_VERIFIER); set => secrets.@set(KEY_GOOGLE_VERIFIER, value); }
    public string? inviteToken    { get => secrets.@get(KEY_INVITE); set => secrets.@set(KEY_INVITE, value); }

    // ---- Per-bookkeeper search memory ---------------------------------------------------------
    public string recentSearch(string business) => prefs.@string("recent_search:" + business) ?? "";
    /// <summary>
    /// Keyed per business, so each business keeps its own search history.
    /// </summary>
    public void setRecentSearch(string business, string json) => prefs.@set("recent_search:" + business, json);

    public string itaAlertSeen(string business) => prefs.@string(KEY_ITA_ALERT_SEEN + business) ?? "";
    public void setItaAlertSeen(string business, string date) => prefs.@set(KEY_ITA_ALERT_SEEN + business, date);

    // ---- Shopify import-tab memory -----------------------------------------------------------
    public HashSet<string> shopifySeen(string business) =>
        new(prefs.stringArray(KEY_SHOPIFY_SEEN + business) ?? []);

    /// <summary>
    /// Keeps the last 300 in enumeration order, so callers should pass the newest IDs last.
    /// </summary>
    public void setShopifySeen(string business, IEnumerable<string> ids)
    {
        // Cap it at the most recent 300 — these IDs otherwise pile up forever.
        prefs.@set(KEY_SHOPIFY_SEEN + business, ids.TakeLast(300));
    }

    // ---- Wix import-tab memory ---------------------------------------------------------------
    public HashSet<string> wixSeen(string business) =>
        new(prefs.stringArray(KEY_WIX_SEEN + business) ?? []);

    public void setWixSeen(string business, IEnumerable<string> ids)
    {
        // Same 300-item cap as Shopify/Woo.
        prefs.@set(KEY_WIX_SEEN + business, ids.TakeLast(300));
    }

    // ---- WooCommerce import-tab memory ---------------------------------------------------------------
    public HashSet<string> wooSeen(string business) =>
        new(prefs.stringArray(KEY_WOO_SEEN + business) ?? []);

    public void setWooSeen(string business, IEnumerable<string> ids)
    {
        // Same 300-item cap as Shopify/Wix.
        prefs.@set(KEY_WOO_SEEN + business, ids.TakeLast(300));
    }

    // ---- The last email used to sign in ------------------------------------------------------
    public string lastEmail { get => prefs.@string(KEY_EMAIL) ?? ""; set => prefs.@set(KEY_EMAIL, value); }

    // ---- Post-sign-in intent -----------------------------------------------------------------
    public string afterSignIn { get => prefs.@string(KEY_AFTER_SIGN_IN) ?? ""; set => prefs.@set(KEY_AFTER_SIGN_IN, value); }

    // ---- Returning-user business setup: resume tokens for a multi-step setup flow --------------
    public string? businessSetupDraft
    {
        get => prefs.@string(KEY_BIZ_SETUP);
        set { if (value is not null) prefs.@set(KEY_BIZ_SETUP, value); else prefs.@remove(KEY_BIZ_SETUP); }
    }

    // ---- Guide banner — carry-forward and per-business ---------------------------------------
    public string? guideCarry
    {
        get => prefs.@string("guide-carry");
        set { if (value is not null) prefs.@set("guide-carry", value); else prefs.@remove("guide-carry"); }
    }
    /// <summary>
    /// No default here: a business with nothing stored gives null.
    /// </summary>
    public string? guide(string business) => prefs.@string(KEY_GUIDE + business);
    public void setGuide(string business, string? v)
    {
        // Null removes the key instead of storing an empty value, so guide() returns null again.
        if (v is not null) prefs.@set(KEY_GUIDE + business, v); else prefs.@remove(KEY_GUIDE + business);
    }

    /// <summary>
    /// Null removes the stored choice rather than saving an empty string.
    /// </summary>
    public string? lang { get => prefs.@string(KEY_LANG); set { if (value is not null) prefs.@set(KEY_LANG, value); else prefs.@remove(KEY_LANG); } }

    public string? langPick
    {
        get => prefs.@string(KEY_LANG_PICK);
        set { if (value is not null) prefs.@set(KEY_LANG_PICK, value); else prefs.@remove(KEY_LANG_PICK); }
    }
    /// <summary>
    /// "rb" is used until a portal is chosen.
    /// </summary>
    public string bankPortal { get => prefs.@string(KEY_BANK_PORTAL) ?? "rb"; set => prefs.@set(KEY_BANK_PORTAL, value); }
    public string theme { get => prefs.@string(KEY_THEME) ?? "system"; set => prefs.@set(KEY_THEME, value); }
    // Open the client editor's Measurements section straight away? On by default.
    public bool measureOff { get => prefs.@bool(KEY_MEASURE_OFF); set => prefs.@set(KEY_MEASURE_OFF, value); }

    // Catalog discount percent (default 30) and snap-rounding mode (none|10|90|1, default 90) — the mode
    // is validated on read so a tampered prefs value can't leave the UI in a broken state.
    public int catalogPct { get => prefs.has(KEY_CATALOG_PCT) ? prefs.integer(KEY_CATALOG_PCT) : 30; set => prefs.@set(KEY_CATALOG_PCT, value); }
    public string catalogRound
    {
        // Anything outside the four known modes, including a missing value, reads as "90".
        get { var r = prefs.@string(KEY_CATALOG_ROUND); return r is not null && new[] { "none", "10", "90", "1" }.Contains(r) ? r : "90"; }
        set => prefs.@set(KEY_CATALOG_ROUND, value);
    }
    // Notifications — on by default.
    public bool notifications { get => !prefs.has(KEY_NOTIFICATIONS) || prefs.@bool(KEY_NOTIFICATIONS); set => prefs.@set(KEY_NOTIFICATIONS, value); }

    // Remember the document being created when an edit leaves, so coming back offers to finish it. Off by
    // default.
    public bool clientDrafts { get => prefs.@bool(KEY_CLIENT_DRAFTS); set => prefs.@set(KEY_CLIENT_DRAFTS, value); }

    // The one-time "tap a document to open it" hint in Recent transactions — set to true once closed.
    public bool docTapTipClosed { get => prefs.@bool(KEY_DOC_TAP_TIP); set => prefs.@set(KEY_DOC_TAP_TIP, value); }

    // Recently-picked client ids, most recent first.
    public List<string> recentClients { get => [.. (prefs.@string(KEY_RECENT) ?? "").Split(',').Where(s => !s.isBlank())]; set => prefs.@set(KEY_RECENT, string.Join(",", value.take(RECENT_MAX))); }

    /// <summary>
    /// Moves the id to the front and drops its earlier copy. For example, [b, a, c] with a becomes
    /// [a, b, c]. The setter then keeps the first RECENT_MAX.
    /// </summary>
    public void rememberClient(string id) => recentClients = [id, .. recentClients.Where(c => c != id)];

    // Which clients this business is in the habit of issuing to — keyed per business so switching accounts
    // keeps the two histories apart.
    public Dictionary<string, FreqEntry> clientFreq(string businessId) =>
        Recent.decodeFreq(prefs.@string(KEY_FREQ + businessId) ?? "");

    /// <summary>
    /// now can be passed in for a fixed time; otherwise the current clock in milliseconds is used.
    /// </summary>
    public void countClient(string businessId, string id, long? now = null) =>
        prefs.@set(KEY_FREQ + businessId, Recent.encodeFreq(Recent.bumpFreq(clientFreq(businessId), id, now ?? Clock.nowMillis())));

    // ---- Notices the user swiped away (maintenance banner) -------------------------------------
    public List<string> dismissedNotices
    {
        // Entries are newline-separated, so a notice id may contain commas. Blank pieces are
        // dropped, so an empty stored string gives an empty list.
        get => [.. (prefs.@string(KEY_NOTICES_DISMISSED) ?? "").Split('\n').Where(s => !s.isBlank())];
        // An empty list is stored as "", which reads back as an empty list.
        set => prefs.@set(KEY_NOTICES_DISMISSED, string.Join("\n", value));
    }

    // ---- Import wizard: which import this business is working on, and whether the offer was
    // dismissed, held per business so switching accounts can't hide the wrong menu entry. ---------
    public string? importId(string businessId) => prefs.@string(KEY_IMPORT + businessId);
    public void setImportId(string businessId, string? id)
    {
        // Null removes the key, so importId returns null for that business again.
        if (id is not null) prefs.@set(KEY_IMPORT + businessId, id); else prefs.@remove(KEY_IMPORT + businessId);
    }

    // The automatic-import state for this business, as JSON.
    public string? importAuto(string businessId) => prefs.@string(KEY_IMPORT + businessId + ":auto");
    public void setImportAuto(string businessId, string? json)
    {
        // Shares the KEY_IMPORT prefix with importId, but the ":auto" suffix keeps the two keys
        // separate.
        if (json is not null) prefs.@set(KEY_IMPORT + businessId + ":auto", json);
        else prefs.@remove(KEY_IMPORT + businessId + ":auto");
    }

    public bool importOfferDismissed(string businessId) => prefs.@bool(KEY_IMPORT_OFFER + businessId);
    public void dismissImportOffer(string businessId) => prefs.@set(KEY_IMPORT_OFFER + businessId, true);
    /// <summary>
    /// Removing the key, rather than storing false, brings the offer back.
    /// </summary>
    public void restoreImportOffer(string businessId) => prefs.@remove(KEY_IMPORT_OFFER + businessId);

    public bool devEmpty { get => prefs.@bool(KEY_DEV_EMPTY); set => prefs.@set(KEY_DEV_EMPTY, value); }

    /// <summary>
    /// newUser also marks the empty state. signedIn keeps the session and trust cookies but clears
    /// the email, theme and measure flag.
    /// </summary>
    public void wipe(bool newUser = false, bool signedIn = false)
    {
        var keys = new List<string> { KEY_SERVER };
        // These are cleared only on a signed-in wipe. Otherwise they survive along with everything
        // not listed.
        if (signedIn) keys.AddRange([KEY_EMAIL, KEY_THEME, KEY_MEASURE_OFF]);
        prefs.clear(keys);
        // A new user starts from the empty state.
        if (newUser) prefs.@set(KEY_DEV_EMPTY, true);
        // The install-time secret wipe has already run — set the flag here or the next launch would wipe
        // again, signing the user back out for no reason.
        prefs.@set(KEY_INSTALLED, true);
        // A signed-in wipe keeps the session and device-trust cookies; otherwise they are cleared too.
        foreach (var name in signedIn ? new[] { KEY_GOOGLE_VERIFIER, KEY_INVITE } : new[] { KEY_COOKIE, KEY_TRUST, KEY_GOOGLE_VERIFIER, KEY_INVITE })
            secrets.@set(name, null);
        // Reset so the next read reloads from secure storage, whichever cookies this wipe kept or
        // cleared.
        lock (gate) { cookieLoaded = false; trustLoaded = false; }
    }

    // ---- Full account removal — everything the app remembers about a person -------------------
    public void forgetAccount()
    {
        // Clearing KEY_INSTALLED makes the next construction of this class run the install-time
        // secret wipe again.
        prefs.clear(new[] { KEY_SERVER, KEY_THEME, KEY_NOTIFICATIONS, KEY_REMEMBER, KEY_NOTICES_DISMISSED,
            KEY_MEASURE_OFF, KEY_DEV_EMPTY, KEY_INSTALLED, KEY_EMAIL });
        foreach (var name in new[] { KEY_COOKIE, KEY_TRUST, KEY_GOOGLE_VERIFIER })
            secrets.@set(name, null);
        // Caches are pinned to null and marked loaded, matching the cleared storage without
        // another read.
        lock (gate) { cookieCache = null; cookieLoaded = true; trustCache = null; trustLoaded = true; }
    }

    // ---- Editor scratch (per-document autosave) -----------------------------------------------
    public string? editorScratch(string docId) => prefs.@string(KEY_SCRATCH + docId);
    public void setEditorScratch(string docId, string? json)
    {
        if (json is not null) prefs.@set(KEY_SCRATCH + docId, json);
        else prefs.@remove(KEY_SCRATCH + docId);
    }
    // Ids of the documents that have autosaved scratch in prefs.
    public List<string> scratchIds() => prefs.keys().Where(k => k.hasPrefix(KEY_SCRATCH))
        .Select(k => k.removePrefix(KEY_SCRATCH)).ToList();

    public void clearNavStates()
    {
        // Removes every per-screen navigation state, whatever id follows the prefix.
        foreach (var k in prefs.keys().Where(k => k.hasPrefix(KEY_NAV))) prefs.@remove(k);
    }

    /// <summary>
    /// Keys ending in ":" are prefixes joined to a business or document id. Renaming any key here
    /// leaves the values already stored under the old name unread.
    /// </summary>
    private const string KEY_SERVER = "server";
    private const string KEY_COOKIE = "session";
    private const string KEY_EMAIL = "email";
    private const string KEY_ITA_ALERT_SEEN = "ita_alert_seen:";
    private const string KEY_SHOPIFY_SEEN = "shopify_seen:";
    private const string KEY_WOO_SEEN = "woo_seen:";
    private const string KEY_WIX_SEEN = "wix_seen:";
    private const string KEY_AFTER_SIGN_IN = "after_sign_in";
    private const string KEY_BIZ_SETUP = "business_setup";
    private const string KEY_GUIDE = "guide:";
    private const string KEY_GOOGLE_VERIFIER = "google_verifier";
    private const string KEY_INVITE = "invite_token";
    private const string KEY_THEME = "theme";
    private const string KEY_BANK_PORTAL = "bank_portal";
    private const string KEY_LANG = "lang";
    private const string KEY_LANG_PICK = "lang_pick";
    private const string KEY_NOTIFICATIONS = "notifications";
    private const string KEY_CLIENT_DRAFTS = "client_drafts";
    private const string KEY_DOC_TAP_TIP = "doc_tap_tip_closed";
    private const string KEY_RECENT = "recent_clients";
    private const string KEY_NOTICES_DISMISSED = "notices_dismissed";
    /// <summary>
    /// scratchIds relies on this prefix to find autosaved documents, so no other key may start with
    /// it.
    /// </summary>
    private const string KEY_SCRATCH = "scratch:";
    private const string KEY_NAV = "nav:";
    private const string KEY_IMPORT = "import:";
    private const string KEY_IMPORT_OFFER = "import_offer:";
    private const string KEY_FREQ = "client_freq:";
    private const string KEY_TRUST = "trust_cookie";
    private const string KEY_REMEMBER = "remember_device";
    private const string KEY_MFA_VIA = "mfa_via";
    private const string KEY_MEASURE_OFF = "measure_off";
    private const string KEY_CATALOG_PCT = "catalog_pct";
    private const string KEY_CATALOG_ROUND = "catalog_round";
    private const string KEY_INSTALLED = "installed";
    private const string KEY_DEV_EMPTY = "dev_empty";
    /// <summary>
    /// Upper bound on recentClients, applied when the list is saved.
    /// </summary>
    private const int RECENT_MAX = 6;

    // Addresses the app used to default to; a stored one falls back to the current default.
    private static readonly HashSet<string> RETIRED_SERVERS =
        ["https://retired-one.example", "https://retired-two.example"];
}
