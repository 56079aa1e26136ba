using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Norvirex;
using Norvirex.Server;
using Xunit;

namespace Norvirex.Tests;

/// <summary>
/// The program's start, once for the whole test run: the stand-in on a free loopback port, the
/// headless Avalonia platform with its UI loop on a thread of its own (it runs to the end of the
/// process, so calls from any test still reach it), Startup.configure and useDispatcher as the
/// program calls them, and the demo business "veteran" signed in through AppModel. AppModel.instance
/// is one per process, so every test that needs it shares this fixture:
///
///     [Collection(SignedIn.Name)]
///     public class MyScreenTests(SignedIn s)
///     {
///         [Fact]
///         public async Task TheListShowsTheItems()
///         {
///             var page = await s.ui(() => new MItems(MRouter.shared.active));   // built on the UI thread
///             await s.until(() => ...);                                          // read on the UI thread
///         }
///     }
///
/// s.app and s.api are the signed-in model and its client, s.url the stand-in's address. A test that
/// signs out or switches the business signs back in before it ends, since the others run after it.
/// </summary>
public sealed class SignedIn : IAsyncLifetime
{
    public const string Name = "signed in";

    WebApplication server = null!;
    public string url { get; private set; } = "";
    public AppModel app { get; private set; } = null!;
    public LorvarexApi api => app.api;

    public async Task InitializeAsync()
    {
        server = StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        url = server.Urls.First();
        var up = new TaskCompletionSource();
        new Thread(() =>
        {
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
            AvaloniaSynchronizationContext.InstallIfNeeded();
            up.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "UI" }.Start();
        await up.Task;
        app = await ui(() => { Startup.configure(true, "he", url); Startup.useDispatcher(); return AppModel.instance; });
        await until(() => app.phase != Phase.starting);
        await ui(() => app.demoLogin("veteran"));
        await until(() => app.phase == Phase.ready);
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>Runs f on the UI thread.</summary>
    public Task<T> ui<T>(Func<T> f) => Dispatcher.UIThread.InvokeAsync(f).GetTask();

    public Task ui(Func<Task> f) => Dispatcher.UIThread.InvokeAsync(f);

    /// <summary>A call of the client, awaited on the UI thread as the pages make it.</summary>
    public async Task<T> call<T>(Func<Task<T>> f)
    {
        T r = default!;
        await ui(async () => { r = await f(); });
        return r;
    }

    /// <summary>Runs a on the UI thread.</summary>
    public Task act(Action a) => ui(() => { a(); return true; });

    /// <summary>Waits up to 20 seconds for done, read on the UI thread.</summary>
    public async Task until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; await Task.Delay(50))
            if (await ui(done)) return;
        throw new TimeoutException("still waiting; the app's phase is " + await ui(() => app.phase));
    }
}

[CollectionDefinition(SignedIn.Name)]
public sealed class SignedInCollection : ICollectionFixture<SignedIn> { }
