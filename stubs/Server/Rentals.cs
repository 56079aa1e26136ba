// A stand-in for the accounting server that lets the client's code run: tenants and buildings.
// Rentals, buildings and units live in the generic store; what the client reads about them comes
// from what was entered there: each rental's months from its start to the month asked for, each
// at the rent in force, paid by what the tenant's issued documents received in that month, and
// the page's and each building's totals as plain sums of those months.
using System.Text.Json.Nodes;

namespace Norvirex.Server;

public static class Rentals
{
    public static void map(WebApplication app)
    {
        app.on("GET", "/api/rentals", page);
        app.on("POST", "/api/rentals", r => J.o(("rental", shown(r.biz, save(r.biz, Store.create(r.biz, "rentals", clean(r.body)))))));
        app.on("GET", "/api/rentals/{id}", r => J.o(("rental", shown(r.biz, find(r)))));
        app.on("PUT", "/api/rentals/{id}", r => J.o(("rental", shown(r.biz, save(r.biz, J.merge(find(r), clean(r.body)))))));
        app.on("POST", "/api/rentals/{id}/end", r =>
        {
            var x = find(r);
            x["endedOn"] = J.b(r.body, "undo") ? "" : World.today;
            return J.o(("rental", shown(r.biz, x)));
        });
        // A renewal: the new period, and the new rent from its month when one is sent.
        app.on("POST", "/api/rentals/{id}/renew", r =>
        {
            var x = find(r);
            if (!DateOnly.TryParse(r.str("startsOn"), out _)) throw new Fail(422, "bad_period", "חסר תאריך תחילת החוזה");
            if (r.str("rent").Length > 0) step(x, r.body, "rentFrom");
            x["termStartsOn"] = r.str("startsOn");
            x["endsOn"] = r.str("endsOn");
            return J.o(("rental", shown(r.biz, x)));
        });
        app.on("POST", "/api/rentals/{id}/rent", r => J.o(("rental", shown(r.biz, step(find(r), r.body, "from")))));
        app.on("POST", "/api/rentals/buildings", r =>
        {
            var b = r.biz;
            var building = Store.create(b, "rentals/buildings", J.o(("name", r.str("name")), ("address", r.str("address"))));
            foreach (var u in J.objs(r.body, "units"))
                unit(b, J.s(building, "id"), J.s(u, "name"), J.s(u, "kind"), J.s(u, "sizeM2"));
            return J.o(("buildingId", J.s(building, "id")));
        });
        app.on("POST", "/api/rentals/buildings/{id}/units", r =>
        {
            var building = r.biz.find("rentals/buildings", r["id"]) ?? throw notFound();
            unit(r.biz, J.s(building, "id"), r.str("name"), r.str("kind"), r.str("sizeM2"));
            return null;
        });
        // A rental made into a building: the tenant's unit and as many more as asked, "דירה 2" on.
        app.on("POST", "/api/rentals/{id}/building", r =>
        {
            var b = r.biz;
            var x = find(r);
            var count = (int)Math.Max(1, J.d(r.body, "units"));
            var building = Store.create(b, "rentals/buildings", J.o(("name", r.str("name") is { Length: > 0 } n ? n : J.s(x, "address")),
                ("address", J.s(x, "address"))));
            var mine = unit(b, J.s(building, "id"), r.str("unit") is { Length: > 0 } u ? u : "דירה 1", J.s(x, "kind"), "");
            for (int i = 2; b.col("rentals/units").Count(o => J.s(o, "buildingId") == J.s(building, "id")) < count; i++)
                if (!b.col("rentals/units").Any(o => J.s(o, "buildingId") == J.s(building, "id") && J.s(o, "name") == $"דירה {i}"))
                    unit(b, J.s(building, "id"), $"דירה {i}", "apartment", "");
            x["unitId"] = J.s(mine, "id");
            return J.o(("buildingId", J.s(building, "id")));
        });
    }

    static Fail notFound() => new(404, "not_found", "השכירות לא נמצאה");
    static JsonObject find(Req r) => r.biz.find("rentals", r["id"]) ?? throw notFound();

    static JsonObject unit(Biz b, string buildingId, string name, string kind, string size) =>
        Store.create(b, "rentals/units", J.o(("buildingId", buildingId), ("name", name), ("kind", kind.Length > 0 ? kind : "apartment"),
            ("sizeM2", J.dn(J.o(("v", size)), "v"))));

    /// <summary>The fields as the client sends them, with its figures kept as numbers.</summary>
    static JsonObject clean(JsonObject body)
    {
        var o = J.copy(body);
        foreach (var k in new[] { "rent", "guaranteeAmount", "openDebt", "sizeM2" })
            if (o.ContainsKey(k)) o[k] = J.node(J.dn(body, k));
        return o;
    }

    /// <summary>A rental placed in a unit takes that unit, and the unit names it as its tenant.</summary>
    static JsonObject save(Biz b, JsonObject x)
    {
        foreach (var u in b.col("rentals/units").Where(u => J.s(u, "rentalId") == J.s(x, "id"))) u["rentalId"] = "";
        if (b.find("rentals/units", J.s(x, "unitId")) is { } unit) unit["rentalId"] = J.s(x, "id");
        return x;
    }

    /// <summary>A new rent from the month of the date under <paramref name="from"/>, in place of any
    /// change already set for that month.</summary>
    static JsonObject step(JsonObject x, JsonObject body, string from)
    {
        var month = J.s(body, from) is { Length: >= 7 } f ? f[..7] : "";
        if (J.dn(body, "rent") is not > 0 || !DateOnly.TryParse(month + "-01", out _))
            throw new Fail(422, "bad_rent", "חסר שכר הדירה או התאריך שממנו הוא חל");
        var rents = x["rents"] as JsonArray ?? (JsonArray)(x["rents"] = new JsonArray());
        foreach (var s in rents.OfType<JsonObject>().Where(s => J.s(s, "from") == month).ToList()) rents.Remove(s);
        rents.Add(J.o(("from", month), ("rent", J.dn(body, "rent"))));
        return x;
    }

    static string thisMonth => World.today[..7];
    static string next(string period) => DateTime.ParseExact(period + "-01", "yyyy-MM-dd", null).AddMonths(1).ToString("yyyy-MM");

    /// <summary>The rent in force in a month: the last step from that month or before it, else the rent.</summary>
    static decimal rentAt(JsonObject x, string period) =>
        J.objs(x, "rents").Where(s => string.CompareOrdinal(J.s(s, "from")[..Math.Min(7, J.s(s, "from").Length)], period) <= 0)
            .OrderBy(s => J.s(s, "from"), StringComparer.Ordinal).Select(s => (decimal?)J.d(s, "rent")).LastOrDefault() ?? J.d(x, "rent");

    /// <summary>What the tenant's issued documents received in a month.</summary>
    static decimal paidIn(Biz b, string clientId, string period) => b.col("documents")
        .Where(d => J.s(d, "clientId") == clientId && J.s(d, "status") == "issued")
        .SelectMany(d => J.objs(d, "payments")).Where(p => J.s(p, "paidDate").StartsWith(period)).Sum(p => J.d(p, "amount"));

    /// <summary>Each month from the rental's first to the one asked for (and not past its end).</summary>
    static List<JsonObject> months(Biz b, JsonObject x, string upTo)
    {
        var list = new List<JsonObject>();
        var first = J.s(x, "firstMonth") is { Length: >= 7 } f ? f[..7] : J.s(x, "startsOn") is { Length: >= 7 } s ? s[..7] : upTo;
        var end = new[] { J.s(x, "endedOn"), J.s(x, "endsOn") }.Where(e => e.Length >= 7).Select(e => e[..7]).DefaultIfEmpty("9999-12").Min()!;
        var payDay = Math.Clamp((int)(J.dn(x, "payDay") ?? 1), 1, 28);
        for (var p = first; string.CompareOrdinal(p, upTo) <= 0 && string.CompareOrdinal(p, end) <= 0 && list.Count < 120; p = next(p))
        {
            var amount = rentAt(x, p);
            var paid = paidIn(b, J.s(x, "clientId"), p);
            var due = $"{p}-{payDay:00}";
            var late = paid < amount && string.CompareOrdinal(World.today, due) > 0;
            list.Add(J.o(("period", p), ("due", due), ("amount", amount), ("paid", paid),
                ("status", paid >= amount && amount > 0 ? "paid" : late ? "late" : "wait"),
                ("lateDays", late ? (int)(DateTime.Today - DateTime.ParseExact(due, "yyyy-MM-dd", null)).TotalDays : 0)));
        }
        return list;
    }

    /// <summary>A rental as the client reads it, with its months up to <paramref name="period"/>.</summary>
    static JsonObject shown(Biz b, JsonObject x, string? period = null)
    {
        var o = J.copy(x);
        var p = period ?? thisMonth;
        var ms = months(b, x, p);
        var unit = b.find("rentals/units", J.s(x, "unitId"));
        var building = b.find("rentals/buildings", J.s(unit, "buildingId"));
        var type = J.s(x, "type") is { Length: > 0 } t ? t : "tax_invoice";
        J.merge(o, J.o(("clientName", J.s(b.find("clients", J.s(x, "clientId")), "name")), ("active", J.s(x, "endedOn").Length == 0),
            ("type", type), ("typeName", J.s(Docs.typeOf(type), "name")),
            ("monthAmount", rentAt(x, p)), ("months", J.a(ms)), ("month", ms.LastOrDefault(m => J.s(m, "period") == p)),
            ("open", ms.Sum(m => Math.Max(0, J.d(m, "amount") - J.d(m, "paid"))) + J.d(x, "openDebt")),
            ("unitName", J.s(unit, "name")), ("buildingId", J.s(building, "id")), ("buildingName", J.s(building, "name")),
            ("nextMonth", next(p)), ("pastEnd", J.s(x, "endsOn") is { Length: > 0 } e && string.CompareOrdinal(e, World.today) < 0 && J.s(x, "endedOn").Length == 0)));
        o["year"] = J.a(ms.TakeLast(12).Select(m => J.o(("period", J.s(m, "period")), ("status", J.s(m, "status")))));
        o["files"] ??= J.a(b.col($"rentals/{J.s(x, "id")}/files"));
        return o;
    }

    /// <summary>The tenants with the month's totals, and the buildings with theirs.</summary>
    static object? page(Req r)
    {
        var b = r.biz;
        var period = r.q("month") is { Length: 7 } m ? m : thisMonth;
        var rentals = b.col("rentals").Select(x => shown(b, x, period)).ToList();
        JsonObject sums(IEnumerable<JsonObject> list)
        {
            var months = list.Where(x => J.b(x, "active")).Select(x => x["month"] as JsonObject).OfType<JsonObject>().ToList();
            return J.o(("expected", months.Sum(m => J.d(m, "amount"))), ("received", months.Sum(m => J.d(m, "paid"))),
                ("open", months.Sum(m => Math.Max(0, J.d(m, "amount") - J.d(m, "paid")))),
                ("late", months.Where(m => J.s(m, "status") == "late").Sum(m => J.d(m, "amount") - J.d(m, "paid"))),
                ("lateCount", months.Count(m => J.s(m, "status") == "late")));
        }
        var buildings = b.col("rentals/buildings").Select(bd =>
        {
            var units = b.col("rentals/units").Where(u => J.s(u, "buildingId") == J.s(bd, "id")).ToList();
            var mine = rentals.Where(x => units.Any(u => J.s(u, "id") == J.s(x, "unitId"))).ToList();
            return J.merge(J.merge(J.copy(bd), sums(mine)), J.o(("units", J.a(units)), ("rented", mine.Count(x => J.b(x, "active")))));
        });
        return J.o(("rentals", J.a(rentals)), ("month", J.merge(J.o(("period", period)), sums(rentals))), ("alerts", J.a()),
            ("reminders", J.o(("on", false), ("steps", J.a()))), ("buildings", J.a(buildings)));
    }
}
