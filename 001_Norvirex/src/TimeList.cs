
/*
 * Immutable listing result: time entries plus hours, unbilledValue and topClient totals, all set
 * once by the constructor; nothing here computes the totals from the entries.
 */
namespace Norvirex;

public sealed class TimeList
{
    public TimeList(VList<TimeEntry> entries, decimal hours, decimal unbilledValue, string topClient)
    {
        this.entries = entries;
        this.hours = hours;
        this.unbilledValue = unbilledValue;
        this.topClient = topClient;
    }
    public VList<TimeEntry> entries
    {
        get;
    }
    public decimal hours
    {
        get;
    }
    public decimal unbilledValue
    {
        get;
    }
    public string topClient
    {
        get;
    }
}
