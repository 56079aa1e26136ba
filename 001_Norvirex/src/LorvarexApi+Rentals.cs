
/*
 * Wraps the server's rental endpoints: agreements, their buildings and units, files, cheques,
 * charges and rent receipts, plus the year-end figures and files. Calls that change an agreement
 * return the Rental taken from the reply's "rental" object. When that object is missing, they
 * build the Rental from an empty object instead of returning null, so callers always get one back.
 * Cheque and charge calls go through rentalOf for this. Building and unit calls return only the
 * new building's id, or nothing. The two scanned-file reads hand back the raw reply for the caller
 * to pick apart.
 */
namespace Norvirex;

/// <summary>Rental agreements, their charges and cheques, buildings, and the year-end figures.</summary>
public sealed partial class LorvarexApi
{
    /// <summary>
    /// An empty month leaves the query off entirely; any other value is encoded into "?month=".
    /// </summary>
    public async Task<RentalsPage> rentals(string month = "") =>
        RentalsPage.of(await http.get("/api/rentals" + (month.Length == 0 ? "" : "?month=" + enc(month))));

    public async Task<RentalSwitch> rentalSwitch() => RentalSwitch.of(await http.get("/api/rentals/switch"));

    /// <summary>
    /// The returned switch is parsed from the server's reply, not rebuilt from the value sent.
    /// </summary>
    public async Task<RentalSwitch> setRentalSwitch(bool on) =>
        RentalSwitch.of(await http.put("/api/rentals/switch", JsonText.obj(("on", on))));

    /// <summary>
    /// The reply is not read.
    /// </summary>
    public async Task closeRentalOffer() => await http.post("/api/rentals/offer/close", JsonText.obj());

    /// <summary>
    /// Makes a building for one agreement from a name, a unit count and a unit, and returns the new
    /// building's id from the reply.
    /// </summary>
    public async Task<string> makeRentalBuilding(string rentalId, string name, int units, string unit)
    {
        var j = await http.post($"/api/rentals/{enc(rentalId)}/building",
            JsonText.obj(("name", name), ("units", units), ("unit", unit)));
        return j.text("buildingId");
    }

    /// <summary>
    /// kind defaults to "apartment", and an empty sizeM2 is sent as an empty string rather than
    /// left out.
    /// </summary>
    public async Task addRentalUnit(string buildingId, string name, string kind = "apartment", string sizeM2 = "") =>
        await http.post($"/api/rentals/buildings/{enc(buildingId)}/units",
            JsonText.obj(("name", name), ("kind", kind), ("sizeM2", sizeM2)));

    /// <summary>
    /// All three fields are sent every time, so the caller has to pass the current values for any
    /// it is not changing.
    /// </summary>
    public async Task updateRentalUnit(string id, string name, string kind, string sizeM2) =>
        await http.put($"/api/rentals/units/{enc(id)}", JsonText.obj(
            ("name", name), ("kind", kind), ("sizeM2", sizeM2)));

    public async Task deleteRentalUnit(string id) => await http.delete($"/api/rentals/units/{enc(id)}");

    /// <summary>
    /// Makes a building that is not tied to an agreement. Each unit goes as its own {name, kind}
    /// object. The cast to object lets the objects form one list for the body.
    /// </summary>
    public async Task<string> newRentalBuilding(string name, string address,
        IEnumerable<(string name, string kind)> units)
    {
        var j = await http.post("/api/rentals/buildings", JsonText.obj(
            ("name", name), ("address", address),
            ("units", units.Select(u =>
                (object)JsonText.obj(("name", u.name), ("kind", u.kind))).ToList())));
        return j.text("buildingId");
    }

    /// <summary>
    /// A missing "rental" object still gives a Rental, built from an empty object.
    /// </summary>
    public async Task<Rental> rental(string id) =>
        Rental.of((await http.get($"/api/rentals/{enc(id)}")).obj("rental") ?? JsonText.obj());

    /// <summary>The rental card for a rent receipt.</summary>
    public async Task<RentalDocCard> rentalDoc(string docId) =>
        RentalDocCard.of(await http.get("/api/rentals/doc/" + enc(docId)));

    /// <summary>Sets the month a rent receipt is for.</summary>
    public async Task<RentalDocCard> setRentalDocMonth(string docId, string period) =>
        RentalDocCard.of(await http.put($"/api/rentals/doc/{enc(docId)}/month",
            JsonText.obj(("period", period))));

    public async Task<Rental> createRental(RentalInput input) =>
        Rental.of((await http.post("/api/rentals", input.json())).obj("rental") ?? JsonText.obj());

    public async Task<Rental> updateRental(string id, RentalInput input) =>
        Rental.of((await http.put($"/api/rentals/{enc(id)}", input.json())).obj("rental") ?? JsonText.obj());

    /// <summary>
    /// Ending and undoing share one endpoint, as closeCase does for cases: undo sends
    /// {"undo":true}, otherwise an empty object.
    /// </summary>
    public async Task<Rental> endRental(string id, bool undo) =>
        Rental.of((await http.post($"/api/rentals/{enc(id)}/end",
            undo ? JsonText.obj(("undo", true)) : JsonText.obj())).obj("rental") ?? JsonText.obj());

    /// <summary>
    /// Unlike the case files, only name travels in the query string; the bytes go raw with type as
    /// their content type.
    /// </summary>
    public async Task<RentalFile> rentalFileAdd(string id, string name, string type, byte[] bytes)
    {
        var j = await http.postBytesRaw($"/api/rentals/{enc(id)}/files?name={enc(name)}", type, bytes);
        // With no "file" object in the reply, this returns a RentalFile from an empty object, not
        // null.
        return RentalFile.of(j.obj("file") ?? JsonText.obj());
    }

    public async Task<byte[]?> rentalFile(string id) => await http.getBytes("/api/rentals/files/" + enc(id));

    public async Task rentalFileDelete(string id) => await http.delete("/api/rentals/files/" + enc(id));

    /// <summary>Renews the agreement for new dates, optionally with a new rent from a given date.</summary>
    public async Task<Rental> renewRental(string id, string startsOn, string endsOn, string rent, string rentFrom) =>
        Rental.of((await http.post($"/api/rentals/{enc(id)}/renew", JsonText.obj(
            ("startsOn", startsOn), ("endsOn", endsOn),
            ("rent", rent.Length == 0 ? null : rent), ("rentFrom", rentFrom.Length == 0 ? null : rentFrom))))
            .obj("rental") ?? JsonText.obj());

    /// <summary>A rent change taking effect on <paramref name="from"/>.</summary>
    public async Task<Rental> rentStep(string id, string rent, string from) =>
        Rental.of((await http.post($"/api/rentals/{enc(id)}/rent", JsonText.obj(
            ("rent", rent), ("from", from)))).obj("rental") ?? JsonText.obj());

    /// <summary>The rental every cheque and charge answer carries.</summary>
    static Rental rentalOf(JObj j) => Rental.of(j.obj("rental") ?? new JObj());

    /// <summary>
    /// Sends one set of bank details with the first cheque's number and date, how many cheques
    /// there are, and the amount. The rental in the reply is returned.
    /// </summary>
    public async Task<Rental> addChecks(string id, string bank, string branch, string account,
        string firstNumber, string firstDate, int count, string amount) =>
        rentalOf(await http.post($"/api/rentals/{enc(id)}/checks", JsonText.obj(
            ("bank", bank), ("branch", branch), ("account", account),
            ("firstNumber", firstNumber), ("firstDate", firstDate), ("count", count), ("amount", amount))));

    /// <summary>
    /// The id is the single cheque's, and every field is sent in full.
    /// </summary>
    public async Task<Rental> updateCheck(string id, string bank, string branch, string account,
        string number, string date, string amount) =>
        rentalOf(await http.put($"/api/rentals/checks/{enc(id)}", JsonText.obj(
            ("bank", bank), ("branch", branch), ("account", account),
            ("number", number), ("date", date), ("amount", amount))));

    /// <summary>
    /// Even a delete answers with the rental, which rentalOf reads.
    /// </summary>
    public async Task<Rental> deleteCheck(string id) => rentalOf(await http.delete($"/api/rentals/checks/{enc(id)}"));

    /// <summary>Deposits a cheque; returns the rental and the receipt's id.</summary>
    public async Task<(Rental rental, string documentId)> depositCheck(string id)
    {
        var j = await http.post($"/api/rentals/checks/{enc(id)}/deposit", JsonText.obj());
        // A deposit's receipt id is read from "documentId".
        return (rentalOf(j), j.text("documentId"));
    }

    /// <summary>Marks a cheque returned; returns the rental and the id of any document issued for it.</summary>
    public async Task<(Rental rental, string documentId)> returnCheck(string id)
    {
        var j = await http.post($"/api/rentals/checks/{enc(id)}/return", JsonText.obj());
        // Reads "issuedDocumentId", a different key from depositCheck's "documentId".
        return (rentalOf(j), j.text("issuedDocumentId"));
    }

    public async Task<Rental> undoCheck(string id) => rentalOf(await http.post($"/api/rentals/checks/{enc(id)}/undo", JsonText.obj()));

    /// <summary>Reads cheques from a scanned file.</summary>
    public async Task<JObj> readChecks(byte[] bytes, string name) =>
        await http.post("/api/rentals/checks/read", JsonText.obj(("file", Convert.ToBase64String(bytes)), ("name", name)));

    /// <summary>
    /// Unlike rentalFileAdd, the file goes base64-encoded inside the JSON. The raw reply is
    /// returned.
    /// </summary>
    public async Task<JObj> readBill(byte[] bytes, string name) =>
        await http.post("/api/rentals/charges/read", JsonText.obj(("file", Convert.ToBase64String(bytes)), ("name", name)));

    public async Task<(Rental rental, string documentId)> addCharge(string id, string kind, string title, string amount,
        string share, string periodText, string how, bool monthly, string month, byte[]? file, string fileName)
    {
        // A null file sends a null "file" value; fileName is sent either way.
        var j = await http.post($"/api/rentals/{enc(id)}/charges", JsonText.obj(
            ("kind", kind), ("title", title), ("amount", amount), ("share", share),
            ("periodText", periodText), ("how", how), ("monthly", monthly), ("month", month),
            ("file", file is null ? null : Convert.ToBase64String(file)), ("fileName", fileName)));
        // Returns the agreement together with the id of the document made for the charge.
        return (rentalOf(j), j.text("documentId"));
    }

    /// <summary>
    /// The id is the charge's own, as in deleteCharge and chargeFile.
    /// </summary>
    public async Task<Rental> stopCharge(string id) =>
        rentalOf(await http.post($"/api/rentals/charges/{enc(id)}/stop", JsonText.obj()));

    public async Task<Rental> deleteCharge(string id) => rentalOf(await http.delete($"/api/rentals/charges/{enc(id)}"));

    public async Task<byte[]?> chargeFile(string id) => await http.getBytes($"/api/rentals/charges/{enc(id)}/file");

    /// <summary>
    /// Only a positive year adds "?year="; for 0 the request goes to "/api/year-end" with no query.
    /// </summary>
    public async Task<YearEndData> yearEnd(int year) =>
        YearEndData.of(await http.get("/api/year-end" + (year > 0 ? $"?year={year}" : "")));

    /// <summary>
    /// Nothing is read back from the reply.
    /// </summary>
    public async Task yearEndSettings(string branch, int kind) =>
        await http.put("/api/year-end/settings", JsonText.obj(("branch", branch), ("kind", kind)));

    /// <summary>The year's 6111 file.</summary>
    public async Task<HttpFile?> yearEnd6111(int year) =>
        await http.postFile("/api/year-end/6111", JsonText.obj(("year", year)));

    /// <summary>The year-end package, one part at a time.</summary>
    public async Task<HttpFile?> yearEndPackage(int year, int part, string asOf) =>
        await http.postFile("/api/year-end/package", JsonText.obj(("year", year), ("part", part), ("asOf", asOf)),
            TimeSpan.FromMinutes(20));   // the package is larger than anything else this app fetches
}
