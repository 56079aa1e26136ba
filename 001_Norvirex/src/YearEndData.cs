/*
 * Builds a typed year-end summary from a parsed JSON object, reading every field through JObj's
 * lenient readers so an absent or mistyped field becomes 0, false, an empty string or an empty
 * list rather than an error.
 */
namespace Norvirex;


/**
 * One year's closing figures: revenue, sections, tax amounts and open items.
 */
public sealed record YearEndData(
    int year,
    List<int> years,
    bool patur,
    decimal income,
    decimal expenses,
    decimal profit,
    decimal turnover,
    bool over,
    List<YearEndSection> sections,
    decimal excess,
    decimal taxable,
    string startsAt,
    int noDocument,
    int noSection,
    int bankOpen,
    int waiting,
    int unallocated,
    string branch,
    int kind,
    List<string> problems,
    bool company,
    bool balance,
    int parts,
    string asOf)
{
    public static YearEndData of(JObj j)
    {
        // An absent or non-object missing field becomes an empty object, so the five open-item
        // counts below all default to 0.
        var missing = j.obj("missing") ?? JsonText.obj();
        // Non-numeric entries are dropped, and the decimal-to-int cast truncates, so 2023.9 reads
        // as 2023.
        List<int> years = [.. j.arr("years").OfType<JNum>().Select(n => (int)n.@decimal)];
        List<YearEndSection> sections = [
            .. j.objs("sections").Select(s => new YearEndSection(s.@int("code") ?? 0, s.text("label"), s.money("amount")))
        ];
        // parts is clamped to at least 1: absent gives 1, and 0 or -3 also give 1.
        return new YearEndData(
            year: j.@int("year") ?? 0,
            years: years,
            patur: j.@bool("patur"),
            income: j.money("income"),
            expenses: j.money("expenses"),
            profit: j.money("profit"),
            turnover: j.money("turnover"),
            over: j.@bool("over"),
            sections: sections,
            excess: j.money("excess"),
            taxable: j.money("taxable"),
            startsAt: j.text("startsAt"),
            noDocument: missing.@int("noDocument") ?? 0,
            noSection: missing.@int("noSection") ?? 0,
            bankOpen: missing.@int("bankOpen") ?? 0,
            waiting: missing.@int("waiting") ?? 0,
            unallocated: missing.@int("unallocated") ?? 0,
            branch: j.text("branch"),
            kind: j.@int("kind") ?? 0,
            problems: [.. j.strings("problems")],
            company: j.@bool("company"),
            balance: j.@bool("balance"),
            parts: Math.Max(1, j.@int("parts") ?? 1),
            asOf: j.text("asOf"));
    }
}
