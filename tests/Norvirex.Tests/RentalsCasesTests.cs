using Norvirex;
using Xunit;

namespace Norvirex.Tests;

/// <summary>The tenants and the law office's matters doing their jobs against the
/// stand-in, through the calls and models the pages use, each module switched on as the market does.</summary>
[Collection(SignedIn.Name)]
public class RentalsCasesTests(SignedIn s)
{
    Task<string> client(string name) => s.call(() => s.api.createClient(new Client { name = name, email = "rent@example.invalid" }));

    /// <summary>A building of two units, a tenant in one: the lease is on the tenants page, the building
    /// counts it, and the client's tabs (which read the same list by client) have it.</summary>
    [Fact]
    public async Task ATenantInOneOfTwoUnitsShowsOnTheTenantsPageAndTheBuilding()
    {
        await s.ui(() => s.app.setRentalsOn(true));
        var tenant = await client("יעל השוכרת");
        var building = await s.call(() => s.api.newRentalBuilding("בית האלה", "האלה 4, חיפה", [("דירה 1", "apartment"), ("דירה 2", "apartment")]));
        await s.ui(() => { s.app.loadRentals(); return 0; });
        await s.until(() => s.app.rentals?.buildings.Any(b => b.id == building && b.units.Count == 2) == true);
        var unit = await s.ui(() => s.app.rentals!.buildings.First(b => b.id == building).units[1].id);

        var rental = await s.call(() => s.api.createRental(new RentalInput { clientId = tenant, unitId = unit, address = "האלה 4, חיפה",
            description = "דירה 2", rent = "4500", startsOn = G.today().toString()[..7] + "-01", payDay = 28, kind = "apartment" }));
        await s.ui(() => { s.app.loadRentals(); return 0; });
        await s.until(() => s.app.rentals?.rentals.Any(r => r.id == rental.id) == true);
        var (r, b, p) = await s.ui(() => (s.app.rentals!.rentals.First(x => x.clientId == tenant), s.app.rentals.buildings.First(x => x.id == building), s.app.rentals));
        Assert.Equal((true, "בית האלה", "דירה 2", 4500m, 4500m), (r.active, r.buildingName, r.unitName, r.monthAmount, r.month?.amount));
        Assert.Equal((1, 4500m), (b.rented, b.expected));
        Assert.True(p.expected >= 4500m);
    }

    /// <summary>A lease that ran out last month, renewed from this month at a new rent (the renew sheet's
    /// call): the new period, the old rent before this month and the new one from it, and the months
    /// it owes at each.</summary>
    [Fact]
    public async Task ARenewedLeaseRunsOnAtItsNewRentFromItsMonth()
    {
        await s.ui(() => s.app.setRentalsOn(true));
        var tenant = await client("דני המתחדש");
        var now = YearMonth.now();
        var rental = await s.call(() => s.api.createRental(new RentalInput { clientId = tenant, address = "הגפן 3, חדרה", rent = "4000",
            startsOn = now.minusMonths(3).atDay(1).toString(), endsOn = now.minusMonths(1).atEndOfMonth().toString() }));
        var ends = now.plusYears(1).atDay(1).minusDays(1).toString();
        var x = await s.call(() => s.api.renewRental(rental.id, now.atDay(1).toString(), ends, "4400", now.atDay(1).toString()));
        Assert.Equal((now.atDay(1).toString(), ends, false), (x.termStartsOn, x.endsOn, x.pastEnd));
        Assert.Equal((4000m, 4400m, 4400m), (x.rentAt(now.minusMonths(1).toString()), x.rentAt(now.toString()), x.monthAmount));
        Assert.Equal([4000m, 4000m, 4000m, 4400m], x.months.Select(m => m.amount));
        Assert.Equal(16400m, x.open);
    }

    /// <summary>A matter with two hours entries (rounded up to its six-minute unit) and a trust deposit:
    /// its figures and the cases page's sums follow, and the trust book holds the deposit.</summary>
    [Fact]
    public async Task AMattersHoursAndTrustDepositAddUp()
    {
        await s.ui(() => s.app.setLawyersOn(true));
        var c = await client("משפחת ברק");
        var made = await s.call(() => s.api.createCase(new CaseInput { clientId = c, name = "ירושת ברק", rate = "400", trustOn = true }));
        var id = made.lcase!.id;
        await s.call(() => s.api.caseTime(id, "1.5", "2024-03-01", "כתב תביעה", "k1"));
        await s.call(() => s.api.caseTime(id, "0.33", "2024-03-02", "שיחה", "k2"));
        await s.call(() => s.api.caseTime(id, "0.33", "2024-03-02", "שיחה", "k2"));   // the same key again is the same entry
        var k = (await s.call(() => s.api.caseTrust(id, JsonText.obj(("kind", "deposit"), ("amount", "2500"), ("movedOn", "2024-03-03"),
            ("party", "ברק"), ("key", "t1"), ("purpose", "fees"))))).lcase!;
        Assert.Equal((2, 1.9m, 760m, 2500m, 2500m), (k.time.Count, k.hoursUsed, k.unbilled, k.trust, k.trustOf("fees")));

        await s.ui(() => { s.app.loadCases(); return 0; });
        await s.until(() => s.app.cases?.cases.Any(x => x.id == id && x.unbilled == 760m) == true);
        Assert.True(await s.ui(() => s.app.cases!.unbilled >= 760m && s.app.cases.trust >= 2500m));
        Assert.Contains((await s.call(() => s.api.caseRegister())).byCase, x => x.caseId == id && x.total == 2500m);
    }
}
