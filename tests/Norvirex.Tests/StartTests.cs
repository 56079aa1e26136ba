using System.Diagnostics;
using Norvirex;
using Xunit;

namespace Norvirex.Tests;

/// <summary>The program's start: the sign-in through Startup and AppModel, and its own issuing check.</summary>
[Collection(SignedIn.Name)]
public class StartTests(SignedIn s)
{
    [Fact]
    public async Task TheDemoSignInReachesTheReadyPhaseOnTheServerNamed()
    {
        Assert.Equal((Phase.ready, s.url), await s.ui(() => (s.app.phase, s.app.store.serverUrl)));
        Assert.Equal("סטודיו גפן", await s.ui(() => s.app.business?.name));
    }

    [Fact]
    public async Task AWrongPasswordCarriesTheServersAnswer()
    {
        var e = await Assert.ThrowsAsync<ApiException>(() => s.call(() => s.api.login("nobody@example.invalid", "wrong")));
        Assert.Equal((401, "bad_credentials", "האימייל או הסיסמה אינם נכונים"), (e.status, e.code, e.message));
    }

    /// <summary>--flow as the README runs it: -server reaches Startup through the program's own arguments.</summary>
    [Fact]
    public void TheFlowIssuesOneInvoiceOnceAndCreditsIt()
    {
        using var p = Process.Start(new ProcessStartInfo("dotnet", ["Norvirex.dll", "--flow", "-server", s.url])
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output);
        Assert.Contains("OK", output);
    }
}
