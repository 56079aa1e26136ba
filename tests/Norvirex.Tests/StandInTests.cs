using Microsoft.AspNetCore.Builder;
using Norvirex;
using Norvirex.Server;
using Xunit;

namespace Norvirex.Tests;

/// <summary>The client's own LorvarexApi, joined as LorvarexApp.configure joins it, against the
/// stand-in server started in this process on a free loopback port.</summary>
public class StandInTests : IAsyncLifetime
{
    WebApplication server = null!;
    LorvarexApi api = null!;

    public async Task InitializeAsync()
    {
        server = StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var store = new SessionStore(server.Urls.First(), new MemorySecretStore(), new Prefs(null));
        api = new LorvarexApi(new Http(store, "Norvirex.Tests"));
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    [Fact]
    public async Task DemoSignInReadsTheAccountBusinessCatalogAndClients()
    {
        var login = await api.demoLogin("veteran");
        var me = await api.me();
        Assert.Equal(login.businessId, me.businessId);
        Assert.True(me.can("documents.issue"));
        var business = await api.business();
        Assert.Equal((me.businessId, 0.18m), (business.id, business.vatRate));
        Assert.NotNull((await api.catalog()).type("tax_invoice"));
        Assert.Contains(await api.clients(), c => c.isActive && c.currency == "ILS");
    }

    /// <summary>The steps of the program's own issuing check (Snapshot.Flow).</summary>
    [Fact]
    public async Task ADraftOfTwoAtTwelveFiftyIsIssuedOnceThenCredited()
    {
        await api.demoLogin("veteran");
        var client = (await api.clients()).First(c => c.isActive && c.currency == "ILS");
        var today = G.today().toString();
        JObj body(params Line[] lines) => JsonText.obj(("type", "tax_invoice"), ("clientId", client.id), ("currency", "ILS"),
            ("lang", "he"), ("dueDate", today), ("lines", lines.Select(l => l.toJson()).ToList()), ("payments", new List<JObj>()));
        var id = await api.createDocument(body());
        await api.replaceDocument(id, body(new Line { description = "בדיקה", quantity = 2, unitPrice = G.parseDecimal("12,50")!.Value }));
        Assert.Equal(25m, (await api.document(id)).doc.subtotal);
        var before = (await api.documents(client.id)).Count(d => d.status != "draft");

        Assert.Equal("issued", (await api.issue(id, today, false, false, "", false)).doc.status);
        var again = await Assert.ThrowsAsync<ApiException>(() => api.issue(id, today, false, false, "", false));
        Assert.Equal((409, "not_draft"), (again.status, again.code));
        Assert.Equal(before + 1, (await api.documents(client.id)).Count(d => d.status != "draft"));

        var credit = await api.issue(await api.creditDraft([id]), today, false, false, "", false);
        Assert.Equal(("credit_invoice", "issued", 29.50m), (credit.doc.type, credit.doc.status, credit.doc.total));
    }

    [Fact]
    public async Task AWrongPasswordCarriesTheServersAnswer()
    {
        var e = await Assert.ThrowsAsync<ApiException>(() => api.login("nobody@example.invalid", "wrong"));
        Assert.Equal((401, "bad_credentials", "האימייל או הסיסמה אינם נכונים"), (e.status, e.code, e.message));
    }
}
