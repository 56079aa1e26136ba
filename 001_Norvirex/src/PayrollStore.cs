using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norvirex;

/// <summary>
/// שכר בעריכה — מצב היד לפני השמירה
/// </summary>
public sealed record PayrollEdit {
    public string month { get; set; } = "";
    public bool monthLocked { get; set; }
    public Dictionary<string, string> amounts { get; set; } = new();
    public List<string> unsure { get; set; } = new();
    public List<PayrollCheck> checks { get; set; } = new();
    public string kind { get; set; } = "";
    public bool existing { get; set; }
    public string readError { get; set; } = "";
    public List<PayrollFile> uploads { get; set; } = new();
    public bool remind { get; set; }
    public string key { get; set; } = "";
    public string employerTaxId { get; set; } = "";
    public string deductionsFile { get; set; } = "";
    public List<string> miss { get; set; } = new();
}

/// <summary>
/// מאגר העריכה — ניהול שכר
/// </summary>
public sealed class PayrollStore : Observable {
    /// <summary>
    /// The one store.
    /// </summary>
    public static readonly PayrollStore shared = new();

    /// <summary>
    /// One edit at a time.  <see cref="PayrollEdit.key"/> identifies it.
    /// </summary>
    private PayrollEdit? _edit;
    /// <summary>
    /// Assigning a whole new edit notifies here; changing its fields in place needs editChanged
    /// instead.
    /// </summary>
    public PayrollEdit? edit {
        get => _edit;
        set {
            _edit = value;
            notify();
        }
    }

    /// <summary>
    /// Set while a monthly card is being edited onscreen.
    /// </summary>
    private PayrollMonth? _month;
    public PayrollMonth? month {
        get => _month;
        set {
            _month = value;
            notify();
        }
    }

    /// <summary>
    /// The fetched list.  Readers handle <c>null</c> — "not loaded" and "loaded, empty" are
    /// different statements and the screen draws differently for each.
    /// </summary>
    private List<PayrollMonth>? _list;
    /// <summary>
    /// Setting null returns the screen to its not-loaded state, which draws differently from an
    /// empty list.
    /// </summary>
    public List<PayrollMonth>? list {
        get => _list;
        set {
            _list = value;
            notify();
        }
    }

    /// <summary>
    /// Notify after an in-place mutation of the edit's fields — <c>edit.amounts[key] = …</c> —
    /// which no setter intercepts, so the screen redraws.
    /// </summary>
    public void editChanged() => notify();

    /// <summary>
    /// A new key per edit: 16 uppercase hex characters from a GUID behind a "pr-" prefix, 19
    /// characters in all.
    /// </summary>
    public static string key() => "pr-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();

    /// <summary>
    /// Puts a fresh upload into the editable state.
    /// </summary>
    public void startEdit(PayrollUpload u) {
        // A fresh dictionary is built, so later edits to the edit's amounts do not write back into
        // the upload's dictionary.
        Dictionary<string, string> amounts = new();
        // Every field in PayrollFields.KEYS gets an entry, missing or null amounts becoming empty
        // strings, so the editor can index amounts by any known key; keys outside that list are
        // dropped.
        foreach (string key in PayrollFields.KEYS)
            amounts[key] = u.amounts.GetValueOrDefault(key) ?? "";
        // Both assignments run inside one update call, so the screen sees the new edit and the
        // cleared month together rather than a half-switched state.
        update(() => {
            edit = new PayrollEdit {
                month = u.month,
                monthLocked = false,
                amounts = amounts,
                unsure = u.read ? u.unsure : new(),
                checks = u.checks,
                kind = u.kind,
                existing = u.existing,
                readError = u.readError,
                uploads = [u.file],
                remind = true,
                key = key(),
                employerTaxId = u.employerTaxId,
                deductionsFile = u.deductionsFile,
            };
            // Clearing the monthly card means only the new upload's edit is on screen; an open
            // month is left behind without being saved.
            month = null;
        });
    }

    /// <summary>
    /// The selected tab, "summary" by default; its setter does not notify, so changing it alone
    /// redraws nothing.
    /// </summary>
    public string pick { get; set; } = "summary";
}
