
/*
 * Gathers the settings for a recurring document schedule and turns them into a JSON object through
 * toJson; the fields are set only by the constructor and have no getters.
 */
namespace Norvirex;

public sealed class RecurringInput
{
    string clientId;
    string type;
    string title;
    VList<Line> lines;
    int intervalMonths;
    int dayOfMonth;
    string startDate;
    string untilDate;
    bool active;
    public RecurringInput(string clientId, string type, string title, VList<Line> lines, int intervalMonths, int dayOfMonth, string startDate, string untilDate, bool active)
    {
        this.clientId = clientId;
        this.type = type;
        this.title = title;
        this.lines = lines;
        this.intervalMonths = intervalMonths;
        this.dayOfMonth = dayOfMonth;
        this.startDate = startDate;
        this.untilDate = untilDate;
        this.active = active;
    }
    public JObj toJson()
    {
        // Each Line is converted with its own toJson into a JArr, and a blank startDate or
        // untilDate is written as null instead of text.
        return JsonText.obj(("clientId", clientId), ("type", type), ("title", title), ("lines", new JArr(lines.Select(l => l.toJson()).ToList())), ("intervalMonths", intervalMonths), ("dayOfMonth", dayOfMonth), ("startDate", StringExt.isBlank(this.startDate) ? null : this.startDate), ("untilDate", StringExt.isBlank(this.untilDate) ? null : this.untilDate), ("active", active));
    }
}
