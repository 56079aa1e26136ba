
/*
 * Holds one sales lead as a mutable record and converts it to and from the app's JSON objects.
 * Lead.of builds a lead from every field of a JObj, while toJson writes a narrower object back,
 * and open classifies the lead by its numeric stage.
 */
namespace Norvirex;

/// <summary>
/// As a record, two leads compare equal when all eleven backing fields match, and a with expression
/// copies all of them.
/// </summary>
public sealed record Lead
{
    string _id = "";
    string _name = "";
    string _contactName = "";
    string _phone = "";
    string _email = "";
    string _source = "";
    int _stage = 0;
    decimal _value = 0;
    string _date = "";
    string _notes = "";
    string _clientId = "";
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
    public string name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }
    public string contactName
    {
        get
        {
            return _contactName;
        }
        set
        {
            _contactName = value;
        }
    }
    public string phone
    {
        get
        {
            return _phone;
        }
        set
        {
            _phone = value;
        }
    }
    public string email
    {
        get
        {
            return _email;
        }
        set
        {
            _email = value;
        }
    }
    public string source
    {
        get
        {
            return _source;
        }
        set
        {
            _source = value;
        }
    }
    public int stage
    {
        get
        {
            return _stage;
        }
        set
        {
            _stage = value;
        }
    }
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
    /// <summary>
    /// Stages below 3 count as open: stage 2 gives true, stage 3 or higher gives false, and a
    /// negative stage also gives true.
    /// </summary>
    public bool open => stage < 3;
    /// <summary>
    /// The object leaves out id and clientId, so only the lead's own details are written; a date
    /// that StringExt.isBlank treats as blank is written as null rather than as text.
    /// </summary>
    public JObj toJson()
    {
        return JsonText.obj(("name", name), ("contactName", contactName), ("phone", phone), ("email", email), ("source", source), ("stage", stage), ("value", value), ("date", StringExt.isBlank(this.date) ? null : this.date), ("notes", notes));
    }
    public static Lead of(JObj j)
    {
        // A missing or null stage becomes 0 through GetValueOrDefault, which open then treats as
        // an open lead; clientId is read here even though toJson does not write it.
        return new Lead{id = j.text("id"), name = j.text("name"), contactName = j.text("contactName"), phone = j.text("phone"), email = j.text("email"), source = j.text("source"), stage = j.@int("stage").GetValueOrDefault(), value = j.money("value"), date = j.text("date"), notes = j.text("notes"), clientId = j.text("clientId")};
    }
}
