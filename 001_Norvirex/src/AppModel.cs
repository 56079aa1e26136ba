using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Norvirex;

/// The shell: what the person may do, what they must answer first, and anything they must read
/// before continuing. Everything else belongs to a view.
public sealed class AppModel : Observable
{
    /// <summary>
    /// Created on first read of instance and never replaced, so every screen shares one model and
    /// one set of callbacks.
    /// </summary>
    private static AppModel one;
    public static AppModel instance => one ??= new AppModel();

    private string _wizPreType;
    public string wizPreType { get => _wizPreType; set => set(ref _wizPreType, value); }
    private string _creditManualNext;
    public string creditManualNext { get => _creditManualNext; set => set(ref _creditManualNext, value); }
    private (string, decimal)? _receiptHint;
    public (string OwnerKey, decimal Amount)? receiptHint { get => _receiptHint; set => set(ref _receiptHint, value); }
    /// <summary>
    /// Every write notifies, even when the new value equals the old one; observers must tolerate
    /// repeated notifications.
    /// </summary>
    private void set<T>(ref T field, T value)
    {
        field = value;
        notify();
    }

    public LorvarexApp app { get; }
    public LorvarexApi api { get; }
    public SessionStore store { get; }
    public Measure measure { get; }
    private AppPlatform platform => app.platform;

    /// <summary>
    /// Seeds the cached fields from the store so the first frame shows the saved theme, language
    /// and notices before any server answer, then starts resolve.
    /// </summary>
    private AppModel()
    {
        var root = LorvarexApp.instance;
        app = root;
        api = root.api;
        store = root.store;
        measure = root.measure;
        _theme = root.store.theme;
        _langChosen = root.store.lang;
        _notifications = root.store.notifications;
        _inviteToken = root.store.inviteToken;
        _dismissedNotices = root.store.dismissedNotices;
        _devEmpty = root.api.devEmpty;
        // These hooks are the only path by which the api and http layers reach the shell;
        // assigning them here means a second AppModel would steal them from the first.
        root.api.onDocuments = list => documentsArrived(list);
        root.api.onForget = () => forgetIta();
        root.http.onUnauthenticated = () => unauthenticated();
        root.http.onNoBusiness = () => noBusiness();
        // A password-set signal only reloads me when it does not already say the password is
        // unset, and only then offers the set-password screen.
        root.http.onPasswordSet = () =>
        {
            Job.launch(async () =>
            {
                // The reload happens first so askPassword reads the fresh passwordUnset flag.
                if (me?.passwordUnset != true) await refreshMe();
                if (morningZip == null) askPassword();
            });
        };
        Job.launch(resolve);
    }

    private static double secondsSince(DateTimeOffset t) => (DateTimeOffset.UtcNow - t).TotalSeconds;

    /// <summary>
    /// Swallows every failure, cancellation included, and turns it into null; use it only where a
    /// missing answer keeps the previous value.
    /// </summary>
    private static async Task<T> orNull<T>(Func<Task<T>> f) where T : class
    {
        try { return await f(); } catch { return null; }
    }

    // The phase is the only thing that decides which screen is on top; a screen can change nothing.
    private Phase _phase = Phase.starting;
    private bool signedOutSeen;
    private bool newAccount;
    private bool _passkeyOffer;
    private bool loggedOutHere;
    private bool passkeyFirstAsked;
    public Phase phase
    {
        get => _phase;
        // Entering signedOut records that sign-in was shown and withdraws the passkey offer, so
        // the next resolve can decide the offer from a clean state.
        private set
        {
            _phase = value;
            if (value == Phase.signedOut)
            {
                signedOutSeen = true;
                _passkeyOffer = false;
            }

            notify();
        }
    }
    public bool passkeyOffer { get => _passkeyOffer; private set => set(ref _passkeyOffer, value); }
    /// The product's first screen for a person without one: the first time the sign-in
    /// screen is shown, once per run, and only while that screen is what shows. After an
    /// explicit logout it is for the next adult on the device, not for the one who asked.
    public bool passkeyFirstDue(bool signInScreen)
    {
        // The phase test means a sign-in screen drawn during another phase never uses up the
        // single ask.
        if (!G.shouldAskPasskeyFirst(signInScreen && phase == Phase.signedOut, passkeyFirstAsked, loggedOutHere, passkeyOffer)) return false;
        passkeyFirstAsked = true;
        return true;
    }
    private Me _me;
    public Me me
    {
        get => _me;
        private set
        {
            // The measuring layer is told about every non-null account; clearing me to null is not
            // reported here.
            _me = value;
            if (value is { } next) measure.me(next);
            notify();
        }
    }
    private Business _business;
    public Business business { get => _business; set => set(ref _business, value); }
    private Catalog _catalog;
    public Catalog catalog { get => _catalog; private set => set(ref _catalog, value); }
    private VList<BusinessRef> _businesses = VList<BusinessRef>.Empty;
    public VList<BusinessRef> businesses { get => _businesses; private set => set(ref _businesses, value); }
    private VList<InactiveBusiness> _inactiveBusinesses = VList<InactiveBusiness>.Empty;
    public VList<InactiveBusiness> inactiveBusinesses { get => _inactiveBusinesses; private set => set(ref _inactiveBusinesses, value); }
    private Suggestions _suggestions;
    public Suggestions suggestions { get => _suggestions; private set => set(ref _suggestions, value); }

    private Design _design = new Design();
    public Design design { get => _design; private set => set(ref _design, value); }
    private DesignImage _logo;
    public DesignImage logo { get => _logo; private set => set(ref _logo, value); }
    private DesignImage _signature;
    public DesignImage signature { get => _signature; private set => set(ref _signature, value); }
    private string _theme;
    public string theme { get => _theme; private set => set(ref _theme, value); }
    private string _lang = I18n.lang;
    public string lang { get => _lang; private set => set(ref _lang, value); }
    private string _langChosen;
    public string langChosen { get => _langChosen; private set => set(ref _langChosen, value); }
    private bool _notifications;
    public bool notifications { get => _notifications; private set => set(ref _notifications, value); }
    private string _signInNote;
    public string signInNote { get => _signInNote; set => set(ref _signInNote, value); }
    private string _morningZip;
    public string morningZip { get => _morningZip; set => set(ref _morningZip, value); }
    private string _pickNote;
    public string pickNote { get => _pickNote; set => set(ref _pickNote, value); }
    private VList<string> _mfaMethods = VList<string>.Empty;
    public VList<string> mfaMethods { get => _mfaMethods; set => set(ref _mfaMethods, value); }

    // ---- invitations -----------------------------------------------------------

    private VList<MyInvitation> _invitations = VList<MyInvitation>.Empty;
    public VList<MyInvitation> invitations { get => _invitations; private set => set(ref _invitations, value); }
    private string _inviteToken;
    public string inviteToken { get => _inviteToken; private set => set(ref _inviteToken, value); }
    private InvitePeek _invitePeek;
    public InvitePeek invitePeek { get => _invitePeek; private set => set(ref _invitePeek, value); }
    private ToastMsg _shownToast;
    public ToastMsg shownToast { get => _shownToast; private set => set(ref _shownToast, value); }
    private MfaAsk _mfaAsk;
    public MfaAsk mfaAsk { get => _mfaAsk; private set => set(ref _mfaAsk, value); }
    private PwAsk _pwAsk;
    public PwAsk pwAsk { get => _pwAsk; private set => set(ref _pwAsk, value); }
    private BusinessAsk _businessAsk;
    public BusinessAsk businessAsk { get => _businessAsk; private set => set(ref _businessAsk, value); }

    /// Whether the switcher list is open. One global set keeps it where the press was made
    /// when a whole-screen fold or the document detail restarts what shows the list.
    private bool _businessMenuOpen;
    public bool businessMenuOpen
    {
        get => _businessMenuOpen;
        set => set(ref _businessMenuOpen, value);
    }
    private bool _newBusinessOpen;
    public bool newBusinessOpen { get => _newBusinessOpen; private set => set(ref _newBusinessOpen, value); }
    private string _newBusinessError;
    public string newBusinessError { get => _newBusinessError; private set => set(ref _newBusinessError, value); }
    private bool _taxIdTaken;
    public bool taxIdTaken { get => _taxIdTaken; set => set(ref _taxIdTaken, value); }
    private (string, string)? _taxIdYours;
    public (string id, string name)? taxIdYours { get => _taxIdYours; set => set(ref _taxIdYours, value); }
    private readonly Dictionary<string, DesignImage> brandLogos = new();
    /// <summary>
    /// Only successful decodes are cached; a failed request or unreadable bytes returns null and is
    /// tried again on the next call.
    /// </summary>
    public async Task<DesignImage> brandLogoData(string id)
    {
        if (brandLogos.TryGetValue(id, out var known)) return known;
        byte[] bytes;
        // Any failure, network or server, reads as no logo rather than an error on screen.
        try { bytes = await api.brandLogo(id); } catch { return null; }
        var image = bytes == null ? null : DesignImage.of(bytes);
        if (image == null) return null;
        brandLogos[id] = image;
        return image;
    }

    /// Which business the account acts in is server state. While a switch round trip is in flight
    /// nothing that would read the business may start, and owned data must not reach the old
    /// screens: two members of different businesses see the same invoice numbers.
    private bool _switchingBusiness;
    public bool switchingBusiness { get => _switchingBusiness; private set => set(ref _switchingBusiness, value); }
    /// The list is opened from the business's own server answer, not this device's last one:
    /// another member may have just added the second business. The screen opens only if that
    /// answer comes back within a second and a half.
    private bool _openingBusinesses;
    public bool openingBusinesses { get => _openingBusinesses; private set => set(ref _openingBusinesses, value); }
    private List<SystemNotice> _notices = new List<SystemNotice>();
    private List<SystemNotice> notices { get => _notices; set => set(ref _notices, value); }
    private List<string> _dismissedNotices;
    private List<string> dismissedNotices { get => _dismissedNotices; set => set(ref _dismissedNotices, value); }
    /// <summary>
    /// Recomputed on each read from the server list and the locally dismissed ids, so dismissing
    /// needs no refetch.
    /// </summary>
    public List<SystemNotice> shownNotices => SystemNotice.visible(notices, dismissedNotices);

    private int _revision;
    /// Bumps whenever documents or clients change, so an open list reloads the same way on
    /// every platform. The client detail reacts on its own: it reloads when its id changes.
    public int revision { get => _revision; private set => set(ref _revision, value); }

    // ---- home state ------------------------------------------------------------

    private bool _homeReady;
    /// Notes and charts are shown at the same time, so both are asked for first.
    public bool homeReady { get => _homeReady; set => set(ref _homeReady, value); }
    /// The first-run note offers to set the business up. Those screens switch to it once they
    /// have looked; this is not something they remember.
    private bool _homeEmpty;
    public bool homeEmpty { get => _homeEmpty; set => set(ref _homeEmpty, value); }
    /// True while a business row is freshly imported, or its saved details are still missing.
    /// The home guide reads it when it decides what to ask first; until the details are saved the
    /// place of activity would be empty and the wrong question would be asked.
    public bool guideBizNeeded() => business?.detailsPending == true || me?.businessPending == true;
    private int _alerts;
    public int alerts { get => _alerts; private set => set(ref _alerts, value); }

    private List<string> alertIds = new List<string>();
    private readonly HashSet<string> alertsSeenHere = new HashSet<string>();
    private List<ShipAlert> shipUnseen = new List<ShipAlert>();

    /// The open alerts screen's stack, weakly held: the screen removes itself when it closes, so
    /// an alert that arrives later posts nothing into a screen the person has left. The
    /// indicator can then go dark.
    private WeakReference<Nav> alertsNav;
    /// <summary>
    /// Null both when no alerts screen announced itself and when the announced one has been
    /// collected.
    /// </summary>
    private Nav alertsNavNow => alertsNav != null && alertsNav.TryGetTarget(out var n) ? n : null;

    /// The ITA consent's renewal date, and when it was last checked: the list does not repeat the
    /// server call every time it rebuilds.
    private Consent _itaAlert;
    public Consent itaAlert { get => _itaAlert; private set => set(ref _itaAlert, value); }
    private DateTimeOffset itaCheckedAt = DateTimeOffset.MinValue;
    private Job itaTask;
    /// The Shopify failures the server sees, and how many of them this account has not been
    /// told about. What has been looked at is remembered per business: it is not read back
    /// from the server.
    private ShopifyState _shopify;
    public ShopifyState shopify { get => _shopify; private set => set(ref _shopify, value); }
    private DateTimeOffset shopifyCheckedAt = DateTimeOffset.MinValue;
    private List<string> shopifyUnseen = new List<string>();
    private Job shopifyTask;
    private WooState _woo;
    public WooState woo { get => _woo; private set => set(ref _woo, value); }
    private DateTimeOffset wooCheckedAt = DateTimeOffset.MinValue;
    private List<string> wooUnseen = new List<string>();
    private Job wooTask;
    private WixState _wix;
    public WixState wix { get => _wix; private set => set(ref _wix, value); }
    private DateTimeOffset wixCheckedAt = DateTimeOffset.MinValue;
    private List<string> wixUnseen = new List<string>();
    private Job wixTask;

    /// ‏/rentals answers from the server, or null when norvirex does not yet handle this
    /// business's rentals: then the door and its chip stay as they always were.
    private RentalsPage _rentals;
    public RentalsPage rentals { get => _rentals; set => set(ref _rentals, value); }
    /// ‏/rentals/switch for the businesses rentals applies to. Its records conversation
    /// begins with it: whatever norvirex has already shipped this business keeps working, and
    /// the door the owner may close is the right from this moment.
    private RentalOffer _rentalOffer;
    public RentalOffer rentalOffer { get => _rentalOffer; set => set(ref _rentalOffer, value); }

    private Job rentalsTask, rentalOfferTask;
    private string rentalOfferBiz;
    public bool rentalsServer => me?.rentals ?? false;
    /// <summary>
    /// Both the account flag and the business flag must be on; a missing business counts as off.
    /// </summary>
    public bool rentalsOn => rentalsServer && (business?.rentalsOn ?? false);

    public void loadRentals()
    {
        // Without permission or with rentals off the page is cleared at once instead of keeping
        // the previous business's answer.
        if (!can("documents.view") || !rentalsOn) { rentals = null; return; }
        var biz = business?.id;
        // Only the newest request may land; an older one in flight is cancelled.
        rentalsTask?.cancel();
        rentalsTask = Job.start(async () =>
        {
            RentalsPage result;
            // A failed request keeps whatever page is already shown.
            try { result = await api.rentals(""); } catch { return; }
            // Drops the answer if the business changed while waiting, so one business's rentals
            // never appear under another.
            if (Cancel.isCancelled || business?.id != biz) return;
            rentals = result;
        });
    }

    public void loadRentalOffer()
    {
        // The offer only exists when the server handles rentals, this business has them off, and
        // the person may change business settings; otherwise any shown offer is cleared.
        if (!rentalsServer || rentalsOn || !can("settings.business")) { if (rentalOffer != null) rentalOffer = null; return; }
        var biz = business?.id;
        if (biz == null) { if (rentalOffer != null) rentalOffer = null; return; }
        // Asked once per business: rentalOfferBiz is set only after a successful answer, so a
        // failure lets the next call try again.
        if (rentalOfferBiz == biz) return;
        rentalOfferTask?.cancel();
        rentalOfferTask = Job.start(async () =>
        {
            RentalSwitch s;
            try { s = await api.rentalSwitch(); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            rentalOfferBiz = biz;
            // An enabled switch has nothing left to offer.
            rentalOffer = s.on ? null : s.offer;
            // Brings the local business flag in line with the server's answer, so rentalsOn
            // reflects the switch without a full reload.
            if (s.on != rentalsOn) if (business is { } b) business = b with { rentalsOn = s.on };
        });
    }

    /// <summary>
    /// Throws to the caller if the request fails; nothing local changes in that case.
    /// </summary>
    public async Task setRentalsOn(bool on)
    {
        var r = await api.setRentalSwitch(on);
        // The server's answer decides the flag, not the value asked for.
        if (business is { } b) business = b with { rentalsOn = r.on };
        rentalOffer = null;
        rentals = null;
        if (r.on) loadRentals();
    }

    public void closeRentalOffer()
    {
        rentalOffer = null;
        // The offer disappears locally at once; a failed close is ignored, so the offer may come
        // back on a later load from another device.
        Job.launch(async () => { try { await api.closeRentalOffer(); } catch { } });
    }

    // ---- cases -----------------------------------------------------------------

    /// The lawyers switch is per business: drafting a case offers its own sub-menu, and
    /// saving one creates the rented case. `lawyersServer` says whether the server handles
    /// the switch at all.
    private CasesPage _cases;
    public CasesPage cases { get => _cases; set => set(ref _cases, value); }

    private Job casesTask;
    public bool lawyersServer => me?.lawyers ?? false;
    public bool lawyersOn => lawyersServer && (business?.lawyersOn ?? false);
    /// The answer to the welcome, as returned: the who-are-you flow never reports having
    /// been asked, so an owner who said no is not asked again.
    public bool lawyersChecked => lawyersServer && (me?.lawyersChecked ?? false);

    public void loadCases()
    {
        // Clears the page rather than keep another business's cases when the switch is off or the
        // person cannot view documents.
        if (!can("documents.view") || !lawyersOn) { cases = null; return; }
        var biz = business?.id;
        casesTask?.cancel();
        casesTask = Job.start(async () =>
        {
            CasesPage result;
            try { result = await api.cases(); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            cases = result;
        });
    }

    /// The shared cabinet is one per business: the server moves every ready case and the
    /// preparer's names, and ends the lawyer's clients.
    public async Task setLawyersOn(bool on)
    {
        var r = await api.setCaseSwitch(on);
        // The server's returned value decides the flag, which may differ from the one requested.
        if (business is { } b) business = b with { lawyersOn = r };
        cases = null;
        if (r) loadCases();
    }

    // ---- the customer's own screens ---------------------------------------------

    private ZapConnections _zap;
    public ZapConnections zap { get => _zap; private set => set(ref _zap, value); }
    public void loadZap()
    {
        // Same rule as rentals: no permission clears the list instead of leaving a stale one.
        if (!can("documents.view")) { zap = null; return; }
        var biz = business?.id;
        zapTask?.cancel();
        zapTask = Job.start(async () =>
        {
            ZapConnections result;
            try { result = await api.zapConnections(); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            zap = result;
        });
    }
    private Job zapTask;

    private Mailbox _mailAlert;
    /// What is sitting in the business inbox right now, for whoever may read it.
    public Mailbox mailAlert { get => _mailAlert; private set => set(ref _mailAlert, value); }
    private DateTimeOffset mailCheckedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Called by the api each time a document list arrives; it is the heartbeat that drives all
    /// alert rechecks.
    /// </summary>
    private void documentsArrived(IReadOnlyList<Doc> list)
    {
        // An empty list resets what was marked seen on this device, so ids seen earlier can count
        // again.
        if (list.Count == 0) alertsSeenHere.Clear();
        alertIds = list.Where(d => d.isDraft && d.suggested && !d.alertSeen).Select(d => d.id).ToList();
        shipUnseen = G.shipAlerts(list, null).Where(s => s.unseen).ToList();
        recountAlerts();
        // Each outside source is rechecked at most every 900 seconds, 15 minutes; the mailbox
        // every 3 seconds.
        if (phase == Phase.ready && business != null && secondsSince(itaCheckedAt) > 900) loadItaAlert();
        if (phase == Phase.ready && business != null && secondsSince(shopifyCheckedAt) > 900) loadShopify();
        if (phase == Phase.ready && business != null && secondsSince(wooCheckedAt) > 900) loadWoo();
        if (phase == Phase.ready && business != null && secondsSince(wixCheckedAt) > 900) loadWix();
        if (phase == Phase.ready && business != null && secondsSince(mailCheckedAt) > 3) loadMailAlert();
    }

    public void loadMailAlert()
    {
        // Without permission the mailbox entry is cleared and the badge recounted right away.
        if (!can("expenses.edit")) { mailAlert = null; recountAlerts(); return; }
        // The time is taken before the request, so a slow or failing request still holds off the
        // next try for the full interval.
        mailCheckedAt = DateTimeOffset.UtcNow;
        var biz = business?.id;
        mailTask?.cancel();
        mailTask = Job.start(async () =>
        {
            Mailbox m;
            try { m = await api.mailbox(false); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            // An empty mailbox is stored as null so it adds nothing to the badge.
            mailAlert = m.waiting > 0 ? m : null;
            recountAlerts();
        });
    }
    private Job mailTask;

    public void loadWix()
    {
        // Losing permission clears both the state and the unseen ids, so the badge drops their
        // count.
        if (!can("settings.business")) { wix = null; wixUnseen = new List<string>(); recountAlerts(); return; }
        wixCheckedAt = DateTimeOffset.UtcNow;
        var biz = business?.id;
        wixTask?.cancel();
        wixTask = Job.start(async () =>
        {
            WixState result;
            try { result = await api.wix(); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            wix = result;
            // Seen ids are kept per business on this device; without a business nothing counts as
            // seen.
            var seen = biz != null ? store.wixSeen(biz) : new HashSet<string>();
            // A store that is switched off contributes no unseen failures, whatever its failed
            // list holds.
            wixUnseen = result.on ? result.failed.Select(o => o.id).Where(id => !seen.Contains(id)).ToList()
                                  : new List<string>();
            recountAlerts();
        });
    }

    public void loadWoo()
    {
        if (!can("settings.business")) { woo = null; wooUnseen = new List<string>(); recountAlerts(); return; }
        wooCheckedAt = DateTimeOffset.UtcNow;
        var biz = business?.id;
        wooTask?.cancel();
        wooTask = Job.start(async () =>
        {
            WooState result;
            try { result = await api.woo(); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            woo = result;
            var seen = biz != null ? store.wooSeen(biz) : new HashSet<string>();
            wooUnseen = result.on ? result.failed.Select(o => o.id).Where(id => !seen.Contains(id)).ToList()
                                  : new List<string>();
            recountAlerts();
        });
    }

    public void loadShopify()
    {
        if (!can("settings.business")) { shopify = null; shopifyUnseen = new List<string>(); recountAlerts(); return; }
        shopifyCheckedAt = DateTimeOffset.UtcNow;
        var biz = business?.id;
        shopifyTask?.cancel();
        shopifyTask = Job.start(async () =>
        {
            ShopifyState result;
            try { result = await api.shopify(); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            shopify = result;
            var seen = biz != null ? store.shopifySeen(biz) : new HashSet<string>();
            shopifyUnseen = result.on
                ? result.failed.Select(o => o.id).Where(id => !seen.Contains(id)).ToList()
                : new List<string>();
            recountAlerts();
        });
    }

    // ---- alert opening marks ---------------------------------------------------

    private AlertsOpened _alertsOpened;
    public AlertsOpened alertsOpened { get => _alertsOpened; private set => set(ref _alertsOpened, value); }
    private DateTimeOffset alertsOpenedAt = DateTimeOffset.MinValue;
    private Job alertsOpenedTask;
    private readonly Dictionary<string, long> openedHere = new();

    public void loadAlertsOpened(bool force = false)
    {
        // A cached answer younger than 15 seconds is reused unless force is set.
        if (!force && alertsOpened != null && secondsSince(alertsOpenedAt) < 15) return;
        var biz = business?.id;
        if (biz == null) return;
        alertsOpenedTask?.cancel();
        alertsOpenedTask = Job.start(async () =>
        {
            AlertsOpened result;
            try { result = await api.alertsOpened(); } catch { return; }
            // Reached only by the newest request for the business still open.
            if (Cancel.isCancelled || business?.id != biz) return;
            // A tap made just now outranks a slower answer: the marks only move forward.
            var marks = result.marks;
            foreach (var (k, v) in openedHere)
                if (marks.get(k) < v) marks = marks.Set(k, v);
            alertsOpened = new AlertsOpened { all = result.all, marks = marks };
            alertsOpenedAt = DateTimeOffset.UtcNow;
        });
    }

    /// Whether this alert still waits for the person to come and see it. `at` is the alert's
    /// own timestamp from the server; the cached answer arrives after data already on screen,
    /// so anything since opened has to be drawn as opened until the next server check.
    public bool alertUnopened(string key, string at)
    {
        if (alertsOpened is not { } o || o.all is not { } all) return false;
        // A blank or unparsable timestamp becomes 0, meaning the time the alert was caused is
        // unknown.
        var caused = string.IsNullOrEmpty(at?.Trim()) ? 0L : (G.epochMillis(at) ?? 0);
        // Anything caused at or before the open-all mark counts as opened.
        if (caused > 0 && caused <= all) return false;
        // An alert with no mark of its own has never been opened.
        if (!o.marks.TryGetValue(key, out var opened)) return true;
        // With a mark, only a known time later than the mark reopens it; an unknown time stays
        // opened.
        return caused > 0 && caused > opened;
    }

    /// Opening an alert tells the server it has been seen, and the change is at once.
    public void openAlerts(IReadOnlyList<(string, string)> items, bool all = false)
    {
        var now = Clock.nowMillis();
        var before = alertsOpened ?? new AlertsOpened();
        var marks = before.marks;
        var send = new List<(string, string)>();
        foreach (var (k, at) in items)
        {
            // A missing or blank time, or one that does not parse, is recorded as now.
            var caused = at is { } s && !string.IsNullOrEmpty(s.Trim()) ? G.epochMillis(s) ?? now : now;
            // Marks never move backwards; an item already marked at or after this time is left out
            // of the request.
            if (marks.get(k) >= caused) continue;
            marks = marks.Set(k, caused);
            // Kept in openedHere until the server confirms it, so a cached answer in between
            // cannot undo it.
            openedHere[k] = caused;
            send.Add((k, at));
        }
        // Open-all moves the all mark to now but never lowers it.
        alertsOpened = before with { all = all ? Math.Max(before.all ?? 0, now) : before.all, marks = marks };
        // Nothing new and no open-all: no request.
        if (send.Count == 0 && !all) return;
        Job.launch(async () =>
        {
            // On failure the local entries stay and keep outranking later server answers.
            try { await api.openAlerts(send, all); } catch { return; }
            // Only what the server recorded stops outranking the cached answer.
            foreach (var (k, _) in send) openedHere.Remove(k);
        });
    }

    /// <summary>
    /// Registered as the api's forget hook: drops every per-business alert and page, cancels their
    /// requests and resets the check times so the next business starts fresh.
    /// </summary>
    private void forgetIta()
    {
        alertsOpenedTask?.cancel();
        alertsOpened = null;
        // MinValue makes the next check due at once.
        alertsOpenedAt = DateTimeOffset.MinValue;
        openedHere.Clear();

        itaTask?.cancel();
        itaAlert = null;
        itaCheckedAt = DateTimeOffset.MinValue;
        shopifyTask?.cancel();
        shopify = null;
        shopifyUnseen = new List<string>();
        shopifyCheckedAt = DateTimeOffset.MinValue;
        wooTask?.cancel();
        woo = null;
        wooUnseen = new List<string>();
        wooCheckedAt = DateTimeOffset.MinValue;
        wixTask?.cancel();
        wix = null;
        wixUnseen = new List<string>();
        wixCheckedAt = DateTimeOffset.MinValue;
        mailTask?.cancel();
        mailAlert = null;
        mailCheckedAt = DateTimeOffset.MinValue;
        rentalsTask?.cancel();
        rentals = null;
        rentalOfferTask?.cancel();
        rentalOffer = null;
        rentalOfferBiz = null;
        casesTask?.cancel();
        cases = null;
        recountAlerts();
    }

    /// <summary>
    /// Compared by calendar date, so a renewal date that moves within the same day stays seen.
    /// </summary>
    private string itaSeenDate => itaAlert == null ? null : G.heDateOf(itaAlert.expiresAt);
    private bool itaUnseen
    {
        // Unseen only when there is an alert, a business, and its date differs from the one stored
        // as seen for that business.
        get { var d = itaSeenDate; var biz = business?.id; return d != null && biz != null && d != store.itaAlertSeen(biz); }
    }

    /// <summary>
    /// The badge is the sum of every source; each source must call this after it changes.
    /// </summary>
    private void recountAlerts()
    {
        // Adding to the badge for a message that is already on screen would only mean taking the
        // badge away again: another screen's list carries that same count.
        if (alertsNavNow != null) { markAlertsSeen(); return; }
        // Example: 2 unseen drafts, 1 shipping alert, the tax alert and 3 store failures give a
        // badge of 7.
        alerts = alertIds.Count(id => !alertsSeenHere.Contains(id))
            + shipUnseen.Count(s => !alertsSeenHere.Contains(s.key))
            + (itaUnseen ? 1 : 0)
            + (mailAlert?.waitingUnseen == true ? 1 : 0)
            + shopifyUnseen.Count + wooUnseen.Count + wixUnseen.Count
            + norvirexNotices.Count(n => alertUnopened("sn:" + n.id, string.IsNullOrWhiteSpace(n.at) ? null : n.at));
    }

    /// Asks the server again only when this business's import has not been checked for a while.
    public void loadItaAlert()
    {
        // Without the tax-connection permission the alert is cleared and the badge recounted.
        if (!can("ita.connect"))
        {
            itaAlert = null;
            recountAlerts();
            return;
        }
        itaCheckedAt = DateTimeOffset.UtcNow;
        var biz = business?.id;
        itaTask?.cancel();
        itaTask = Job.start(async () =>
        {
            Consent state;
            try { state = await api.consent(); } catch { return; }
            if (Cancel.isCancelled || business?.id != biz) return;
            // Only a configured, connected consent that warns and has a renewal date counts as an
            // alert; any other answer clears it.
            itaAlert = state.configured && state.connected && state.warn && state.expiresAt != null
                ? state : null;
            recountAlerts();
        });
    }

    /// An open alerts screen announces itself and withdraws the same way: it owns the whole
    /// stack, so the last one closed leaves it, and a replaced list no longer owns it.
    public void alertsTab(bool on, Nav nav)
    {
        if (on)
        {
            alertsNav = new WeakReference<Nav>(nav);
            markAlertsSeen();
        }
        else if (alertsNavNow == nav)
        {
            alertsNav = null;
        }
    }

    /// Opening the alerts screen shows everything, so the red circle goes. What a message
    /// caused is not deleted, and the next change brings back what is new.
    private void markAlertsSeen()
    {
        // Stores the renewal date as seen for this business, so itaUnseen reads false until the
        // date changes.
        if (itaSeenDate is { } d && business?.id is { } biz && d != store.itaAlertSeen(biz))
            store.setItaAlertSeen(biz, d);
        if (shopifyUnseen.Count > 0 && business is { } b)
            store.setShopifySeen(b.id, store.shopifySeen(b.id).Union(shopifyUnseen));
        shopifyUnseen = new List<string>();
        if (wooUnseen.Count > 0 && business is { } b2) store.setWooSeen(b2.id, store.wooSeen(b2.id).Union(wooUnseen));
        wooUnseen = new List<string>();
        if (wixUnseen.Count > 0 && business is { } b3) store.setWixSeen(b3.id, store.wixSeen(b3.id).Union(wixUnseen));
        wixUnseen = new List<string>();
        // The mailbox counts as seen up to its current waiting time; a later arrival makes it
        // unseen again.
        if (mailAlert is { waitingUnseen: true } m)
        {
            mailAlert = m with { waitingSeen = m.waitingAt };
            var at = m.waitingAt;
            detached(() => api.mailAlertSeen(at));
        }

        var unseenIds = alertIds.Where(id => !alertsSeenHere.Contains(id)).ToList();
        var ships = shipUnseen.Where(s => !alertsSeenHere.Contains(s.key)).ToList();
        // The badge goes to 0 even when the lists below are empty.
        alerts = 0;
        if (unseenIds.Count == 0 && ships.Count == 0) return;
        // Marked on this device before the requests go out, so a failed request still leaves them
        // seen here.
        alertsSeenHere.UnionWith(unseenIds);
        alertsSeenHere.UnionWith(ships.Select(s => s.key));
        // Sent in batches of 1000 ids, each request fire-and-forget.
        foreach (var part in unseenIds.chunked(1000))
            detached(() => api.alertsSeen(part, null));
        if (ships.Count > 0)
            detached(() => api.alertsSeen(Array.Empty<string>(), ships.Select(s => s.mark).ToList()));
    }

    /// A share finished: remember it, and say so quietly. The toast is optional, because handing
    /// the text to the system sheet carries no proof that it was sent.
    public void shared(string docId, string how, string url, Action done = null)
    {
        Job.launch(async () =>
        {
            // A failed record shows nothing and skips the refresh and the callback.
            try { await api.shared(docId, how, url); } catch { return; }
            bump();
            done?.Invoke();
        });
    }

    private void unauthenticated()
    {
        // Only a session that had reached past sign-in is ended and told; during startup or while
        // already signed out a 401 is ignored.
        if (phase != Phase.signedOut && phase != Phase.starting)
        {
            Job.launch(() =>
            {
                clearSession();
                signInNote = "תוקף הכניסה פג. יש להיכנס מחדש.";
                phase = Phase.signedOut;
            });
        }
    }

    /// Only one sweep runs: over the old history most of failed could produce a hundred losses.
    private bool losingBusiness;
    private void noBusiness()
    {
        // Only while a business is on screen, and only one sweep at a time.
        if (phase != Phase.ready || losingBusiness) return;
        losingBusiness = true;
        Job.launch(async () =>
        {
            // The flag is always released, even if the sweep throws.
            try { await lostBusiness(); } finally { losingBusiness = false; }
        });
    }

    private async Task lostBusiness()
    {
        var refs = await orNull(() => api.businesses());
        businesses = refs ?? VList<BusinessRef>.Empty;
        var invites = await orNull(() => api.myInvitations());
        invitations = invites ?? VList<MyInvitation>.Empty;
        // The lists are refreshed first; if the phase changed meanwhile, the screen is left alone.
        if (phase != Phase.ready) return;
        business = null;
        catalog = null;
        forgetSuggestions();
        design = new Design();
        logo = null;
        signature = null;
        closeBusinessSheets();
        pickNote = "הגישה לעסק הוסרה";
        phase = Phase.pickBusiness;
    }

    // ---- reconnection ----------------------------------------------------------

    public void retry()
    {
        // Going back to starting first shows the waiting screen while resolve reruns from scratch.
        phase = Phase.starting;
        Job.launch(resolve);
    }

    public void refreshInactive()
    {
        Job.launch(async () =>
        {
            var list = await orNull(() => api.inactiveBusinesses());
            if (list != null) inactiveBusinesses = list;
        });
    }

    public void deactivateBusiness()
    {
        Job.launch(async () =>
        {
            var name = business?.name ?? "";
            // A refused request shows the server's message and changes nothing; any other failure
            // changes nothing silently.
            try { await api.deactivateBusiness(); }
            catch (ApiException e) { toast(e.message); return; }
            catch { return; }
            business = null;
            catalog = null;
            forgetSuggestions();
            design = new Design();
            logo = null;
            signature = null;
            closeBusinessSheets();
            pickNote = "״" + name + "״ אינו פעיל עכשיו";
            // The note shows on the next ready screen or on the business picker, whichever resolve
            // reaches.
            phase = Phase.starting;
            await resolve();
        });
    }

    public void leaveBusiness()
    {
        Job.launch(async () =>
        {
            var name = business?.name ?? "";
            try { await api.leaveBusiness(); }
            catch (ApiException e) { toast(e.message); return; }
            catch { return; }
            business = null;
            catalog = null;
            forgetSuggestions();
            design = new Design();
            logo = null;
            signature = null;
            closeBusinessSheets();
            pickNote = I18n.t("יצאת מ{0}").Replace("{0}", name);
            phase = Phase.starting;
            await resolve();
        });
    }

    /// Returns the refusal text, or null once the business is back in the list; the dates are the
    /// server's own wording and always read right to left.
    public async Task<string> activateBusiness(string id)
    {
        // A non-server failure returns null too, the same as success, but leaves the lists as they
        // were.
        try { await api.activateBusiness(id); }
        catch (ApiException e) { return e.message; }
        catch { return null; }
        // Removed locally at once; the active list is then refetched from the server.
        inactiveBusinesses = inactiveBusinesses.Where2(b => b.id != id);
        var refs = await orNull(() => api.businesses());
        if (refs != null) businesses = refs;
        toast("העסק פעיל שוב ומופיע ברשימת העסקים");
        return null;
    }

    /// Which screen comes after the session is known. Every /me request retries its connection
    /// failures; a server's answer is never retried.
    public async Task resolve()
    {
        // Without a stored cookie there is no session to ask about.
        if (store.cookie == null) { phase = Phase.signedOut; return; }
        try
        {
            // Each retry waits OPEN_WAIT_MS shifted left by the attempt number: 1500, 3000, 6000
            // ms and so on.
            var me = await G.startupWithRetry(() => api.me(), attempt => Coroutines.delay(OPEN_WAIT_MS << attempt));
            this.me = me;
            mfaMethods = me.mfaMethods;
            // A weak password stops here, before theme, language or business are loaded.
            if (me.passwordWeak) { phase = Phase.weakPassword; return; }
            // The account's theme wins over the device's when both are set.
            if (me.theme is { } theme && theme != this.theme) { store.theme = theme; this.theme = theme; }
            syncLang(me);
            // An accepted invitation changes the account's businesses, so the whole resolve starts
            // over.
            if (inviteToken != null && await acceptInvite()) { await resolve(); return; }
            // An empty businessId means no business is selected yet.
            if (me.businessId.Length == 0)
            {
                businesses = await api.businesses();
                var inactive = await orNull(() => api.inactiveBusinesses());
                inactiveBusinesses = inactive ?? VList<InactiveBusiness>.Empty;
                var invites = await orNull(() => api.myInvitations());
                invitations = invites ?? VList<MyInvitation>.Empty;
                // Exactly one business and no invitations selects it without asking.
                if (businesses.Count == 1 && invitations.Count == 0)
                {
                    await api.selectBusiness(businesses[0].id);
                    await resolve();
                    return;
                }
                // A first-run account with nothing at all gets a starter business; invites being
                // non-null means the invitation request really answered empty.
                if (businesses.Count == 0 && invitations.Count == 0 && inactiveBusinesses.Count == 0 && invites != null
                    && await openStarter()) { await resolve(); return; }
                phase = Phase.pickBusiness;
                return;
            }
            await loadBusiness(me);
            // Worked out before the flags below are cleared, since it reads them.
            passkeyOffer = G.shouldOfferPasskey(me, signedOutSeen, newAccount, store.guideCarry != null);
            signedOutSeen = false;
            newAccount = false;
            phase = Phase.ready;
            // Cleared whether or not the guide used it.
            if (store.guideCarry != null) store.guideCarry = null; // used or dead: either way not a leftover
            if (pickNote is { } arrived) { toast(arrived, @long: true); pickNote = null; }
            // Anything the local stores remember but the server does not yet is sent up now.
            Job.launch(syncDeviceState);
        }
        catch (ApiException e)
        {
            switch (e.code)
            {
                // Server refusals map onto screens; any unrecognised code shows the offline screen
                // with the server's message.
                case "mfa_required": phase = Phase.mfa; break;
                case "password_change_required": phase = Phase.weakPassword; break;
                case "unauthenticated": phase = Phase.signedOut; break;
                case "no_business":
                    var refs = await orNull(() => api.businesses());
                    businesses = refs ?? VList<BusinessRef>.Empty;
                    var invites = await orNull(() => api.myInvitations());
                    invitations = invites ?? VList<MyInvitation>.Empty;
                    phase = Phase.pickBusiness;
                    break;
                default: phase = Phase.offline(e.message); break;
            }
        }
        catch (Exception e) { phase = Phase.offline(e.Message); }
    }

    public void inviteLink(string token)
    {
        if (token == null || string.IsNullOrWhiteSpace(token)) return;
        setInvite(token);
        // The token is kept for later; it is only accepted now if the account is past sign-in.
        if (phase != Phase.ready && phase != Phase.pickBusiness) return;
        Job.launch(async () =>
        {
            try
            {
                if (await acceptInvite())
                {
                    // The server now thinks differently about this account.
                    reenter(null);
                    return;
                }
                // A refused invite left its reason in pickNote; on the home screen it is shown as
                // a toast at once.
                if (phase == Phase.ready && pickNote is { } arrived) { toast(arrived, @long: true); pickNote = null; }
            }
            catch (ApiException e) { toast(e.message); }
            catch { }
        });
    }

    public async Task peekInvite()
    {
        if (inviteToken is not { } token) return;
        // Peeked at most once per token; setInvite clears the peek when the token changes.
        if (invitePeek != null) return;
        try { invitePeek = await api.peekInvitation(token); }
        catch (ApiException e) { if (e.code == "invite_invalid") { setInvite(null); signInNote = INVITE_INVALID; } }
        catch { }
    }
    const string INVITE_INVALID = "ההזמנה אינה בתוקף. ייתכן שבוטלה, שכבר התקבלה או שפג תוקפה. אפשר לבקש הזמנה חדשה.";

    /// A refused code is never kept; a dropped connection keeps it for the next try.
    private async Task<bool> acceptInvite()
    {
        if (inviteToken is not { } token) return false;
        try
        {
            await api.acceptInvitation(token);
            setInvite(null);
            return true;
        }
        catch (ApiException e) when (!e.isNetwork)
        {
            setInvite(null);
            pickNote = e.code == "invite_invalid" ? INVITE_INVALID : e.message;
            return false;
        }
    }

    /// Forgetting the old invitation is its own write: it is a no-op in memory when only the
    /// store changes, so acceptInvite's comparison could not tell it from one never held.
    private void setInvite(string token)
    {
        // Store and memory are written together, so a relaunch reads the same token.
        if (token != inviteToken) invitePeek = null;
        store.inviteToken = token;
        inviteToken = token;
    }

    private async Task<bool> openStarter()
    {
        // Network failures reach the caller; a server refusal leaves its message for the picker.
        try { await api.starterBusiness(); return true; }
        catch (ApiException e) when (!e.isNetwork) { pickNote = e.message; return false; }
    }

    public async Task acceptInvitation(string id)
    {
        var biz = await api.acceptMyInvitation(id);
        await selectBusiness(biz);
    }

    public async Task declineInvitation(string id)
    {
        var name = invitations.FirstOrDefault(i => i.id == id)?.businessName ?? "";
        await api.declineInvitation(id);
        invitations = invitations.Where2(i => i.id != id);
        toast(I18n.t("ההזמנה ל{0} נדחתה").Replace("{0}", G.heGlue(name)));
        // With nothing left to choose from, resolve decides again, possibly offering a starter
        // business.
        if (businesses.Count == 0 && invitations.Count == 0) { phase = Phase.starting; await resolve(); }
    }

    private async Task loadBusiness(Me m)
    {
        me = m;
        var trust = trustDevice(m);
        // Documents and clients are warmed in the background; their failures do not affect this
        // load.
        Job.launch(async () => { try { await api.documents(null); } catch { } });
        Job.launch(async () => { try { await api.clients(); } catch { } });
        // All four requests are started before any await so they run side by side.
        var business = api.business();
        var catalog   = api.catalog();
        var refs      = orNull(() => api.businesses());
        var design    = loadDesignQuietly();
        try
        {
            // Every await is still awaited exactly once. A failure handler waiting for
            // another await would add a second await on the default path.
            this.business = await business;
            // A business already saved to the server starts the home guide at the right step.
            if (this.business is { } b && !string.IsNullOrWhiteSpace(b.activity)) loadSuggestions();
            this.catalog  = await catalog;
            // A failed list request keeps the previous list.
            if (await refs is { } list) businesses = list;
            await design;
            await trust;
        }
        catch
        {
            // No task may stay unobserved; the original error above decides the screen.
            foreach (Task task in new[] { catalog, refs, design, trust })
                _ = task.ContinueWith(t => t.Exception, TaskScheduler.Default);
            // The first failure decides what resolve shows.
            throw;
        }
    }

    /// One notice must not erase what this device remembers or open a trust request.
    /// Signing out is left to the 401 from an earlier request or to the original failure.
    private async Task trustDevice(Me m)
    {
        // Only when the device chose to be remembered and the server says it can be trusted.
        if (!store.rememberDevice || !m.device.trustable) return;
        // Reloads me after trusting so the device state on screen matches the server.
        try { await api.trust(); me = await api.me(); } catch { }
    }

    private async Task loadDesignQuietly()
    {
        try { await loadDesign(); } catch { }
    }

    private async Task<byte[] > designImageOrNil(string slot)
    {
        try { return await api.designImage(slot); } catch { return null; }
    }

    public async Task loadDesign()
    {
        // The images are requested alongside the design, but only used when the design says the
        // slot is set.
        var designTask = api.design();
        var logoTask = designImageOrNil("logo");
        var signatureTask = designImageOrNil("signature");

        var got = await designTask;
        design = got;
        // A failed image download keeps the previous image; a design without one clears it.
        if (got.hasLogo) { if (await logoTask is { } bytes) logo = DesignImage.of(bytes); }
        else logo = null;
        if (got.hasSignature) { if (await signatureTask is { } bytes) signature = DesignImage.of(bytes); }
        else signature = null;
    }

    /// Runs again every time a design screen opens, so a change already saved to the server is
    /// what the next document is signed with. Ignores a failure, and is a beat if loadBusiness
    /// has not finished: that load comes after and applies the same server values anyway.
    public void refreshDesign()
    {
        // Does nothing before home or without a business.
        if (phase != Phase.ready || this.business == null) return;
        Job.launch(loadDesignQuietly);
    }

    /// Visible while the next step is being recalculated: the person presses at once, and
    /// a faster press must not run on the screen before this one.
    private void enter()
    {
        // Shows the entering screen at once so a second press finds nothing to act on.
        phase = Phase.entering;
        Job.launch(resolve);
    }

    public void setDesignState(Design d) => design = d;

    public async Task refreshCatalog()
    {
        var fresh = await orNull(() => api.catalog());
        if (fresh != null) catalog = fresh;
    }

    public async Task reloadBusiness()
    {
        // Each part is refreshed independently; a failed part keeps its previous value.
        var freshMe = await orNull(() => api.me());
        if (freshMe != null) this.me = freshMe;
        var freshBusiness = await orNull(() => api.business());
        if (freshBusiness != null) this.business = freshBusiness;
        await refreshCatalog();
        try { await loadDesign(); } catch { }
        bump();
    }

    public async Task setOwnerCopy(bool on, IReadOnlyList<string> types)
    {
        // Throws to the caller on failure; me changes only with the server's answer.
        var (copy, set) = await api.setOwnerCopy(on, types);
        if (me is { } m) me = m with { ownerCopy = copy, ownerCopyTypes = set };
    }

    /// A toast asks again, so a failed request must not wait for the next full screen check.
    public async Task refreshMe()
    {
        var fresh = await orNull(() => api.me());
        if (fresh != null) me = fresh;
    }

    // ---- sign-in ---------------------------------------------------------------

    public async Task login(string email, string password, bool afterSignUp = false)
    {
        // The email is trimmed for the request and for the remembered address.
        var result = await api.login(email.Trim(), password);
        if (afterSignUp) measure.@event("sign_up", "email"); else measure.@event("login", "password");
        if (afterSignUp) newAccount = true;
        store.lastEmail = email.Trim();
        signInNote = null;
        mfaMethods = result.mfaMethods;
        // Two-factor stops here with the session half open; verifyMfa continues it.
        if (result.mfaRequired) { phase = Phase.mfa; return; }
        enter();
    }

    private bool _demoAvailable;
    public bool demoAvailable { get => _demoAvailable; set => set(ref _demoAvailable, value); }
    public async Task checkDemo() => demoAvailable = await api.demoAvailable();
    public async Task demoLogin(string kind = null)
    {
        var result = await api.demoLogin(kind);
        measure.@event("login", "demo");
        signInNote = null;
        mfaMethods = result.mfaMethods;
        if (result.mfaRequired) { phase = Phase.mfa; return; }
        enter();
    }

    public async Task codeVerify(string email, string code, string carry = null)
    {
        var (result, created) = await api.codeVerify(email, code);
        if (created) measure.@event("sign_up", "email"); else measure.@event("login", "code");
        if (created) newAccount = true;
        // Code sign-in stores the address lowercased, unlike the password paths.
        store.lastEmail = email.Trim().ToLowerInvariant();
        signInNote = null;
        mfaMethods = result.mfaMethods;
        // The anonymous guide progress is moved to the carry and its own copy cleared.
        if (carry != null) { store.guideCarry = carry; store.setGuide("anon", null); }
        if (result.mfaRequired) { phase = Phase.mfa; return; }
        enter();
    }

    public async Task registerConfirm(string email, string code)
    {
        var result = await api.registerConfirm(email.Trim(), code);
        measure.@event("sign_up", "email");
        newAccount = true;
        store.lastEmail = email.Trim();
        signInNote = null;
        mfaMethods = result.mfaMethods;
        if (result.mfaRequired) { phase = Phase.mfa; return; }
        enter();
    }

    public async Task forgotReset(string email, string code, string password)
    {
        var result = await api.forgotReset(email.Trim(), code, password);
        measure.@event("login", "password_reset");
        store.lastEmail = email.Trim();
        signInNote = null;
        mfaMethods = result.mfaMethods;
        toast("הסיסמה נקבעה, והמכשירים האחרים נותקו מהחשבון");
        if (result.mfaRequired) { phase = Phase.mfa; return; }
        enter();
    }

    public async Task verifyMfa(string code, bool recovery, string method = "totp")
    {
        // A recovery code replaces the normal check; either way success reruns resolve.
        if (recovery) { await api.recoverMfa(code); enter(); return; }
        await api.verifyMfa(code, method);
        enter();
    }

    /// Google's page opens the system browser, which is where Google's own sign-in is allowed to
    /// run; a small embedded browser window is the one place it is not.
    public void googleStart()
    {
        var url = googleBrowserURL("app");
        if (url == null) { toast("אין דפדפן במכשיר"); return; }
        Job.launch(async () =>
        {
            // Only a return to the app's own scheme and auth host is taken as an answer.
            var back = await platform.webAuth(url, "ixtelor");
            if (back != null && back.Scheme == "ixtelor" && back.Host == "auth")
                googleReturn(queryValue(back, "code"), queryValue(back, "error"));
        });
    }

    /// <summary>
    /// Returns null for a name with no equals sign as well as for a missing name.
    /// </summary>
    private static string queryValue(Uri u, string name)
    {
        foreach (var pair in u.Query.TrimStart('?').Split('&'))
        {
            if (pair.Length == 0) continue;
            var eq = pair.IndexOf('=');
            if (Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]) == name)
                return eq < 0 ? null : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }

    /// Everything in the address is a fixed word except where the server began.
    private Uri googleBrowserURL(string kind)
    {
        // S256 over a high-entropy verifier; the server never sees the verifier, so a
        // return code stolen in transit cannot be exchanged on another machine.
        var verifier = Sha256.base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // Kept in the store so the answer can be exchanged after the browser returns.
        store.googleVerifier = verifier;
        var challenge = Sha256.base64Url(Sha256.digest(System.Text.Encoding.UTF8.GetBytes(verifier)));
        // Null when the server address does not form an absolute URI.
        return Uri.TryCreate(store.serverUrl.TrimEnd('/') + "/api/auth/google?platform=" + kind + "&challenge=" + challenge,
                             UriKind.Absolute, out var u) ? u : null;
    }

    /// Connects Google to the account already signed in. `null` is done; any string is what the
    /// server would not accept, and all three are real stops before the page ever opened.
    public async Task<string> googleLink()
    {
        var url = googleBrowserURL("link");
        if (url == null) return "אין דפדפן במכשיר";
        var back = await platform.webAuth(url, "ixtelor");
        // Closing the browser or any other return is treated as cancelled, not as an error.
        if (back == null || back.Scheme != "ixtelor" || back.Host != "auth") return null;
        if (queryValue(back, "link") is { } code && !string.IsNullOrWhiteSpace(code)
            && store.googleVerifier is { } verifier)
        {
            try
            {
                // Wrapped in grave, so the server may ask for a password, code or business
                // confirmation before linking.
                await grave(() => api.googleLinkExchange(code, verifier));
                // The verifier is used once and forgotten after a successful exchange.
                store.googleVerifier = null;
                await refreshMe();
                toast("חשבון ה-Google חובר. מעכשיו נכנסים איתו.");
                return null;
            }
            catch (ApiException e) { return e.code == "cancelled" ? null : e.message.Length > 0 ? e.message : "החיבור ל-Google לא הושלם"; }
            catch { return "החיבור ל-Google לא הושלם"; }
        }
        return null;
    }

    /// "Not now, ask me next time": the article otherwise stays on the screen. The server
    /// has nothing to record for this one.
    public void passkeyOfferLater()
    {
        passkeyOffer = false;
    }

    /// "Never", taken from the screen that offered it. The sign-in screen has the same
    /// question behind the eye, so telling its draft that days ago is not what the person
    /// just said here; only the refusal itself is written through.
    public void passkeyOfferNever()
    {
        passkeyOffer = false;
        // Set locally at once so the offer is not shown again before the server answers.
        if (me is { } m) me = m with { passkeyOfferOff = true };
        Job.launch(async () => { try { await api.setPasskeyOffer(true); } catch { } });
    }

    public void emailLink(string token)
    {
        if (token == null || string.IsNullOrWhiteSpace(token)) return;
        Job.launch(async () =>
        {
            try
            {
                await api.mfaLink(token);
                // A pending two-factor question is answered yes instead of rerunning resolve.
                if (mfaAsk != null) { answerMfa(true); return; }
                await resolve();
            }
            catch (ApiException e) { toast(e.message); }
            catch { }
        });
    }

    public void googleReturn(string code, string error)
    {
        var verifier = store.googleVerifier;
        // Without a code or a stored verifier nothing can be exchanged; only an explicit error is
        // reported.
        if (code == null || string.IsNullOrWhiteSpace(code) || verifier == null)
        {
            // The back:/back arguments look like an answer but carry no code; keep the
            // screen as it was instead of trying a request it can never complete.
            if (error != null) toast("הכניסה עם Google בוטלה");
            return;
        }
        // Kept so a failed exchange can return to the same screen.
        var before = phase;
        phase = Phase.entering;
        // Do not adopt a token that was never opened on this device.
        Job.launch(async () =>
        {
            try
            {
                var result = await api.googleExchange(code, verifier);
                measure.@event("login", "google");
                if (result.created) newAccount = true;
                // Cleared only after a successful exchange, so a failure can be retried with the
                // same verifier.
                store.googleVerifier = null;
                signInNote = null;
                mfaMethods = result.mfaMethods;
                if (result.mfaRequired) { phase = Phase.mfa; return; }
                await resolve();
            }
            catch (ApiException e) { phase = before; toast(e.message.Length > 0 ? e.message : "הכניסה עם Google לא הושלמה"); }
            catch { phase = before; toast("הכניסה עם Google לא הושלמה"); }
        });
    }

    // ---- businesses ------------------------------------------------------------

    public async Task selectBusiness(string id)
    {
        await api.selectBusiness(id);
        reenter();
    }

    /// <summary>
    /// Drops everything tied to the previous business before resolving again, so no screen shows
    /// its data under the new one.
    /// </summary>
    private void reenter(string arrived = null)
    {
        // Clears the api's cached answers before the next business is loaded.
        api.forget();
        pickNote = null;
        business = null;
        catalog = null;
        forgetSuggestions();
        design = new Design();
        logo = null;
        signature = null;
        closeBusinessSheets();
        phase = Phase.entering;
        Job.launch(async () =>
        {
            await resolve();
            bump();
            // The note is only shown if the reload actually reached home.
            if (arrived != null && phase == Phase.ready) toast(arrived);
        });
    }

    public void createBusiness(string legal, string trade, string taxId, string entity)
    {
        // Only one switch or creation at a time.
        if (switchingBusiness) return;
        switchingBusiness = true;
        newBusinessError = null;
        Job.launch(async () =>
        {
            try
            {
                // Open drafts are saved first, waiting at most SAVE_BEFORE_SWITCH_MS.
                await saveUnsaved();
                await api.createBusiness(legal, trade, taxId, entity);
            reenter("העסק נפתח");
            }
            catch (ApiException e)
            {
                if (e.code == "taxid_taken")
                {
                    // An empty id means another account holds the tax id; otherwise it is one of
                    // the person's own businesses and is offered by name.
                    if (e.dataBusinessId.Length == 0) taxIdTaken = true;
                    else taxIdYours = (e.dataBusinessId, e.dataBusinessName);
                }
                else if (G.unsure(e) && await movedAnyway(null, "העסק נפתח"))
                {
                }
                else newBusinessError = e.message;
            }
            catch { }
            finally { switchingBusiness = false; }
        });
    }

    public void switchBusiness(string id)
    {
        businessMenuOpen = false;
        // Closing the menu comes first, so a tap on the current business still closes it.
        if (switchingBusiness || id == business?.id) return;
        var name = businesses.FirstOrDefault(b => b.id == id)?.name ?? "";
        switchingBusiness = true;
        Job.launch(async () =>
        {
            try
            {
                await saveUnsaved();
                await api.selectBusiness(id);
                reenter("עברת ל-" + name);
            }
            catch (ApiException e)
            {
                // A comating device may already have switched; anything else is reported.
                if (G.unsure(e) && await movedAnyway(id, "עברת ל-" + name))
                {
                }
                else
                {
                    // A failed switch also drops the pending members screen, so it is not opened
                    // on the old business.
                    membersAfterSwitch = null;
                    toast(e.message);
                    Job.launch(() => refreshBusinesses()); // the list on screen may be stale
                }
            }
            catch { }
            finally { switchingBusiness = false; }
        });
    }

    /// A transport miss on a request that changed the selection must not turn into the wrong
    /// business's screen; any answer is trusted.
    private async Task<bool> movedAnyway(string target, string arrived)
    {
        api.forget();
        string current;
        // If even me cannot be read, everything is reloaded rather than risk showing the old
        // business.
        try { current = (await api.me()).businessId; } catch { reenter(); return true; }
        // Still on the same business: the caller reports the original error.
        if (current == (business?.id ?? "")) return false;
        // The arrival note is shown only if the server landed on the requested business.
        reenter(target == null || current == target ? arrived : null);
        return true;
    }

    public void askPassword()
    {
        if (phase == Phase.ready && me?.passwordUnset == true)
            phase = Phase.setPassword;
    }

    /// This screen is a zero-depth overlay; once switched to signedOut, AppShell is in
    /// control.
    public void backFromPassword()
    {
        // Only leaves the password screen; any other phase is not touched.
        if (phase == Phase.setPassword) phase = Phase.ready;
    }

    /// A seen document says what the person asked for, so the same request on another device
    /// does not open the one they just have.
    public string takeAfterSignIn()
    {
        var pending = store.afterSignIn;
        // An empty string means nothing is pending; the value is taken once and cleared.
        if (pending.Length == 0) return null;
        store.afterSignIn = "";
        return pending;
    }

    /// Never fails into the UI: a request that did not reach the server keeps what was shown.
    public async Task<bool> refreshBusinesses()
    {
        VList<BusinessRef> list;
        try { list = await api.businesses(); } catch { return false; }
        businesses = list;
        return true;
    }

    /// Asks the server where this business belongs before choosing between the list and the
    /// form: the list showing the current business is the previous answer, and it goes stale.
    public void openBusinesses()
    {
        if (openingBusinesses || switchingBusiness) return;
        // When the menu would show a list, it opens at once without asking the server.
        if (!G.businessMenu(businesses, business?.id).opensForm) { businessMenuOpen = true; return; }
        openingBusinesses = true;
        Job.launch(async () =>
        {
            var answered = await refreshedWithin(OPEN_WAIT_MS);
            openingBusinesses = false;
            // Gives up quietly if the person left home or opened a sheet while waiting.
            if (phase != Phase.ready || businessMenuOpen || newBusinessOpen) return;
            // The form opens only if the server answered or a list is already known; otherwise the
            // list opens.
            if (G.businessMenu(businesses, business?.id).opensForm && (answered || businesses.Count > 0))
                openNewBusiness();
            else
                businessMenuOpen = true;
        });
    }

    private const int OPEN_WAIT_MS = 1500;

    /// Whichever returns first. The request may finish after the wait is over, without being
    /// cancelled.
    private async Task<bool> refreshedWithin(int ms)
    {
        var done = new Deferred<bool>();
        // Either completer may win; the later complete call must be harmless.
        Job.launch(async () => done.complete(await refreshBusinesses()));
        var timer = Job.start(async () =>
        {
            try { await Coroutines.delay(ms); } catch { return; }
            done.complete(false);
        });
        var answer = await done.get();
        // The timer is cancelled, but the refresh keeps running and may still update the list.
        timer.cancel();
        return answer;
    }

    public void openNewBusiness()
    {
        businessMenuOpen = false;
        newBusinessError = null;
        newBusinessOpen = true;
    }

    public void closeNewBusiness()
    {
        newBusinessOpen = false;
        newBusinessError = null;
    }

    private void closeBusinessSheets()
    {
        businessMenuOpen = false;
        closeNewBusiness();
    }

    // ---- draft saving ----------------------------------------------------------

    public void holdUnsaved(object owner, Func<Task> save) => unsaved[owner] = save;
    public void dropUnsaved(object owner) => unsaved.Remove(owner);

    /// Leaving a screen with an unsaved draft saves it there and then; if waiting takes too
    /// long, the screen closes and the save keeps going in the background.
    private async Task saveUnsaved()
    {
        // A snapshot, so screens registering or dropping during the save do not change this round.
        var saves = unsaved.Values.ToList();
        if (saves.Count == 0) return;
        var done = new Deferred<bool>();
        Job.start(async () =>
        {
            foreach (var save in saves)
                try { await save(); } catch { }
            done.complete(true);
        });
        var timer = Job.start(async () =>
        {
            try { await Coroutines.delay(SAVE_BEFORE_SWITCH_MS); } catch { return; }
            // After 5 seconds the switch continues; the remaining saves go on in the background.
            done.complete(true);
        });
        await done.get();
        timer.cancel();
    }

    /// <summary>
    /// Keyed by object identity, so two screens that compare equal still keep separate saves.
    /// </summary>
    private readonly Dictionary<object, Func<Task>> unsaved = new Dictionary<object, Func<Task>>(ReferenceEqualityComparer.Instance);

    /// A deleted account leaves nothing to sign back into: the person is pushed to sign-in
    /// and told, instead of being stuck with a sign-out button that can no longer work.
    public void accountDeleted()
    {
        clearSession();
        // Also drops the account's remembered local data, which a plain logout keeps.
        store.forgetAccount();
        signInNote = null;
        phase = Phase.signedOut;
        toast("החשבון נמחק");
    }

    /// Switch into the given business and land on its member management. `membersAfterSwitch` is
    /// remembered until home is reached, so a slow switch does not leave the switched business
    /// open.
    public void openMembersOf(string id)
    {
        membersAfterSwitch = id;
        switchBusiness(id);
    }
    public string membersAfterSwitch;

    private const int SAVE_BEFORE_SWITCH_MS = 5000;

    public Func<Task> beforeLogout;

    /// Signing out sends the server a request, and one that does not arrive never gives a back any
    /// way out of the screen. The local session ends along with it; only the server's copy would
    /// be left behind, and that copy has nothing to unlock anyway.
    public void logout()
    {
        // Set before anything else so the passkey-first screen is not offered to the person who
        // just left.
        loggedOutHere = true;
        Job.launch(async () =>
        {
            // The hook runs before the server is told; an exception from it skips the rest of
            // logout.
            if (beforeLogout != null) await beforeLogout();
            // A failed server logout does not keep the local session alive.
            try { await api.logout(); } catch { }
            clearSession();
            phase = Phase.signedOut;
        });
    }

    /// A device-local preference survives: it is per machine, not per account.
    private void clearSession()
    {
        measure.signedOut();
        platform.forgetBankSession();
        // The cookie goes first, so any request after this one has no session.
        store.cookie = null;
        api.forget();
        store.clearNavStates();
        me = null;
        business = null;
        catalog = null;
        forgetSuggestions();
        businesses = VList<BusinessRef>.Empty;
        invitations = VList<MyInvitation>.Empty;
        pickNote = null;
        closeBusinessSheets();
        store.businessSetupDraft = null;
        design = new Design();
        logo = null;
        signature = null;
        ClientLogoCache.forget();
        ChequePictureCache.forget();

    }

    // ---- the interface's preferences -------------------------------------------

    private void syncLang(Me m)
    {
        // A choice made while signed out is sent up once and then wins over the account's
        // language.
        if (store.langPick is { } pick)
        {
            store.langPick = null;
            // "auto" is stored on the server as no language.
            if (m.lang != (pick == "auto" ? null : pick))
                detached(() => api.setLang(pick));
            return;
        }
        // An unknown language from the server counts as no choice.
        string chosen = m.lang is { } s && I18n.LANGS.Contains(s) ? s : null;
        if (chosen == store.lang) return;
        store.lang = chosen;
        langChosen = chosen;
        showLang();
    }

    public void chooseLang(string choice)
    {
        // "auto" and unknown values are stored as null, meaning follow the device.
        store.lang = choice != "auto" && I18n.LANGS.Contains(choice) ? choice : null;
        langChosen = store.lang;
        if (me != null) detached(() => api.setLang(choice));
        else store.langPick = choice;
        showLang();
    }

    private void showLang()
    {
        var language = store.lang ?? I18n.auto;
        // Nothing to reload when the language already shows.
        if (language == I18n.lang) return;
        I18n.use(language, I18n.bundled);
        lang = I18n.lang;
    }

    public void chooseTheme(string mode)
    {
        store.theme = mode;
        theme = mode;
        detached(() => api.setTheme(mode));
    }

    public void rememberClient(string id)
    {
        store.rememberClient(id);
        if (business?.id is { } biz) store.countClient(biz, id);
        detached(() => api.useClient(id));
    }

    private async Task syncDeviceState()
    {
        try
        {
            var fromServer = await api.recentClients();
            var local = store.recentClients;
            // An empty server list with local entries uploads them oldest first so the server ends
            // with the same order; otherwise the server's list replaces the local one.
            if (fromServer.Count == 0 && local.Count > 0)
            {
                foreach (var id in local.AsEnumerable().Reverse())
                    try { await api.useClient(id); } catch { }
            }
            else store.recentClients = fromServer;
        }
        catch { }

        foreach (var id in store.scratchIds())
        {
            var local = JsonParser.parseObj(store.editorScratch(id));
            // Unreadable local scratch is skipped and kept.
            if (local == null) continue;
            try
            {
                var d = await api.document(id);
                // A document no longer a draft drops its local scratch.
                if (d.doc.status != "draft") { store.setEditorScratch(id, null); continue; }
                // Local scratch is uploaded only when the server holds no draft state, so the
                // server's copy always wins.
                if (d.draftState == null) await api.saveDraftState(id, local);
            }
            catch { }
        }
    }

    // ---- system notices --------------------------------------------------------

    public async Task watchNotices()
    {
        // Never returns; it runs until its job is cancelled, once a minute.
        while (true)
        {
            if (me != null) await refreshMe();
            await refreshNotices();
            await refreshCustomerScreens();
            await Coroutines.delay(NOTICES_EVERY_MS);
        }
    }

    private const int NOTICES_EVERY_MS = 60_000;

    // ---- customer screens reached from an emailed link ---------------------------

    private MinVersion _minVersion;
    public MinVersion minVersion { get => _minVersion; private set => set(ref _minVersion, value); }

    /// The server's floor only: its own info view, which will keep working when the client
    /// has gone.
    public bool updateBlock => minVersion is { mode: "block" } m && m.below(G.appBuild);
    public bool updateNudge => minVersion is { mode: "nudge" } m && m.below(G.appBuild);

    private SupportView _supportAsk;
    public SupportView supportAsk { get => _supportAsk; set => set(ref _supportAsk, value); }
    private SupportView _supportActive;
    public SupportView supportActive { get => _supportActive; private set => set(ref _supportActive, value); }
    private List<NorvirexNotice> _norvirexNotices = new List<NorvirexNotice>();
    public List<NorvirexNotice> norvirexNotices { get => _norvirexNotices; private set => set(ref _norvirexNotices, value); }

    private async Task refreshCustomerScreens()
    {
        try { minVersion = await api.minVersion(); }
        catch { if (Cancel.isCancelled) return; }
        // Support viewing only applies on the home screen; elsewhere it is cleared.
        if (phase != Phase.ready) { supportActive = null; return; }
        try
        {
            var (ask, active) = await api.supportView();
            supportActive = active;
            // A new request replaces the card; the same id does not reopen one the person already
            // closed.
            if (ask is { } a && a.id != supportAsked) { supportAsked = a.id; supportAsk = a; }
            else if (ask == null) supportAsk = null;
            // else: an open card is not pulled out from under a person who is still reading it
        }
        catch { if (Cancel.isCancelled) return; }
        // System notices are fetched at most every 5 minutes, and only for someone who may view
        // documents.
        if ((DateTime.UtcNow - norvirexNoticesAt).TotalMinutes > 5 && can("documents.view"))
        {
            try { norvirexNotices = await api.norvirexNotices(); norvirexNoticesAt = DateTime.UtcNow; recountAlerts(); }
            catch { }
        }
    }
    private string supportAsked = "";
    private DateTime norvirexNoticesAt = DateTime.MinValue;

    public void answerSupportView(string id, bool yes)
    {
        supportAsk = null;
        Job.launch(async () =>
        {
            try
            {
                await api.supportViewAnswer(id, yes);
                // The 30 minutes in the text is fixed here, not read from the server.
                if (yes) toast("התמיכה יכולה לצפות עכשיו, 30 דקות");
            }
            catch (Exception e) { toast(e.Message); }
            // Refetches whether the answer succeeded or not, so the screen matches the server.
            await refreshCustomerScreens();
        });
    }

    public void stopSupportView()
    {
        var active = supportActive;
        if (active == null) return;
        // Hidden at once; a failed stop shows its message but does not bring the banner back.
        supportActive = null;
        Job.launch(async () =>
        {
            try { await api.supportViewStop(active.id); toast("הצפייה הופסקה"); }
            catch (Exception e) { toast(e.Message); }
        });
    }

    public void closeNorvirexNotice(string id)
    {
        norvirexNotices = norvirexNotices.Where(n => n.id != id).ToList();
        recountAlerts();
        Job.launch(async () =>
        {
            try { await api.norvirexNoticeClose(id); }
            catch (Exception e) { toast(e.Message); }
        });
    }

    /// The server's own wording sends people through here, so an unknown scheme is ignored.
    public void openNoticeLink(string url)
    {
        // A path starting with a slash is taken relative to the server address.
        var absolute = url.StartsWith("/") ? store.serverUrl.TrimEnd('/') + url : url;
        // Only http and https addresses are opened.
        if (!absolute.StartsWith("https://") && !absolute.StartsWith("http://")) return;
        if (Uri.TryCreate(absolute, UriKind.Absolute, out var u)) platform.open(u);
    }

    private async Task refreshNotices()
    {
        try { notices = await api.notices(); }
        catch
        {
            if (Cancel.isCancelled) return;
            // A failure other than cancellation hides every notice instead of keeping stale ones.
            notices = new List<SystemNotice>();
        }
    }

    /// The only proof of having seen one: acknowledging a notice the person never saw would
    /// end a maintenance window before anyone knew it was scheduled.
    public void dismissNotice(string id)
    {
        // Dismissals are capped at 50 entries.
        dismissedNotices = SystemNotice.dismiss(dismissedNotices, id, SystemNotice.DISMISSED_MAX);
        store.dismissedNotices = dismissedNotices;
    }

    public void chooseNotifications(bool on)
    {
        store.notifications = on;
        notifications = on;
    }

    // ---- freshness -------------------------------------------------------------

    public void bump() => revision += 1;

    public async Task watchChanges()
    {
        while (true)
        {
            // Runs every 30 seconds; the mailbox is rechecked in the same beat.
            if (phase == Phase.ready && business != null) loadMailAlert();
            freshCheck(true);
            await Coroutines.delay(FRESH_EVERY_MS); // one request, over one open connection
        }
    }

    private const int FRESH_EVERY_MS = 30_000;

    public void freshCheck(bool now = false)
    {
        var biz = business?.id;
        // One check at a time, only at home with a business.
        if (biz == null || phase != Phase.ready || freshBusy) return;
        double at = Clock.nowMillis();
        // Without now, the same business is not asked again within 3 seconds.
        if (!now && biz == freshBiz && at - freshAt < FRESH_GAP_MS) return;
        freshBusy = true;
        freshAt = at;
        Job.launch(async () =>
        {
            try
            {
                var mark = await api.changes();
                if (mark == null) return;
                // An answer for a business no longer open is thrown away.
                if (business?.id != biz) return;
                // The first mark for a business is only recorded; changes are counted from the
                // second.
                var was = freshBiz == biz ? freshMark : null;
                freshMark = mark;
                freshBiz = biz;
                if (was != null && was != mark)
                {
                    var fresh = await orNull(() => api.business());
                    // The reloaded business is only applied if it is still the one open.
                    if (fresh != null && fresh.id == biz) business = fresh;
                    bump();
                }
            }
            catch { }
            finally { freshBusy = false; }
        });
    }

    private string freshMark;
    private string freshBiz;
    private double freshAt;
    private bool freshBusy;
    private const int FRESH_GAP_MS = 3000;

    // ---- local development -----------------------------------------------------

    /// Visible only in a debug build; a release never reaches the branch that asks the
    /// server for empty data. Read from SessionStore so this about-page choice does not
    /// select some other scope's device preferences.
    private bool _devEmpty;
    public bool devEmpty { get => _devEmpty; private set => set(ref _devEmpty, value); }

    public void chooseDevEmpty(bool on)
    {
        store.devEmpty = on;
        // Also restores the import offer for the open business when empty data is switched on.
        api.devEmpty = on; // read per call, so the next request sees it
        devEmpty = on;
        if (on && business?.id is { } biz) store.restoreImportOffer(biz);
        bump();
    }

    // ---- toasts ----------------------------------------------------------------

    private Job toastJob;

    public void toast(string text, string action = null, bool @long = false, Action onAction = null)
    {
        // A new toast replaces the old one and its timer.
        toastJob?.cancel();
        var t = new ToastMsg(text, action, onAction);
        shownToast = t;
        toastJob = Job.start(async () =>
        {
            // 6 seconds with an action or when long, otherwise 3.6 seconds.
            try { await Coroutines.delay(action != null || @long ? 6000 : 3600); }
            catch { return; }
            // Hides only the toast this timer started, not a newer one.
            if (shownToast?.id == t.id) shownToast = null;
        });
    }

    public void dismissToast() => shownToast = null;

    // ---- onboarding: a sample, and the one piece of measured history -----------

    private int sampleOffSeq;

    /// The switch shows at once and is sent through at once; the newest switch is the one whose
    /// answer lands, because an earlier request may finish after a later one (requests are
    /// concurrent). A failed request puts the switch back without also undoing the owner's other
    /// edits, if any arrived meanwhile.
    public void setSampleOff(bool off)
    {
        if (business is not { } b) return;
        // The sequence number marks this as the newest switch.
        var seq = ++sampleOffSeq;
        business = b with { sampleOff = off };
        if (off) toast("הדוגמה נמחקה", "ביטול", false, () => setSampleOff(false));
        Job.launch(async () =>
        {
            try
            {
                var fresh = await api.setSampleOff(off);
                // Only the newest request may apply the server's business.
                if (seq == sampleOffSeq && business?.id == fresh.id) business = fresh;
            }
            catch (Exception ex)
            {
                if (seq != sampleOffSeq) return;
                // Flips only this field back on the current business, keeping other edits made
                // meanwhile.
                if (business is { } cur && cur.id == b.id) business = cur with { sampleOff = !off };
                if (ex is ApiException ae) toast(ae.message);
            }
        });
    }

    // ---- permissions -----------------------------------------------------------

    /// Whether this person may perform an action. Deliberately about actions rather than jobs: a
    /// job is just the set of actions baked in, and a custom role picks them freely. Roles
    /// without a permission (the starter set carries some from before the action existed) see
    /// nothing changed until their owner assigns it.
    public bool can(string permission) => me?.can(permission) ?? false;

    // ---- fire and forget -------------------------------------------------------

    public void detached(Func<Task> block)
    {
        Job.launch(async () => { try { await block(); } catch { } });
    }

    // ---- retry after a confirmation --------------------------------------------

    public Task<T > grave<T >(Func<Task<T >> block)
        => G.graveRetry(() => block(), reason => askBusiness(reason), reason => askCode(reason), reason => askPassword(reason));

    public Task grave(Func<Task> block) => grave<bool>(async () => { await block(); return true; });

    private async Task<bool> askPassword(string reason)
    {
        var ask = new PwAsk(reason);
        pwAsk = ask;
        try { return await awaitAnswer(ask.result); }
        finally { if (pwAsk == ask) pwAsk = null; }
    }

    public void answerPassword(bool ok)
    {
        pwAsk?.result.complete(ok);
        pwAsk = null;
    }

    private async Task<bool> askCode(string reason)
    {
        var ask = new MfaAsk(reason);
        mfaAsk = ask;
        try { return await awaitAnswer(ask.result); }
        finally { if (mfaAsk == ask) mfaAsk = null; }
    }

    private async Task<bool> askBusiness(string reason)
    {
        var ask = new BusinessAsk(reason);
        businessAsk = ask;
        try { return await awaitAnswer(ask.result); }
        finally { if (businessAsk == ask) businessAsk = null; }
    }

    /// Leaving the sheet as the only completer would spend 60 seconds with the save
    /// button disabled afterwards.
    private static async Task<bool> awaitAnswer(Deferred<bool> result)
    {
        // If the surrounding job is cancelled, the question resolves as no on the main thread, so
        // nothing waits forever.
        var revoke = Cancel.token.CanBeCanceled ? Cancel.token.Register(() => MainThread.run(() => result.complete(false))) : default;
        try { return await result.get(); }
        finally { revoke.Dispose(); }
    }

    public void answerMfa(bool ok)
    {
        mfaAsk?.result.complete(ok);
        mfaAsk = null;
    }

    public void answerBusiness(bool ok)
    {
        businessAsk?.result.complete(ok);
        businessAsk = null;
    }

    // ---- setting up a newly received business ------------------------------------

    public async Task setupBusiness(string legal, string entity, string taxId, string email, string activity,
        bool? acceptTerms = null)
    {
        // A repeated press or another device may finish the same setup first.
        try
        {
            // The trade name is taken from the business already loaded, or empty.
            await api.setupBusiness(legal, business?.tradeName ?? "", entity, taxId, email, activity, acceptTerms);
        }
        catch (ApiException e) when (e.code == "business_ready")
        {
        }

        store.businessSetupDraft = null;
        var reloaded = await orNull(() => api.business());
        if (reloaded != null) business = reloaded;
        var me = await orNull(() => api.me());
        if (me != null) this.me = me;
        var refs = await orNull(() => api.businesses());
        // A failed list request keeps the previous list.
        businesses = refs ?? businesses;
        forgetSuggestions();
        if (!string.IsNullOrWhiteSpace(activity)) loadSuggestions();
        // Answers any pending business confirmation with yes.
        answerBusiness(true);
    }

    // ---- suggestions -----------------------------------------------------------

    private const int SUGGEST_RETRY_MS = 5000;

    public void loadSuggestions()
    {
        // Only one suggestion request at a time, and only for someone who may draft documents.
        if (!can("documents.draft") || suggestJob != null) return;
        var biz = business?.id;
        if (biz == null) return;
        if (suggestions == null)
        {
            // Shows the cached answer at once while the fresh request runs.
            var cached = api.peek<Suggestions>(source => source.suggestions());
            if (cached != null) suggestions = cached;
        }
        suggestJob = Job.start(async () =>
        {
            try
            {
                var s = await G.suggestionsWithRetry(() => api.suggestions(), () => Coroutines.delay(SUGGEST_RETRY_MS));
                // Applied only if the same business is still open.
                if (business?.id == biz) suggestions = s;
            }
            catch { }
            finally { if (!Cancel.isCancelled) suggestJob = null; }
        });
    }

    /// The picker after "other server" reads the same call as a fetch, against whatever the
    /// page returns; a missing answer is the empty catalogue, never an error.
    public void setSlogans(IReadOnlyList<SloganIdea> list)
    {
        // Without loaded suggestions, a fresh set is started from the business's activity.
        var s = suggestions ?? new Suggestions { activity = business?.activity ?? "" };
        suggestions = s with { slogans = list.toVList() };
    }

    private void forgetSuggestions()
    {
        suggestJob?.cancel();
        suggestJob = null;
        suggestions = null;
    }

    private Job suggestJob;

    public void activityChanged()
    {
        forgetSuggestions();
        if (business is { } b && !string.IsNullOrWhiteSpace(b.activity)) loadSuggestions();
    }

    // ---- money ---------------------------------------------------------------------

    public BankTx cashFind { get; set; }
}
