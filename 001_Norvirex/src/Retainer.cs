
/*
 * Describes a client's retainer, a bank of hours with a monthly fee over a validity window, built
 * from a JObj by Retainer.of. The hour figures hoursBank, used and left are each read as stored,
 * none derived from the others here, and covers tests a date against the window.
 */
namespace Norvirex;

/// <summary>
/// As a record, equality and with expressions work over all eleven backing fields.
/// </summary>
public sealed record Retainer
{
    string _id = "";
    string _clientId = "";
    string _clientName = "";
    decimal _hoursBank = 0;
    decimal _used = 0;
    decimal _left = 0;
    decimal _monthlyFee = 0;
    string _validFrom = "";
    string _validUntil = "";
    bool _active = false;
    string _notes = "";
    public string id
    {
        get
        {
            return _id;
        }
        set
        {
            _id = value;
        }
    }
    public string clientId
    {
        get
        {
            return _clientId;
        }
        set
        {
            _clientId = value;
        }
    }
    public string clientName
    {
        get
        {
            return _clientName;
        }
        set
        {
            _clientName = value;
        }
    }
    public decimal hoursBank
    {
        get
        {
            return _hoursBank;
        }
        set
        {
            _hoursBank = value;
        }
    }
    public decimal used
    {
        get
        {
            return _used;
        }
        set
        {
            _used = value;
        }
    }
    public decimal left
    {
        get
        {
            return _left;
        }
        set
        {
            _left = value;
        }
    }
    public decimal monthlyFee
    {
        get
        {
            return _monthlyFee;
        }
        set
        {
            _monthlyFee = value;
        }
    }
    public string validFrom
    {
        get
        {
            return _validFrom;
        }
        set
        {
            _validFrom = value;
        }
    }
    public string validUntil
    {
        get
        {
            return _validUntil;
        }
        set
        {
            _validUntil = value;
        }
    }
    public bool active
    {
        get
        {
            return _active;
        }
        set
        {
            _active = value;
        }
    }
    public string notes
    {
        get
        {
            return _notes;
        }
        set
        {
            _notes = value;
        }
    }
    /// <summary>
    /// Both bounds are inclusive and are compared ordinally as strings, so dates order correctly
    /// only when date, validFrom and validUntil share one fixed-width format with the year first. A
    /// date equal to validUntil passes, and one that sorts after it character by character fails.
    /// Neither active nor the hours left are checked.
    /// </summary>
    public bool covers(string date)
    {
        return string.CompareOrdinal(date, validFrom) >= 0 && !(string.CompareOrdinal(date, validUntil) > 0);
    }
    public static Retainer of(JObj j)
    {
        // active comes from j.@bool, and the three hour figures and the fee all come from j.money,
        // the same reader that Lead and TimeEntry use for their amounts.
        return new Retainer{id = j.text("id"), clientId = j.text("clientId"), clientName = j.text("clientName"), hoursBank = j.money("hoursBank"), used = j.money("used"), left = j.money("left"), monthlyFee = j.money("monthlyFee"), validFrom = j.text("validFrom"), validUntil = j.text("validUntil"), active = j.@bool("active"), notes = j.text("notes")};
    }
}
