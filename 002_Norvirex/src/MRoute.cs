/*
 * Routes are value records of a case name plus an optional argument, so two screens with the same
 * Kind and Arg are equal, and navigation relies on that equality. MRouter holds the tabs, each
 * with its own back stack and forward list, plus the id of the active tab; every move acts on the
 * active tab only. After each move, the router drops that tab's title, subtitle, status and row
 * menu and calls notify, so the new page must set them again through the set methods. navKey picks
 * the nav tab to light: for example market("x") gives "market:x", and an unlisted kind with an
 * argument gives Kind("Arg").
 */
using System.Linq;
using Avalonia.Controls;

namespace Norvirex;

/// <summary>Where the user is — a route is just a case name.</summary>
public sealed record MScreen(string Kind, string? Arg = null)
{
    /// <summary>
    /// Each factory puts the case name in Kind and its parameter in Arg, so doc("7") equals new
    /// MScreen("doc", "7") by value.
    /// </summary>
    public static MScreen doc(string id)      => new("doc", id);
    public static MScreen editor(string id)   => new("editor", id);
    public static MScreen wtype(string clientId) => new("wtype", clientId);
    public static MScreen client(string id)   => new("client", id);
    public static MScreen search(string q)    => new("search", q);
    /// <summary>
    /// With no argument, navKey is plain "reports"; with one it is "reports:" plus the argument.
    /// </summary>
    public static MScreen reports(string? r = null) => new("reports", r);
    public static MScreen nameform(string id)   => new("nameform", id);
    public static MScreen market(string c)      => new("market", c);
    public static MScreen addon(string k)       => new("addon", k);
    public static MScreen payrollMonth(string m) => new("payrollMonth", m);
    public static MScreen rental(string id) => new("rental", id);                  // ניהול חוזה שכירות
    public static MScreen rentalForm(string id) => new("rentalForm", id);          // שוכר חדש / עריכה
    public static MScreen rentalBuilding(string id) => new("rentalBuilding", id);  // בניין
    public static MScreen lcase(string id) => new("lcase", id);                    // תיק (lcase — "case" שמור)
    public static MScreen caseForm(string id) => new("caseForm", id);              // תיק חדש / עריכת התיק

    /// <summary>Whether the screen has a page of its own in the app.</summary>
    public static bool built(MScreen s)
    {
        // Only "recurring" and "more" count as not built; any other kind, even one unknown here,
        // is treated as having a page.
        return s.Kind is not ("recurring" or "more");
    }

    /// <summary>Which tab of the nav a screen belongs to (so the right tab glows).</summary>
    public string navKey => Kind switch
    {
        "doc" or "editor" => "docs",
        "client" => "clients",
        "folder" or "received" => "expenses",
        "nameform" or "names" => "settings",
        "importer" => "importer",
        "payrollMonth" => "payroll",
        "rental" or "rentalForm" or "rentalBuilding" => "rentals",
        "caseForm" or "lcase" or "caseTrust" => "cases",
        "market" => "market:" + Arg,
        "addon" => "market:all",
        "wtype" or "wclient" => "new",
        "reports" => Arg is null ? "reports" : "reports:" + Arg,
        _ => Arg is null ? Kind : Kind + "(\"" + Arg + "\")",
    };

    /// <summary>What the page is called.</summary>
    public string title => Kind switch
    {
        "lobby" => "ראשי",
        "docs" => "מסמכי הכנסות",
        "drafts" => "טיוטות",
        "doc" => "מסמך",
        "wtype" or "editor" or "wclient" => "מסמך חדש",
        "clients" => "לקוחות",
        "client" => "לקוח",
        "items" => "קטלוג מוצרים או שירותים",
        "expenses" => "מסמכי הוצאות",
        "receipts" => "תקבולים",
        "suppliers" => "ספקים",
        "classes" => "סיווגי הוצאות",
        "due" => "חיובים פתוחים",
        "alerts" => "התראות",
        "search" => "חיפוש",
        "reports" => "הפקת דוחות",
        "cash" => "תנועות כספים",
        "vat" => "דוח מע״מ",
        "settings" => "הגדרות העסק",
        "appsettings" => "הגדרות החשבון והאפליקציה",
        "docsettings" => "הגדרות מסמכים",
        "acctsettings" => "הגדרות דוחות והנהח\"ש",
        "users" => "משתמשים והרשאות",
        "names" => "שמות העסק",
        "itaconnect" => "חיבור לרשות המיסים",
        "received" => "חשבוניות שהתקבלו",
        "folder" => "תיקיית חשבוניות",
        "nameform" => "שם העסק",
        "allocheck" => "בדיקת מספר הקצאה",
        "market" => "תוספים לעסק",
        "addon" => "תוסף",
        "importer" => "מעבר מתוכנה אחרת",
        "payroll" or "payrollMonth" => "שכר",
        "rental" or "rentals" => "שוכרים",
        "rentalForm" => string.IsNullOrEmpty(Arg) ? "שוכר חדש" : "עריכת השכירות",
        "rentalBuilding" => "בניין",
        "lcase" or "cases" => "תיקים",
        "caseForm" => string.IsNullOrEmpty(Arg) ? "תיק חדש" : "עריכת התיק",
        "caseTrust" => "ספר פיקדונות",
        "yearend" => "סיכום שנתי",
        "recurring" => "מסמכים חוזרים",
        "more" => "עוד",
        _ => "",
    };

    /// <summary>
    /// Screens that take no argument are shared as fixed instances with Arg null, and they still
    /// compare equal to a freshly built screen of the same kind.
    /// </summary>
    public static readonly MScreen lobby = new("lobby");
    public static readonly MScreen docs = new("docs");
    public static readonly MScreen drafts = new("drafts");
    public static readonly MScreen wclient = new("wclient");
    public static readonly MScreen clients = new("clients");
    public static readonly MScreen items = new("items");
    public static readonly MScreen expenses = new("expenses");
    public static readonly MScreen receipts = new("receipts");
    public static readonly MScreen suppliers = new("suppliers");
    public static readonly MScreen classes = new("classes");
    public static readonly MScreen due = new("due");
    public static readonly MScreen alerts = new("alerts");
    public static readonly MScreen cash = new("cash");
    public static readonly MScreen vat = new("vat");
    public static readonly MScreen settings = new("settings");
    public static readonly MScreen appsettings = new("appsettings");
    public static readonly MScreen docsettings = new("docsettings"); // הגדרות מסמכים
    public static readonly MScreen acctsettings = new("acctsettings"); // הגדרות דוחות והנהח"ש
    public static readonly MScreen users = new("users");
    public static readonly MScreen names = new("names");
    public static readonly MScreen recurring = new("recurring");
    public static readonly MScreen more = new("more");
    public static readonly MScreen itaconnect = new("itaconnect");
    public static readonly MScreen received = new("received");
    public static readonly MScreen folder = new("folder");
    public static readonly MScreen allocheck = new("allocheck");
    public static readonly MScreen importer = new("importer");
    public static readonly MScreen payroll = new("payroll");
    public static readonly MScreen yearend = new("yearend");
    public static readonly MScreen rentals = new("rentals");
    public static readonly MScreen cases = new("cases");
    public static readonly MScreen caseTrust = new("caseTrust");
}

/// <summary>
/// One tab's history: the last entry of stack is the screen on show, and ahead holds screens left
/// by back, the newest at the end.
/// </summary>
public sealed class MTab
{
    /// <summary>
    /// Each tab gets a fresh Guid, which the router uses as the key for active and for every
    /// per-tab dictionary.
    /// </summary>
    public System.Guid id { get; } = System.Guid.NewGuid();
    public System.Collections.Generic.List<MScreen> stack { get; }
    public System.Collections.Generic.List<MScreen> ahead { get; } = new();
    /// <summary>
    /// An empty stack shows the lobby, so current never throws.
    /// </summary>
    public MScreen current => stack.Count > 0 ? stack[^1] : MScreen.lobby;
    /// <summary>
    /// The params array is copied into a new list, so later pushes do not touch the caller's array.
    /// </summary>
    public MTab(params MScreen[] stack) => this.stack = new System.Collections.Generic.List<MScreen>(stack);
}

/// <summary>One entry of a screen's own menu — the overflow that goes with a record.</summary>
public sealed record RowAct(string id,
                            string label,
                            IconDef icon,
                            System.Action run)
{
    /// <summary>
    /// Set through an initializer when the menu entry should be marked as dangerous.
    /// </summary>
    public bool danger { get; init; }
}

/// <summary>The router — every tab and its history of screens.</summary>
public sealed class MRouter : Observable
{
    /// <summary>
    /// Backing field; the setter notifies on every assignment, even when the value is the same.
    /// </summary>
    bool _newExpense;
    /// <summary>Open the shared new-expense sheet.</summary>
    public bool newExpense { get => _newExpense; set { _newExpense = value; notify(); } }

    bool _newPhoto;
    /// <summary>Open the shared camera sheet.</summary>
    public bool newPhoto { get => _newPhoto; set { _newPhoto = value; notify(); } }

    /// <summary>
    /// The one router the app shares; constructing another gives a separate set of tabs.
    /// </summary>
    public static readonly MRouter shared = new();
    /// <summary>
    /// Replaced as a whole only by reset; every other change edits this list in place.
    /// </summary>
    public System.Collections.Generic.List<MTab> tabs { get; private set; }
    /// <summary>
    /// The id of the tab that navigation acts on; i turns it into an index.
    /// </summary>
    public System.Guid active { get; private set; }

    /// <summary>Each tab's own title and row-menu.</summary>
    public System.Collections.Generic.Dictionary<System.Guid, string> titles { get; } = new();
    /// <summary>
    /// Like titles, these are keyed by tab id and cleared for a tab whenever it moves or closes.
    /// </summary>
    public System.Collections.Generic.Dictionary<System.Guid, string> subs { get; } = new();
    public System.Collections.Generic.Dictionary<System.Guid, string> status { get; } = new();
    public System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.IReadOnlyList<RowAct>> acts { get; } = new();

    /// <summary>
    /// A router starts with a single lobby tab, which is also the active one.
    /// </summary>
    public MRouter()
    {
        // The tab's history starts with the lobby as its only screen.
        var t = new MTab(MScreen.lobby);
        tabs = new System.Collections.Generic.List<MTab> { t };
        active = t.id;
    }

    /// <summary>
    /// FindIndex returns -1 when active matches no tab, and Max turns that into 0, so the first tab
    /// is used instead of throwing.
    /// </summary>
    int i => System.Math.Max(0, tabs.FindIndex(t => t.id == active));
    public System.Collections.Generic.List<MScreen> stack => tabs[i].stack;
    public MScreen current => tabs[i].current;
    /// <summary>
    /// Back needs at least two entries, because back never pops the last one.
    /// </summary>
    public bool canBack => tabs[i].stack.Count > 1;
    public bool canForward => tabs[i].ahead.Count > 0;

    /// <summary>
    /// The overrides belonged to the screen that was just left, so they are removed and the next
    /// page sets its own.
    /// </summary>
    void moved(System.Guid id) { titles.Remove(id); subs.Remove(id); status.Remove(id); acts.Remove(id); notify(); }

    /// <summary>null to take the page's own title back.</summary>
    public void setTitle(System.Guid tab, string? v) { if (v is null) titles.Remove(tab); else titles[tab] = v; notify(); }
    /// <summary>A line under the title — how many / how much.</summary>
    public void setSub(System.Guid tab, string? v) { if (v is null) subs.Remove(tab); else subs[tab] = v; notify(); }
    /// <summary>
    /// Same pattern as setTitle: null removes the entry, any other value replaces it.
    /// </summary>
    public void setStatus(System.Guid tab, string? v) { if (v is null) status.Remove(tab); else status[tab] = v; notify(); }
    /// <summary>
    /// Called with no list, it clears the tab's row menu.
    /// </summary>
    public void setActs(System.Guid tab, System.Collections.Generic.IReadOnlyList<RowAct>? v = null) { if (v is null) acts.Remove(tab); else acts[tab] = v; notify(); }

    public void go(MScreen s)
    {
        // Going to the screen already on show changes nothing, so a repeated tap neither adds
        // history nor wipes the forward list.
        if (current == s) return;
        tabs[i].stack.Add(s);
        // The stack is capped at 40: the 41st push drops the oldest entry, which can be the lobby
        // at the bottom.
        if (tabs[i].stack.Count > 40) tabs[i].stack.RemoveAt(0);
        // A new move discards the forward history.
        tabs[i].ahead.Clear();
        moved(active);
    }
    /// <summary>
    /// Same as go, including its duplicate check and cap.
    /// </summary>
    public void push(MScreen s) => go(s);
    public void back()
    {
        // The last screen is never popped, so a tab always shows something of its own.
        if (tabs[i].stack.Count <= 1) return;
        // The popped screen goes onto ahead so that forward can bring it back.
        tabs[i].ahead.Add(tabs[i].stack[^1]);
        tabs[i].stack.RemoveAt(tabs[i].stack.Count - 1);
        moved(active);
    }
    public void forward()
    {
        // With nothing ahead, nothing happens.
        if (tabs[i].ahead.Count == 0) return;
        // The most recent back step is undone first, because ahead is used as a stack.
        var s = tabs[i].ahead[^1];
        tabs[i].ahead.RemoveAt(tabs[i].ahead.Count - 1);
        // Unlike go, this push skips the equality check and the 40-entry cap.
        tabs[i].stack.Add(s);
        moved(active);
    }
    /// <summary>
    /// Swaps the screen on show without adding a back entry and without clearing ahead.
    /// </summary>
    public void replace(MScreen s)
    {
        // Only an empty stack gets an entry added here.
        if (tabs[i].stack.Count == 0) tabs[i].stack.Add(s);
        else tabs[i].stack[^1] = s;
        moved(active);
    }
    public void reset()
    {
        // All tabs are dropped for a single new lobby tab, so old tab ids no longer resolve.
        tabs = new System.Collections.Generic.List<MTab> { new(MScreen.lobby) };
        active = tabs[0].id;
        // Every tab's overrides go, since none of their tabs remain.
        titles.Clear(); subs.Clear(); status.Clear(); acts.Clear();
        notify();
    }

    /// <summary>A new tab, next to the current one, and moves to it.</summary>
    public void newTab(MScreen? s = null)
    {
        // A null screen opens the lobby.
        var t = new MTab(s ?? MScreen.lobby);
        // i + 1 puts the tab right after the active one; if the active id is missing, i is 0 and
        // the tab goes second.
        tabs.Insert(i + 1, t);
        active = t.id;
        notify();
    }
    public void select(System.Guid id)
    {
        // An unknown id is ignored and the active tab stays.
        if (!tabs.Any(t => t.id == id)) return;
        active = id; notify();
    }
    public void closeTab(System.Guid id)
    {
        // The last remaining tab cannot be closed.
        if (tabs.Count <= 1) return;
        int k = tabs.FindIndex(t => t.id == id);
        if (k < 0) return;
        tabs.RemoveAt(k);
        // The tab now at the closed one's index becomes active, or the new last tab: closing the
        // third of three gives k = 2, count 2, index 1.
        if (active == id) active = tabs[System.Math.Min(k, tabs.Count - 1)].id;
        // This clears the closed tab's overrides, not the active tab's.
        moved(id);
    }
    public void closeOthers(System.Guid id)
    {
        // ToList takes a snapshot so the query is not run while the dictionaries change.
        foreach (var t in tabs.Where(t => t.id != id).ToList())
        { titles.Remove(t.id); subs.Remove(t.id); status.Remove(t.id); acts.Remove(t.id); }
        // Only the tab with this id is kept.
        tabs.RemoveAll(t => t.id != id);
        active = id;
        notify();
    }
    /// <summary>The next tab along the strip, step back with -1.</summary>
    public void nextTab(int step)
    {
        if (tabs.Count <= 1) return;
        // Adding Count keeps a step of -1 from going negative: with 3 tabs and i = 0, (0 - 1 + 3)
        // % 3 = 2, which wraps to the last tab.
        active = tabs[(i + step + tabs.Count) % tabs.Count].id;
        notify();
    }
    /// <summary>What the strip and the menu call the tab: its own title, else the page's.</summary>
    public string title(MTab t) => titles.TryGetValue(t.id, out var v) ? v : t.current.title;

    int _focusSearch;
    /// <summary>
    /// The setter notifies on every assignment, so views hear each new value.
    /// </summary>
    public int focusSearch { get => _focusSearch; set { _focusSearch = value; notify(); } }

    bool _alertsOpen;
    /// <summary>
    /// Notifies on every set, like the other flags.
    /// </summary>
    public bool alertsOpen { get => _alertsOpen; set { _alertsOpen = value; notify(); } }

    string? _showFly;
    /// <summary>
    /// Holds a string or null and notifies on every set.
    /// </summary>
    public string? showFly { get => _showFly; set { _showFly = value; notify(); } }
}
