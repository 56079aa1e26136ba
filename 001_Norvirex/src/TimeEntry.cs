
/*
 * Records one logged block of work for a client, with its hours, rate and value, and links it
 * either to a retainer or to the document it was billed on. TimeEntry.of fills every field from a
 * JObj, and billable uses those two links to decide whether the entry is still free to bill.
 */
namespace Norvirex;

/// <summary>
/// As a record, equality and with expressions work over all twelve backing fields.
/// </summary>
public sealed record TimeEntry
{
    string _id = "";
    string _clientId = "";
    string _clientName = "";
    string _date = "";
    decimal _hours = 0;
    decimal _rate = 0;
    decimal _value = 0;
    string _description = "";
    string _retainerId = "";
    string _billedDocumentId = "";
    string _billedNumber = "";
    string _billedStatus = "";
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
    public string date
    {
        get
        {
            return _date;
        }
        set
        {
            _date = value;
        }
    }
    public decimal hours
    {
        get
        {
            return _hours;
        }
        set
        {
            _hours = value;
        }
    }
    public decimal rate
    {
        get
        {
            return _rate;
        }
        set
        {
            _rate = value;
        }
    }
    /// <summary>
    /// value is stored as read and is not computed here from hours times rate, so it can differ
    /// from that product.
    /// </summary>
    public decimal value
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
        }
    }
    public string description
    {
        get
        {
            return _description;
        }
        set
        {
            _description = value;
        }
    }
    /// <summary>
    /// A non-blank retainerId makes billable false, whatever the billed fields hold.
    /// </summary>
    public string retainerId
    {
        get
        {
            return _retainerId;
        }
        set
        {
            _retainerId = value;
        }
    }
    public string billedDocumentId
    {
        get
        {
            return _billedDocumentId;
        }
        set
        {
            _billedDocumentId = value;
        }
    }
    public string billedNumber
    {
        get
        {
            return _billedNumber;
        }
        set
        {
            _billedNumber = value;
        }
    }
    public string billedStatus
    {
        get
        {
            return _billedStatus;
        }
        set
        {
            _billedStatus = value;
        }
    }
    /// <summary>
    /// True only when both billedDocumentId and retainerId are blank: an entry already on a
    /// document, or one charged to a retainer, is never billable even if it has a value.
    /// </summary>
    public bool billable => StringExt.isBlank(this.billedDocumentId) && StringExt.isBlank(this.retainerId);
    public static TimeEntry of(JObj j)
    {
        // hours and rate are read with j.money, like value, so all three are decimals.
        return new TimeEntry{id = j.text("id"), clientId = j.text("clientId"), clientName = j.text("clientName"), date = j.text("date"), hours = j.money("hours"), rate = j.money("rate"), value = j.money("value"), description = j.text("description"), retainerId = j.text("retainerId"), billedDocumentId = j.text("billedDocumentId"), billedNumber = j.text("billedNumber"), billedStatus = j.text("billedStatus")};
    }
}
