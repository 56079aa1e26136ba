// A stand-in for the accounting server that lets the client's code run: payroll months. A summary
// file sent up is kept as it is (reading it is a third party's work, so it comes back unread); a
// month is filed with the amounts the user typed, and read back with them and with plain sums of
// them: the employer's cost, and what Form 102 takes (tax withheld, national insurance of both
// sides and health tax), due on the 15th of the next month.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Payroll
{
    /// <summary>The amounts of a month, as the client's PayrollFields names them.</summary>
    static readonly string[] keys =
        ["employees", "gross", "incomeTax", "niEmployee", "niEmployer", "healthTax", "pensionEmployee", "pensionEmployer", "net"];

    public static void map(WebApplication app)
    {
        app.on("GET", "/api/payroll", r => J.o(("months", J.a(r.biz.col("payroll").OrderByDescending(m => J.s(m, "month"), StringComparer.Ordinal)
            .Select(m => shown(r.biz, m))))));
        app.on("GET", "/api/payroll/{id}", r => J.o(("payroll", shown(r.biz, find(r)))));
        app.on("POST", "/api/payroll/uploads", r =>
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(r.str("file")); }
            catch (FormatException) { throw new Fail(400, "bad_file", "הקובץ לא נקרא"); }
            var up = Store.create(r.biz, "payroll-uploads", J.o(("name", r.str("name"))));
            r.biz.blobs["/api/payroll/files/" + J.s(up, "id")] = (bytes, "application/octet-stream");
            return J.o(("upload", J.o(("id", J.s(up, "id")), ("name", r.str("name")))), ("readError", "קריאת קבצים אינה זמינה בשרת הזה"));
        });
        app.on("POST", "/api/payroll/check", r => J.o(("checks", J.a(checks(obj(r.body, "amounts")))),
            ("existing", r.biz.find("payroll", r.str("month")) != null)));
        app.on("PUT", "/api/payroll/{id}", save);
        app.on("POST", "/api/payroll/{id}/files", r => { var m = find(r); files(r.biz, m, r.body); return J.o(("payroll", shown(r.biz, m))); });
        app.on("PUT", "/api/payroll/{id}/102", r =>
        {
            var m = find(r);
            if (r.body["paid"] is { } paid) m["paid102At"] = paid.GetValue<bool>() ? World.today : "";
            if (r.body["remind"] is { } remind) m["remind102"] = remind.GetValue<bool>();
            return J.o(("payroll", shown(r.biz, m)));
        });
        app.on("DELETE", "/api/payroll/files/{id}", r =>
        {
            r.biz.blobs.Remove("/api/payroll/files/" + r["id"]);
            var m = r.biz.col("payroll").FirstOrDefault(m => J.objs(m, "files").Any(f => J.s(f, "id") == r["id"]));
            if (m == null) return null;
            m["files"] = J.a(J.objs(m, "files").Where(f => J.s(f, "id") != r["id"]));
            return J.o(("payroll", shown(r.biz, m)));
        });
    }

    static JsonObject? obj(JsonObject o, string key) => o[key] as JsonObject;
    static JsonObject find(Req r) => r.biz.find("payroll", r["id"]) ?? throw new Fail(404, "not_found", "החודש לא נמצא");

    /// <summary>A month is filed under its own name ("2025-03"); a month already filed is replaced only
    /// when the client says so.</summary>
    static object? save(Req r)
    {
        var b = r.biz;
        var month = r["id"];
        if (!DateTime.TryParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new Fail(400, "bad_month", "יש לבחור את חודש השכר");
        var m = b.find("payroll", month);
        if (m != null && !J.b(r.body, "replace") && J.s(m, "saveKey") != r.str("saveKey"))
            throw new Fail(409, "payroll_exists", "שכר החודש הזה כבר נרשם. פותחים אותו ועורכים שם.");
        if (m == null) m = Store.create(b, "payroll", J.o(("month", month), ("files", J.a())), month);
        var amounts = obj(r.body, "amounts") ?? new JsonObject();
        foreach (var k in keys) m[k] = J.node(J.dn(amounts, k));
        J.merge(m, J.o(("remind102", J.b(r.body, "remind102")), ("employerTaxId", r.str("employerTaxId")),
            ("deductionsFile", r.str("deductionsFile")), ("saveKey", r.str("saveKey")), ("savedAt", World.now)));
        files(b, m, r.body);
        return J.o(("payroll", shown(b, m)));
    }

    /// <summary>The files sent up for the month, by the ids their uploads were given.</summary>
    static void files(Biz b, JsonObject m, JsonObject body)
    {
        var list = J.objs(m, "files");
        foreach (var u in J.objs(body, "uploads"))
            if (b.find("payroll-uploads", J.s(u, "id")) is { } up && list.All(f => J.s(f, "id") != J.s(up, "id")))
                list.Add(J.o(("id", J.s(up, "id")), ("name", J.s(up, "name")), ("kind", J.s(u, "kind"))));
        m["files"] = J.a(list);
    }

    /// <summary>The month with its sums.</summary>
    static JsonObject shown(Biz b, JsonObject m)
    {
        decimal a(string k) => J.d(m, k);
        var employer = a("niEmployer") + a("pensionEmployer");
        var next = DateTime.ParseExact(J.s(m, "month") + "-15", "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(1);
        return J.merge(J.copy(m), J.o(("employerCost", employer), ("cost", a("gross") + employer),
            ("due102", a("incomeTax") + a("niEmployee") + a("niEmployer") + a("healthTax")),
            ("due102Date", next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("paid102At", J.s(m, "paid102At")),
            ("fileCount", J.objs(m, "files").Count)));
    }

    /// <summary>What does not add up: an amount that is not a figure, and a net pay other than the gross
    /// less what was withheld.</summary>
    static IEnumerable<JsonObject> checks(JsonObject? amounts)
    {
        foreach (var k in keys)
            if (J.s(amounts, k).Trim() is { Length: > 0 } v && J.dn(amounts, k) == null)
                yield return J.o(("key", k), ("message", "זה לא סכום: " + v));
        if (J.dn(amounts, "gross") is { } gross && J.dn(amounts, "net") is { } net)
        {
            var withheld = new[] { "incomeTax", "niEmployee", "healthTax", "pensionEmployee" }.Sum(k => J.d(amounts, k));
            if (Math.Abs(gross - withheld - net) >= 1)
                yield return J.o(("key", "net"), ("message", "הנטו אינו הברוטו פחות הניכויים: " + (gross - withheld).ToString("0.##", CultureInfo.InvariantCulture)));
        }
    }
}
