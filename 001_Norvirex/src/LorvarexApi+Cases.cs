
/*
 * Wraps the server's legal-case endpoints: case records, recorded time and a running timer, costs,
 * milestones, billing, trust money, files and client links. Each method puts any id into the path
 * through enc, sends a JSON body built here or handed in by the caller, and parses the reply. Most
 * calls that change something return a CaseReply, so the caller gets the server's account of the
 * result rather than its own. Sub-records such as time entries, costs, trust entries and files are
 * addressed by their own ids under separate paths, not by the case id.
 */
namespace Norvirex;

/// <summary>Legal cases: time, costs, billing, trust money and files.</summary>
public sealed partial class LorvarexApi
{
    public async Task<CasesPage> cases() => CasesPage.of(await http.get("/api/cases"));

    /// <summary>
    /// enc keeps an id from splitting the path: "a b/c" becomes "a+b%2Fc".
    /// </summary>
    public async Task<CaseReply> lcase(string id) => CaseReply.of(await http.get($"/api/cases/{enc(id)}"));

    public async Task<CaseReply> createCase(CaseInput input) => CaseReply.of(await http.post("/api/cases", input.json()));

    public async Task<CaseReply> updateCase(string id, CaseInput input) =>
        CaseReply.of(await http.put($"/api/cases/{enc(id)}", input.json()));

    /// <summary>
    /// One endpoint both closes and reopens a case. With undo the body is {"undo":true}; otherwise
    /// the body is an empty object, so no undo key is sent at all.
    /// </summary>
    public async Task<CaseReply> closeCase(string id, bool undo) =>
        CaseReply.of(await http.post($"/api/cases/{enc(id)}/close", undo ? JsonText.obj(("undo", true)) : JsonText.obj()));

    public async Task<bool> caseSwitch() => (await http.get("/api/cases/switch")).@bool("on");

    /// <summary>
    /// Returns the "on" flag from the server's reply, not the value that was asked for.
    /// </summary>
    public async Task<bool> setCaseSwitch(bool on) =>
        (await http.put("/api/cases/switch", JsonText.obj(("on", on)))).@bool("on");

    /// <summary>Possible conflicts of interest for a client and opposing party.</summary>
    public async Task<List<CaseConflict>> caseConflicts(string client, string opposing, string opposingId, string caseId) =>
        (await http.get(
            $"/api/cases/conflicts?client={enc(client)}&opposing={enc(opposing)}&opposingId={enc(opposingId)}&case={enc(caseId)}"))
            .objs("conflicts").Select(CaseConflict.of).ToList();

    /// <param name="worker">Whose time this is; left empty, it is one's own.</param>
    public async Task<CaseReply> caseTime(string id, string hours, string date, string description,
        string key, string worker = "") =>
        CaseReply.of(await http.post($"/api/cases/{enc(id)}/time", JsonText.obj(
            ("hours", hours), ("date", date), ("description", description), ("key", key),
            ("workerId", worker.Length == 0 ? null : worker))));

    /// <summary>The lawyers of this business.</summary>
    public async Task<List<Lawyer>> caseLawyers() =>
        (await http.get("/api/cases/lawyers")).objs("lawyers")
            .Select(l => new Lawyer(l.text("id"), l.text("name"))).ToList();

    /// <summary>
    /// Null when the reply carries no "timer" object; otherwise the timer is parsed from it.
    /// </summary>
    public async Task<CaseTimer?> caseTimerKeep() =>
        (await http.post("/api/case-timer/keep", JsonText.obj())).obj("timer") is { } t ? CaseTimer.of(t) : null;

    /// <summary>
    /// Uses the same stop endpoint as caseTimerStop, but names the stop time; caseTimerStop sends
    /// an empty body.
    /// </summary>
    public async Task<CaseReply> caseTimerStopAt(string stoppedAt) =>
        CaseReply.of(await http.post("/api/case-timer/stop", JsonText.obj(("stoppedAt", stoppedAt))));

    /// <summary>
    /// The id is the time entry's own id, not the case's.
    /// </summary>
    public async Task<CaseReply> caseTimeDelete(string id) =>
        CaseReply.of(await http.delete($"/api/case-time/{enc(id)}"));

    public async Task<CaseReply> caseTimerStart(string id) =>
        CaseReply.of(await http.post($"/api/cases/{enc(id)}/timer", JsonText.obj()));

    public async Task<CaseReply> caseTimerStop() => CaseReply.of(await http.post("/api/case-timer/stop", JsonText.obj()));

    /// <summary>
    /// The caller builds the body; it is sent as given.
    /// </summary>
    public async Task<CaseReply> caseCost(string id, JObj body) =>
        CaseReply.of(await http.post($"/api/cases/{enc(id)}/expenses", body));

    public async Task<CaseReply> caseCostDelete(string id) => CaseReply.of(await http.delete($"/api/case-expenses/{enc(id)}"));

    /// <summary>
    /// The id here is the milestone's, not the case's.
    /// </summary>
    public async Task<CaseReply> caseReach(string id) =>
        CaseReply.of(await http.post($"/api/case-milestones/{enc(id)}/reach", JsonText.obj()));

    public async Task<CaseReply> caseBill(string id, JObj body) =>
        CaseReply.of(await http.post($"/api/cases/{enc(id)}/bill", body));

    public async Task<CaseReply> caseTrust(string id, JObj body) =>
        CaseReply.of(await http.post($"/api/cases/{enc(id)}/trust", body));

    public async Task<CaseReply> caseTrustDelete(string id) =>
        CaseReply.of(await http.delete($"/api/case-trust/{enc(id)}"));

    /// <summary>
    /// Sends the file as raw bytes with type as its content type, and puts its details in the query
    /// string rather than in a body.
    /// </summary>
    public async Task<CaseFile> caseFileAdd(string id, string name, string type, byte[] bytes,
        string expense = "", string role = "")
    {
        // name is always sent; expense and role are added only when non-empty. For name "x.pdf",
        // expense "" and role "r", the query is "?name=x.pdf&role=r".
        var j = await http.postBytesRaw($"/api/cases/{enc(id)}/files?name={enc(name)}"
            + (expense.Length == 0 ? "" : "&expense=" + enc(expense))
            + (role.Length == 0 ? "" : "&role=" + enc(role)), type, bytes);
        // A reply without a "file" object still yields a CaseFile, parsed from an empty object,
        // rather than null.
        return CaseFile.of(j.obj("file") ?? JsonText.obj());
    }

    public async Task<byte[]?> caseFile(string id) => await http.getBytes("/api/case-files/" + enc(id));

    public async Task caseFileDelete(string id) => await http.delete("/api/case-files/" + enc(id));

    /// <summary>A link for a client who will not sign in.</summary>
    public async Task<string> caseLink(string id) =>
        (await http.post($"/api/cases/{enc(id)}/link", JsonText.obj())).text("url");

    /// <summary>The link and its expiry, in one request.</summary>
    public async Task<(string url, string until)> caseLinkUntil(string id)
    {
        // Posts to the same endpoint as caseLink but reads both fields from one reply, so the url
        // and its expiry belong together; calling caseLink and then asking again would make a
        // second request.
        var j = await http.post($"/api/cases/{enc(id)}/link", JsonText.obj());
        return (j.text("url"), j.text("until"));
    }

    public async Task<CaseReply> caseLinksOff(string id) => CaseReply.of(await http.delete($"/api/cases/{enc(id)}/link"));

    public async Task<CaseReply> caseTrustReverse(string id, string reason) =>
        CaseReply.of(await http.post($"/api/case-trust/{enc(id)}/reverse", JsonText.obj(("reason", reason))));

    public async Task<byte[]?> caseTrustAck(string id) => await http.getBytes($"/api/case-trust/{enc(id)}/ack");

    public async Task<byte[]?> caseTrustStatement(string id) => await http.getBytes($"/api/cases/{enc(id)}/trust-statement");

    public async Task<byte[]?> caseRegisterCsv() => await http.getBytes("/api/cases/register?format=csv");

    public async Task<TrustBook> caseRegister() => TrustBook.of(await http.get("/api/cases/register"));

    public async Task<TrustAccount?> caseTrustAccount(string bank, string branch, string account)
    {
        // Bank, branch and account are trimmed before sending, so " 12 " goes as "12".
        var j = (await http.put("/api/cases/trust-account",
            JsonText.obj(("bank", bank.Trim()), ("branch", branch.Trim()), ("account", account.Trim())))).obj("account");
        // Null when the reply has no "account" object.
        return j is null ? null : TrustAccount.of(j);
    }

    /// <summary>
    /// Only bankBalance is trimmed; month is sent as given. The reply is parsed into the same
    /// TrustBook shape as caseRegister.
    /// </summary>
    public async Task<TrustBook> caseTrustCheck(string month, string bankBalance) =>
        TrustBook.of(await http.post("/api/cases/trust-check",
            JsonText.obj(("month", month), ("bankBalance", bankBalance.Trim()))));

    public async Task<CaseReply> caseSettle(string id) => CaseReply.of(await http.post($"/api/cases/{enc(id)}/settle", JsonText.obj()));
}
