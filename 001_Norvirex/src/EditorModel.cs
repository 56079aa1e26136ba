namespace Norvirex;

public sealed class EditorModel: Observable
{
    /* One document being made: a tax invoice, quote, receipt, credit note…

       It owns everything the editor screen reads, does the loading, the autosaving, the totals,
       the payment methods, and issue. Its life is the life of that one screen: opening the
       editor creates one, leaving disposes it; a document reopened later is loaded again.

       Every change is sent to the server first and the screen then shows the document the
       server returns. Between keystrokes it is saved again shortly after, so nothing typed is
       lost. */

    private readonly AppModel app;
    private LorvarexApi api => app.api;

    /* The document's id, or the kind of practice document. One of them is given. Nothing about
       a practice touches the books: it is only made on screen, so the printed page can be
       designed without creating an invoice. */
    public readonly string docId;
    public readonly string? practice;
    public bool isPractice => practice != null;

    /* The detail of the document behind the editor, or what's there right now. Assigning it
       redraws the screen, so every place that changes what is shown goes through these instead
       of the raw fields. */
    public DocDetail? detail
    {
        get { return _detail; }
        private set { _detail = value; notify(); }
    }
    public Client? client
    {
        get { return _client; }
        private set { _client = value; notify(); }
    }
    public string brandId
    {
        get { return _brandId; }
        private set { _brandId = value; notify(); }
    }
    private string _brandId = "";

    /* Whether the customer chose the document style by hand. Until then, switching to a style
       that belongs to one customer takes that style along. */
    private bool brandTouched;

    public void updateBrand(string v)
    {
        brandId = v;
        brandTouched = true;
        scheduleSave();
    }

    /* The style that belongs to a customer comes with the customer, unless the style was chosen
       by hand or the document is based on another one. */
    private void brandFromClient(string? id)
    {
        // Nothing is suggested without a client, after a style was picked by hand, without
        // namesOn, or for a document based on another.
        if (id == null || brandTouched || app.business?.namesOn != true || detail?.doc.basedOnId != null) return;
        Job.launch(async () =>
        {
            string? b;
            try { b = await api.brandForClient(id); }
            catch { return; }
            // Checked again after the await. A style picked by hand while the request was out
            // wins, and an unchanged style needs no save.
            if (brandTouched || b == brandId) return;
            brandId = b;
            scheduleSave();
        });
    }

    /* The vat kind a new line starts with for a foreign client: read from the client's latest
       issued document, when all its lines share one kind. Only for an empty document, and it
       does not hold up the rest of the screen. */
    private string clientVat = "";
    private void vatFromClient(Client? c, bool empty)
    {
        // Reset at once, so a new line never takes the vat kind of a previous client.
        clientVat = "";
        if (c == null || c.kind != "foreign" || !empty) return;
        Job.launch(async () =>
        {
            VList<Doc> docs;
            try { docs = await api.documents(c.id); }
            catch { return; }
            Doc? latest = null;
            foreach (var d in docs.Where(d => d.status == "issued" && new[] { "tax_invoice", "tax_receipt", "credit_invoice" }.Contains(d.type)))
                if (latest == null || String.CompareOrdinal(latest.issueDate ?? "", d.issueDate ?? "") < 0) latest = d;
            if (latest == null) return;
            DocDetail det;
            try { det = await api.document(latest.id); }
            catch { return; }
            var kinds = det.lines.Select(l => l.vatKind).Distinct().ToList();
            // The kind is kept only when the client is still the same one after both awaits and
            // every line shares one kind.
            if (kinds.Count == 1 && client?.id == c.id) clientVat = kinds[0];
        });
    }

    /* The document this one is based on, by its kind and number, for the screen. */
    public string? baseLabel
    {
        get { return _baseLabel; }
        private set { _baseLabel = value; notify(); }
    }
    private string? _baseLabel;

    /* The number of the receipt a tax invoice is based on, when it is based on one. */
    public string? paidByReceipt { get { return _paidByReceipt; } private set { _paidByReceipt = value; notify(); } }
    private string? _paidByReceipt;

    /* What the document says a receipt declared as paid. */
    public Doc.ReceiptPaid? receiptPaid
    {
        get { return _receiptPaid; }
        private set { _receiptPaid = value; notify(); }
    }
    private Doc.ReceiptPaid? _receiptPaid;

    /* What is still open on the document a receipt is based on. */
    public decimal? baseOpen
    {
        get { return _baseOpen; }
        private set { _baseOpen = value; notify(); }
    }
    public bool clientKept
    {
        get { return _clientKept; }
        private set { _clientKept = value; notify(); }
    }
    private bool _clientKept;

    /* Adds the document's client to your own list of clients. */
    public void keepClient()
    {
        string? id = detail?.doc.clientId;
        if (id == null || clientKept) return;
        // A name for the message, falling back from the client to the name on the document to a
        // fixed word.
        string name = client?.name ?? detail?.doc.clientName ?? "הלקוח";
        Job.launch(async () =>
        {
            try
            {
                await api.keepClient(id);
                clientKept = true;
                app.toast(name + " נשמר ברשימת הלקוחות", null);
                app.bump();
            }
            catch (ApiException e) { app.toast(e.message, null); }
            catch { }
        });
    }

    /* The number the document now being made would get, as the server words it. Null when the
       server didn't say. */
    public string? nextNumber
    {
        get { return _nextNumber; }
        private set { _nextNumber = value; notify(); }
    }
    private string? _nextNumber;

    /* The next number of this kind, when the business may still set it; null otherwise. */
    public NextNumber? firstNumber
    {
        get { return _firstNumber; }
        private set { _firstNumber = value; notify(); }
    }
    /* The number as typed in the box. */
    public string firstNumberText
    {
        get { return _firstNumberText; }
        set { _firstNumberText = value; notify(); }
    }
    private string _firstNumberText = "";

    /* Whether the box is being edited, and whether the number is being saved. */
    public bool firstNumberEditing
    {
        get { return _firstNumberEditing; }
        set { _firstNumberEditing = value; notify(); }
    }
    private bool _firstNumberEditing;
    public bool firstNumberSaving
    {
        get { return _firstNumberSaving; }
        private set { _firstNumberSaving = value; notify(); }
    }
    private bool _firstNumberSaving;

    /* The next number of this kind, fetched from the server. Loaded on opening and again when
       the number is set. */
    public async Task loadNextNumber(string type)
    {
        nextNumber = null;
        if (isPractice) return;
        NextNumber? nn;
        try { nn = await app.api.nextNumber(type, docId); }
        catch { nn = null; }
        // A blank text from the server counts as no number.
        nextNumber = nn == null || StringExt.isBlank(nn.text) ? null : nn.text;
        /* The date limits come with the same answer: the document's details take them when they
           changed. */
        if (nn != null && detail is { } d && d.doc.type == type
            && (!Equals(d.minIssueDate, nn.minIssueDate) || !Equals(d.booksLockedUntil, nn.booksLockedUntil)
                || d.canIssueEarlier != nn.canIssueEarlier
                || !Equals(d.earlierMinIssueDate, nn.earlierMinIssueDate)
                || !Equals(d.creditBaseDate, nn.creditBaseDate)))
            detail = d with { minIssueDate = nn.minIssueDate, booksLockedUntil = nn.booksLockedUntil, canIssueEarlier = nn.canIssueEarlier, earlierMinIssueDate = nn.earlierMinIssueDate, creditBaseDate = nn.creditBaseDate };
        var was = firstNumber;
        firstNumber = nn?.canSet == true ? nn : null;
        // The typed box is replaced only when it is blank or still shows the number the server
        // gave before. A number the user is typing survives a reload.
        if (nn != null && (StringExt.isBlank(firstNumberText)
            || firstNumberText == was?.number.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            firstNumberText = nn.number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /* The number as typed, in the allowed range, or null. */
    public long? chosenFirst()
    {
        if (!int.TryParse(firstNumberText.Trim(), System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var n)) return null;
        // Whole numbers from 1 to 999,999,999. Anything else, including text that isn't a number,
        // is null.
        if (n < 1 || n > 999999999) return null;
        return n;
    }

    public async Task<string?> saveFirstNumber()
    {
        var fn = firstNumber;
        if (fn == null) { firstNumberEditing = false; return null; }
        var chosen = chosenFirst();
        if (chosen == null) return "המספר של המסמך: מספר שלם, מ-1 עד 999,999,999.";
        var type = detail?.doc.type;
        if (type == null) return null;
        // The same number as the server's closes the box without a call.
        if (chosen == fn.number) { firstNumberEditing = false; return null; }
        firstNumberSaving = true;
        try
        {
            await app.grave(() => api.setFirstNumber(type, chosen.Value));
            firstNumberEditing = false;
            await loadNextNumber(type);
            return null;
        }
        catch (ApiException e) { return e.code == "cancelled" ? null : e.message; }
        catch (Exception ex) { return ex.Message; }
        finally { firstNumberSaving = false; }
    }

    public List<Client> clients
    {
        get { return _clients; }
        private set { _clients = value; notify(); }
    }
    public string? loadError
    {
        get { return _loadError; }
        private set { _loadError = value; notify(); }
    }
    public bool notDraft
    {
        get { return _notDraft; }
        private set { _notDraft = value; notify(); }
    }
    public bool gone
    {
        get { return _gone; }
        private set { _gone = value; notify(); }
    }
    public List<Line> lines
    {
        get { return _lines; }
        private set { _lines = value; notify(); }
    }
    public List<Item>? items
    {
        get { return _items; }
        private set { _items = value; notify(); }
    }
    public List<Payment> payments
    {
        get { return _payments; }
        private set { _payments = value; notify(); }
    }
    public int editLine
    {
        get { return _editLine; }
        private set { _editLine = value; notify(); }
    }
    public LineBuf lineBuf
    {
        get { return _lineBuf; }
        private set { _lineBuf = value; notify(); }
    }
    public string? lineError
    {
        get { return _lineError; }
        private set { _lineError = value; notify(); }
    }
    public bool lineNew
    {
        get { return _lineNew; }
        private set { _lineNew = value; notify(); }
    }
    public bool linePending
    {
        get { return _linePending; }
        private set { _linePending = value; notify(); }
    }
    /* The product most recently saved to the catalog from the open line, and whether it is
       being saved right now. */
    public string? catSaved
    {
        get { return _catSaved; }
        private set { _catSaved = value; notify(); }
    }
    public bool catSaving
    {
        get { return _catSaving; }
        private set { _catSaving = value; notify(); }
    }
    public int editPay
    {
        get { return _editPay; }
        private set { _editPay = value; notify(); }
    }
    public PayBuf payBuf
    {
        get { return _payBuf; }
        private set { _payBuf = value; notify(); }
    }
    public string? payError
    {
        get { return _payError; }
        private set { _payError = value; notify(); }
    }

    /* Goes up on every saved payment, new or an edit. */
    public int payCommits
    {
        get { return _payCommits; }
        private set { _payCommits = value; notify(); }
    }
    public BankOffer? bankOffer
    {
        get { return _bankOffer; }
        private set { _bankOffer = value; notify(); }
    }
    public string title
    {
        get { return _title; }
        private set { _title = value; notify(); }
    }
    public string notes
    {
        get { return _notes; }
        private set { _notes = value; notify(); }
    }
    public string creditReason
    {
        get { return _creditReason; }
        private set { _creditReason = value; notify(); }
    }
    public bool creditOther
    {
        get { return _creditOther; }
        private set { _creditOther = value; notify(); }
    }
    public string creditRefNumber
    {
        get { return _creditRefNumber; }
        private set { _creditRefNumber = value; notify(); }
    }
    public LocalDate? creditRefDate
    {
        get { return _creditRefDate; }
        private set { _creditRefDate = value; notify(); }
    }
    public bool creditManual
    {
        get { return _creditManual; }
        private set { _creditManual = value; notify(); }
    }
    public LocalDate? issueDate
    {
        get { return _issueDate; }
        private set { _issueDate = value; notify(); }
    }
    public int terms
    {
        get { return _terms; }
        private set { _terms = value; notify(); }
    }
    public string currency
    {
        get { return _currency; }
        private set { _currency = value; notify(); }
    }
    public string rate
    {
        get { return _rate; }
        private set { _rate = value; notify(); }
    }
    public string lang
    {
        get { return _lang; }
        private set { _lang = value; notify(); }
    }
    public bool sendEmail
    {
        get { return _sendEmail; }
        set { _sendEmail = value; notify(); }
    }
    public string emailTo
    {
        get { return _emailTo; }
        set { _emailTo = value; notify(); }
    }
    public string emailTyped
    {
        get { return _emailTyped; }
        set { _emailTyped = value; notify(); }
    }
    public bool attachPdf
    {
        get { return _attachPdf; }
        set { _attachPdf = value; notify(); }
    }
    public bool allocLater
    {
        get { return _allocLater; }
        set { _allocLater = value; notify(); }
    }

    /* Leave the document without an allocation number instead of asking for one. */
    public bool noAllocation
    {
        get { return _noAllocation; }
        set { _noAllocation = value; notify(); }
    }

    /* On a credit invoice based on other invoices: mark the originals as cancelled once it is
       issued. */
    public bool cancelOriginal
    {
        get { return _cancelOriginal; }
        set { _cancelOriginal = value; notify(); }
    }

    /* The default for a credit invoice based on other invoices: on when it names several of
       them, or when it is the whole of the one it is based on (to half an agora). An original
       that can't be read leaves the choice as it was. */
    public async Task cancelOriginalDefault()
    {
        if (detail?.doc is not { basedOnId: { } first } doc || doc.type != "credit_invoice") return;
        // More than one credited invoice turns it on without reading any of them.
        if (doc.creditOf.Count > 1) { cancelOriginal = true; return; }
        decimal was;
        try { was = (await api.document(first)).doc.total; }
        catch { return; }
        // Half an agora of tolerance counts a credit as the whole original. For an original of
        // 100.00, a credit of 99.996 turns cancelling on and 99.99 leaves it off. An original
        // total of zero or less always turns it on.
        cancelOriginal = was <= 0 || doc.total >= was - 0.005m;
    }

    /* Whether the office chose the earlier window for the issue date. */
    public bool earlierDate
    {
        get { return _earlierDate; }
        private set { _earlierDate = value; notify(); }
    }
    public bool roundAgorot
    {
        get { return _roundAgorot; }
        private set { _roundAgorot = value; notify(); }
    }
    public bool saving
    {
        get { return _saving; }
        private set { _saving = value; notify(); }
    }
    public int savedTick
    {
        get { return _savedTick; }
        private set { _savedTick = value; notify(); }
    }
    public string? saveError
    {
        get { return _saveError; }
        private set { _saveError = value; notify(); }
    }
    public bool saveFailed
    {
        get { return _saveFailed; }
        private set { _saveFailed = value; notify(); }
    }
    public bool statePending
    {
        get { return _statePending; }
        private set { _statePending = value; notify(); }
    }
    public bool issuing
    {
        get { return _issuing; }
        private set { _issuing = value; notify(); }
    }

    /* True while a change has not been saved yet. */
    public bool dirty
    {
        get { return _dirty; }
        private set { _dirty = value; notify(); }
    }

    /* What the document being made is, from the catalog. Null while the document or the
       catalog is not there yet. */
    public DocType? type
    {
        get
        {
            string? t = detail?.doc.type;
            return t == null ? null : app.catalog?.type(t);
        }
    }

    private DocDetail? _detail;
    private Client? _client;
    private decimal? _baseOpen;
    private NextNumber? _firstNumber;
    private List<Client> _clients = new();
    private string? _loadError;
    private bool _notDraft;
    private bool _gone;
    private List<Line> _lines = new();
    private List<Item>? _items;
    private List<Payment> _payments = new();
    /* The row being edited, or the one about to be added; -1 when none is open. */
    private int _editLine = -1;
    private LineBuf _lineBuf = new();
    private string? _lineError;
    private bool _lineNew;
    private bool _linePending;
    private string? _catSaved = "";
    private bool _catSaving;
    private int _editPay = -1;
    private PayBuf _payBuf = new();
    private string? _payError;
    private int _payCommits;
    private BankOffer? _bankOffer;
    private string _title = "";
    private string _notes = "";
    private string _creditReason = "";
    private bool _creditOther;
    private string _creditRefNumber = "";
    private LocalDate? _creditRefDate;
    private bool _creditManual;
    /* The date of the issue. Null: no date has been set, which is not the same as today. */
    private LocalDate? _issueDate;
    private int _terms;
    private string _currency = "ILS";
    private string _rate = "1";
    private string _lang = "he";
    private bool _sendEmail = true;
    private string _emailTo = "";
    private string _emailTyped = "";
    private bool _attachPdf;
    private bool _allocLater;
    private bool _noAllocation;
    private bool _cancelOriginal;
    private bool _earlierDate;
    private bool _roundAgorot;
    private bool _saving;
    private int _savedTick;
    private string? _saveError;
    private bool _saveFailed;
    private bool _statePending;
    private bool stateUser;
    private bool _issuing;
    private bool _dirty;

    /* Serializes the saves of the whole screen: every one is built from its own "the document
       until now", so two in the air at the same time would race. */
    private readonly SaveMutex saveLock = new();
    private Job? pendingSave;
    private JObj? unsentState;
    private Job? statePush;
    /* Which fields are shown as an estimate rather than as saved money, keyed like
       "lines.2.price" or "payments.0.amount". */
    public HashSet<string> estimates
    {
        get { return _estimates; }
        private set { _estimates = value; notify(); }
    }
    private HashSet<string> _estimates = new();
    public bool est(string key) => estimates.Contains(key);

    private void estClear(string pre, int i)
    {
        /* Saving a row makes its figures final. */
        var left = estimates.Where(k => !k.StartsWith(pre + "." + i + ".", StringComparison.Ordinal)).ToHashSet();
        // The set is reassigned only when something was removed, so an unchanged set does not
        // redraw the screen.
        if (left.Count != estimates.Count) estimates = left;
    }

    private void estShift(string pre, int i)
    {
        estimates = estimates.Select(k =>
        {
            var p = k.Split('.');
            if (p.Length != 3 || p[0] != pre || !int.TryParse(p[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n)) return k;
            if (n < i) return k;
            // Removing row i drops that row's marks and moves every later row down by one. After
            // removing row 1, "lines.3.price" becomes "lines.2.price" and "lines.1.qty" is gone.
            // Keys not shaped as prefix.index.field are kept as they are.
            return n == i ? null : pre + "." + (n - 1) + "." + p[2];
        }).OfType<string>().ToHashSet();
    }

    private bool started;
    public readonly Doc? summary;

    /* A preview rendered while the document is being written, kept with the document it was
       rendered from: it is used only if nothing has changed since. */
    private (string draft, DocPdf pdf)? ready;
    private (string draft, Task<DocPdf> task, CancellationTokenSource cts)? readying;

    /* The current rate of the chosen currency, or why it couldn't be read. */
    public RateInfo? rateInfo
    {
        get { return _rateInfo; }
        private set { _rateInfo = value; notify(); }
    }
    private RateInfo? _rateInfo;

    public EditorModel(AppModel app, string docId)
    {
        this.app = app;
        this.docId = docId;
        practice = null;
        /* The row the document was opened from already carries its head, so it can be shown
           before the whole document arrives. */
        summary = app.api.cachedDocSummary(docId);
    }

    private EditorModel(AppModel app, string docId, string? practice)
    {
        this.app = app;
        this.docId = docId;
        this.practice = practice;
        summary = null;
    }

    public static EditorModel practiceOf(AppModel app, string type) => new EditorModel(app, "", type);

    /* Starts the load once; a real document also asks to be saved before the screen is left. */
    public void start()
    {
        // Safe to call again; the load runs only once.
        if (started) return;
        started = true;
        if (isPractice) { load(); return; }
        // Only a real document asks to be saved before leaving; a practice has nothing to save.
        app.holdUnsaved(this, saveBeforeLeaving);
        load();
    }

    /* Fills the screen from what the server says. */
    public void load()
    {
        if (isPractice) { loadPractice(); return; }
        Job.launch(async () =>
        {
            loadError = null;

            /* The customers and the catalog are fetched along with the document, not after it. */
            var freshClients = orNull(() => api.clients());
            var freshItems = orNull(() => api.items());
            try
            {
                /* A copy already in hand is used instead of fetching the document again. */
                var d = api.peek<DocDetail>(a => a.document(docId)) ?? await api.document(docId);
                // A document no longer a draft only sets the flag; none of the screen is filled.
                if (d.doc.status != "draft") { notDraft = true; return; }
                apply(d);
                receiptPaid = d.doc.receiptPaid;
                var @base = d.doc.basedOnId;
                // A credit invoice shows its bases elsewhere, so nothing is fetched for it here.
                if (@base != null && d.doc.type != "credit_invoice")
                    /* What the screen shows about the document it is based on, detached: the rest
                       of the page must not wait on it. */
                    Job.launch(async () =>
                    {
                        var b = api.peek<DocDetail>(a => a.document(@base)) ?? await orNull(() => api.document(@base));
                        baseLabel = b == null ? null : b.doc.typeName + " " + b.doc.shownNumber;
                        // What is open is shown only on a receipt, and only when the base could be
                        // read.
                        baseOpen = d.doc.type == "receipt" && b != null ? G.openBalance(b.doc) : null;
                        paidByReceipt = b?.doc.type == "receipt" && d.doc.type == "tax_invoice" ? b.doc.shownNumber : null;
                    });
                title = d.doc.title;
                notes = d.doc.notes;
                creditReason = d.doc.creditReason;
                creditOther = StringExt.isNotBlank(d.doc.creditReason)
                              && !G.CREDIT_REASONS.Contains(d.doc.creditReason!);
                if (d.doc.creditRef != null)
                {
                    creditRefNumber = d.doc.creditRef!.number;
                    creditRefDate = G.parseIso(d.doc.creditRef!.date);
                    creditManual = true;
                }

                /* A credit invoice asked to be opened with a manual reference: only when it is
                   based on no document. */
                if (app.creditManualNext == docId)
                {
                    app.creditManualNext = null;
                    // The request is used once and cleared, whatever the document turns out to be.
                    creditManual = d.doc.type == "credit_invoice" && d.doc.basedOnId == null;
                }
                brandId = d.doc.brandId;
                if (d.lines.Count == 0 && !isPractice) brandFromClient(d.doc.clientId);
                currency = d.doc.currency;
                rate = G.editable(d.doc.currencyRate);
                lang = d.doc.lang;
                roundAgorot = d.doc.roundAgorot;
                var peekedClients = api.peek<VList<Client>>(static a => a.clients());
                // The peeked lists fill the screen first; the fresh ones replace them at the end
                // of the load.
                var freshList = peekedClients ?? await freshClients;
                clients = freshList?.ToList() ?? [];
                var peekedItems = api.peek<VList<Item>>(static a => a.items());
                var freshCatalog = peekedItems ?? await freshItems;
                items = freshCatalog?.ToList();
                client = clients.FirstOrDefault(c => c.id == d.doc.clientId);
                /* A client that is not in the list is read on its own. */
                if (client == null && d.doc.clientId is { } cid) client = await api.clientOrNull(cid);
                vatFromClient(client, d.lines.Count == 0 && !isPractice);
                terms = client?.paymentTermsDays ?? 0;
                emailTo = client?.email ?? "";
                sendEmail = StringExt.isNotBlank(emailTo);

                // Returns false when neither this device nor the server holds a screen state, and
                // only then is the first payment row prefilled.
                if (!restoreScratch())
                {
                    /* A document that takes payments starts with one payment row open, dated and
                       for what is left to pay; it is saved only once it is edited. */
                    if (type?.hasPayments == true && payments.Count == 0)
                    {
                        editPay = 0;
                        payBuf = new PayBuf { date = (issueDate ?? G.today()).toString(), amount = G.editable(remaining()) };
                        var based = d.doc.basedOnId;
                        if (based != null && d.doc.type == "receipt")
                        {
                            var clientId = d.doc.clientId;
                            /* A receipt based on another document gets its amount and the client's
                               usual method suggested, without holding up the page. */
                            Job.launch(() => suggestPay(based, clientId));
                        }
                    }
                }
                else
                {
                    /* A receipt reopened with its first row still untouched gets the same
                       suggestion. */
                    if (d.doc.basedOnId != null && d.doc.type == "receipt"
                        && payments.Count == 0 && editPay == 0 && !payBuf.touched
                        && StringExt.isBlank(payBuf.amount))
                        Job.launch(() => suggestPay(d.doc.basedOnId!, d.doc.clientId));
                }
                /* The fresh lists replace the peeked ones once they arrive. */
                var lst = await freshClients;
                if (lst != null)
                {
                    clients = lst.ToList();
                    var id = detail?.doc.clientId ?? d.doc.clientId;
                    // Keeps the client shown before when the fresh list no longer has it.
                    client = clients.FirstOrDefault(c => c.id == id) ?? client;
                }
                var its = await freshItems;
                if (its != null) items = its.ToList();
            }
            catch (ApiException e)
            {
                // A document that no longer exists is marked gone rather than reported as an
                // error.
                if (e.status == 404) { gone = true; return; }
                loadError = e.message;
                return;
            }
            catch (Exception e) { loadError = e.Message; return; }
        });
    }

    private static async Task<T?> orNull<T>(Func<Task<T>> f) where T : class
    {
        try { return await f(); } catch { return null; }
    }

    /* The practice document: worked out by the server from an empty body, with the practice
       client and the catalog. Nothing is saved. */
    private void loadPractice()
    {
        Job.launch(async () =>
        {
            loadError = null;
            var api = this.api;
            try
            {
                /* Only the products are fetched: a practice has no customers to pick. */
                var freshItems = orNull(() => api.items());
                apply(await api.practiceDocument(JsonText.obj(
                    ("type", practice!), ("currency", "ILS"), ("lang", "he"),
                    ("lines", new List<JObj>()), ("payments", new List<JObj>()))));
                client = G.PRACTICE_CLIENT;
                clients = [G.PRACTICE_CLIENT];
                sendEmail = false;
                if (type?.hasPayments == true)
                {
                    editPay = 0;
                    payBuf = new PayBuf { date = G.today().toString() };
                }
                var peekedItems = api.peek<VList<Item>>(static a => a.items());
                var freshCatalog = peekedItems ?? await freshItems;
                items = freshCatalog?.ToList();
            }
            catch (ApiException e) { loadError = e.message; }
            catch (Exception e) { loadError = e.Message; }
        });
    }

    private async Task suggestPay(string baseId, string? clientId)
    {
        /* The document the receipt is based on; null when it can't be read. */
        var based = api.peek<DocDetail>(a => a.document(baseId))
            ?? await orNull(() => api.document(baseId));
        decimal? open = based == null ? null : G.openBalance(based.doc);
        /* The client's last payment method, when the catalog still knows it: a client usually
           pays the same way. Failing to read it changes nothing below. */
        string? clientMethod = null;
        if (clientId != null)
        {
            string? method = null;
            try { method = await api.clientLastPayment(clientId); }
            catch { }
            if (method != null && app.catalog?.method(method) != null) clientMethod = method;
        }
        /* Only a first row nobody touched is filled. */
        var b = payBuf with { };
        if (payments.Count == 0 && editPay == 0 && !b.touched)
        {
            // A method picked by hand is kept.
            if (clientMethod != null && !b.picked) b.method = clientMethod;
            decimal? left = null;
            /* An amount the client's page worked out for this receipt wins over what is open on
               the base document. */
            if (app.receiptHint is { } hint && hint.Item1 == docId)
            {
                left = hint.Item2;
                // The hint is used once and then cleared.
                app.receiptHint = null;
            }
            // Only a positive amount is filled. A zero or unknown balance leaves the amount as it
            // was.
            if ((left ?? open) is { } rest && rest > 0)
                b.amount = G.editable(rest);
            b.suggested = true;
            payBuf = fillBank(b);
            saveScratch();
        }
    }

    /* The document's details, lines and payments, from the server's answer. */
    private void apply(DocDetail d)
    {
        update(() =>
        {
            detail = d;
            lines = d.lines.ToList();
            payments = d.payments.ToList();
        });
    }

    /* The document in its state now, with one thing changed (a line list, a payment list, the
       type or the client). */
    private JObj body(List<Line>? lines = null, List<Payment>? payments = null, string? typeKey = null, string? clientId = null)
    {
        var doc = detail!.doc;
        var t = typeKey != null ? app.catalog?.type(typeKey) : null;
        t ??= type;
        // An unknown type is treated as having lines, so lines are not dropped from the body while
        // the catalog is missing.
        var hasLines = t?.hasLines ?? true;
        var noTerms = t != null && G.NO_TERMS_TYPES.Contains(t.key);
        /* The date the payment is owed, from the day of the issue and the terms: a type that
           doesn't work with terms is not given one. */
        string? due = hasLines && !noTerms && issueDate is { } d ? G.dueFrom(d, terms).toString() : null;
        /* A rate that isn't a positive number is sent as 1. */
        var rate = G.parseDecimal(this.rate) is { } r && r.signum() > 0 ? r : 1m;
        var ls = hasLines ? (lines ?? this.lines).Select(l => l.toJson()).ToList() : [];
        // Payments are sent only when the type is known to take them. Otherwise an empty list is
        // sent.
        var ps = t?.hasPayments == true ? (payments ?? this.payments).Select(p => p.toJson()).ToList() : [];
        var key = typeKey ?? doc.type;
        return JsonText.obj(
            ("type", key),
            ("clientId", isPractice ? null : clientId ?? doc.clientId),
            ("currency", currency),
            ("currencyRate", rate),
            ("title", StringExt.trim(title)),
            ("notes", StringExt.trim(notes)),
            ("lang", lang),
            ("roundAgorot", roundAgorot),
            ("dueDate", due),
            ("basedOnId", doc.basedOnId),
            ("brandId", app.business?.namesOn == true && !isPractice ? brandId : null),
            ("creditReason", key == "credit_invoice" ? StringExt.trim(creditReason) : null),
            ("creditRef", key == "credit_invoice" && doc.basedOnId == null && creditManual
                ? JsonText.obj(
                    ("number", StringExt.trim(creditRefNumber)),
                    ("date", creditRefDate?.toString() ?? ""))
                : null),
            ("lines", ls),
            ("payments", ps));
    }

    private async Task push(JObj body)
    {
        // Only a server error marks the save as failed. Other errors are rethrown with the flag
        // left as it was.
        try { await pushNow(body); saveFailed = false; }
        catch (Exception ex) { if (ex is ApiException) saveFailed = true; throw; }
    }

    /// <summary>
    /// Replace and then reread go through one lock, so the document applied is always the one this
    /// body produced.
    /// </summary>
    private Task pushNow(JObj body) => saveLock.withLock(async () =>
    {
        saving = true;
        try
        {
            DocDetail d;
            if (isPractice) d = await api.practiceDocument(body);
            else { await api.replaceDocument(docId, body); d = await api.document(docId); }
            apply(d);
            /* An amount not typed by hand stays what the document newly owes: after a line
               change a pre-filled payment would otherwise keep the total it was built with. */
            if (editPay >= payments.Count && !payBuf.touched && type?.hasLines == true)
                payBuf = payBuf with { amount = G.editable(remaining()) };
            dirty = false;
            saveError = null;
            savedTick += 1;
            if (!isPractice) app.bump();
        }
        finally { saving = false; }
    });

    /* Each change schedules a short save, so the most recent change always wins. */
    private void scheduleSave()
    {
        dirty = true;
        pendingSave?.cancel();
        pendingSave = Job.start(async () =>
        {
            // A newer change cancels the delay, and this save ends without sending, so only the
            // last change is pushed.
            try { await Coroutines.delay(700); } catch { return; }
            try { await push(body()); }
            catch (ApiException a)
            {
                /* The remembered style is no longer one the customer can pick: take it back,
                   say why once, and keep the rest of what was typed saving. */
                if (a.code == "bad_brand" && StringExt.isNotEmpty(brandId))
                {
                    brandId = "";
                    app.toast(a.message, null);
                    app.freshCheck(true);
                    // The save is retried with the style cleared, so the rest of what was typed
                    // still reaches the server.
                    scheduleSave();
                    return;
                }
                // The document stays dirty after a failure, so the next flush or change tries
                // again.
                saveError = a.message;
            }
            catch { } /* still dirty, so the screen shows it isn't saved yet */
        });
    }

    /* The PDF of what is on screen right now, flushing any pending save first so the page
       shows the last edit. */
    public async Task<DocPdf> previewPdf()
    {
        // Flushed first, so the cache key and the render both reflect the last edit.
        await flush();
        var date = issueDate?.toString();
        if (isPractice) return await api.practicePdf(body(), date);
        var key = previewKey();
        /* A rendering of exactly this document can already have arrived. */
        if (ready is { } done && done.draft == key) return done.pdf;
        /* Or still be on its way: it is waited for instead of rendering a second time. */
        if (readying is { } pending && pending.draft == key)
        {
            DocPdf? got = null;
            try { got = await pending.task; } catch { }
            // A background render that failed or was cancelled falls through to a fresh render
            // here.
            if (got != null)
            {
                ready = (key, got);
                return got;
            }
        }
        var made = await api.previewPdf(docId, date);
        ready = (key, made);
        return made;
    }

    /// <summary>
    /// The key is the whole body plus the date, so a cached PDF is reused only for exactly the same
    /// content.
    /// </summary>
    private string previewKey() => body().toString() + "|" + issueDate?.toString();

    /* Renders the document while the office is still writing it, so that what opens when the
       button is pressed is usually already there. A render of an older state is cancelled. */
    public void warmPreview()
    {
        if (isPractice || detail == null) return;
        Job.launch(async () =>
        {
            try { await flush(); } catch { return; }
            var key = previewKey();
            if (ready?.draft == key || readying?.draft == key) return;
            // An older render still running is cancelled; it can't match the new key.
            readying?.cts.Cancel();
            LorvarexApi api = this.api;
            string docId = this.docId;
            var date = issueDate?.toString();
            var cts = new CancellationTokenSource();
            var work = Cancel.run(cts.Token, () => Quiet.run(() => api.previewPdf(docId, date)));
            readying = (key, work, cts);
            try
            {
                ready = (key, await work);
            }
            catch { }
            // Cleared only if no newer render has replaced this one meanwhile.
            if (readying?.draft == key) readying = null;
        });
    }

    /* Saves what is on screen now when it is not saved yet; the pending autosave is cancelled
       first, so the two can't cross each other. */
    public async Task flush()
    {
        // The timed save is cancelled first, so it can't send an older body after this one.
        pendingSave?.cancel();
        // Nothing is sent when nothing changed or the document hasn't loaded, since body needs the
        // detail.
        if (dirty && detail != null) await push(body());
    }

    public void updateTitle(string v) { title = v; scheduleSave(); saveScratch(); }

    /* The reason: one of the ready ones, or a text of the office's own (null picks "other"). */
    public void pickCreditReason(string? r)
    {
        creditOther = r == null;
        if (r != null) creditReason = r;
        else if (G.CREDIT_REASONS.Contains(creditReason)) creditReason = "";
        scheduleSave();
    }
    public void updateCreditOther(string v) { creditReason = v; scheduleSave(); }
    public void updateCreditRefNumber(string v) { creditRefNumber = v.Length > 30 ? v.Substring(0, 30) : v; scheduleSave(); }
    public void updateCreditRefDate(LocalDate v) { creditRefDate = v; scheduleSave(); }
    public void updateNotes(string v) { notes = v; scheduleSave(); saveScratch(); }

    public void updateIssueDate(LocalDate v)
    {
        issueDate = v;
        scheduleSave();
        saveScratch(true);
    }

    public void clearIssueDate()
    {
        issueDate = null;
        scheduleSave();
        saveScratch(true);
    }

    public void updateTerms(int v) { terms = v; scheduleSave(); saveScratch(); }
    public void updateLang(string v) { lang = v; scheduleSave(); }
    public void updateRound(bool on) { roundAgorot = on; scheduleSave(); }

    public void setCurrency(string code, string r)
    {
        currency = code;
        // Shekels always carry a rate of 1, whatever was passed.
        rate = code == "ILS" ? "1" : r;
        scheduleSave();
        loadRate();
    }

    /* The current rate for the chosen currency, read from the server for every choice of it. */
    public void loadRate()
    {
        var cur = currency;
        rateInfo = null;
        if (cur == "ILS") return;
        var api = this.api;
        Job.launch(async () =>
        {
            RateInfo next;
            try { var (r, d) = await api.exchangeRate(cur); next = new RateInfo(r, d); }
            catch (ApiException e) { next = new RateInfo(error: e.message); }
            catch (Exception e) { next = new RateInfo(error: e.Message); }
            // A rate that arrives after the currency changed again is dropped, so the screen never
            // shows another currency's rate.
            if (currency == cur) rateInfo = next;
        });
    }

    /* Switching the client also switches the terms and the mail recipient that are pre-filled
       from it. Returns the job, for the picker to schedule. */
    public Job changeClient(Client c) => Job.start(async () =>
    {
        try
        {
            await push(body(clientId: c.id));
            client = c;
            app.rememberClient(c.id);
            terms = c.paymentTermsDays;
            emailTo = c.email;
            sendEmail = StringExt.isNotBlank(c.email);
            saveScratch();
            /* The style while still choosing a customer, so the lines saved next carry it. */
            brandFromClient(c.id);
            vatFromClient(c, lines.Count == 0);
        }
        catch (ApiException a) { app.toast(a.message, null); }
        catch { }
    });

    /* Creates a real document from what is on screen, for the given client. */
    public async Task<string> realDraftFor(Client c)
    {
        // The pending autosave is cancelled, so it can't write this screen's body over the
        // practice or current draft meanwhile.
        pendingSave?.cancel();
        // The body with its clientId replaced by the chosen client.
        var id = await api.createDocument(JsonText.obj(body().entries
            .Where(e => e.Item1 != "clientId")
            .Select(e => (e.Item1, (object?)e.Item2))
            .Append(("clientId", (object?)c.id)).ToArray()));
        app.rememberClient(c.id);
        app.bump();
        return id;
    }

    public void changeType(DocType t) => Job.launch(async () =>
    {
        try { await push(body(typeKey: t.key)); }
        catch (ApiException e) { app.toast(e.message, null); }
        catch { }
    });

    public void openLine(int i)
    {
        if (editLine == i)
        {
            /* Tapping the open line's own header closes it, except for a new line left
               empty. */
            if (i >= lines.Count && StringExt.isBlank(lineBuf.desc) && StringExt.isBlank(lineBuf.price)) return;
            editLine = -1;
        }
        else
            update(() =>
            {
                editLine = i;
                lineNew = i >= lines.Count;
                lineBuf = i < lines.Count ? LineBuf.of(lines[i]) : newLine();
            });
        lineError = null;
        saveScratch();
    }

    public void addLine() => openLine(lines.Count);

    /* Closing is allowed when no line is open, when a new line is still empty, or when the open
       line is valid. */
    public bool lineClosable => editLine < 0 || lineEmptyNew || lineFrom(lineBuf).Item1 != null;
    public bool lineEmptyNew => lineNew && StringExt.isBlank(lineBuf.desc) && StringExt.isBlank(lineBuf.price);

    private void closeLine()
    {
        lineSave?.cancel();
        update(() =>
        {
            linePending = false;
            editLine = -1;
            lineNew = false;
            lineBuf = new LineBuf();
            lineError = null;
        });
        saveScratch();
    }

    /* Fills the rent line (and the title) for a month: the existing rent line, else an empty
       line, else a new one. */
    public void setRentMonth(string text, decimal rent, bool inclVat, bool pick = true)
    {
        // Not while a line is open or after the document left draft.
        if (editLine >= 0 || notDraft) return;
        var nextTitle = pick || title.Trim().Length == 0 || title.StartsWith("שכר דירה")
            ? text : title;
        var at = lines.FindIndex(l => l.description.StartsWith("שכר דירה"));
        if (at < 0) at = lines.FindIndex(l => l.description.Length == 0 && l.unitPrice == 0m);
        var cur = at >= 0 ? lines[at] : new Line { vatKind = clientVat.Length > 0 ? clientVat : "standard" };
        // Nothing to do when the title and a priced rent line are already in place.
        if (title == nextTitle && cur.description == "שכר דירה" && cur.unitPrice != 0m)
            return;

        title = nextTitle;
        // A price is set only on a line with none. With vat included, the typed rent goes to both
        // the gross and the unit price.
        if (cur.unitPrice == 0m && cur.grossUnitPrice == null && rent > 0m)
            cur = inclVat ? cur with { grossUnitPrice = rent, unitPrice = rent } : cur with { unitPrice = rent };
        cur = cur with { description = "שכר דירה" };

        var next = lines.ToList();
        if (at >= 0) next[at] = cur;
        else next.Add(cur);
        Job.launch(async () =>
        {
            try { await push(body(lines: next)); saveScratch(); }
            catch (ApiException e) { app.toast(e.message, null); }
            catch { }
        });
    }

    public void removeLine(int i)
    {
        // Out-of-range indexes and removals while a line is open are ignored.
        if (i < 0 || i >= lines.Count || editLine >= 0) return;
        var next = lines.ToList();
        next.RemoveAt(i);
        Job.launch(async () =>
        {
            try { await push(body(lines: next)); estShift("lines", i); saveScratch(); }
            catch (ApiException e) { app.toast(e.message, null); }
            catch { }
        });
    }

    /* A move changes only the order: the lines are shown and sent in the new order at once,
       the estimate marks move with them, and an order the server refuses puts the old one
       back. */
    public void moveLine(int from, int to)
    {
        if (from == to || from < 0 || from >= lines.Count || to < 0 || to >= lines.Count || editLine >= 0)
            return;
        // The list and the marks as they were before the move, put back if the server refuses the
        // new order.
        var before = lines;
        var beforeEst = estimates;
        /* Just the order, never the content of a line. */
        var order = Enumerable.Range(0, lines.Count).ToList();
        var moved = order[from];
        order.RemoveAt(from);
        order.Insert(to, moved);
        var next = order.Select(k => before[k]).ToList();
        var at = new Dictionary<int, int>();
        // Maps each old index to its new one for the estimate keys. Moving from 0 to 2 with 3
        // lines gives order [1,2,0] and maps 1→0, 2→1, 0→2.
        for (var n = 0; n < order.Count; n++) at[order[n]] = n;
        // Shown in the new order before the server answers. A refusal restores both the lines and
        // the marks.
        lines = next;
        estimates = estimates.Select(k =>
        {
            var p = k.Split('.');
            if (p.Length != 3 || p[0] != "lines" || !int.TryParse(p[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var t) || !at.TryGetValue(t, out var n)) return k;
            return "lines." + n + "." + p[2];
        }).ToHashSet();
        Job.launch(async () =>
        {
            try { await push(body(lines: next)); saveScratch(); }
            catch (ApiException e)
            {
                lines = before;
                estimates = beforeEst;
                /* The order may have been refused for something that isn't the order: say what it was, never just that it wasn't saved. */
                app.toast(StringExt.isEmpty(e.message) ? "הסדר לא נשמר. נסו שוב" : e.message, null);
            }
            catch { }
        });
    }

    /* A new line starts with the client's vat kind, and with prices including vat when the
       business quotes that way (never for an exempt dealer). */
    private LineBuf newLine() => new LineBuf
    {
        vat = StringExt.isEmpty(clientVat) ? "standard" : clientVat,
        incVat = (app.business?.pricesIncludeVat ?? false) && app.business?.entityType != "osek_patur",
    };

    /* The setting that decides whether a new line opens with prices including vat, remembered
       for every later document. */
    public bool vatDefaultBusy
    {
        get { return _vatDefaultBusy; }
        private set { _vatDefaultBusy = value; notify(); }
    }
    private bool _vatDefaultBusy;
    public void makeVatDefault(bool on)
    {
        if (vatDefaultBusy) return;
        vatDefaultBusy = true;
        Job.launch(async () =>
        {
            try { app.business = await api.setPricesIncludeVat(on); }
            catch (ApiException e) { lineError = e.message; }
            catch { }
            finally { vatDefaultBusy = false; }
        });
    }

    /* Whether a new document opens with agora rounding on, remembered for every later one. */
    public bool roundDefaultBusy
    {
        get { return _roundDefaultBusy; }
        private set { _roundDefaultBusy = value; notify(); }
    }
    private bool _roundDefaultBusy;
    public void makeRoundDefault(bool on)
    {
        if (roundDefaultBusy) return;
        roundDefaultBusy = true;
        Job.launch(async () =>
        {
            try
            {
                app.business = await api.setRoundAgorot(on);
                app.toast(on ? "מעכשיו כל מסמך חדש: עם עיגול אגורות" : "מעכשיו כל מסמך חדש: בלי עיגול אגורות", null);
            }
            catch (ApiException e) { app.toast(e.message, null); }
            catch { }
            finally { roundDefaultBusy = false; }
        });
    }

    public void editLineBuf(LineBuf b)
    {
        update(() => { lineBuf = b; lineError = null; });
        saveScratch();
        scheduleLineSave();
    }

    /* The open line is saved as it is typed, after a short pause, so the running total the page
       shows equals what the document would become. */
    private void scheduleLineSave()
    {
        lineSave?.cancel();
        // Nothing is scheduled while no line is open or the line is not valid yet. The pending
        // mark is cleared too.
        if (editLine < 0 || lineFrom(lineBuf).Item1 == null)
        {
            linePending = false;
            return;
        }
        linePending = true;
        lineSave = Job.start(async () =>
        {
            try { await Coroutines.delay(700); } catch { return; }
            try { await saveLine(); }
            catch (ApiException a) { lineError = a.message; }
            catch { }
            linePending = false;
        });
    }

    /* What the line being edited says, or null with the message that says what is wrong with
       it. A blank price is not one. */
    private (Line?, string?) lineFrom(LineBuf b)
    {
        var d = StringExt.trim(b.desc);
        // An empty description becomes a general item in the document's language.
        var desc = StringExt.isEmpty(d) ? lang == "en" ? "General item" : "פריט כללי" : d;
        var qty = StringExt.isBlank(b.qty) ? 1m : G.parseDecimal(b.qty);
        // A missing or unreadable price is the first thing reported.
        if (G.parseDecimal(b.priceText) is not { } price) return (null, "יש להזין מחיר ליחידה");
        var disc = StringExt.isBlank(b.disc) ? 0m : G.parseDecimal(b.disc);
        // A blank quantity is 1, and a blank discount is 0. The quantity must be above 0, and the
        // discount between 0 and 100.
        if (qty is not { } q || q.signum() <= 0) return (null, "הכמות אינה תקינה");
        if (disc is not { } dc || dc.signum() < 0 || dc > 100) return (null, "ההנחה היא אחוז בין 0 ל-100");
        return (new Line
        {
            description = desc,
            quantity = q,
            unitPrice = price,
            discountPct = dc,
            vatKind = b.vat,
            unit = b.unit,
            catalogKey = b.sku,
            /* The price as typed, only while it includes vat on a taxable line: the server works
               the net price out of it. */
            grossUnitPrice = b.incVat && b.vat == "standard" ? price : null,
        }, null);
    }

    private async Task saveLine()
    {
        var at = editLine;
        // The index is read once, before any await, so closing the line meanwhile doesn't move the
        // save to another row.
        if (at < 0 || lineFrom(lineBuf) is not (Line line, _)) return;
        // An unchanged line is not sent again.
        if (at < lines.Count && lines[at] == line) return; /* nothing beyond what's stored */
        var next = lines.ToList();
        if (at < next.Count) next[at] = line;
        else next.Add(line);
        await push(body(lines: next));
        estClear("lines", at);
        saveScratch();
    }

    /* Typing the name of a catalog product fills in its catalog number and price; any other
       name clears the catalog number. */
    public void editLineDesc(string desc)
    {
        var b = lineBuf with { desc = desc };
        var name = StringExt.trim(desc);
        var hit = items?.FirstOrDefault(i => i.name == name);
        // A name that matches no product clears the catalog number, but only once the catalog has
        // loaded.
        if (hit != null) b = withItem(b, hit);
        else if (items != null) b.sku = "";
        editLineBuf(b);
    }

    public void pickSuggestion(string text) => editLineBuf(lineBuf with { desc = text, sku = "" });

    /* Offered on a line that names a product the catalog doesn't have, so the next line of
       this name is filled from it. */
    public bool canSaveToCatalog
    {
        get
        {
            var name = StringExt.trim(lineBuf.desc);
            /* Never in a practice document. */
            return StringExt.isNotEmpty(name) && !isPractice && name != catSaved
                   && !(items ?? []).Any(i => i.name == name);
        }
    }

    public void saveToCatalog()
    {
        var b = lineBuf;
        var name = StringExt.trim(b.desc);
        if (StringExt.isEmpty(name) || catSaving) return;
        /* The price as typed is what is kept; the net is worked out with the document's vat rate
           when the line says the price includes vat. A price that isn't a number or is negative
           is kept as 0. */
        var price = G.parseDecimal(b.priceText) is { } p && p.signum() >= 0 ? p : 0m;
        var rate = detail?.doc.vatRate ?? 0m;
        // Vat is taken out only for a taxable line typed with vat, a positive document rate, and a
        // business that is not osek_patur.
        var pays = b.incVat && b.vat == "standard" && rate.signum() > 0 && app.business?.entityType != "osek_patur";
        // Net price kept in the catalog, at four decimals rounded half up, with trailing zeros
        // dropped. A price of 117 at a rate of 0.17 gives 100. A price of 10 at 0.17 gives 8.547.
        var net = ((pays ? price / (1m + rate) : price).setScale(4, DecimalRounding.halfUp)).stripTrailingZeros();
        decimal? gross = pays ? price : null;
        catSaving = true;
        lineError = null;
        Job.launch(async () =>
        {
            try
            {
                var id = await api.createItem(new Item { id = "", name = name, unitPrice = net, grossUnitPrice = gross });
                var all = (items ?? []).Append(new Item { id = id, name = name, unitPrice = net, grossUnitPrice = gross })
                    .ToList();
                items = all.OrderBy(i => i.name, StringComparer.Ordinal).ToList();
                catSaved = name;
            }
            catch (ApiException e) { lineError = e.message; }
            catch { }
            finally { catSaving = false; }
        });
    }

    public void pickItem(Item it) => editLineBuf(withItem(lineBuf with { desc = it.name }, it));

    /* The catalog product's number and price, the price shown with or without vat as the line
       asks (only a taxable line has a vat rate at all). */
    private LineBuf withItem(LineBuf b, Item it)
    {
        // Only a taxable line has a rate: the document's, else the business's, else 0.
        var rate = b.vat == "standard" ? detail?.doc.vatRate ?? app.business?.vatRate ?? 0m : 0m;
        var (price, exact, gross) = G.catalogPrice(it, rate, b.incVat);
        return b with { sku = it.sku, price = price, exact = exact, incVat = gross };
    }

    /* The vat rate of the open line's vat kind right now. */
    public decimal pickRate => lineBuf.vat == "standard" && app.business?.entityType != "osek_patur"
        ? detail?.doc.vatRate ?? app.business?.vatRate ?? 0m
        : 0m;

    public void commitLine()
    {
        lineSave?.cancel();
        linePending = false;
        var at = editLine;
        if (at < 0) return;
        if (lineEmptyNew) // see lineClosable: no request, no state, no save.
        {
            // An empty row that already exists on the document is removed. A new empty row is just
            // closed, with nothing sent.
            if (at < lines.Count) removeOpenLine(at);
            else closeLine();
            return;
        }
        var (line, bad) = lineFrom(lineBuf);
        if (line is null)
        {
            lineError = bad;
            return;
        }
        Job.launch(async () =>
        {
            try
            {
                // Sent only when the line differs from what the document holds.
                if (at >= lines.Count || lines[at] != line)
                {
                    var next = lines.ToList();
                    if (at < next.Count) next[at] = line; else next.Add(line);
                    await push(body(lines: next));
                }
                estClear("lines", at);
                closeLine();
            }
            catch (ApiException a) { lineError = a.message; }
            catch { }
        });
    }

    public void cancelLine()
    {
        lineSave?.cancel();
        linePending = false;
        var at = editLine;
        if (lineNew && at >= 0 && at < lines.Count) removeOpenLine(at);
        else closeLine();
    }

    private void removeOpenLine(int i)
    {
        var next = lines.ToList();
        next.RemoveAt(i);
        Job.launch(async () =>
        {
            try { await push(body(lines: next)); estShift("lines", i); closeLine(); }
            catch (ApiException a) { lineError = a.message; }
            catch { }
        });
    }

    public void deleteLine()
    {
        lineSave?.cancel();
        linePending = false;
        int at = editLine;
        // A new row not yet saved is simply closed.
        if (at >= lines.Count) { closeLine(); return; }
        removeOpenLine(at);
    }

    /* What is left of the total after the payments, for a document with lines; null when
       nothing is. */
    private decimal? remaining()
    {
        if (detail is not { } d) return null;
        if (type?.hasLines != true) return null;
        // A payment with no amount counts as 0. Nothing left, or an overpayment, gives null.
        var r = d.doc.total - payments.Aggregate(0m, (s, p) => s + p.amount.GetValueOrDefault());
        return r.signum() > 0 ? r : null;
    }

    public void openPay(int i)
    {
        if (editPay == i) editPay = -1;
        else update(() =>
        {
            editPay = i;
            payBuf = i < payments.Count ? PayBuf.of(payments[i])
                : fillBank(new PayBuf { date = (issueDate ?? G.today()).toString(), amount = G.editable(remaining()) });
        });
        payError = null;
        saveScratch();
    }

    public void addPay() => openPay(payments.Count);
    public void editPayBuf(PayBuf b)
    {
        update(() => { payBuf = b; payError = null; });
        saveScratch();
    }

    /* The bank account the client already pays from fills a payment row whose method takes
       one, once per row, and only where nothing of bank, branch or account was typed. */
    public void editPayMethod(string key) => editPayBuf(fillBank(payBuf with { method = key, picked = true }));

    private PayBuf fillBank(PayBuf b)
    {
        if (client?.bank is not { } saved) return b;
        // Filled only for a method that needs a bank, a saved account that has content, and a row
        // not filled before. The flag makes this happen once per row.
        if (app.catalog?.method(b.method)?.needsBank != true || b.acctFilled || !saved.has) return b;
        var filled = b with { acctFilled = true };
        // Anything already typed in bank, branch or account is kept, and the row is only marked as
        // filled.
        if (StringExt.isNotBlank(b.bank) || StringExt.isNotBlank(b.branch) || StringExt.isNotBlank(b.account))
            return filled;
        return filled with { bank = saved.bank, branch = saved.branch, account = saved.account };
    }

    /* Saving a payment that mentions a bank account which is not the client's own: offer
       to save it as the client's account. Only with the permission to edit clients. */
    private void offerBank(Payment p)
    {
        if (isPractice || client is not { } c) return;
        var entered = new BankAccount
        {
            bank = p.bankCode,
            branch = p.branchCode,
            account = p.accountNumber,
        };
        // The key ties a dismissal to this client and this account, so dismissing it doesn't
        // silence offers for another account.
        var offerKey = c.id + ":" + entered.key();
        /* The client's own account, or one already dismissed, is not asked about. */
        var changed = app.catalog?.method(p.methodKey)?.needsBank == true && entered.has
            && entered.key() != c.bank.key() && bankDismissed != offerKey;
        // An unchanged account, or one without the permission to edit clients, clears any offer
        // shown.
        bankOffer = app.can("clients.edit") && changed
            ? new BankOffer { clientName = c.name, entered = entered, saved = c.bank.has ? c.bank : null }
            : null;
    }

    private string bankDismissed = "";

    public void dismissBankOffer()
    {
        if (bankOffer is not { } o) return;
        bankDismissed = client?.id + ":" + o.entered.key();
        bankOffer = null;
    }

    public void saveBankOffer() => Job.launch(async () =>
    {
        if (bankOffer is not { } o) return;
        if (client is not { } c) return;
        try
        {
            await api.saveClientBank(c.id, o.entered);
            /* At once: the copy in the editor and the list the pickers read. */
            var updated = c with { bank = o.entered };
            client = updated;
            clients = clients.Select(x => x.id == c.id ? updated : x).ToList();
            bankOffer = o with { done = true };
            app.bump();
            // The done mark is cleared after the pause only if no newer offer took its place.
            await Coroutines.delay(3200);
            if (bankOffer?.done == true) bankOffer = null;
        }
        catch (ApiException a) { app.toast(a.message, null); }
        catch { }
    });

    public void commitPay()
    {
        var b = payBuf;
        var parsedAmount = G.parseDecimal(b.amount);
        var m = app.catalog?.method(b.method);
        // Checks run in order and only the first problem is shown.
        if (m == null) payError = "יש לבחור אמצעי תשלום";
        else if (parsedAmount is not { } a || a.signum() <= 0) payError = "יש להזין סכום";
        else if (G.parseIso(b.date) == null) payError = "יש לבחור תאריך";
        else if (m.needsCheque && StringExt.isBlank(b.cheque)) payError = "יש להזין מספר שיק";
        else if (StringExt.isNotBlank(b.last4) && (b.last4.Length != 4 || !b.last4.All(CharExt.isDigit)))
            payError = "יש לשמור ארבע ספרות אחרונות בלבד";
        else payError = null;
        var p = payError == null && m != null ? new Payment
        {
            methodKey = b.method,
            amount = parsedAmount,
            paidDate = b.date,
            bankCode = m.needsBank ? StringExt.trim(b.bank) : "",
            branchCode = m.needsBank ? StringExt.trim(b.branch) : "",
            accountNumber = m.needsBank ? StringExt.trim(b.account) : "",
            chequeNumber = m.needsCheque ? StringExt.trim(b.cheque) : "",
            chequeDue = m.needsCheque ? b.chequeDue : "",
            cardLast4 = m.needsCard ? b.last4 : "",
            cardBrand = m.needsCard ? StringExt.trim(b.brand) : "",
            installments = m.needsCard && int.TryParse(b.installments, System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0,
            reference = StringExt.trim(b.reference),
        } : null;
        if (p == null) return;
        var at = editPay;
        var next = payments.ToList();
        // The edited row is replaced, or a new one is appended when the index is past the list.
        if (at < next.Count) next[at] = p; else next.Add(p);
        Job.launch(async () =>
        {
            try
            {
                await push(body(payments: next));
                estClear("payments", at);
                update(() => { editPay = -1; payBuf = new PayBuf(); });
                saveScratch();
                offerBank(p);
                payCommits += 1;
            }
            catch (ApiException e) { payError = e.message; }
            catch { }
        });
    }

    public void deletePay()
    {
        int at = editPay;
        // An unsaved new row is just closed, with no request.
        if (at >= payments.Count) { update(() => { editPay = -1; payBuf = new PayBuf(); }); saveScratch(); return; }
        var next = payments.ToList();
        next.RemoveAt(at);
        Job.launch(async () =>
        {
            try
            {
                await push(body(payments: next)); estShift("payments", at);
                update(() => { editPay = -1; payBuf = new PayBuf(); });
                saveScratch();
            }
            catch (ApiException e) { payError = e.message; }
            catch { }
        });
    }

    /* What still stands between what is on screen and issuing it, in the words to show, or
       null when nothing does. The server has the final word: this is only what can be checked
       on the screen. */
    public string? issueBlocker()
    {
        if (type is not { } t) return "סוג המסמך אינו מוכר";
        if (detail?.doc is not { } d) return "המסמך עדיין נטען";
        if (!isPractice && api.devEmpty) return "מצב בדיקה ״משתמש בלי לקוחות״: כאן לא מפיקים מסמך אמיתי. כדי להפיק, מכבים את המצב בהגדרות.";
        if (editLine >= 0) return "יש שורה פתוחה לעריכה. לחצו ״עדכן״ או סגרו אותה";
        if (editPay >= 0) return "יש תשלום פתוח לעריכה. לחצו ״עדכן״ או סגרו אותו";
        if (t.hasLines && lines.Count == 0) return "אין שורות במסמך";
        if (t.hasPayments && payments.Count == 0) return "אין תשלומים במסמך";
        // Payments must add up to exactly the total on a document with both lines and payments.
        if (t.hasLines && t.hasPayments && d.paidTotal != d.total) return "סכום התשלומים אינו שווה לסכום המסמך";
        if (d.clientId == null && !isPractice) return "לפני ההפקה בוחרים לקוח";
        /* The issue date: chosen, not in the future, and inside the window the books allow. */
        var dateProblem = dateBlocker();
        if (dateProblem != null) return dateProblem;
        // Needs at least one address, and every typed address must be valid.
        if (sendEmail && (!emailRecipients.Contains('@') || G.mailSplit(emailTyped).Any(a => !G.mailOk(a))))
            return "כתובת המייל אינה תקינה";
        return null;
    }

    /* What is wrong with the issue date, or null when nothing is. */
    public string? dateBlocker()
    {
        if (!canPickDate()) return minIssueText();
        if (issueDate is not { } d) return "לא נבחר תאריך למסמך. בוחרים אותו ב״פרטי מסמך״";
        if (d.isAfter(G.today())) return "אין להפיק מסמך בתאריך עתידי";
        if (pickMin() is { } min && d.isBefore(min))
            return earlierOn() ? earlierMinText(min) : minIssueText();
        return null;
    }

    /* Whether the server lets this document take a date from the earlier window. */
    public bool canIssueEarlier() => detail?.canIssueEarlier == true;

    /* Whether the earlier window is in use, and the earliest date the picker allows. */
    public bool earlierOn() => earlierDate && canIssueEarlier();
    public LocalDate? pickMin() => earlierOn() ? detail?.earlierMinIssueDate : detail?.minIssueDate;
    public void setEarlierDate(bool on)
    {
        earlierDate = on;
        /* Leaving the earlier window clears a date that is no longer inside the normal one. */
        if (!on && issueDate is { } d && detail?.minIssueDate is { } min && d.isBefore(min)) clearIssueDate();
    }

    public string? minIssueText()
    {
        var d = detail;
        if (d == null) return null;
        if (d.booksLockedUntil is { } locked) return "הספרים נעולים עד " + G.heDate(locked);
        // The credit's base date is named when it is not before the minimum, because it is then
        // what sets the limit.
        if (d.creditBaseDate is { } b && d.minIssueDate is { } min1 && !b.isBefore(min1))
            return creditBaseText(b);
        if (d.minIssueDate is { } min2) return "המסמך האחרון מסוג זה הופק ב-" + G.heDate(min2);
        return null;
    }

    private string? earlierMinText(LocalDate min)
    {
        if (detail?.creditBaseDate is { } b && !b.isBefore(min)) return creditBaseText(b);
        // The earlier minimum is the day after the lock, so the lock ends the day before it.
        return "הספרים נעולים עד " + G.heDate(min.minusDays(1));
    }

    private string creditBaseText(LocalDate @base)
    {
        if ((detail?.doc.creditOf.Count ?? 0) <= 1)
            return "החשבונית שהזיכוי מזכה הופקה ב-" + G.heDate(@base);
        return "האחרונה מהחשבוניות שהזיכוי מזכה הופקה ב-" + G.heDate(@base);
    }

    /* A date can be picked unless the earliest allowed one is still in the future. */
    public bool canPickDate() => !(detail?.minIssueDate is { } m && m.isAfter(G.today()));

    /* Issues the document and says how it went. */
    public async Task<IssueOutcome> issue()
    {
        // A second press while one issue is running returns at once.
        if (issuing) return new IssueOutcome.failed("ההפקה כבר בדרך", false);
        issuing = true;
        try
        {
            await flush();
            if (isPractice)
            {
                /* Nothing reaches the server: only the screen's own checks. */
                if (issueBlocker() is { } why) return new IssueOutcome.failed(why, false);
                return new IssueOutcome.practiced();
            }
            if (issueDate is not { } date) return new IssueOutcome.failed("לא נבחר תאריך למסמך. בוחרים אותו ב״פרטי מסמך״", false);
            var baseId = detail?.doc.basedOnId;
            var cancelBase = baseId != null && detail?.doc.type == "credit_invoice" && cancelOriginal;
            var r = await app.grave(() => api.issue(docId, date.toString(), allocLater, sendEmail,
                emailRecipients, attachPdf, cancelBase, earlierOn(), noAllocation));
            var extra = "";
            var many = (detail?.doc.creditOf.Count ?? 0) > 1;
            if (baseId != null && r.doc.type == "credit_invoice" && cancelBase)
            {
                if (r.original is { } orig && many)
                    extra = orig.cancelled ? " · החשבוניות המקוריות סומנו כמבוטלות"
                        : " · לא כל החשבוניות המקוריות סומנו כמבוטלות: " + orig.message;
                else if (r.original is { } o1)
                    extra = o1.cancelled ? " · המסמך המקורי סומן כמבוטל" : " · המסמך המקורי לא סומן כמבוטל: " + o1.message;
                else
                {
                    // The server said nothing about the original, so it is cancelled here. A
                    // refusal is reported, not thrown.
                    try { await app.grave(() => api.cancel(baseId, docId)); extra = " · המסמך המקורי סומן כמבוטל"; }
                    catch (ApiException e) { extra = " · המסמך המקורי לא סומן כמבוטל: " + e.message; }
                }
            }
            // The screen state is dropped once issued, so reopening doesn't restore rows of an
            // issued document.
            dropState();
            app.bump();
            /* What was just issued is likely sent next: its PDF is prepared in the background.
               Errors are silent: nothing of what was just issued depends on it. */
            if (app.can("documents.send")) Job.launch(async () =>
            {
                try { await Quiet.run(async () => { await api.warmIssuedPdf(r.doc.id); return 0; }); }
                catch { }
            });
            /* The numbers shown from now on: the counter just moved. */
            await app.refreshCatalog();
            // Only the last nine characters of the allocation number are shown.
            var alloc = r.doc.allocationNumber is { } an ? " · מספר הקצאה " + StringExt.takeLast(an, 9) : "";
            var email = r.email?.message ?? "";
            var mail = StringExt.isNotBlank(email) ? " · " + email : "";
            return new IssueOutcome.issued(I18n.t(G.issuedText(r.doc.type, r.doc.typeName, r.doc.shownNumber)) + I18n.t(alloc) + I18n.t(extra) + I18n.t(mail));
        }
        catch (ApiException e)
        {
            // These errors don't prove a failure, so the document is read back. A status other
            // than draft means it was issued, or is still issuing.
            if (e.code is "timeout" or "network" or "not_draft" or "document_frozen")
            {
                /* The call is not known to have failed: the document may already be issued, so
                   the server is asked. */
                Doc? cur = null;
                try { cur = (await api.document(docId)).doc; } catch { }
                if (cur != null && cur.status != "draft")
                {
                    dropState();
                    app.bump();
                    var shown = G.issuedText(cur.type, cur.typeName, cur.shownNumber);
                    // A status of issuing is reported as waiting, not as done.
                    return cur.status == "issuing" ? new IssueOutcome.pending(shown) : new IssueOutcome.issued(shown);
                }
            }
            switch (e.code)
            {
                /* The allocation number is held up or refused: the document waits for it. */
                case "allocation_held" or "allocation_busy" or "allocation_failed"
                    or "allocation_rejected" or "allocation_invalid" or "allocation_decided"
                    or "allocation_incomplete":
                    app.bump();
                    return new IssueOutcome.pending(e.message);
                /* The consent is not in place yet: the screen offers to issue later. */
                case "ita_consent_missing":
                    return new IssueOutcome.failed(e.message, true);
                /* The client has no tax id: issuing without vat is offered, unless no allocation
                   was asked for. */
                case "client_tax_id_required":
                    // When no allocation was asked for, issuing without vat is not offered.
                    return noAllocation
                        ? new IssueOutcome.failed(e.message, false)
                        : new IssueOutcome.noVat(e.message);
                default:
                    return new IssueOutcome.failed(StringExt.ifEmpty(e.message, "ההפקה נכשלה"), false);
            }
        }
        catch { return new IssueOutcome.failed("ההפקה נכשלה", false); }
        finally { issuing = false; }
    }

    public async Task deleteDraft()
    {
        pendingSave?.cancel();
        await api.deleteDocument(docId);
        dropState();
        app.bump();
    }

    /* A new draft with nothing of its own (no line, payment, title or notes, nothing typed):
       leaving it removes the empty shell instead of leaving one behind. A document based on
       another is kept. */
    private bool abandonedEmpty()
    {
        if (isPractice || detail?.doc is not { } doc) return false;
        if (!doc.isDraft || notDraft || issuing || doc.basedOnId != null) return false;
        if (lines.Count > 0 || payments.Count > 0) return false;
        if (StringExt.isNotBlank(title) || StringExt.isNotBlank(notes)) return false;
        if (StringExt.isNotBlank(lineBuf.desc) || StringExt.isNotBlank(lineBuf.price)) return false;
        return StringExt.isBlank(payBuf.amount) || !payBuf.touched;
    }

    /* Set once leaving removed the empty document. */
    public bool discarded
    {
        get { return _discarded; }
        private set { _discarded = value; notify(); }
    }
    private bool _discarded;

    /* Leaving must not lose the last edits: an empty shell is removed, anything else is saved
       and its screen state sent. */
    private async Task saveBeforeLeaving()
    {
        // An empty shell is deleted instead of saved. A failed delete is ignored.
        if (abandonedEmpty())
        {
            pendingSave?.cancel();
            dropState();
            try { await api.deleteDocument(docId); discarded = true; }
            catch (ApiException) { }
            return;
        }
        /* A failed save still leaves the screen state, which is sent next. */
        try { await flush(); } catch (ApiException) { }
        await sendState();
    }

    public void onCleared()
    {
        // Runs once, and only for a model that was started.
        if (cleared || !started) return;
        cleared = true;
        var app = this.app;
        var api = this.api;
        var docId = this.docId;
        /* Gone for good now: a reopened document gets its own model. */
        app.dropUnsaved(this);
        if (discarded || isPractice) return;
        if (abandonedEmpty())
        {
            pendingSave?.cancel();
            dropState();
            // Detached, because the model is going away and no one awaits it.
            app.detached(async () => { await api.deleteDocument(docId); app.bump(); });
            return;
        }
        /* Whatever was never delivered to the server is sent on its own. */
        if (unsentState is { } state) app.detached(() => api.saveDraftState(docId, state));
    }

    /* A copy of what is on screen but not in the document itself: the open rows, the issue
       date, the delivery choices. Kept on this device at once and sent to the server shortly
       after; on opening, the more recent of the two is restored. The time is the moment of the
       change. user marks a change whose saving the screen shows. */
    private void saveScratch(bool user = false)
    {
        if (isPractice) return;
        var state = JsonText.obj(
            ("editLine", editLine),
            ("line", lineBuf.toJson()),
            ("editPay", editPay),
            ("pay", payBuf.toJson()),
            ("docDate", issueDate?.toString()),
            ("terms", terms),
            ("sendEmail", sendEmail),
            ("emailTo", emailTo),
            ("attachPdf", attachPdf),
            ("estimates", estimates.OrderBy(x => x, StringComparer.Ordinal).ToList()),
            ("at", Clock.nowMillis()));
        // Written to this device at once, so a crash before the send still keeps it.
        app.store.setEditorScratch(docId, state.toString());
        unsentState = state;
        // Only changes made by hand show as saving on the screen.
        if (user) { stateUser = true; statePending = true; }
        statePush?.cancel();
        // Sent after 0.8 seconds of quiet; each new change restarts the wait.
        statePush = Job.start(async () =>
        {
            try { await Coroutines.delay(800); } catch { return; }
            await sendState();
        });
    }

    /* Sends the latest screen state; it stays unsent until the server took that very copy. */
    private async Task sendState()
    {
        if (unsentState is not { } state) return;
        try
        {
            await api.saveDraftState(docId, state);
            // Clear the unsent copy only if no newer screen state replaced it during the await.
            // Otherwise a change made while this one was in flight would be marked as delivered
            // and never sent.
            if (ReferenceEquals(unsentState, state))
            {
                unsentState = null;
                if (stateUser)
                {
                    stateUser = false;
                    statePending = false;
                    saveFailed = false;
                    savedTick += 1;
                }
            }
        }
        catch
        {
            // Only a change made by hand reports its failure; the copy stays unsent for the next
            // try.
            if (stateUser)
            {
                statePending = false;
                saveFailed = true;
            }
        }
    }

    private void dropState()
    {
        statePush?.cancel();
        unsentState = null;
        stateUser = false;
        statePending = false;
        app.store.setEditorScratch(docId, null);
    }

    /* A delivery choice changed by hand: saved with the screen state, and shown as saving. */
    public void touchDelivery() => saveScratch(true);

    /* The saved recipients plus valid addresses typed but not yet added, without repeats and at
       most five. */
    public string emailRecipients
    {
        get
        {
            var seen = new HashSet<string>();
            // Repeats are compared without case. Typed addresses count only when valid, and at
            // most five are kept.
            return string.Join(", ", G.mailSplit(emailTo)
                .Concat(G.mailSplit(emailTyped).Where(G.mailOk))
                .Where(a => seen.Add(a.ToLowerInvariant())).Take(5));
        }
    }

    /* Takes what is typed into the list of recipients; false when it isn't an email. */
    public bool addEmail()
    {
        if (!addEmails(emailTyped)) return false;
        emailTyped = "";
        return true;
    }

    /* A list of emails pasted or typed with separators: each one that isn't there yet is
       added, and the whole thing is refused when any of them isn't an email. */
    public bool addEmails(string text, bool send = false)
    {
        var list = G.mailSplit(text);
        // Empty input counts as done.
        if (list.Count == 0) return true;
        // One invalid address refuses the whole paste, and nothing of it is added.
        if (list.Any(a => !G.mailOk(a))) return false;
        var recipients = new List<string>(G.mailSplit(emailTo));
        foreach (var a in list)
            if (recipients.All(x => x.ToLowerInvariant() != a.ToLowerInvariant())) recipients.Add(a);
        // The list is capped at five; addresses past that are dropped.
        emailTo = string.Join(", ", recipients.Take(5));
        if (send) sendEmail = true;
        touchDelivery();
        return true;
    }

    /* Takes an address out of the saved recipients. */
    public void removeEmail(int i)
    {
        // Removed by its position in the split list.
        emailTo = string.Join(", ", G.mailSplit(emailTo).Where((_, k) => k != i));
        touchDelivery();
    }

    /* Brings back the screen state: the copy on this device or the one on the server,
       whichever is more recent. */
    private bool restoreScratch()
    {
        var copy = JsonParser.parseObj(app.store.editorScratch(docId));
        var state = new[] { copy, detail?.draftState }.Where(p => p != null)
            .Aggregate((JObj?)null, (m, p) => m == null || (p!.@long("at") ?? 0) > (m.@long("at") ?? 0) ? p : m);
        if (state == null) return false;
        update(() =>
        {
            // A saved row index past the end becomes the slot for a new row. For example, a stored
            // 5 with 3 lines opens row 3 as new, so the index never points past the list.
            editLine = Math.Min(state.@int("editLine") ?? -1, lines.Count);
            lineNew = editLine >= lines.Count;
            if (state.obj("line") is { } b) lineBuf = LineBuf.of(b);
            // Same clamp as for lines: an index beyond the payments opens the new-payment slot.
            editPay = Math.Min(state.@int("editPay") ?? -1, payments.Count);
            if (state.obj("pay") is { } p) payBuf = PayBuf.of(p);
            // A saved date that is now in the future is dropped rather than restored, since
            // issuing on it would be refused.
            if (G.parseIso(state.str("docDate")) is { } d && !d.isAfter(G.today())) issueDate = d;
            if (state.@int("terms") is { } t) terms = t;
            if (state.has("sendEmail")) sendEmail = state.@bool("sendEmail");
            if (state.str("emailTo") is { } e) emailTo = e;
            attachPdf = state.@bool("attachPdf");
            estimates = state.strings("estimates").ToHashSet();
        });
        return true;
    }
    private bool cleared;


    private Job? lineSave;

    /* How issuing went. */
    public abstract record IssueOutcome
    {
        public sealed record issued(string message): IssueOutcome;
        /* Issued, waiting for the allocation number. */
        public sealed record pending(string message): IssueOutcome;
        public sealed record failed(string message, bool offerLater = false): IssueOutcome;
        public sealed record noVat(string message): IssueOutcome;

        /* Practice: the draft's checks passed, nothing went to the office. */
        public sealed record practiced() : IssueOutcome;
    }

    /* A currency's rate and the date it is from, or the error reading it. */
    public sealed record RateInfo(string rate = "", string date = "", string? error = null);
}
