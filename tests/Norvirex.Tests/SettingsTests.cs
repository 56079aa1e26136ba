using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Norvirex;
using Xunit;

namespace Norvirex.Tests;

/// <summary>The settings and connection pages doing their jobs against the stand-in, through the
/// models and calls the pages use, and the pages themselves where the job is the page's own.</summary>
[Collection(SignedIn.Name)]
public class SettingsTests(SignedIn s)
{
    /// <summary>The page in a window of its own, so it attaches and loads as on screen.</summary>
    Task<T> shown<T>(Func<Guid, T> make) where T : Control =>
        s.ui(() => { var p = make(MRouter.shared.active); new Window { Content = p }.Show(); return p; });

    static IEnumerable<string> texts(Control c) => c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    /// <summary>What SettingsMac.ApplyTheme sets; the palette follows it.</summary>
    static void theme(ThemeVariant v) => Avalonia.Application.Current!.RequestedThemeVariant = v;

    static TextBox field(Control c, string name) => c.GetVisualDescendants().OfType<TextBox>().First(t => t.Name == name);

    /// <summary>Text typed into the named field, as the keyboard types it.</summary>
    Task type(Control page, string name, string text) => s.ui(() =>
    {
        var box = field(page, name);
        box.Focus();
        box.CaretIndex = box.Text?.Length ?? 0;
        ((Window)TopLevel.GetTopLevel(page)!).KeyTextInput(text);
        return true;
    });

    /// <summary>A business added through the menu opens in it; its tax number given again is answered as
    /// the account's own business; the menu moves back to the first, and a slow draft save still ends.</summary>
    [Fact]
    public async Task ABusinessAddedOpensInItAndTheMenuSwitchesBack()
    {
        var first = await s.ui(() => s.app.business!.id);
        var page = await shown(t => new MBusinessSettings(t));
        await s.act(() => s.app.createBusiness("נגריית העמק בע״מ", "", "516000017", "company"));
        await s.until(() => s.app.phase == Phase.ready && s.app.business?.id != first && !s.app.switchingBusiness);
        var second = await s.ui(() => s.app.business!.id);
        Assert.Equal("516000017", await s.ui(() => s.app.business!.taxId));
        // The settings page left open shows the business it is now in, so its save writes that one's details.
        await s.until(() => (field(page, "set.trade").Text, field(page, "set.phone").Text) == (s.app.business!.tradeName, s.app.business.phone));
        await s.act(() => ((Window)TopLevel.GetTopLevel(page)!).Close());

        await s.act(() => s.app.createBusiness("נגריית העמק בע״מ", "", "516000017", "company"));
        await s.until(() => s.app.taxIdYours != null);
        Assert.Equal(second, await s.ui(() => s.app.taxIdYours!.Value.id));

        await s.act(s.app.openBusinesses);
        await s.until(() => s.app.businessMenuOpen);
        var row = await s.ui(() => G.businessMenu(s.app.businesses, s.app.business?.id).rows.OfType<BusinessMenuRow.biz>().Single(b => b.id == first));
        // A draft save slower than the wait before the switch is not cut off by it: it ends after the switch.
        var saved = false;
        await s.act(() => s.app.holdUnsaved(row, async () => { await Coroutines.delay(6000); saved = true; }));
        await s.act(() => s.app.switchBusiness(row.id));
        await s.until(() => s.app.phase == Phase.ready && s.app.business?.id == first && !s.app.businessMenuOpen);
        await s.until(() => saved);
        await s.act(() => s.app.dropUnsaved(row));
    }

    [Fact]
    public async Task ThemeAndLanguageAreKeptOnThisDeviceAndOnTheAccount()
    {
        await s.ui(() => { s.app.chooseTheme("dark"); s.app.chooseLang("en"); theme(ThemeVariant.Dark); return true; });
        Assert.Equal(("dark", "en", true), await s.ui(() => (s.app.store.theme, s.app.store.lang, W.c.Dark)));
        // The account is told in the background; at the next sign-in its theme wins.
        Me me;
        for (var end = DateTime.UtcNow.AddSeconds(20); (me = await s.call(() => s.api.me())).lang != "en" && DateTime.UtcNow < end;) await Task.Delay(50);
        Assert.Equal(("dark", "en"), (me.theme, me.lang));

        await s.ui(() => { s.app.chooseTheme("system"); s.app.chooseLang("auto"); theme(ThemeVariant.Default); return true; });
        Assert.Equal(("system", null, false), await s.ui(() => (s.app.store.theme, s.app.store.lang, W.c.Dark)));
    }

    [Fact]
    public async Task AMemberInvitedShowsInTheListAndABadAddressIsRefused()
    {
        var page = await shown(tab => new MUsers(tab));
        await s.until(() => SnapshotActs.table.ContainsKey("invite") && page.GetVisualDescendants().OfType<TextBox>().Any(t => t.Name == "users.email"));

        await type(page, "users.email", "dana@example");
        await s.ui(() => { SnapshotActs.table["invite"](); return true; });
        Assert.Equal("כתובת הדוא״ל אינה תקינה", await s.ui(() => s.app.shownToast?.text));

        await type(page, "users.email", ".com");
        await s.ui(() => { SnapshotActs.table["invite"](); return true; });
        await s.until(() => texts(page).Contains("dana@example.com"));
        var sent = (await s.call(() => s.api.members())).invitations.Single(i => i.email == "dana@example.com");
        Assert.Equal(("partner", "שותף"), (sent.roleKey, sent.roleName));
    }

    [Fact]
    public async Task TheVatPeriodIsSavedAndReadBackAndTheBooksLockToItsEnd()
    {
        var before = await s.call(() => s.api.reportSettings());
        await s.call(() => s.api.updateReportSettings(before with { vatMonths = 2 }));
        Assert.Equal(2, (await s.call(() => s.api.reportSettings())).vatMonths);
        await s.ui(() => s.app.refreshCatalog());
        Assert.Equal(2, await s.ui(() => s.app.catalog!.vatMonths));

        Assert.Equal("2025-04-30", await s.call(() => s.api.lockVatPeriod("2025-03", 2)));
        Assert.Equal("2025-04-30", (await s.call(() => s.api.reportSettings())).booksLockedUntil);
        await s.ui(() => s.api.unlockBooks());
        Assert.Equal("", (await s.call(() => s.api.reportSettings())).booksLockedUntil);

        await s.call(() => s.api.updateReportSettings(before));
        await s.ui(() => s.app.refreshCatalog());
    }

    [Fact]
    public async Task ASecondBusinessNameIsListedAndOpensAndAnEmptyNameIsRefused()
    {
        var id = await s.call(() => s.api.createBrand("גפן הדפסות", "", "", "", "", new BankParts()));
        var names = await shown(tab => new MNames(tab));
        await s.until(() => texts(names).Contains("גפן הדפסות"));

        var form = await shown(tab => new MNameForm(id, tab));
        Assert.Equal("גפן הדפסות", await s.ui(() => field(form, "nf.name").Text));

        var blank = await shown(tab => new MNameForm("", tab));
        Assert.True(await s.ui(() => blank.GetVisualDescendants().OfType<MBtn>().Single(b => texts(b).Contains("שמירה")).Disabled));
    }
}
